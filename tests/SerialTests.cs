/*
 * Connects ConnectionManager to a simulated device on a serial port, with odor plays of 0.5
 * seconds. It checks channel names, battery, busy and ready gating, error status, auto-connect
 * failure reasons, silence timeouts, the disconnect frame and the admin scene's serial button.
 * ConnectByPort adds the manager, runs one frame before configuring it, selects the serial
 * transport without auto-connect and opens the device's port by name. Dispose tears down the base,
 * then closes the device and clears the extra-ports environment variable that the admin test sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IonSimulator;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

// The app against the serial stand-in on a pseudo-terminal.
public class SerialTests : TestHost, IDisposable
{
    private readonly SerialIon _ion = new SerialIon(new IonDeviceModel { OdorPlaySeconds = 0.5f });

    void IDisposable.Dispose()
    {
        base.Dispose();
        _ion.Dispose();
        Environment.SetEnvironmentVariable(SerialManager.ExtraPortsSetting, null);
    }

    private static bool Until(Func<bool> condition, float maxSeconds = 30f) => Until(condition, maxSeconds, 5);

    private ConnectionManager ConnectByPort()
    {
        ConnectionManager cm = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        Player.Frame();
        // With autoConnectSerial false the manager does not pick a port itself, so Connect targets
        // only the named port.
        cm.SetPreferredTransport(DeviceState.SERIAL_STATE, autoConnectSerial: false);
        cm.Connect(_ion.PortName);
        Assert.True(cm.isConnected);
        return cm;
    }

    [Fact]
    public void ConnectByPortCarriesNamesBatteryOdorAndStatus()
    {
        int connected = 0;
        ConnectionManager cm = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        // The serial connection raises the same connected event that BLE does, exactly once.
        cm.OnBLEConnected.AddListener(() => connected++);
        Player.Frame();
        cm.SetPreferredTransport(DeviceState.SERIAL_STATE, autoConnectSerial: false);
        cm.Connect(_ion.PortName);
        Assert.Equal((true, 1, SELDEREXConnectionTransportMode.Serial), (cm.isConnected, connected, cm.ActiveTransportMode));
        Assert.Equal(_ion.PortName, cm.GetDeviceName());

        List<string> names = new List<string>();
        UnityAction<string, int> onName = (name, channel) => names.Add(name);
        SELDEREXMessage.OnScentNameReceived.AddListener(onName);
        try
        {
            // One name request per scent channel. The replies arrive through the static message
            // event, which the finally block unsubscribes so that later tests are not affected.
            for (int channel = 0; channel < ConnectionManager.ScentChannelCount; channel++)
            {
                cm.SendData(MessageTypes.CARTRIDGE_SCENT_NAME_REQUEST, channel);
            }

            cm.RequestBatteryLevel();
            // Waits until the battery reply reports 87 and the device can take an odor command
            // again.
            Assert.True(Until(() => cm.LastBatteryPercent == 87 && cm.CanAcceptNextOdorCommand));
            Assert.Equal(_ion.Model.ChannelNames, names);
        }
        finally
        {
            SELDEREXMessage.OnScentNameReceived.RemoveListener(onName);
        }

        // The device's busy and ready frames gate the next odor command.
        Assert.True(cm.PlayOdorByte(new OdorAsset { odorName = "Pine" }, 200));
        // After the play command the device first reports busy and then ready before another
        // command may follow, and exactly one play reaches it.
        Assert.True(Until(() => !cm.bIsDeviceReady));
        Assert.True(Until(() => cm.CanAcceptNextOdorCommand));
        Assert.Equal(("Pine", (byte)200), _ion.Model.PlayedOdors.Single());

        _ion.SetErrors(IonDeviceModel.SleepError);
        // Setting the sleep error on the device makes the manager report sleeping and keep that
        // byte as the latest error status.
        Assert.True(Until(() => cm.IsDeviceSleeping));
        Assert.Equal(new[] { IonDeviceModel.SleepError }, cm.LatestErrorStatusBytes);
    }

    [Fact]
    public void AutoConnectWithoutAnIonPortFailsWithTheReasonOrFallsBackToBle()
    {
        ConnectionManager cm = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        Player.Frame();
        // The expected failure reason depends on whether the machine has any serial ports at all.
        string expected = cm.GetAvailableSerialPorts().Length == 0
            ? ConnectionManager.SerialFailureNoPortsFound
            : ConnectionManager.SerialFailureNoSupportedAdapter;
        List<string> failures = new List<string>();
        int bleFallbacks = 0;
        cm.OnSerialAutoConnectFailed.AddListener(failures.Add);
        cm.HandleBLEOnGlobalConnect.AddListener(() => bleFallbacks++);
        cm.GlobalAutoConnect(allowBleFallback: false);
        Assert.True(Until(() => failures.Count == 1));
        Assert.Equal(expected, failures[0]);

        // With fallback allowed, the same failure switches to BLE instead of raising the failure
        // event again, but the reason is still recorded.
        cm.GlobalAutoConnect(allowBleFallback: true);
        Assert.True(Until(() => bleFallbacks == 1));
        Assert.Equal((1, DeviceState.BLE_STATE, expected), (failures.Count, cm.deviceState, cm.LastSerialAutoConnectFailureReason));
    }

    [Fact]
    public void SilentDeviceEndsTheSession()
    {
        ConnectionManager cm = ConnectByPort();
        int disconnected = 0;
        cm.OnBLEDisconnected.AddListener(() => disconnected++);
        // No grace period and a 250 ms probe timeout make the silence show up quickly once the
        // device stops answering.
        cm.SerialNoDataGraceMs = 0;
        cm.SerialProbeTimeoutMs = 250;
        Player.Frame();

        _ion.Answering = false;
        cm.RequestBatteryLevel();
        Assert.True(Until(() => !cm.isConnected));
        Assert.Equal(1, disconnected);
        // The session ends once, with a reason starting with Serial, and the port closes on the
        // device side too.
        Assert.StartsWith("Serial", cm.LastDisconnectReason);
        Assert.True(Until(() => !_ion.PortOpen));
    }

    [Fact]
    public void DisconnectClosesThePort()
    {
        ConnectionManager cm = ConnectByPort();
        Assert.True(Until(() => _ion.PortOpen));
        cm.Disconnect();
        Assert.Equal((false, SELDEREXConnectionTransportMode.None), (cm.isConnected, cm.ActiveTransportMode));
        Assert.True(Until(() => !_ion.PortOpen));
        // The last frame sent before the port closes is a set-state message whose byte at index 4
        // is 0.
        byte[] last = _ion.Model.Received.Last();
        Assert.Equal((MessageTypes.DEVICE_SET_STATE, (byte)0), ((MessageTypes)last[1], last[4]));
    }

    [Fact]
    public void AdminSerialButtonConnectsToTheListedPort()
    {
        // Lists the simulated port as an extra port so that the admin scene's serial button can
        // find it; Dispose clears it again.
        Environment.SetEnvironmentVariable(SerialManager.ExtraPortsSetting, _ion.PortName);
        GameObject root = AdminAppScene.Build();
        Func<string, GameObject> find = name => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
        Player.Frames(2);
        ConsoleHost.Execute("tap Connect");
        ConsoleHost.Execute("tap SerialButton");
        Assert.True(Until(() => ConnectionManager.instance.isConnected));
        Assert.Equal(SELDEREXConnectionTransportMode.Serial, ConnectionManager.instance.ActiveTransportMode);

        // The loading overlay takes the connect's channel names, as after a BLE connect, not the Frequency screen's.
        Assert.True(Until(() => find("Screen_CESDemo").activeInHierarchy));
        // Changing the device's first frequency lets the test tell when the Frequency screen has
        // read from the device.
        _ion.Model.Frequencies[0] = 300000;
        ConsoleHost.Execute("tap MFG");
        ConsoleHost.Execute("tap Frequency");
        Assert.True(Until(() => find("Freq1").GetComponent<TMPro.TMP_InputField>().text == "300000"));
        // The demo screen must not appear within 3 seconds after the Frequency reads, and the MFG
        // screen stays shown.
        Assert.False(Until(() => find("Screen_CESDemo").activeInHierarchy, 3f));
        Assert.True(find("Screen_MFG").activeInHierarchy);
    }
}
