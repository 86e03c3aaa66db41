/*
 * Drives the app's scene against a simulated ION that is advertised next to a second peripheral.
 * It checks search, connect, disconnect, notifications, the outgoing message queue, odor commands,
 * formula uploads, auto-connect and the frame codec. Each test instance registers both peripherals
 * through the static InRange helper when its _ion field is built, and Dispose empties that static
 * list again. Most tests connect through ConnectFromList first, then check what reached the device
 * through Received, which turns each raw frame the model recorded into its MessageTypes value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IonSimulator;
using SELDEREX;
using SELDEREX.Data;
using SELDEREXTechnology.CoreBluetooth;
using UnityEngine;
using Xunit;

// The app's scene against a simulated ION (and a heart-rate strap) in Bluetooth range.
public class BleTests : SceneTest, IDisposable
{
    /// <summary>
    /// The simulated device takes half a second per odor play, which the play test relies on when
    /// it expects refusals while a play is running. InRange is static because a field initializer
    /// cannot call instance members.
    /// </summary>
    private readonly SimulatedIon _ion = InRange(new SimulatedIon(new IonDeviceModel { OdorPlaySeconds = 0.5f }));
    private readonly OdorAsset _pine = new OdorAsset { odorName = "Pine" };

    private static ConnectionManager Cm => ConnectionManager.instance;

    private static SimulatedIon InRange(SimulatedIon ion)
    {
        // The other peripheral is added before the ION, and the search test expects only the ION's
        // row, so the list has to leave the other one out.
        CoreBluetoothManager.SimulatedPeripherals.AddRange(new SimulatedPeripheralModel[] { new OtherPeripheral(), ion });
        return ion;
    }

    void IDisposable.Dispose()
    {
        base.Dispose();
        // The peripheral list is static, so without clearing it a later test would also find the
        // simulated devices of earlier ones.
        CoreBluetoothManager.SimulatedPeripherals.Clear();
    }

    /// <summary>
    /// Byte 1 of each frame is read as its message type, so Received lists the types in the order
    /// the device got them.
    /// </summary>
    private IEnumerable<MessageTypes> Received => _ion.Model.Received.Select(f => (MessageTypes)f[1]);

    /// <summary>Settings, Connect, then the ION's row; returns once the device is ready and the requests and uploads made on connect are answered.</summary>
    private void ConnectFromList()
    {
        Run("tap SettingsButton");
        Run("tap ConnectButton");
        // Gives the scan half a second to find the ION before its row is tapped.
        Run("wait 0.5");
        Run("tap DeviceListItem(Clone)");
        // The connect fails the test if the device is not ready for odor commands within 5
        // seconds; the following 4-second wait is the time given to the traffic that connect
        // starts.
        Assert.True(Player.RunUntil(() => Cm.CanAcceptNextOdorCommand, 5f));
        Run("wait 4");
    }

    [Fact]
    public void SearchListsTheIonOnlyOncePerSearch()
    {
        // Counts scan starts. Tapping Connect twice must start two scans yet leave a single row,
        // so a rescan must not add the same device again.
        int scans = 0;
        Cm.ONBLEStartScan.AddListener(() => scans++);
        Run("tap SettingsButton");
        Run("tap ConnectButton");
        Run("wait 0.5");
        Run("tap ConnectButton");
        Run("wait 0.5");
        string shown = Run("show");
        Assert.Equal(2, scans);
        // Assert.Single fails unless DeviceListContent has exactly one child transform.
        Transform row = Assert.Single(Find("DeviceListContent").transform.Cast<Transform>());
        Assert.Equal("ION-0001", row.GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Contains("DeviceListItem(Clone) [button]", shown);
        // The second peripheral, whose listing would contain "HRM", must not show up.
        Assert.DoesNotContain("HRM", shown);
    }

    [Fact]
    public void TappingTheRowConnectsAndLoadsTheChannelNames()
    {
        bool heldAtConnect = false;
        // Records whether the message queue is paused and the ION has received nothing at the
        // moment OnBLEConnected fires. The connect event must come before any request is sent.
        Cm.OnBLEConnected.AddListener(() => heldAtConnect = MessageQueueManager.IsPaused() && _ion.Model.Received.Count == 0);
        if (UnityEngine.Object.FindObjectOfType<EditableScentManager>(true) == null)
        {
            // The scent editor asks for the names on connect; until it is in the scene, the test asks as it does.
            Cm.OnBLEConnected.AddListener(() => Enumerable.Range(0, 16).ToList().ForEach(i => DeviceStatus.instance.GetChannelData(i)));
        }

        ConnectFromList();
        Assert.True(heldAtConnect);
        Assert.False(Shown("NoConnectionBanner"));
        Assert.Contains("ConnectedDevice \"Connected to ION-0001\"", Run("show"));
        Assert.Equal("ION-0001", PlayerPrefs.GetString("LastIon"));
        // Sixteen name requests, one per channel, whether the scent editor or the listener above
        // sent them.
        Assert.Equal(16, Received.Count(t => t == MessageTypes.CARTRIDGE_SCENT_NAME_REQUEST));
        // The names the app stores must equal the device's, channel by channel.
        Assert.Equal(_ion.Model.ChannelNames, DeviceStatus.instance.channelData.Select(c => c.name));
        Assert.False(Shown("DeviceSearch"));
    }

    [Fact]
    public void DisconnectFromTheAppOrTheDeviceShowsTheBanner()
    {
        // One counter spans both halves. The disconnect from the app must bring it to 1 and the
        // drop from the device side to 2, so each disconnect raises OnBLEDisconnected exactly
        // once.
        int disconnects = 0;
        Cm.OnBLEDisconnected.AddListener(() => disconnects++);
        ConnectFromList();
        Run("tap DisconnectButton");
        // All three conditions must already hold right after the tap, with no wait.
        Assert.True(!Cm.isConnected && disconnects == 1 && Shown("NoConnectionBanner"));

        ConnectFromList();
        Assert.False(Shown("NoConnectionBanner"));
        // Drops the link from the device side. 0.1 s must be enough for the app to notice, show
        // the banner and offer ConnectButton again.
        _ion.Disconnect();
        Run("wait 0.1");
        Assert.True(!Cm.isConnected && disconnects == 2 && Shown("NoConnectionBanner") && Shown("ConnectButton"));
    }

    [Fact]
    public void DisconnectWhileTheConnectIsPendingKeepsTheIonDisconnected()
    {
        Run("tap SettingsButton");
        Run("tap ConnectButton");
        Run("wait 0.5");
        // Connects to the single discovered device directly and disconnects in the same frame,
        // before the connect completes. A second later, neither side may count as connected.
        Cm.ConnectToDevice(Cm.GetDiscoveredDevices().Single().nativeDeviceRef);
        Cm.Disconnect();
        Run("wait 1");
        Assert.False(Cm.isConnected || _ion.IsConnected);
    }

    [Fact]
    public void ADuplicateManagerLeavesTheLiveSessionAlone()
    {
        ConnectFromList();
        // Marks how much traffic the session has seen before two requests are queued. The extra
        // component created with the manager's name must add no frames of its own, so exactly
        // these two requests follow.
        int before = _ion.Model.Received.Count;
        DeviceStatus.instance.GetCartridgeSerial();
        DeviceStatus.instance.GetCartridgeFillDate();
        new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        Run("wait 0.5");
        Assert.Equal(new[] { MessageTypes.CARTRIDGE_SERIAL_REQUEST, MessageTypes.CARTRIDGE_FILL_DATE_REQUEST }, Received.Skip(before));
    }

    [Fact]
    public void BatteryNotificationsSetThePercentAndRaiseBothEvents()
    {
        List<int> seen = new List<int>();
        // The UnityEvent listener stores the percent as it is and the C# event stores it negated,
        // so the list shows which of the two fired and in what order.
        Cm.OnBatteryPercentChanged.AddListener(seen.Add);
        Cm.BatteryPercentChanged += p => seen.Add(-p);
        ConnectFromList();
        _ion.SetBattery(42);
        Run("wait 0.1");
        Assert.Equal(42, Cm.LastBatteryPercent);
        // 87 is the battery level the device reports on connect and 42 the one set afterwards.
        // Each value appears first from OnBatteryPercentChanged and then negated from
        // BatteryPercentChanged.
        Assert.Equal(new[] { 87, -87, 42, -42 }, seen);
    }

    [Fact]
    public void ErrorStatusReachesTheAppASwappedCartridgeShowsItsNamesAndSleepIsWokenBeforeTheNextSend()
    {
        ConnectFromList();
        // An error notification must land in AppManager.Instance.errorData exactly as sent.
        _ion.SetErrors(IonDeviceModel.NoCartridgeError);
        Run("wait 0.1");
        Assert.Equal(new[] { IonDeviceModel.NoCartridgeError }, AppManager.Instance.errorData);
        // Renames all 16 channels ("Fig 1" to "Fig 16") and then clears the errors. Within 2
        // seconds the app must have fetched the new names and show channel n's name on the label
        // Tube n.
        _ion.Model.ChannelNames = Enumerable.Range(1, 16).Select(n => "Fig " + n).ToArray();
        _ion.SetErrors();
        Run("wait 2");
        Assert.Equal(_ion.Model.ChannelNames, Enumerable.Range(1, 16).Select(n => Find("Tube" + n).GetComponentInChildren<TMPro.TMP_Text>(true).text));

        // With the sleep error set, the manager must report the device as sleeping. The next
        // request must be preceded by a DEVICE_SET_STATE frame with payload {1}, after which the
        // version request is answered and both sides count as awake.
        _ion.SetErrors(IonDeviceModel.SleepError);
        Run("wait 0.1");
        Assert.True(Cm.IsDeviceSleeping);
        int before = _ion.Model.Received.Count;
        DeviceStatus.instance.GetDeviceVersion();
        Run("wait 0.5");
        Assert.Equal(new[] { MessageTypes.DEVICE_SET_STATE, MessageTypes.DEVICE_VERSION_REQUEST }, Received.Skip(before));
        Assert.Equal(new byte[] { 1 }, SELDEREXMessage.GetPayload(_ion.Model.Received[before]));
        Assert.Equal("ION-2", DeviceStatus.instance.deviceVersion);
        Assert.False(Cm.IsDeviceSleeping || _ion.Model.Sleeping);
    }

    [Fact]
    public void EachPlayCallSendsOneOdorCommandAndWaitsForReady()
    {
        ConnectFromList();
        // 200.4f must reach the device as byte 200. While that play runs, PlayOdorByte is refused
        // at once and PlayOdorNormalized is still refused 0.2 s in, since each play takes 0.5 s.
        Assert.True(Cm.PlayOdor(_pine, 200.4f));
        Assert.False(Cm.PlayOdorByte(_pine, 9));
        Run("wait 0.2");
        Assert.False(Cm.PlayOdorNormalized(_pine, 1f));
        Assert.True(Player.RunUntil(() => Cm.CanAcceptNextOdorCommand, 1f));
        // A normalized 1f becomes byte 255. Together with the byte 7 play that makes three
        // accepted calls, and the two refused calls must send nothing, hence three
        // ODORANT_COMMANDS frames.
        Assert.True(Cm.PlayOdorNormalized(_pine, 1f));
        Assert.True(Player.RunUntil(() => Cm.CanAcceptNextOdorCommand, 1f));
        Assert.True(Cm.PlayOdorByte(_pine, 7));
        Run("wait 0.1");
        Assert.Equal(new[] { ("Pine", (byte)200), ("Pine", (byte)255), ("Pine", (byte)7) }, _ion.Model.PlayedOdors);
        Assert.Equal(3, Received.Count(t => t == MessageTypes.ODORANT_COMMANDS));
    }

    [Fact]
    public void FormulasUploadOneAfterAnotherAfterConnect()
    {
        ConnectFromList();
        // The three formulas are expected in this order as comma-joined lines: the name, then odor
        // and intensity pairs.
        Assert.Equal(new[] { "Forest Walk,Pine,180,Cedar,120,Grass,60", "Morning Coffee,Coffee,200,Vanilla,80", "Sea Breeze,Ocean,170,Citrus,90,Mint,50" },
            _ion.Model.SavedCsv);
    }

    [Fact]
    public void ALinkLostDuringTheUploadLeavesTheNextSessionsUploadFree()
    {
        Run("tap SettingsButton");
        Run("tap ConnectButton");
        Run("wait 0.5");
        Run("tap DeviceListItem(Clone)");
        // Drops the link as soon as the first of the three formulas has been saved.
        Assert.True(Player.RunUntil(() => _ion.Model.SavedCsv.Count == 1, 5f));
        _ion.Disconnect();
        Run("wait 1");
        ConnectFromList();
        // One formula from the cut session plus all three from the new one makes 4. The new
        // session must upload from the first formula, and nothing left over from the dropped
        // upload may add to it.
        Assert.Equal(4, _ion.Model.SavedCsv.Count);
    }

    [Fact]
    public void AutoConnectsBySavedIdByUniqueNameAndOnDiscovery()
    {
        // Auto-connect by saved identifier, with no name given, must succeed within 2 seconds.
        Assert.True(Cm.BeginBleAutoConnectToDevice(_ion.Identifier, ""));
        Assert.True(Player.RunUntil(() => Cm.isConnected, 2f));
        Cm.Disconnect();

        // Matching by name must ignore case, since "ion-0001" has to reach "ION-0001". The asserts
        // require this connect to be not yet done after 1 second but done within the next one.
        Assert.True(Cm.BeginBleAutoConnectToDevice("", "ion-0001"));
        Run("wait 1");
        Assert.False(Cm.isConnected);
        Assert.True(Player.RunUntil(() => Cm.isConnected, 1f));
        Assert.Equal("ION-0001", Cm.GetDeviceName());
        Cm.Disconnect();

        // With an OSPairTest component in the scene, tapping Connect alone must end in a
        // connection, without any row being tapped.
        new GameObject("OSPairTest").AddComponent<OSPairTest>();
        Run("tap SettingsButton");
        Run("tap ConnectButton");
        Assert.True(Player.RunUntil(() => Cm.isConnected, 2f));
    }

    [Fact]
    public void CodecReassemblesSplitRepliesAndSkipsNoiseAndBadChecksums()
    {
        byte[] reply = SELDEREXMessage.CreateMessage(MessageTypes.CARTRIDGE_SCENT_NAME_RESPONSE, 9, "Cedarwood");
        // A copy of the reply with one bit of byte 4 flipped, which must fail its checksum.
        byte[] bad = (byte[])reply.Clone();
        bad[4] ^= 1;
        List<(string, int)> names = new List<(string, int)>();
        UnityEngine.Events.UnityAction<string, int> onName = (n, c) => names.Add((n, c));
        SELDEREXMessage.OnScentNameReceived.AddListener(onName);
        // The stream is 2 noise bytes, the damaged frame, then the good reply twice. It is fed in
        // 7-byte slices so frames arrive split across calls, and exactly two names must come out.
        byte[] stream = new byte[] { 1, 2 }.Concat(bad).Concat(reply).Concat(reply).ToArray();
        for (int at = 0; at < stream.Length; at += 7)
        {
            SELDEREXMessage.ReceiveMessage(stream.Skip(at).Take(7).ToArray());
        }

        // The event is static, so the listener is removed before the assert to keep it out of
        // later tests even if the assert fails.
        SELDEREXMessage.OnScentNameReceived.RemoveListener(onName);
        Assert.Equal(new[] { ("Cedarwood", 9), ("Cedarwood", 9) }, names);
    }

    [Fact]
    public void QueueSendsOneFrameAtATimeAndMovesOnAfterASecondWithoutReply()
    {
        ConnectFromList();
        // The sleep error goes straight into the model, with no notification. The test then
        // expects the serial request to stay unanswered.
        _ion.Model.Errors.Add(IonDeviceModel.SleepError);
        int before = _ion.Model.Received.Count;
        DeviceStatus.instance.GetCartridgeSerial();
        DeviceStatus.instance.GetCartridgeFillDate();
        Run("wait 0.5");
        Assert.Equal(new[] { MessageTypes.CARTRIDGE_SERIAL_REQUEST }, Received.Skip(before));
        _ion.Model.Errors.Clear();
        // 0.5 s plus 0.7 s passes the one-second wait for a reply. The queue must then give up on
        // the serial request and send the fill date request, which is answered while the serial
        // stays empty.
        Run("wait 0.7");
        Assert.Equal(MessageTypes.CARTRIDGE_FILL_DATE_REQUEST, Received.Last());
        Assert.Equal(("", "2026-01-15"), (DeviceStatus.instance.cartridgeSerial, DeviceStatus.instance.cartridgeFillDate));
    }
}
