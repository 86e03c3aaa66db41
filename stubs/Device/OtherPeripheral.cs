// Stand-in for an unrelated Bluetooth LE peripheral in range (not an ION): a heart-rate strap that the app's scan must leave out.
using System.Collections.Generic;
using SELDEREXTechnology.CoreBluetooth;

namespace IonSimulator
{
    public sealed class OtherPeripheral : SimulatedPeripheralModel
    {
        public OtherPeripheral(string name = "HRM-Strap 42")
        {
            Name = name;
        }

        public override string Name { get; }

        public override IEnumerable<(string Service, string Characteristic, string[] Properties)> Gatt => new[]
        {
            ("180D", "2A37", new[] { "notify" })
        };

        protected internal override void OnWrite(string characteristicUuid, byte[] data)
        {
        }
    }
}
