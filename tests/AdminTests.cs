/*
 * Drives the admin app's scene through console commands against one simulated ION, whose model
 * records every frame it receives and holds the channel values. Each test registers a fresh model
 * as a simulated peripheral, then resets the player and builds a new scene. Helpers look objects
 * up by name, read their text or field contents, and turn the frames the model received into
 * command bytes, so tests can check exactly which writes a screen sent. Connect and OpenMfg chain
 * the taps and waits that later tests build on.
 */
using System;
using System.Linq;
using IonSimulator;
using SELDEREX;
using SELDEREXTechnology.CoreBluetooth;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The admin app's scene (main menu, screens, manufacturing tools) against the simulated ION.
public class AdminTests : TestHost, IDisposable
{
    /// <summary>
    /// Shared with the SimulatedIon, so tests can read both the values it stores and the frames it
    /// received.
    /// </summary>
    private readonly IonDeviceModel _ion = new IonDeviceModel();
    private GameObject _root;

    public AdminTests()
    {
        CoreBluetoothManager.SimulatedPeripherals.Add(new SimulatedIon(_ion));
        Launch(true);
    }

    void IDisposable.Dispose()
    {
        base.Dispose();
        // The peripheral list is static, so it is emptied after each test; otherwise the next test
        // would also see this model.
        CoreBluetoothManager.SimulatedPeripherals.Clear();
    }

    private void Launch(bool internalApp)
    {
        Player.Reset();
        // Replaces _root, so Find then searches only the newest scene.
        _root = AdminAppScene.Build();
        DeviceStatus.instance.internalApp = internalApp;
        // The short wait lets the new scene run before the first command.
        Run("wait 0.1");
    }

    /// <summary>One console command; returns what it and the app printed.</summary>
    private static string Run(string command) => Capture(() => ConsoleHost.Execute(command));

    /// <summary>
    /// Inactive objects are included and the first match in hierarchy order wins; a missing name
    /// throws from First and fails the test.
    /// </summary>
    private GameObject Find(string name) => _root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    private bool Shown(string name) => Find(name).activeInHierarchy;

    private string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

    private string Field(string name) => Find(name).GetComponent<TMP_InputField>().text;

    /// <summary>
    /// Skips the frames received before count and keeps the second byte of each frame, which tests
    /// compare with IonDeviceModel's command constants.
    /// </summary>
    private byte[] SentSince(int count) => _ion.Received.Skip(count).Select(f => f[1]).ToArray();

    /// <summary>Connect, Ble, the ION's row, until the overlay has loaded the channel names.</summary>
    private void Connect()
    {
        Run("tap Connect");
        Run("tap Ble");
        Run("wait 1");
        Run("tap DeviceListItem(Clone)");
        // Allows up to five seconds of play for the overlay to finish; a false result fails the
        // calling test.
        Assert.True(Player.RunUntil(() => Shown("Screen_CESDemo"), 5f));
    }

    private void OpenMfg(string panel)
    {
        Connect();
        Run("tap MFG");
        Run("tap " + panel);
        // Gives the panel time to read its values from the device before tests check them.
        Run("wait 2");
    }

    [Fact]
    public void MainMenuFollowsTheConnectionAndHidesInternalScreens()
    {
        string menu = Run("show");
        Assert.Contains("Connect \"CONNECT\" [button]", menu);
        Assert.Contains("Device_Status \"DEVICE STATUS\" [button, disabled]", menu);
        Assert.Contains("MFG \"MFG\" [button, disabled]", menu);
        Assert.Equal(new Color(1f, 0.8f, 0.4f), Find("MFG").GetComponent<Image>().color);
        Connect();
        menu = Run("show");
        Assert.Contains("Connect \"DISCONNECT\" [button]", menu);
        Assert.Contains("Device_Status \"DEVICE STATUS\" [button]", menu);
        Run("tap Device_Status");
        Assert.True(Shown("Screen_Device_Status") && !Shown("Screen_CESDemo"));
        Assert.Equal("Connected to ION-0001", Text("ConnectedDevice"));
        Assert.Contains("OpenURL: https://docs.vendor.example/software-license/#privacy-policy-ion-admin-app", Run("tap Privacy_Policy"));
        Run("tap Connect");
        Run("wait 0.1");
        Assert.False(ConnectionManager.instance.isConnected);
        Assert.Contains("Device_Status \"DEVICE STATUS\" [button, disabled]", Run("show"));

        // Rebuilds the scene as the non-internal app: the status button stays and the
        // manufacturing entry is hidden.
        Launch(false);
        Assert.True(Shown("Device_Status") && !Shown("MFG"));
    }

