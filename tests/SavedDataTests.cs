/*
 * Checks that a scent created and saved in the editor is written to the data folder and listed
 * again after the app quits and restarts.
 */
using UnityEngine;
using Xunit;

public class SavedDataTests : SceneTest
{
    [Fact]
    public void ScentSavedInTheEditorIsListedWhenTheAppStartsAgain()
    {
        Run("tap Scents");
        Run("tap NewScent");
        Run("type ScentName Pine");
        Run("set Tube1 50");
        Run("tap SaveScent");
        Run("tap ScentEditorBack");
        Player.Quit();

        Restart();
        Run("tap Scents");
        Run("wait 1");
        Assert.Contains("ScentTitle \"Pine\"", Run("show"));
    }
}
