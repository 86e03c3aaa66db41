/*
 * Exercises saving, editing, cancelling, playing and sharing scenes on the media timeline with
 * developer mode on. The constructor sets the developer pref, restarts and opens Media. AddScent
 * leaves Media for the Scents panel and turns off the My Scents toggle so that preset rows show.
 * It then taps their Add buttons to put blocks on the timeline and returns to Media. Saves go
 * through the save and overwrite pop-ups and are checked in SavedDataManager, in the scene list UI
 * and in UserScenes.dat.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using Xunit;

public class SceneEditorTests : SceneTest
{
    public SceneEditorTests()
    {
        // The base constructor has already started the app, so it is started again here with the
        // pref in place.
        PlayerPrefs.SetInt("isDevModeEnabled", 1);
        Restart();
        Run("tap Media");
        Run("wait 1");
    }

    string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

    /// <summary>Puts the presets on the timeline with their Add buttons under Scents, then goes back to Media.</summary>
    void AddScent(params string[] presets)
    {
        Run("tap Scents");
        Run("wait 1");
        Run("set MyScentsToggle false");
        foreach (string preset in presets)
        {
            Run($"tap \"Add {preset}\"");
        }

        Run("tap Media");
        Run("wait 1");
    }

    [Fact]
    public void SceneWithTwoScentsIsSavedFirstInMyScenesAndInTheDataFile()
    {
        // An in-memory scene named Dawn, so that a later save of another scene under that name
        // keeps the save pop-up open.
        SavedDataManager.Instance.MyScenes.Add(new OMD { OMDSceneName = "Dawn", MediaFileName = "forest" });
        Run("tap Ocean");
        AddScent("Forest Walk", "Sea Breeze");
        Run("tap TimelineSaveButton");
        Run("tap SaveButton");
        Assert.True(Shown("SaveScenePopUp"));
        Run("type SceneNameInput Dusk");
        Run("set SceneCategory MetaMemory");
        Run("tap SaveButton");
        Assert.False(Shown("SaveScenePopUp"));
        // After a successful save the pop-up closes and the timeline's Save button reads disabled.
        Assert.Contains("TimelineSaveButton \"Save\" [button, disabled]", Run("show"));

        Run("tap Forest");
        AddScent("Morning Coffee");
        Run("tap TimelineSaveButton");
        Run("type SceneNameInput Dawn");
        Run("tap SaveButton");
        Assert.True(Shown("SaveScenePopUp"));

        // After the restart both scenes load from the file: the new Dusk first and the earlier
        // in-memory Dawn after it, so saving wrote the whole list.
        Restart();
        Assert.Contains("\"Dusk\"", File.ReadAllText(Path.Combine(DataPath, "UserScenes.dat")));
        Assert.Equal(new[] { "Dusk", "Dawn" }, SavedDataManager.Instance.MyScenes.Select(x => x.OMDSceneName));
        OMD scene = SavedDataManager.Instance.MyScenes[0];
        Assert.Equal(("Dusk", "ocean", SELDEREX.MediaType.Video, CategoryType.MetaMemory, DateTime.Now.ToString("MM/dd/yyyy"), "Guest"),
            (scene.OMDSceneName, scene.MediaFileName, scene.MediaType, scene.CategoryType, scene.CreationDate, scene.username));
        // The second preset block starts at 3 seconds, after the first block at 0.
        Assert.Equal(new[] { ("Forest Walk", 0f), ("Sea Breeze", 3f) }, scene.TimedOdors.Select(o => (o.formula.name, o.startTime)));
        Assert.Equal("Dusk", Find("MyScenesContent").transform.GetChild(0).Find("SceneTitle").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void AddedVideoAndAudioGetTheirCardsAndTheirScenesPlayAndShareWithTheMediaFile()
    {
        foreach ((string file, string scene, string kind) in new[] { ("Harbor.mp4", "Dawn", "Video"), ("Chimes.mp3", "Dusk", "Audio") })
        {
            // Each pass adds one media file, builds a scene on it, plays the scene and shares it
            // to an .omf path.
            string path = Path.Combine(DataPath, file), omf = Path.Combine(DataPath, scene + ".omf");
            File.WriteAllBytes(path, new byte[8]);
            // The queued path answers the file picker that AddMediaButton opens.
            ConsoleHost.QueueAnswer(path);
            Run("tap AddMediaButton");
            Run("wait 0.1");
            // The new media card is named after the file without its extension and shows the kind
            // the extension implies.
            Assert.Equal(kind, Find(Path.GetFileNameWithoutExtension(file)).transform.Find("MediaKind").GetComponent<TMP_Text>().text);
            Run("tap " + Path.GetFileNameWithoutExtension(file));
            AddScent("Forest Walk");
            Run("tap TimelineSaveButton");
            Run("type SceneNameInput " + scene);
            Run("tap SaveButton");
            Run("tap Scenes");
            Run("wait 1");
            Run($"tap \"PlayScene {scene}\"");
            Assert.Equal(scene, Text("NowPlaying"));
            Run("tap CloseFullscreen");
            ConsoleHost.QueueAnswer(omf);
            Run($"tap \"ShareScene {scene}\"");
            using (ZipArchive zip = ZipFile.OpenRead(omf))
            {
                // The shared .omf is a zip that holds the media file and the scene's .omd, in any
                // order.
                Assert.Equivalent(new[] { file, scene + ".omd" }, zip.Entries.Select(e => e.FullName).ToArray());
            }
            Run("tap Media");
            Run("wait 1");
        }
    }

    [Fact]
    public void EditedSceneIsOverwrittenKeepingNameCategoryPublishStateAndAuthor()
    {
        TimedOdor[] odors = { new TimedOdor { formula = new SavedFormula { name = "Pine" }, duration = 1f } };
        // A saved, unpublished audio scene by another author with its own date and category, whose
        // fields the overwrite must keep.
        SavedDataManager.Instance.MyScenes.Add(new OMD("Dusk", odors.ToList(), SELDEREX.MediaType.Audio, CategoryType.MetaMemory,
            "01/02/2025", "rain", ".mp3", "rain.mp3", false, "Ann", null, true));
        // Rebuilds the scene list so that the added scene gets its options and edit rows.
        UIManager.Instance.ReinitalizeUserScenes();
        Run("tap Scenes");
        Run("wait 1");
        Run("tap \"SceneOptions Dusk\"");
        Run("tap \"EditScene Dusk\"");
        Run("wait 1");
        Assert.True(Shown("MediaPanel") && !Shown("ScenesPanel"));
        Assert.Equal("Rain", Text("TimelineMedia"));
        // Cancelling an edit that has no changes leaves editing mode and the media panel.
        Run("tap TimelineCancelButton");
        Run("wait 1");
        Assert.False(TimelineManager.Instance.isEditingScene || Shown("MediaPanel"));
        Run("tap Scenes");
        Run("wait 1");
        Run("tap \"SceneOptions Dusk\"");
        Run("tap \"EditScene Dusk\"");
        AddScent("Sea Breeze");
        Run("tap TimelineSaveButton");
        Run("tap OverwriteButton");

        // Overwrite replaces the one scene instead of adding a second, keeps its fields and
        // appends Sea Breeze after Pine.
        OMD scene = Assert.Single(SavedDataManager.Instance.MyScenes);
        Assert.Equal(("Dusk", CategoryType.MetaMemory, false, "Ann", SELDEREX.MediaType.Audio), (scene.OMDSceneName, scene.CategoryType, scene.IsPublished, scene.username, scene.MediaType));
        Assert.Equal(new[] { "Pine", "Sea Breeze" }, scene.TimedOdors.Select(o => o.formula.name));
        Assert.False(TimelineManager.Instance.isEditingScene || Shown("OverwritePopUp"));
    }

    [Fact]
    public void CancelAsksToDiscardOnlyWhenThereAreChanges()
    {
        // With nothing chosen, cancel goes straight home.
        Run("tap TimelineCancelButton");
        Run("wait 1");
        Assert.True(Shown("HomePanel") && !Shown("MediaPanel"));
        Run("tap Media");
        Run("wait 1");
        Run("tap Forest");
        Assert.Equal("Forest", Text("TimelineMedia"));
        Run("tap TimelineCancelButton");
        Run("wait 1");
        // Once Forest is picked, cancel stops on the discard pop-up; discarding then goes home and
        // empties the timeline's media label.
        Assert.True(Shown("DiscardChangesPopUp") && Shown("MediaPanel"));
        Run("tap DiscardChanges");
        Run("wait 1");
        Assert.True(Shown("HomePanel") && !Shown("MediaPanel"));
        Assert.Equal("", Text("TimelineMedia"));
    }
}
