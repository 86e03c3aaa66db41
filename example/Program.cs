// The host's part: builds the app's scene and plays it from commands read on standard input.
using System;
using UnityEngine;

SELDEREXTechnology.CoreBluetooth.CoreBluetoothManager.SimulatedPeripherals.Add(new IonSimulator.SimulatedIon());
SELDEREXTechnology.CoreBluetooth.CoreBluetoothManager.SimulatedPeripherals.Add(new IonSimulator.OtherPeripheral());
MobileAppScene.Build();
IonSimulator.CompanionBridgeServer bridge = IonSimulator.CompanionBridgeServer.StartFromSetting();
if (bridge != null) SELDEREX.ConnectionManager.instance.CompanionBridgeUrl = bridge.Url;
ConsoleHost.Run(Console.In);
