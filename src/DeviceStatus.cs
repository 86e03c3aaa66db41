/*
 * Keeps the last known device and cartridge values and a TubeData per scent channel, changed only
 * by device replies. Get and Set methods just send a message through ConnectionManager.instance
 * and do nothing when there is none; MessageQueueManager.OnHandleResponse then delivers each reply
 * frame to OnResponse, which picks the field by the frame's type byte. The cache can be read at
 * any time, but a value read right after a request is still the old one until the reply arrives.
 */
using System.Collections.Generic;
using System.Text;
using SELDEREX;
using SELDEREX.ColorByResonance;
using UnityEngine;

/// <summary>
/// Cached device and cartridge data. Each Get*/Set* queues a request; the device's reply fills
/// the cache.
/// </summary>
public class DeviceStatus : MonoBehaviour
{
    /// <summary>
    /// Set by the latest Awake, so with several instances the last one to wake is the one others
    /// reach.
    /// </summary>
    public static DeviceStatus instance;

    public bool internalApp = false;

    public string firmwareVersion = "";
    public string deviceSerial = "";
    public string deviceVersion = "";
    public string cartridgeSerial = "";
    public string cartridgeFillDate = "";
    public string scentPackName = "";

    public List<TubeData> channelData = new List<TubeData>();

    private void Awake()
    {
        instance = this;

        // Pads the list to ScentChannelCount with empty white entries so every channel index is
        // valid before any reply; entries already present are kept and none are removed.
        for (int i = channelData.Count; i < ConnectionManager.ScentChannelCount; i++)
        {
            channelData.Add(new TubeData { name = "", color = Color.white });
        }

        MessageQueueManager.OnHandleResponse.AddListener(OnResponse);
    }

    private void OnDestroy()
    {
        MessageQueueManager.OnHandleResponse.RemoveListener(OnResponse);
    }

    public void GetFirmwareVersion()
    {
        Request(MessageTypes.DEVICE_FIRMWARE_VERSION_REQUEST);
    }

    public void GetDeviceSerial()
    {
        Request(MessageTypes.DEVICE_SERIAL_REQUEST);
    }

    public void GetDeviceVersion()
    {
        Request(MessageTypes.DEVICE_VERSION_REQUEST);
    }

    public void GetCartridgeSerial()
    {
        Request(MessageTypes.CARTRIDGE_SERIAL_REQUEST);
    }

    public void GetCartridgeFillDate()
    {
        Request(MessageTypes.CARTRIDGE_FILL_DATE_REQUEST);
    }

    /// <summary>
    /// Requests the channel's scent name and returns what is cached now.
    /// </summary>
    public TubeData GetChannelData(int channel)
    {
        Request(MessageTypes.CARTRIDGE_SCENT_NAME_REQUEST, channel);
        // The name asked for above has not arrived yet; this returns the cached entry, and an
        // index outside the list throws.
        return channelData[channel];
    }

    public void GetFreq(int channel)
    {
        Request(MessageTypes.ION_FREQUENCY_REQUEST, channel);
    }

    public void SetDeviceSerial(string serial)
    {
        Send(MessageTypes.DEVICE_SET_SERIAL, serial);
    }

    public void SetDeviceVersion(string version)
    {
        Send(MessageTypes.DEVICE_SET_VERSION, version);
    }

    public void SetCartridgeSerial(string serial)
    {
        Send(MessageTypes.CARTRIDGE_SET_SERIAL, serial);
    }

    public void SetCartridgeFillDate(string fillDate)
    {
        Send(MessageTypes.CARTRIDGE_SET_FILL_DATE, fillDate);
    }

    public void SetTMaxT(int channel, int maxT)
    {
        Send(MessageTypes.ION_SET_TMAXT, channel, maxT);
    }

    public void SetBurstCount(int channel, int count)
    {
        Send(MessageTypes.ION_SET_BURST_COUNT, channel, count);
    }

    public void SetSMaxT(int channel, int value)
    {
        Send(MessageTypes.ION_SET_SMAXT, channel, value);
    }

    private void Request(MessageTypes type, int channel = -1)
    {
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SendData(type, channel);
        }
    }

    private void Send(MessageTypes type, string value)
    {
        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.SendData(type, -1, value);
        }
    }

    private void Send(MessageTypes type, int channel, int value)
    {
        if (ConnectionManager.instance != null)
        {
            // Integer settings travel as three bytes from ByteHelper.ConvertIntTo3Bytes; frequency
            // replies are read back with Convert3BytesToInt.
            ConnectionManager.instance.SendData(type, channel, ByteHelper.ConvertIntTo3Bytes(value));
        }
    }

    private void OnResponse(byte[] frame)
    {
        byte[] payload = SELDEREXMessage.GetPayload(frame);
        int channel = SELDEREXMessage.GetChannel(frame);
        // Every payload is decoded as UTF-8 text, even numeric ones; only the cases that need text
        // use it.
        string text = Encoding.UTF8.GetString(payload);

        // The type is read from frame[1]; the echo of a Set command updates the same field as the
        // matching request, and types with no case, such as replies to the TMaxT, burst count and
        // SMaxT setters, change nothing.
        switch ((MessageTypes)frame[1])
        {
            case MessageTypes.DEVICE_FIRMWARE_VERSION_REQUEST:
                firmwareVersion = text;
                break;
            case MessageTypes.DEVICE_SERIAL_REQUEST:
            case MessageTypes.DEVICE_SET_SERIAL:
                deviceSerial = text;
                break;
            case MessageTypes.DEVICE_VERSION_REQUEST:
            case MessageTypes.DEVICE_SET_VERSION:
                deviceVersion = text;
                break;
            case MessageTypes.CARTRIDGE_SERIAL_REQUEST:
            case MessageTypes.CARTRIDGE_SET_SERIAL:
                cartridgeSerial = text;
                break;
            case MessageTypes.CARTRIDGE_FILL_DATE_REQUEST:
            case MessageTypes.CARTRIDGE_SET_FILL_DATE:
                cartridgeFillDate = text;
                break;
            case MessageTypes.CARTRIDGE_SET_SCENT_PACK_NAME:
                scentPackName = text;
                break;
            // Names are asked for with CARTRIDGE_SCENT_NAME_REQUEST but arrive as
            // CARTRIDGE_SCENT_NAME_RESPONSE.
            case MessageTypes.CARTRIDGE_SCENT_NAME_RESPONSE:
            case MessageTypes.CARTRIDGE_SET_SCENT_NAME:
                // A channel below 0 or past the end of the list is ignored.
                if (channel >= 0 && channel < channelData.Count)
                {
                    TubeData named = channelData[channel];
                    named.name = text;
                    // The entry is copied out, changed and written back, so the list keeps the
                    // change whether TubeData is a struct or a class.
                    channelData[channel] = named;
                }
                break;
            case MessageTypes.ION_FREQUENCY_REQUEST:
            case MessageTypes.ION_SET_FREQUENCY:
                // Only an exact three-byte payload is taken as a frequency; any other length
                // leaves the old value.
                if (channel >= 0 && channel < channelData.Count && payload.Length == 3)
                {
                    TubeData tuned = channelData[channel];
                    tuned.frequency = ByteHelper.Convert3BytesToInt(payload);
                    channelData[channel] = tuned;
                }
                break;
        }
    }
}
