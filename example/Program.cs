// The host's part: builds the app's scene and plays it from commands read on standard input.
using System;
using UnityEngine;

SELDEREXTechnology.CoreBluetooth.CoreBluetoothManager.SimulatedPeripherals.Add(new IonSimulator.SimulatedIon());
SELDEREXTechnology.CoreBluetooth.CoreBluetoothManager.SimulatedPeripherals.Add(new IonSimulator.OtherPeripheral());
IonSimulator.CompanionBridgeServer bridge = IonSimulator.CompanionBridgeServer.StartFromSetting();
if (bridge != null) Environment.SetEnvironmentVariable("SELDEREX_COMPANION_BRIDGE_URL", bridge.Url);
if (args.Length > 0 && args[0] == "admin") AdminAppScene.Build(); else MobileAppScene.Build();
IonSimulator.SerialIon serialIon = IonSimulator.SerialIon.StartFromSetting();

ConsoleHost.Run(Console.In);