    [Fact]
    public void ConnectFlowShowsTheDemoScreenOnceTheChannelNamesArrive()
    {
        Run("tap Connect");
        Assert.True(Shown("Screen_Connect") && Shown("SerialButton"));
        Run("tap Ble");
        Run("wait 1");
        Assert.True(Shown("Screen_Ble") && Shown("DeviceListItem(Clone)"));
        Run("tap DeviceListItem(Clone)");
        Assert.True(Player.RunUntil(() => Shown("Screen_CESDemo"), 5f));
        Assert.Equal(_ion.ChannelNames, DeviceStatus.instance.channelData.Select(c => c.name));
        Run("wait 1");
        Assert.False(Shown("DeviceSearch"));
    }

    [Fact]
    public void GeneralWritesOnlyChangedFieldsAndReadsThemBack()
    {
        OpenMfg("General");
        Assert.Equal("ION2-ION-2-SN-0001", Text("IonName"));
        Assert.Equal("2.4.1", Text("FirmwareVersion"));
        Assert.Equal(new[] { "SN-0001", "ION-2", "CART-0001", "2026-01-15" }, new[] { "IonSerial", "DeviceVersion", "CartridgeSerial", "FillDate" }.Select(Field));
        int before = _ion.Received.Count;
        Run("type IonSerial SN-0042");
        Run("type FillDate 2026-03-01");
        Run("tap SubmitGeneral");
        Run("wait 2");
        // Only the two edited fields are written, the serial first and then the fill date;
        // unchanged fields send nothing.
        Assert.Equal(new[] { IonDeviceModel.SetSerial, IonDeviceModel.SetFillDate }, SentSince(before));
        Run("tap General");
        Run("wait 2");
        // Reopening General reads the stored values back, so the name now ends with the new
        // serial.
        Assert.Equal(("ION2-ION-2-SN-0042", "2026-03-01"), (Text("IonName"), Field("FillDate")));
        Run("tap SubmitGeneral");
        // Submitting with nothing changed reports this message instead of writing.
        Assert.True(Player.RunUntil(() => Text("SearchMessage") == "There are no updates!", 1f));
        Run("wait 1.5");
        Assert.False(Shown("DeviceSearch"));
    }

    [Fact]
    public void SetDefaultsResetsTheSixteenChannelsWithProgress()
    {
        OpenMfg("General");
        Run("tap SetDefaults");
        // Waits up to ten seconds for the progress message of tube 15 before checking the model.
        Assert.True(Player.RunUntil(() => Text("SearchMessage") == "Tube 15 calibrate: 0", 10f));
        Run("wait 1");
        Assert.Equal(Enumerable.Range(1, 16).Select(i => "Scent " + i), _ion.ChannelNames);
        // Every channel ends with one shared value each for frequency, tMaxT, burst count and
        // sMaxT.
        Assert.Equal((256000, 10000, 0, 100), (_ion.Frequencies.Distinct().Single(), _ion.TMaxT.Distinct().Single(), _ion.BurstCounts.Distinct().Single(), _ion.SMaxT.Distinct().Single()));
        Assert.False(Shown("DeviceSearch"));
    }

    [Fact]
    public void FrequencySendsValuesInRangeAndFillsTheDefault()
    {
        OpenMfg("Frequency");
        Assert.Equal(_ion.ChannelNames, Enumerable.Range(1, 16).Select(i => Text("ScentName" + i)));
        Assert.Equal("108000", Field("Freq16"));
        int before = _ion.Received.Count;
        Run("type Freq1 300000");
        // A non-integer entry for channel 3.
        Run("type Freq3 300000.5");
        Run("tap SubmitFrequency");
        Run("wait 2");
        // All channel values go out in a single SetFrequency frame.
        Assert.Equal(new[] { IonDeviceModel.SetFrequency }, SentSince(before));
        Assert.Equal(("256000", "256000"), (Field("Freq2"), Field("Freq3")));
        Assert.False(Shown("DeviceSearch"));
        Run("tap Frequency");
        Run("wait 3");
        // Reading from the device again shows channel 1 at 300000 and channel 2 at 108000.
        Assert.Equal(("300000", "108000"), (Field("Freq1"), Field("Freq2")));

        Run("tap ToggleDefault");
        // While open, the default block replaces the per-scent list.
        Assert.True(Shown("Block") && !Shown("Scents"));
        Run("type DefaultFrequency 333000");
        Run("tap SetDefaultFrequency");
        Run("tap ToggleDefault");
        Assert.True(Shown("Scents") && Enumerable.Range(1, 16).All(i => Field("Freq" + i) == "333000"));
    }

    [Fact]
    public void TubeLevelsShowARandomLevelFrom75To100()
    {
        Connect();
        Run("tap Device_Status");
        // Each of the sixteen sliders must lie between 75 and 100 inclusive.
        Assert.All(Enumerable.Range(1, 16), i => Assert.InRange(Find("TubeLevel" + i).GetComponent<Slider>().value, 75f, 100f));
    }
}
