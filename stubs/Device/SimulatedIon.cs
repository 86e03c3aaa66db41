// Stand-in for an ION's Bluetooth LE side (not the real device): its GATT table in front of an IonDeviceModel.
using System;
using System.Collections.Generic;
using System.Linq;
using SELDEREXTechnology.CoreBluetooth;
using UnityEngine;

namespace IonSimulator
{
    /// <summary>
    /// Writes to 6E400002 go to the model; its replies are notified on 6E400003 in 20-byte pieces, ready
    /// states on 6E400005, error codes on 6E400006, battery on 2A19. Subscribing to a status characteristic
    /// sends its current value.
    /// </summary>
    public sealed class SimulatedIon : SimulatedPeripheralModel
    {
        public const string IonService = "6E400001-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string WriteChar = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string DataChar = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string ReadyChar = "6E400005-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string ErrorChar = "6E400006-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string SmpService = "8D53DC1D-1DB7-4CD3-868B-8A527460AA84";
        public const string SmpChar = "DA2E7828-FBCE-4E01-AE9E-261174997C48";
        private const int NotifyPayloadBytes = 20;

        private static readonly string[] NotifyOnly = { "notify" };
        private readonly HashSet<string> _announced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public SimulatedIon(IonDeviceModel model = null)
        {
            Model = model ?? new IonDeviceModel();
        }

        public IonDeviceModel Model { get; }

        public SmpServer Smp { get; } = new SmpServer();

        public override string Name => Model.Name;

        public override IEnumerable<(string Service, string Characteristic, string[] Properties)> Gatt => new[]
        {
            (IonService, WriteChar, new[] { "write", "writeWithoutResponse" }),
            (IonService, DataChar, NotifyOnly),
            (IonService, ReadyChar, NotifyOnly),
            (IonService, ErrorChar, NotifyOnly),
            ("180F", "2A19", new[] { "read", "notify" }),
            (SmpService, SmpChar, new[] { "writeWithoutResponse", "notify" })
        };

        public void SetBattery(int percent) => Send(Model.SetBattery(percent));

        public void SetErrors(params byte[] codes) => Send(Model.SetErrors(codes));

        /// <summary>The device ends the link (switched off, out of range).</summary>
        public void Disconnect() => DropConnection();

        protected internal override void OnDisconnected() => _announced.Clear();

        protected internal override void OnFrame(float deltaTime)
        {
            Model.Advance(deltaTime).ForEach(Send);
            foreach (var (uuid, kind) in new[] { (ReadyChar, IonOutputKind.Ready), (ErrorChar, IonOutputKind.Errors), ("2A19", IonOutputKind.Battery) })
            {
                if (Notifying.Contains(uuid) && _announced.Add(uuid))
                {
                    Send(Model.Status(kind));
                }
            }
        }

        protected internal override void OnWrite(string characteristicUuid, byte[] data)
        {
            if (string.Equals(characteristicUuid, WriteChar, StringComparison.OrdinalIgnoreCase))
            {
                int before = Model.PlayedOdors.Count;
                Model.Receive(data).ForEach(Send);
                foreach (var (odor, intensity) in Model.PlayedOdors.Skip(before))
                {
                    Debug.Log($"[{Name}] plays {odor} at intensity {intensity}");
                }
            }
            else if (string.Equals(characteristicUuid, SmpChar, StringComparison.OrdinalIgnoreCase))
            {
                // The whole SMP response goes out in one notification here, while Zephyr's SMP
                // Bluetooth transport splits a response longer than the link's MTU over several
                // notifications.
                Smp.Receive(data, reply => Notify(SmpChar, reply), DropConnection);
            }
        }

        private void Send(IonOutput output)
        {
            switch (output.Kind)
            {
                case IonOutputKind.Response:
                    for (int at = 0; at < output.Data.Length; at += NotifyPayloadBytes)
                    {
                        Notify(DataChar, output.Data.Skip(at).Take(NotifyPayloadBytes).ToArray());
                    }

                    break;
                case IonOutputKind.Ready:
                    Notify(ReadyChar, output.Data);
                    break;
                case IonOutputKind.Errors:
                    Notify(ErrorChar, output.Data);
                    break;
                case IonOutputKind.Battery:
                    Notify("2A19", output.Data);
                    break;
            }
        }
    }
}
