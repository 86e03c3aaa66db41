// The host's part: builds the app's scene and plays it from commands read on standard input.
using System;
using UnityEngine;

SELDEREXTechnology.CoreBluetooth.CoreBluetoothManager.SimulatedPeripherals.Add(new IonSimulator.SimulatedIon());
SELDEREXTechnology.CoreBluetooth.CoreBluetoothManager.SimulatedPeripherals.Add(new IonSimulator.OtherPeripheral());
if (args.Length > 0 && args[0] == "admin") AdminAppScene.Build(); else MobileAppScene.Build();
IonSimulator.CompanionBridgeServer bridge = IonSimulator.CompanionBridgeServer.StartFromSetting();
if (bridge != null) SELDEREX.ConnectionManager.instance.CompanionBridgeUrl = bridge.Url;
IonSimulator.SerialIon serialIon = IonSimulator.SerialIon.StartFromSetting();

ConsoleHost.Run(Console.In);
