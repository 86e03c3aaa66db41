// Stand-in seam for the simulated BLE device (not part of the real plug-in): a peripheral in CoreBluetoothManager.SimulatedPeripherals.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SELDEREXTechnology.CoreBluetooth
{
    public abstract class SimulatedPeripheralModel
    {
        internal readonly HashSet<string> Notifying = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal CoreBluetoothManager Central;

        public abstract string Name { get; }

        /// <summary>A stable CBPeripheral-style UUID made from the name.</summary>
        public virtual string Identifier => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Name))).ToString().ToUpperInvariant();

        public virtual int Rssi => -55;

        /// <summary>The GATT table: service UUID, characteristic UUID, property names ("read", "write", "writeWithoutResponse", "notify").</summary>
        public abstract IEnumerable<(string Service, string Characteristic, string[] Properties)> Gatt { get; }

        public bool IsConnected => Central != null;

        protected internal virtual void OnConnected()
        {
        }

        protected internal virtual void OnDisconnected()
        {
        }

        /// <summary>Called each frame while connected.</summary>
        protected internal virtual void OnFrame(float deltaTime)
        {
        }

        /// <summary>A value the central wrote to one of the characteristics.</summary>
        protected internal abstract void OnWrite(string characteristicUuid, byte[] data);

        /// <summary>Sends a value to the central if it has subscribed to that characteristic.</summary>
        protected void Notify(string characteristicUuid, byte[] data) => Central?.Notify(this, characteristicUuid, data);

        /// <summary>The device side ends the link; the central gets a disconnect callback.</summary>
        protected void DropConnection() => Central?.Drop(this, true);
    }
}
