// Stand-in for the SELDEREXTechnology.CoreBluetooth plug-in's central (not the real native one): simulated peripherals, callbacks delivered on the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SELDEREXTechnology.CoreBluetooth
{
    public class CoreBluetoothManager
    {
        /// <summary>Stand-in seam: the peripherals in range, found by StartScan (empty by default).</summary>
        public static readonly List<SimulatedPeripheralModel> SimulatedPeripherals = new List<SimulatedPeripheralModel>();

        private static CoreBluetoothManager _shared;
        private readonly StandInRunner _runner = StandInRunner.Current;
        private readonly List<SimulatedPeripheralModel> _connecting = new List<SimulatedPeripheralModel>();
        private readonly List<SimulatedPeripheralModel> _connected = new List<SimulatedPeripheralModel>();
        private bool _started;
        private bool _scanning;
        private Action<string> _onUpdateState;
        private Action<string> _onError;
        private Action<CoreBluetoothPeripheral> _onDiscoverPeripheral;
        private Action<CoreBluetoothPeripheral> _onConnectPeripheral;
        private Action<CoreBluetoothPeripheral> _onDisconnectPeripheral;
        private Action<CoreBluetoothService> _onDiscoverService;
        private Action<CoreBluetoothCharacteristic> _onDiscoverCharacteristic;
        private Action<CoreBluetoothCharacteristic, byte[]> _onUpdateValue;
        private Action<CoreBluetoothCharacteristic, string> _onWriteError;
        private Action<CoreBluetoothCharacteristic, string> _onWriteSuccess;
        private Action<CoreBluetoothCharacteristic, bool, string> _onUpdateNotificationState;

        /// <summary>One central per player session; a reset player gets a fresh one.</summary>
        public static CoreBluetoothManager Shared
        {
            get
            {
                if (_shared == null || _shared._runner == null)
                {
                    _shared?.Stop();
                    _shared = new CoreBluetoothManager();
                }

                return _shared;
            }
        }

        public void OnUpdateState(Action<string> action) => _onUpdateState = action;
        public void OnError(Action<string> action) => _onError = action;
        public void OnDiscoverPeripheral(Action<CoreBluetoothPeripheral> action) => _onDiscoverPeripheral = action;
        public void OnConnectPeripheral(Action<CoreBluetoothPeripheral> action) => _onConnectPeripheral = action;
        public void OnDisconnectPeripheral(Action<CoreBluetoothPeripheral> action) => _onDisconnectPeripheral = action;
        public void OnDiscoverService(Action<CoreBluetoothService> action) => _onDiscoverService = action;
        public void OnDiscoverCharacteristic(Action<CoreBluetoothCharacteristic> action) => _onDiscoverCharacteristic = action;
        public void OnUpdateValue(Action<CoreBluetoothCharacteristic, byte[]> action) => _onUpdateValue = action;
        public void OnWriteError(Action<CoreBluetoothCharacteristic, string> action) => _onWriteError = action;
        public void OnWriteSuccess(Action<CoreBluetoothCharacteristic, string> action) => _onWriteSuccess = action;
        public void OnUpdateNotificationState(Action<CoreBluetoothCharacteristic, bool, string> action) => _onUpdateNotificationState = action;

        public void Start()
        {
            _started = true;
            // Start always reports poweredOn, on a later frame, in this stub. A real CoreBluetooth
            // central can report other states, such as poweredOff or unauthorized, and reports
            // again whenever the state changes.
            _runner.Post(() => _onUpdateState?.Invoke("poweredOn"));
        }

        /// <summary>Tears the central down: scanning stops and links drop without callbacks.</summary>
        public void Stop()
        {
            _started = false;
            _scanning = false;
            _connecting.Clear();
            foreach (SimulatedPeripheralModel model in _connected.ToArray())
            {
                Drop(model, false);
            }
        }

        public void StartScan()
        {
            if (!_started)
            {
                return;
            }

            _scanning = true;
            // Only the peripherals in the list at this call are reported, each once. One added
            // during the scan is not found until StartScan is called again. A real CoreBluetooth
            // scan, by contrast, reports peripherals as they come into range.
            foreach (SimulatedPeripheralModel model in SimulatedPeripherals.ToArray())
            {
                _runner.Post(() =>
                {
                    if (_scanning)
                    {
                        _onDiscoverPeripheral?.Invoke(new CoreBluetoothPeripheral(this, model, true));
                    }
                });
            }
        }

        public void StopScan()
        {
            _scanning = false;
        }

        public void ConnectToPeripheral(CoreBluetoothPeripheral peripheral)
        {
            SimulatedPeripheralModel model = peripheral.Model;
            _connecting.Add(model);
            _runner.Post(() =>
            {
                if (!_connecting.Remove(model) || _connected.Contains(model))
                {
                    return;
                }

                // In this stub, a peripheral that is out of range, or a central that is not
                // started, fails the connect at once with an error. A real CoreBluetooth
                // connection attempt does not time out; it stays pending until the peripheral is
                // found or the connect is cancelled.
                if (!_started || !SimulatedPeripherals.Contains(model))
                {
                    _onError?.Invoke("Connection failed: " + model.Name + " is out of range.");
                    return;
                }

                _connected.Add(model);
                model.Central = this;
                model.OnConnected();
                _runner.Add(() =>
                {
                    if (model.Central != this)
                    {
                        return true;
                    }

                    model.OnFrame(Time.deltaTime);
                    return false;
                });
                _onConnectPeripheral?.Invoke(new CoreBluetoothPeripheral(this, model, false));
            });
        }

        /// <summary>Cancels a pending connect, or drops the link and reports the disconnect.</summary>
        public void DisconnectPeripheral(CoreBluetoothPeripheral peripheral)
        {
            if (!_connecting.Remove(peripheral.Model))
            {
                Drop(peripheral.Model, true);
            }
        }

        internal void Drop(SimulatedPeripheralModel model, bool report)
        {
            if (!_connected.Remove(model))
            {
                return;
            }

            model.Central = null;
            model.Notifying.Clear();
            model.OnDisconnected();
            if (report)
            {
                _runner.Post(() => _onDisconnectPeripheral?.Invoke(new CoreBluetoothPeripheral(this, model, false)));
            }
        }

        internal void DiscoverServices(SimulatedPeripheralModel model)
        {
            _runner.Post(() =>
            {
                foreach (string service in model.Gatt.Select(g => g.Service.ToUpperInvariant()).Distinct().ToArray())
                {
                    if (_connected.Contains(model))
                    {
                        _onDiscoverService?.Invoke(new CoreBluetoothService(this, model, service));
                    }
                }
            });
        }

        internal void DiscoverCharacteristics(SimulatedPeripheralModel model, string service)
        {
            _runner.Post(() =>
            {
                foreach (var g in model.Gatt.Where(g => string.Equals(g.Service, service, StringComparison.OrdinalIgnoreCase)).ToArray())
                {
                    if (_connected.Contains(model))
                    {
                        _onDiscoverCharacteristic?.Invoke(new CoreBluetoothCharacteristic(this, model, service, g.Characteristic, g.Properties));
                    }
                }
            });
        }

        internal void SetNotify(CoreBluetoothCharacteristic characteristic, bool enabled)
        {
            _runner.Post(() =>
            {
                SimulatedPeripheralModel model = characteristic.Model;
                string error = !_connected.Contains(model) ? "Peripheral is not connected."
                    : !characteristic.Propertis.Any(p => p == "notify" || p == "indicate") ? "The characteristic does not support notifications."
                    : null;
                if (error == null)
                {
                    if (enabled)
                    {
                        model.Notifying.Add(characteristic.Uuid);
                    }
                    else
                    {
                        model.Notifying.Remove(characteristic.Uuid);
                    }
                }

                _onUpdateNotificationState?.Invoke(characteristic, error == null && enabled, error);
            });
        }

        internal void Write(CoreBluetoothCharacteristic characteristic, byte[] data)
        {
            byte[] copy = (byte[])data.Clone();
            _runner.Post(() =>
            {
                SimulatedPeripheralModel model = characteristic.Model;
                if (!_connected.Contains(model))
                {
                    _onWriteError?.Invoke(characteristic, "Peripheral is not connected.");
                    return;
                }

                if (!characteristic.Propertis.Any(p => p.StartsWith("write", StringComparison.Ordinal)))
                {
                    _onWriteError?.Invoke(characteristic, "Writing is not permitted.");
                    return;
                }

                _onWriteSuccess?.Invoke(characteristic, "Write succeeded.");
                model.OnWrite(characteristic.Uuid, copy);
            });
        }

        /// <summary>Delivers a value the peripheral sends, if that characteristic is subscribed. Thread-safe.</summary>
        internal void Notify(SimulatedPeripheralModel model, string characteristicUuid, byte[] data)
        {
            byte[] copy = (byte[])data.Clone();
            _runner.Post(() =>
            {
                var g = model.Gatt.FirstOrDefault(c => string.Equals(c.Characteristic, characteristicUuid, StringComparison.OrdinalIgnoreCase));
                if (g.Characteristic != null && _connected.Contains(model) && model.Notifying.Contains(characteristicUuid))
                {
                    _onUpdateValue?.Invoke(new CoreBluetoothCharacteristic(this, model, g.Service, g.Characteristic, g.Properties), copy);
                }
            });
        }
    }
}
