using System.Collections.Generic;
using System.IO;
using SELDEREX.Data;
using UnityEngine;
using Xunit;

public class SavedDataTests : TestHost
{
    [Fact]
    public void SavedLibraryRoundTripsThroughUserScenesFile()
    {
        var first = new GameObject("SavedDataManager").AddComponent<SavedDataManager>();
        var scent = new SavedFormula
        {
            name = "Pine",
            formulaDataList = new List<FormulaData> { new FormulaData("Pine Needle", 200), new FormulaData("Moss", 40) },
            SendRateInternal = 0.5f,
            BurstCountInternal = 3,
        };
        var scene = new OMD { OMDSceneName = "Forest Walk", MediaFileName = "forest", MediaType = SELDEREX.MediaType.Video };
        first.SaveScentToUserLibrary(scent);
        first.SaveOMDToLibrary(scene);
        first.SaveBookmark(scene);
        first.SaveJsonData();
        Assert.True(File.Exists(Path.Combine(DataPath, "UserScenes.dat")));

        Player.Reset();
        var second = new GameObject("SavedDataManager").AddComponent<SavedDataManager>();
        Assert.Equal("Forest Walk", Assert.Single(second.MyScenes).OMDSceneName);
        Assert.Equal("Forest Walk", Assert.Single(second.BookmarkedScenes).OMDSceneName);
        var loaded = Assert.Single(second.UserScents);
        Assert.Equal("Pine", loaded.name);
        Assert.Equal(new[] { "Pine Needle", "Moss" }, loaded.formulaDataList.ConvertAll(f => f.odor));
        Assert.Equal(200, loaded.formulaDataList[0].intensity);
        Assert.Equal(3f, loaded.BurstCountInternal);
    }
}
