using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace SELDEREX
{
    /// <summary>
    /// Outbound frame queue. Frames go out one at a time through ConnectionManager.Send; the next
    /// one waits for the reply to the one in flight or for a timeout. Local status markers
    /// {100, MFG_Status} are not sent: reaching the head of the queue, they tell the manufacturing
    /// screen that every request queued before them has been answered.
    /// </summary>
    public class MessageQueueManager : MonoBehaviour
    {
        public static UnityEvent<byte[]> OnHandleResponse = new UnityEvent<byte[]>();
        public static bool bIsDoingOTA = false;

        public const byte LocalStatusMarker = 100;
        private const float ResponseTimeoutSeconds = 1f;

        private static readonly Queue<byte[]> _pending = new Queue<byte[]>();
        private static bool _isPaused;
        private static byte[] _inFlight;
        private static float _inFlightSentRealtime;

        public static void Add(byte[] packet)
        {
            if (packet == null || packet.Length < 2)
            {
                return;
            }

            _pending.Enqueue(packet);
            Pump();
        }

        public static void PauseQueue()
        {
            _isPaused = true;
        }

        public static void ResumeQueue()
        {
            _isPaused = false;
            Pump();
        }

        public static bool IsPaused()
        {
            return _isPaused;
        }

        public static void ClearPendingMessagesForDisconnect()
        {
            _pending.Clear();
        }

        /// <summary>
        /// Forgets the frame in flight and any partly received reply, so a new session starts clean.
        /// </summary>
        public static void ResetDeviceAppConnectState()
        {
            _inFlight = null;
            SELDEREXMessage.ClearReceiveBuffer();
        }

        /// <summary>
        /// Called by SELDEREXMessage for every complete inbound frame.
        /// </summary>
        internal static void HandleResponse(byte[] frame)
        {
            if (_inFlight != null && frame[1] == SELDEREXMessage.GetReplyType(_inFlight))
            {
                _inFlight = null;
            }

            OnHandleResponse.Invoke(frame);
            Pump();
        }

        private void Update()
        {
            Pump();
        }

        private static void Pump()
        {
            if (_inFlight != null)
            {
                if (Time.realtimeSinceStartup - _inFlightSentRealtime < ResponseTimeoutSeconds)
                {
                    return;
                }

                SELDEREXLog.Warning(SELDEREXLogCategory.Messages, $"No reply to {(MessageTypes)_inFlight[1]}; sending the next frame.", null);
                _inFlight = null;
            }

            while (_inFlight == null && !_isPaused && !bIsDoingOTA && _pending.Count > 0)
            {
                byte[] packet = _pending.Dequeue();

                if (packet[0] == LocalStatusMarker)
                {
                    HandleLocalStatus((MFG_Status)packet[1]);
                    continue;
                }

                if (ConnectionManager.instance == null)
                {
                    continue;
                }

                _inFlight = packet;
                _inFlightSentRealtime = Time.realtimeSinceStartup;
                ConnectionManager.instance.Send(packet);
            }
        }

        private static void HandleLocalStatus(MFG_Status status)
        {
            switch (status)
            {
                case MFG_Status.LOADING_COMPLETE:
                    MfgGeneral.instance?.LoadComplete();
                    break;
                case MFG_Status.SEND_COMPLETE_SET_GENERAL:
                    MfgGeneral.instance?.OnSubmit();
                    break;
                case MFG_Status.LOADING_COMPLETE_FREQUENCY:
                    MfgFrequency.instance?.LoadComplete();
                    break;
                case MFG_Status.SEND_COMPLETE_UPDATE_FREQS:
                    MfgFrequency.instance?.OnSubmit();
                    break;
            }
        }
    }
}
