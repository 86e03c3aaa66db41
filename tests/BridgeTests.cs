/*
 * Runs ConnectionManager against CompanionBridgeServer over a loopback WebSocket. It checks that
 * connect, requests, odor plays, notifications, GATT reads and reconnects work through that
 * transport. NewManager points each manager at the server's URL with no formulas to upload, and
 * Connect starts the bridge and waits on isConnected. Until reports whether its condition came
 * true within the limit. One test replaces the server object, so Dispose disposes whichever
 * instance the field holds last.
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

// The app against the Companion bridge stand-in on a free loopback port.
public class BridgeTests : TestHost, IDisposable
{
    /// <summary>
    /// Not readonly, because the backoff test swaps in a new server on the same device model and
    /// port.
    /// </summary>
    private CompanionBridgeServer _bridge = new CompanionBridgeServer(new IonDeviceModel { OdorPlaySeconds = 0.1f });

    void IDisposable.Dispose()
    {
        base.Dispose();
        _bridge.Dispose();
    }

    private ConnectionManager NewManager()
    {
        ConnectionManager cm = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        cm.CompanionBridgeUrl = _bridge.Url;
        // An empty list gives the manager no formulas to upload on connect.
        cm.OdorAssetsToUpload = new OdorAsset[0];
        // Runs one frame so the new component has started before the test uses it.
        Player.Frame();
        return cm;
    }

    /// <summary>
    /// The limit defaults to positive infinity.
    /// </summary>
    private static bool Until(Func<bool> condition, float maxSeconds = float.PositiveInfinity) => Until(condition, maxSeconds, 10);

    private static ConnectionManager Connect(ConnectionManager cm)
    {
        cm.ConnectCompanionBridge();
        Assert.True(Until(() => cm.isConnected));
        return cm;
    }

    [Fact]
    public void ConnectCarriesChannelNamesBatteryAndOdorThroughTheBridge()
    {
        // The server and the manager are given the same pairing token, so the handshake has to be
        // accepted.
        _bridge.PairingToken = "pair-42";
        ConnectionManager cm = NewManager();
        cm.CompanionBridgePairingToken = "pair-42";
        int bleConnected = 0, bridgeConnected = 0;
        cm.OnBLEConnected.AddListener(() => bleConnected++);
        cm.OnCompanionBridgeConnected.AddListener(() => bridgeConnected++);

        Connect(cm);
        Assert.Equal(SELDEREXConnectionTransportMode.CompanionWebSocket, cm.ActiveTransportMode);
        // A bridge connect must raise the BLE and the bridge connected events once each.
        Assert.Equal((1, 1), (bleConnected, bridgeConnected));
        Assert.Equal(("ION-0001", _bridge.DeviceId), (cm.GetDeviceName(), cm.GetActiveDeviceId()));
        // The ready state the bridge passes on ends the notification hold (not the 8 s guard).
        Assert.True(Until(() => cm.CanAcceptNextOdorCommand && !MessageQueueManager.IsPaused(), 4f));

        // Both listeners go on static events, so the finally block removes them even when an
        // assert fails.
        List<string> names = new List<string>();
        List<MessageTypes> replies = new List<MessageTypes>();
        UnityAction<string, int> onName = (name, channel) => names.Add(name);
        UnityAction<byte[]> onReply = frame => replies.Add((MessageTypes)frame[1]);
        SELDEREXMessage.OnScentNameReceived.AddListener(onName);
        MessageQueueManager.OnHandleResponse.AddListener(onReply);
        try
        {
            // Requests every channel's name and then the battery. Once a battery-type frame has
            // been handled, the names must have arrived in channel order and match the device's.
            for (int channel = 0; channel < ConnectionManager.ScentChannelCount; channel++)
            {
                cm.SendData(MessageTypes.CARTRIDGE_SCENT_NAME_REQUEST, channel);
            }

            cm.SendData(MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST);
            Assert.True(Until(() => replies.Contains(MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST) && cm.CanAcceptNextOdorCommand));
            Assert.Equal(_bridge.Device.ChannelNames, names);

            // Byte 200 must reach the device as a single Pine play.
            Assert.True(cm.PlayOdorByte(new OdorAsset { odorName = "Pine" }, 200));
            Assert.True(Until(() => replies.Contains(MessageTypes.ODORANT_COMMANDS) && cm.CanAcceptNextOdorCommand));
            Assert.Equal(("Pine", (byte)200), _bridge.Device.PlayedOdors.Single());
        }
        finally
        {
            SELDEREXMessage.OnScentNameReceived.RemoveListener(onName);
            MessageQueueManager.OnHandleResponse.RemoveListener(onReply);
        }
    }

    [Fact]
    public void NotificationsReachTheBleHandlers()
    {
        ConnectionManager cm = Connect(NewManager());
        Assert.True(Until(() => cm.CanAcceptNextOdorCommand));

        // A Ready output with payload {0} must clear bIsDeviceReady. The next two notifications
        // set the sleep error and a 42 % battery through the same path.
        _bridge.Notify(d => new IonOutput(IonOutputKind.Ready, new byte[] { 0 }));
        Assert.True(Until(() => !cm.bIsDeviceReady));
        _bridge.Notify(d => d.SetErrors(IonDeviceModel.SleepError));
        Assert.True(Until(() => cm.IsDeviceSleeping));
        Assert.Equal(new[] { IonDeviceModel.SleepError }, cm.LatestErrorStatusBytes);
        _bridge.Notify(d => d.SetBattery(42));
        Assert.True(Until(() => cm.LastBatteryPercent == 42));
    }

    [Fact]
    public void ReadReturnsTheBatteryLevel()
    {
        // A client that never connected must refuse the read.
        Assert.False(new SELDEREXCompanionWebSocketBridgeClient().SendGattRead("2a19"));
        ConnectionManager cm = Connect(NewManager());
        // 87 is the level reported on connect, so 55 can only come from the explicit read below.
        Assert.True(Until(() => cm.LastBatteryPercent == 87));

        // The battery is changed only while holding the model's lock, so no other code holding
        // that lock is using the model at that moment.
        lock (_bridge.Device)
        {
            _bridge.Device.BatteryPercent = 55;
        }

        // The full 128-bit form of the short "2a19" id on the Bluetooth base UUID. The read must
        // be accepted, and its answer must update LastBatteryPercent.
        Assert.True(cm.ReadCompanionGattCharacteristic("00002a19-0000-1000-8000-00805f9b34fb"));
        Assert.True(Until(() => cm.LastBatteryPercent == 55));
    }

    [Fact]
    public void BridgeGoneReconnectsWithBackoffWhenItComesBack()
    {
        ConnectionManager cm = NewManager();
        // Init with BLE_STATE on a manager that has a bridge URL has to connect through the
        // bridge, as the transport-mode assert at the end confirms.
        cm.Init(DeviceState.BLE_STATE);
        Assert.True(Until(() => cm.isConnected));
        List<float> failures = new List<float>();
        cm.OnCompanionBridgeUnavailable.AddListener(_ => failures.Add(Time.time));
        int closed = 0;
        cm.OnCompanionBridgeDisconnected.AddListener(() => closed++);

        _bridge.Dispose();
        Assert.True(Until(() => closed == 1 && !cm.isConnected));
        float closedAt = Time.time;
        // The asserts demand gaps of at least 0.45 s before the first failure, 0.95 s between the
        // first two failures, and 1.95 s before the successful reconnect. That is delays of about
        // 0.5, 1 and 2 s, each double the last.
        Assert.True(Until(() => failures.Count == 2));
        Assert.True(failures[0] - closedAt >= 0.45f && failures[1] - failures[0] >= 0.95f);

        // Same device model and port, so the URL the manager kept still reaches the new server.
        _bridge = new CompanionBridgeServer(_bridge.Device, _bridge.Port);
        Assert.True(Until(() => cm.isConnected));
        Assert.True(Time.time - failures[1] >= 1.95f);
        Assert.Equal(SELDEREXConnectionTransportMode.CompanionWebSocket, cm.ActiveTransportMode);
    }

    [Fact]
    public void ReconnectsStopAtTheCapAndAfterManualDisconnect()
    {
        ConnectionManager cm = Connect(NewManager());
        // A manual disconnect must stop reconnects: 5 seconds pass with no attempt started and no
        // connection.
        cm.DisconnectCompanionBridge();
        Assert.False(cm.isConnected);
        Assert.False(Until(() => cm.IsCompanionBridgeConnecting() || cm.isConnected, 5f));

        cm.RetryCompanionBridge();
        Assert.True(Until(() => cm.isConnected));
        int failures = 0;
        cm.OnCompanionBridgeUnavailable.AddListener(_ => failures++);
        _bridge.Dispose();
        // Failures come from sockets in real time, frames run faster: wait for them, then no 4th attempt starts (4 s backoff).
        Assert.True(Until(() => failures == cm.CompanionBridgeMaxReconnectAttempts));
        // After CompanionBridgeMaxReconnectAttempts failures, 10 s must pass with no attempt
        // running and no extra failure. The last assert confirms the count did not grow meanwhile.
        Assert.False(Until(() => cm.IsCompanionBridgeConnecting() || failures > cm.CompanionBridgeMaxReconnectAttempts, 10f));
        Assert.Equal(cm.CompanionBridgeMaxReconnectAttempts, failures);
    }
}
