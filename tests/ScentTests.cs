/*
 * Covers creating, editing, zeroing, deleting, importing, previewing and adding scents, using a
 * simulated device whose odor plays last 0.1 seconds so that previews finish quickly. The
 * constructor adds that device to the simulated peripherals, Dispose clears them after the base
 * teardown, and Connect pairs with the device through Settings. CreateScent drives the editor with
 * slider levels given in percent. SavedFile parses UserScenes.dat with SaveData, so the tests read
 * scents back from disk rather than from memory. Played aliases the device model's record of
 * (odor, intensity) commands, which tests clear between phases so that they count only the later
 * plays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IonSimulator;
using SELDEREX.Data;
using SELDEREXTechnology.CoreBluetooth;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The scent editor and the scent lists, against the simulated ION.
public class ScentTests : SceneTest, IDisposable
{
    private readonly SimulatedIon _ion = new SimulatedIon(new IonDeviceModel { OdorPlaySeconds = 0.1f });

    public ScentTests()
    {
        CoreBluetoothManager.SimulatedPeripherals.Add(_ion);
    }

    void IDisposable.Dispose()
    {
        base.Dispose();
        CoreBluetoothManager.SimulatedPeripherals.Clear();
    }

    private List<SavedFormula> SavedFile() => SavedFile(DataPath);

    /// <summary>
    /// Parses the file as the app's save data and returns only its scent list; File.ReadAllText
    /// throws if the file has not been written yet.
    /// </summary>
    internal static List<SavedFormula> SavedFile(string dataPath)
    {
        SaveData data = new SaveData();
        data.LoadFromJson(File.ReadAllText(Path.Combine(dataPath, "UserScenes.dat")));
        return data.UserScents;
    }

    private List<(string, byte)> Played => _ion.Model.PlayedOdors;

    private void Connect()
    {
        Run("tap SettingsButton");
        Run("tap ConnectButton");
        Run("wait 0.5");
        Run("tap DeviceListItem(Clone)");
        Run("wait 2");
        Run("tap SettingsBack");
    }

    /// <summary>Scents, New scent, name and channel levels (as "tube level" pairs), Save, Back.</summary>
    private void CreateScent(string name, params (int Tube, int Level)[] levels)
    {
        Run("tap Scents");
        Run("tap NewScent");
        Run("type ScentName " + name);
        foreach ((int tube, int level) in levels)
        {
            Run($"set Tube{tube} {level}");
        }
        Run("tap SaveScent");
        Run("tap ScentEditorBack");
        // Lets the scent list rebuild so that the new row can be tapped by name.
        Run("wait 1");
    }

    private Slider Tube(int n) => Find("Tube" + n).GetComponent<Slider>();

    [Fact]
    public void CreateSavesNameLevelsSendRateAndBurstsAndAnEmptyNameSavesNothing()
    {
        Run("tap Scents");
        Run("tap NewScent");
        // A fresh formula has untouched rows, so tube 5's preview button is disabled.
        Assert.Contains("Tube5Preview \"Preview\" [button, disabled]", Run("show"));
        // Saving with no name writes no scent.
        Run("tap SaveScent");
        Assert.Empty(SavedDataManager.Instance.UserScents);
        Run("type ScentName Rose");
        Run("set Tube1 50");
        Run("set Tube2 34");
        Run("type Tube3Intensity 72.5");
        Run("type Tube3Note soft");
        // Levels land on steps of ten: 34 shows as 30%, and 72.5 typed reads back as 70 with the
        // slider moved to match.
        Assert.Equal(("30%", "70", 70f), (Find("Tube2Percent").GetComponent<TMP_Text>().text, Find("Tube3Intensity").GetComponent<TMP_InputField>().text, Tube(3).value));
        // With three channels already set, the fourth slider is locked.
        Assert.False(Tube(4).interactable);
        Assert.Contains("Tube2Preview \"Preview\" [button]", Run("show"));
        Run("type SendRate 0.5");
        Run("type BurstCount 3");
        Run("tap SaveScent");

        SavedFormula saved = Assert.Single(SavedFile());
        Assert.Equal(("Rose", 0.5f, 3f), (saved.name, saved.SendRateInternal, saved.BurstCountInternal));
        // Stored intensities use a 0 to 255 scale: 50% gives 127, 30% gives 76 and 70% gives 178.
        Assert.Equal(new[] { 127, 76, 178 }, saved.formulaDataList.Take(3).Select(f => f.intensity));
        Assert.Equal("soft", saved.formulaDataList[2].notes);
        // A saved formula lists all 16 channels, zeros included, and the analytics event counts
        // the same 16.
        Assert.Equal(16, saved.formulaDataList.Count(f => f.odor.StartsWith("Scent ")));
        Assert.Contains("customScentCreated scentName=Rose, odorCount=16", QuariraAnalyticsService.RecordedEvents);
        Run("tap ScentEditorBack");
        Assert.Contains("ScentTitle \"Rose\"", Run("show"));
    }

    [Fact]
    public void EditLoadsTheScentAndSaveOverwritesItUnderItsNewName()
    {
        CreateScent("Rose", (1, 50), (4, 20));
        CreateScent("Fig", (2, 10));
        Run("tap \"Edit Rose\"");
        // Editing an existing scent shows Delete in place of the spacer used for new ones.
        Assert.True(Shown("ScentEditorDelete") && !Shown("ScentEditorSpacer"));
        Assert.Equal("Rose", Find("ScentName").GetComponent<TMP_InputField>().text);
        // Sliders read back the stored level as a percentage: 127/255 of 100 is about 49.8, and
        // 51/255 of 100 is 20.
        Assert.Equal((127 / 255f * 100, 51 / 255f * 100, 0f), (Tube(1).value, Tube(4).value, Tube(2).value));
        Run("type ScentName Wild Rose");
        Run("set Tube4 0");
        Run("tap SaveScent");
        // The renamed scent replaces Rose instead of adding a copy, and it now comes after Fig in
        // the file.
        Assert.Equal(new[] { "Fig", "Wild Rose" }, SavedFile().Select(s => s.name));
        // Setting tube 4 to zero leaves tube 1's 127 as the only non-zero level.
        Assert.Equal(new[] { 127 }, SavedFile()[1].formulaDataList.Where(f => f.intensity > 0).Select(f => f.intensity));
    }

    [Fact]
    public void EditorRowAndTubePreviewsPlayOnTheDeviceOneAfterAnother()
    {
        Connect();
        Run("tap Scents");
        Run("tap NewScent");
        Run("set Tube1 50");
        Run("set Tube3 100");
        Run("tap PreviewScent");
        Run("wait 0.5");
        // The editor preview plays each set channel in channel order, tube 1 at 50% as 127 and
        // then tube 3 at 100% as 255, under the names the simulated device reports.
        Assert.Equal(new[] { ("Lavender", (byte)127), ("Pine", (byte)255) }, Played);
        Played.Clear();
        // A tube's own preview plays just that channel, and the device's log line comes back
        // through Run's captured output.
        Assert.Contains("[ION-0001] plays Pine at intensity 255", Run("tap Tube3Preview"));
        Run("type ScentName Rose");
        Run("tap SaveScent");
        Run("tap ScentEditorBack");
        Run("wait 1");
        Played.Clear();
        Run("tap \"Preview Rose\"");
        // The first row tap starts playback and swaps to the playing icon; after the second tap
        // the play icon returns.
        Assert.True(Shown("PlayingIcon") && !Shown("PlayIcon"));
        Run("tap \"Preview Rose\"");
        Run("wait 1");
        Assert.True(Shown("PlayIcon"));
        Run("set MyScentsToggle false");
        Run("tap \"Preview Rose\"");
        Run("wait 1");
        // Played was cleared before the row taps, so 4 counts every odor sent for the My Scents
        // and library previews of Rose.
        Assert.Equal(4, Played.Count);
    }

    [Fact]
    public void SliderLabelsColoursAndChannelOdorsFollowTheDevice()
    {
        Connect();
        // Tube labels and the playback manager's odor assets take the connected device's 16
        // channel names, in channel order.
        Assert.Equal(_ion.Model.ChannelNames, Enumerable.Range(1, 16).Select(n => Tube(n).transform.Find("Tube Name Text").GetComponent<TMP_Text>().text));
        Assert.Equal(_ion.Model.ChannelNames, ScentPlaybackManager.Instance.coreOdorAssets.Select(a => a.odorName));
        Assert.All(Enumerable.Range(1, 16), n => Assert.Equal(Color.white, Tube(n).GetComponentInChildren<MPUIKIT.MPImageBasic>(true).color));

        // An edit of a scent whose odors are not in channel order moves the rows; a reconnect labels them by channel still.
        File.WriteAllText(Path.Combine(DataPath, "mix.csv"), "Mix, Pine, 200, Lavender, 100");
        Run("tap Scents");
        Run("set MyScentsToggle false");
        ConsoleHost.QueueAnswer(Path.Combine(DataPath, "mix.csv"));
        Run("tap ImportScent");
        Run("set MyScentsToggle true");
        Run("tap \"Edit Mix\"");
        Run("tap SaveScent");
        Run("tap ScentEditorBack");
        Run("wait 1");
        Run("tap Home");
        Run("wait 1");
        Run("tap SettingsButton");
        // Disconnecting and connecting again makes the sliders get their labels afresh.
        Run("tap DisconnectButton");
        Run("tap ConnectButton");
        Run("wait 0.5");
        Run("tap DeviceListItem(Clone)");
        Run("wait 2");
        Assert.Equal(_ion.Model.ChannelNames, Enumerable.Range(1, 16).Select(n => Tube(n).transform.Find("Tube Name Text").GetComponent<TMP_Text>().text));
    }

    [Fact]
    public void ZeroClearsTheSlidersAndBackStartsAFreshFormula()
    {
        Run("tap Scents");
        Run("tap NewScent");
        Run("type ScentName Rose");
        Run("set Tube1 50");
        Run("set Tube2 20");
        Run("tap ZeroScent");
        Assert.True(Tube(1).value == 0 && Tube(2).value == 0);
        Run("set Tube2 20");
        Run("tap PreviewScent");
        // Back throws away the formula in progress: the editor's formula object is replaced by an
        // empty one, the sliders drop to 0 and the name field is cleared.
        SavedFormula before = EditableScentManager.Instance._savedFormula;
        Run("tap ScentEditorBack");
        SavedFormula fresh = EditableScentManager.Instance._savedFormula;
        Assert.True(fresh != before && fresh.formulaDataList.Count == 0 && Tube(2).value == 0);
        Assert.Equal("", Find("ScentName").GetComponent<TMP_InputField>().text);
    }

    [Fact]
    public void DeleteAsksThenRemovesTheScentFromTheListAndTheFile()
    {
        CreateScent("Rose", (1, 50));
        CreateScent("Fig", (2, 10));
        Run("set MyScentsToggle false");
        // Deleting from the library view waits for confirmation in a modal before the row goes.
        Run("tap \"Delete Rose\"");
        Assert.True(Shown("DiscardScentModal"));
        Run("tap ConfirmDeleteScent");
        Assert.False(Shown("DiscardScentModal"));
        Assert.DoesNotContain("Rose", Run("show"));
        // Restarting shows that the deletion reached the file and not just the list.
        Restart();
        Assert.Equal("Fig", Assert.Single(SavedFile()).name);
    }

    [Fact]
    public void AddOnPresetMyScentAndLibraryRowsPutsBlocksOnTheTimeline()
    {
        CreateScent("Rose", (1, 50));
        // The same scent is added from My Scents and again from the full list, then a preset is
        // added, giving three blocks in tap order.
        Run("tap \"Add Rose\"");
        Run("set MyScentsToggle false");
        Run("tap \"Add Rose\"");
        Run("tap \"Add Forest Walk\"");
        Assert.Equal(new[] { "Rose", "Rose", "Forest Walk" }, ScentPlaybackManager.Instance.scentTimeline.GetScentBlocks().Select(b => b.timedOdor.formula.name));
    }

    [Fact]
    public void RowPreviewAndAddFollowTheScentsOwnRateAndBurstsAndAnImportedScentEditsLikeANewOne()
    {
        Connect();
        // Import from a .odor file that the test expects to yield one scent, Forest, using Pine at
        // 200.
        File.WriteAllText(Path.Combine(DataPath, "f.odor"), "Pack\n1\nForest\nPine, 200\n");
        Run("tap Scents");
        Run("set MyScentsToggle false");
        ConsoleHost.QueueAnswer(Path.Combine(DataPath, "f.odor"));
        Run("tap ImportScent");
        Run("set MyScentsToggle true");
        Assert.DoesNotContain("Exception", Run("tap \"Edit Forest\"") + Run("wait 1"));
        Run("tap ScentEditorBack");
        Run("wait 1");
        Run("tap NewScent");
        Run("set Tube1 50");
        // Three bursts of a one-channel scent give three plays within four seconds.
        Run("type BurstCount 3");
        Run("tap PreviewScent");
        Run("wait 4");
        Assert.Equal(3, Played.Count);
        Played.Clear();
        Run("tap ScentEditorBack");
        Run("wait 1");
        Run("tap \"Preview Forest\"");
        Run("wait 4");
        Run("tap \"Add Forest\"");
        // After the clear, the Forest row preview and its Add together send one odor command, Pine
        // at 200, and the new timeline block lasts 1 second.
        Assert.Equal(("Pine", (byte)200), Assert.Single(Played));
        Assert.Equal(1f, ScentPlaybackManager.Instance.scentTimeline.GetScentBlocks().Single().timedOdor.duration);
    }

    [Fact]
    public void SaveDuringTheEditorPreviewKeepsItPlayingAndATypedValueMovesNoLockedSlider()
    {
        Connect();
        Run("tap Scents");
        Run("tap NewScent");
        Run("type ScentName Tri");
        Run("set Tube1 50");
        Run("set Tube2 50");
        Run("set Tube3 50");
        Run("type Tube4Intensity 40");
        Run("type BurstCount 2");
        Run("tap PreviewScent");
        // Saving while the preview runs must neither throw nor stop it: three channels times two
        // bursts give six plays.
        Assert.DoesNotContain("Exception", Run("tap SaveScent") + Run("wait 3"));
        Assert.Equal(6, Played.Count);
        // The 40 typed for the locked fourth tube is ignored, so only three levels are saved.
        Assert.Equal(3, SavedFile()[0].formulaDataList.Count(f => f.intensity > 0));
    }
}
