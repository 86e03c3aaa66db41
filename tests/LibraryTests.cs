/*
 * Drives scene cards in the app. It covers browsing Explore and My Scenes, playing a scene on a
 * simulated ION, bookmarking, publishing, deleting, sharing and re-importing an .omf, resetting
 * the library with a PIN, and exporting by name. Scene builds a user OMD on the bundled forest
 * video with one Rose timed odor. Saved stores scenes through SavedDataManager and writes the JSON
 * data before restarting. Several tests restart and then read UserScenes.dat to check that a
 * change was written. Dispose empties the static peripheral list that the play test adds to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IonSimulator;
using SELDEREX;
using SELDEREX.Data;
using SELDEREXTechnology.CoreBluetooth;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Scene cards: browse, play on the ION, bookmark, publish, delete, share and import, reset, export.
public class LibraryTests : SceneTest, IDisposable
{
    private const string Media = "forest";

    void IDisposable.Dispose()
    {
        base.Dispose();
        CoreBluetoothManager.SimulatedPeripherals.Clear();
    }

    private static SavedDataManager Data => SavedDataManager.Instance;

    /// <summary>A user scene on the bundled "forest" video, its media file in the data folder, Rose at 0 s.</summary>
    private OMD Scene(string name, CategoryType category = CategoryType.none, bool published = false)
    {
        // A file has to exist at the media path, and sharing packs it into the .omf.
        string file = Path.Combine(DataPath, Media + ".mp4");
        File.WriteAllText(file, "video");
        TimedOdor odor = new TimedOdor { formula = new SavedFormula { name = "Rose", formulaDataList = new List<FormulaData> { new FormulaData("Rose", 255) } }, duration = 1f };
        return new OMD(name, new List<TimedOdor> { odor }, SELDEREX.MediaType.Video, category, "03/01/2026", Media, ".mp4", file, published, "Ada", null, true);
    }

    /// <summary>Saves the scenes (the last is the newest) and starts the app on them.</summary>
    private void Saved(params OMD[] scenes)
    {
        foreach (OMD scene in scenes)
        {
            Data.SaveOMDToLibrary(scene);
        }

        Data.SaveJsonData();
        Restart();
    }

    /// <summary>Taps a navigation button and lets the panels finish sliding.</summary>
    private void Go(string button)
    {
        Run("tap " + button);
        Run("wait 1");
    }

    /// <summary>
    /// Read as raw text, so tests check stored fields by substring.
    /// </summary>
    private string SavedFile() => File.ReadAllText(Path.Combine(DataPath, "UserScenes.dat"));

    [Fact]
    public void MyScenesListNewestFirstAndExploreTheBrandedThenThePublished()
    {
        // Old is saved first, so New is the newest, and only New is published.
        Saved(Scene("Old"), Scene("New", CategoryType.MetaMemory, true));
        string explore = Run("show");
        // Explore must show the branded Forest Trail and Morning Focus before the published New,
        // and must not show the unpublished Old at all.
        Assert.Matches("SceneTitle \"Forest Trail\"(.|\\n)*SceneTitle \"Morning Focus\"(.|\\n)*SceneTitle \"New\"", explore);
        Assert.Contains("Author \"PriviLia\"", explore);
        Assert.DoesNotContain("\"Old\"", explore);
        Go("Scenes");
        string mine = Run("show");
        // My Scenes lists New first, with its category shown as Memory Boosting, then Old.
        Assert.Matches("SceneTitle \"New\"\\n.*Category\\n.*CategoryText \"Memory Boosting\"\\n.*SceneDate \"03/01/2026\"(.|\\n)*Author \"Ada\"(.|\\n)*SceneTitle \"Old\"\\n.*SceneDate", mine);
        Run("tap \"SceneOptions Old\"");
        Run("tap \"EditScene Old\"");
        // Newest-first order puts Old at index 1, the index the editor must receive.
        Assert.True(TimelineManager.Instance.isEditingScene && TimelineManager.Instance.indexToEdit == 1);
    }

    [Fact]
    public void PlayOpensTheFullScreenPlayerAndTheIonGetsTheScentsAtTheirTimes()
    {
        SimulatedIon ion = new SimulatedIon(new IonDeviceModel { OdorPlaySeconds = 0.5f });
        CoreBluetoothManager.SimulatedPeripherals.Add(ion);
        Go("SettingsButton");
        Run("tap ConnectButton");
        Run("wait 0.5");
        Run("tap DeviceListItem(Clone)");
        // Waits until the ION can take odor commands before the scene starts.
        Assert.True(Player.RunUntil(() => ConnectionManager.instance.CanAcceptNextOdorCommand, 5f));
        Go("SettingsBack");

        Run("tap \"PlayScene Forest Trail\"");
        Assert.Contains("NowPlaying \"Forest Trail\"", Run("show"));
        Assert.Equal(Media, MediaPlaybackManager.Instance.GetVideoPlayer().clip.name);
        Assert.True(MediaPlaybackManager.Instance.GetVideoPlayer().isPlaying);
        Run("wait 1");
        // One second in, only Pine has played, and within the next 4 seconds the device must log
        // Rain.
        Assert.Equal(new[] { "Pine" }, ion.Model.PlayedOdors.Select(o => o.Odor));
        Assert.Contains("[ION-0001] plays Rain", Run("wait 4"));
        Run("tap CloseFullscreen");
        Assert.False(Shown("FullscreenPlayer") || MediaPlaybackManager.Instance.GetVideoPlayer().isPlaying);
    }

    [Fact]
    public void BookmarkAddsTheSceneToBookmarksAndAgainRemovesIt()
    {
        // The icon is read once and checked again after going Home, so the card on the home screen
        // must follow changes made in the Bookmarks tab.
        Image icon = Find("BookmarkScene Forest Trail").GetComponentInChildren<Image>();
        Run("tap \"BookmarkScene Forest Trail\"");
        Assert.Equal("Bookmarked", icon.sprite.name);
        Run("tap \"BookmarkScene Forest Trail\"");
        Assert.Equal("NotBookmarked", icon.sprite.name);
        Assert.Empty(Data.BookmarkedScenes);

        Run("tap \"BookmarkScene Forest Trail\"");
        Go("Scenes");
        Go("BookmarksTab");
        Assert.Contains("SceneTitle \"Forest Trail\"", Run("show"));
        Run("tap \"SceneOptions Forest Trail\"");
        // Removing the bookmark from the options modal must leave the Bookmarks tab empty.
        Run("tap \"ModalBookmark Forest Trail\"");
        Assert.DoesNotContain("SceneTitle", Run("show"));
        Go("Home");
        Assert.Equal("NotBookmarked", icon.sprite.name);
        Assert.Empty(Data.BookmarkedScenes);
    }

    [Fact]
    public void PublishMarksTheSceneGreysTheButtonAndShowsItInExplore()
    {
        Saved(Scene("Mine"));
        Go("Scenes");
        Run("tap \"SceneOptions Mine\"");
        Run("tap \"PublishScene Mine\"");
        // The button must read PUBLISHED and be disabled. After a restart, the file must hold
        // IsPublished true and the button must stay the same.
        Assert.Contains("PublishScene Mine \"PUBLISHED\" [button, disabled]", Run("show"));
        Go("Home");
        Assert.Contains("SceneTitle \"Mine\"", Run("show"));
        Restart();
        Assert.Contains("\"IsPublished\":true", SavedFile());
        Go("Scenes");
        Run("tap \"SceneOptions Mine\"");
        Assert.Contains("PublishScene Mine \"PUBLISHED\" [button, disabled]", Run("show"));
    }

    [Fact]
    public void DeleteAsksThenRemovesTheSceneEverywhereAndFromTheFile()
    {
        // The scene is bookmarked as well as saved and published. Delete must therefore clear it
        // from My Scenes, the bookmarks, Explore and, after a restart, the file.
        Data.SaveBookmark(Scene("Mine"));
        Saved(Scene("Mine", CategoryType.none, true));
        Go("Scenes");
        Run("tap \"SceneOptions Mine\"");
        Run("tap \"DeleteScene Mine\"");
        // Until the modal is confirmed, the scene must still be in My Scenes.
        Assert.True(Shown("DeleteSceneModal"));
        Assert.Single(Data.MyScenes);
        Run("tap ConfirmDelete");
        Assert.False(Shown("DeleteSceneModal"));
        Assert.Empty(Data.MyScenes);
        Assert.Empty(Data.BookmarkedScenes);
        Assert.DoesNotContain("SceneTitle", Run("show"));
        Go("Home");
        Assert.DoesNotContain("\"Mine\"", Run("show"));
        Restart();
        Assert.DoesNotContain("Mine", SavedFile());
    }

    [Fact]
    public void ShareWritesAnOmfThatAddSceneImportsBack()
    {
        Saved(Scene("Mine"));
        string omf = Path.Combine(DataPath, "Mine.omf");
        Go("Scenes");
        ConsoleHost.QueueAnswer(omf);
        Run("tap \"ShareScene Mine\"");
        using (ZipArchive zip = ZipFile.OpenRead(omf))
        {
            // The .omf is a zip holding the .omd and the media file. Entries are sorted ordinally
            // so the comparison does not depend on archive order.
            Assert.Equal(new[] { "Mine.omd", Media + ".mp4" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        }

        // Emptying My Scenes in memory makes the single scene after AddScene the imported one.
        Data.MyScenes.Clear();
        ConsoleHost.QueueAnswer(omf);
        Run("tap AddScene");
        OMD imported = Assert.Single(Data.MyScenes);
        // The import unpacks into ImportedContent/<scene name> under the data folder, and the
        // scene's media directory points at that copy.
        Assert.Equal(Path.Combine(DataPath, "ImportedContent", "Mine"), Path.GetFullPath(imported.MediaDirectory));
        Assert.True(File.Exists(imported.GetDirectory()));
        Assert.Equal("Rose", imported.TimedOdors.Single().formula.name);
        Assert.Contains("SceneTitle \"Mine\"", Run("show"));
        Assert.Contains("ImportedContent", SavedFile());
    }

    [Fact]
    public void ResetNeedsThePinAndContentThenEmptiesTheLibraryBeforeItIsWritten()
    {
        Data.SaveScentToUserLibrary(new SavedFormula { name = "Rose" });
        Data.SaveBookmark(Scene("Mine"));
        Data.SaveOMDToLibrary(Scene("Mine"));
        // Saving to the library without SaveJsonData leaves the file unwritten. Reset is therefore
        // the first write, and it must produce empty lists.
        Assert.False(File.Exists(Path.Combine(DataPath, "UserScenes.dat")));
        Go("SettingsButton");
        Run("type ResetPin 1111");
        Run("tap ResetData");
        // A wrong PIN shows WrongPin and leaves the scene in place.
        Assert.True(Shown("WrongPin"));
        Assert.Single(Data.MyScenes);
        Run("type ResetPin 6878");
        Run("tap ResetData");
        Assert.Empty(Data.MyScenes.Concat(Data.BookmarkedScenes));
        Assert.Empty(Data.UserScents);
        Assert.Contains("\"UserScenes\":[],\"UserScents\":[],\"BookmarkedScenes\":[]", SavedFile());
        // With everything already empty, reset only reports NoContent.
        Run("tap ResetData");
        Assert.True(Shown("NoContent"));

        // A single user scent is enough content for reset to go ahead and clear it.
        Data.SaveScentToUserLibrary(new SavedFormula { name = "Rose" });
        Run("type ResetPin 6878");
        Run("tap ResetData");
        Assert.Empty(Data.UserScents);
        Go("SettingsBack");
        Go("Scenes");
        Assert.DoesNotContain("SceneTitle", Run("show"));
    }

    [Fact]
    public void ExportByNameWritesTheSceneAndTheScentUnderTheDataFolder()
    {
        Data.SaveScentToUserLibrary(new SavedFormula { name = "Rose" });
        Saved(Scene("Mine"));
        Data.ExportOmdByName("Mine");
        Data.ExportScentByName("Rose");
        OMD read = default;
        // Exports land in "OMD Exports" and "User Scent Exports" under the data folder. The .omd
        // must load back with its scene name, and the .scent must hold the formula's name field.
        Assert.True(OlfactoryMediaDataHandler.LoadOMDFile(Path.Combine(DataPath, "OMD Exports", "Mine.omd"), ref read));
        Assert.Equal("Mine", read.OMDSceneName);
        Assert.Contains("\"name\":\"Rose\"", File.ReadAllText(Path.Combine(DataPath, "User Scent Exports", "Rose.scent")));
    }
}
