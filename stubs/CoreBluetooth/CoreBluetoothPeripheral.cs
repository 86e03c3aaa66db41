// Stand-in for the SELDEREXTechnology.CoreBluetooth plug-in's peripheral, service and characteristic wrappers (not the real native ones).
using System;
using System.Linq;

namespace SELDEREXTechnology.CoreBluetooth
{
    /// <summary>Like the plug-in, every callback hands out a new wrapper; compare by identifier.</summary>
    public class CoreBluetoothPeripheral
    {
        private readonly CoreBluetoothManager _central;

        internal CoreBluetoothPeripheral(CoreBluetoothManager central, SimulatedPeripheralModel model, bool fromDiscovery)
        {
            _central = central;
            Model = model;
            HasDiscoveryRssi = fromDiscovery;
            LastDiscoveryRssi = fromDiscovery ? model.Rssi : 0;
        }

        internal SimulatedPeripheralModel Model { get; }
        public string name => Model.Name;
        public string identifier => Model.Identifier;
        public bool HasDiscoveryRssi { get; }
        public int LastDiscoveryRssi { get; }

        public void discoverServices() => _central.DiscoverServices(Model);
    }

    public class CoreBluetoothService
    {
        private readonly CoreBluetoothManager _central;
        private readonly SimulatedPeripheralModel _model;

        internal CoreBluetoothService(CoreBluetoothManager central, SimulatedPeripheralModel model, string uuid)
        {
            _central = central;
            _model = model;
            this.uuid = uuid.ToUpperInvariant();
        }

        public string uuid { get; }

        public void discoverCharacteristics() => _central.DiscoverCharacteristics(_model, uuid);
    }

    public class CoreBluetoothCharacteristic
    {
        private readonly CoreBluetoothManager _central;
        private readonly string _service;

        internal CoreBluetoothCharacteristic(CoreBluetoothManager central, SimulatedPeripheralModel model, string service, string uuid, string[] properties)
        {
            _central = central;
            Model = model;
            _service = service.ToUpperInvariant();
            Uuid = uuid.ToUpperInvariant();
            Propertis = (string[])properties.Clone();
        }

        internal SimulatedPeripheralModel Model { get; }
        public string Uuid { get; }
        public string[] Propertis { get; }

        public void SetNotifyValue(bool enabled) => _central.SetNotify(this, enabled);

        public void Write(byte[] data) => _central.Write(this, data);

        public bool RepresentsSameNativeCharacteristic(CoreBluetoothCharacteristic other)
        {
            return other != null && other.Model == Model && other._service == _service && other.Uuid == Uuid;
        }
    }
}
