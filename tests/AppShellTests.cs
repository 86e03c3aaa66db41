/*
 * Checks the app shell scene through the console commands and lookups inherited from SceneTest. It
 * covers the connection banner and buttons, footer and header navigation with the screen, theme
 * and footer states they set, the intro pages, the event manager and a few small labels. Some
 * checks call Restart to show which choices persist, with PlayerPrefs carrying the dev-mode flag
 * across it.
 */
using System;
using IonSimulator;
using SELDEREX;
using SELDEREXTechnology.CoreBluetooth;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AppShellTests : SceneTest
{
    /// <summary>
    /// Read anew on each use, so after Restart it follows whatever AppManager.Instance then holds.
    /// </summary>
    AppStateMachine State => AppManager.Instance.appStateMachine;

    [Fact]
    public void BannerOpensSettingsOnceAndConnectButtonsFollowTheDevice()
    {
        Assert.Contains("Unity Services successfully initialized", Started);
        Assert.Contains("NoConnectionBanner \"No device connected\" [button]", Run("show"));
        Run("tap NoConnectionBanner");
        Run("wait 1");
        // A second tap leaves settings open rather than toggling back to home.
        Run("tap NoConnectionBanner");
        Run("wait 1");
        Assert.True(Shown("SettingsPanel"));
        Assert.False(Shown("HomePanel"));
        Assert.Equal(ScreenState.MoreScreen, State.screenState);

        // One fresh simulated ION is the only peripheral, so the scan lists a single row to tap.
        CoreBluetoothManager.SimulatedPeripherals.Clear();
        CoreBluetoothManager.SimulatedPeripherals.Add(new SimulatedIon());
        Run("tap ConnectButton");
        Assert.True(Shown("ScanningCircle"));
        Run("wait 1");
        Run("tap DeviceListItem(Clone)");
        Run("wait 3");
        // Clearing the list after connecting leaves the open connection in place, as the hidden
        // banner shows.
        CoreBluetoothManager.SimulatedPeripherals.Clear();
        Assert.False(Shown("NoConnectionBanner"));
        Run("tap DisconnectButton");
        Assert.False(ConnectionManager.instance.isConnected);
        Assert.True(Shown("NoConnectionBanner") && Shown("ConnectButton") && !Shown("DisconnectButton"));

        Assert.Contains("Scents \"Scents\" [button]", Run("show"));
        Assert.False(Shown("Media"));
        // The flag is set before Restart so the rebuilt shell reads it, relabels Scents as Create
        // and shows Media.
        PlayerPrefs.SetInt("isDevModeEnabled", 1);
        Restart();
        Assert.Contains("Scents \"Create\" [button]", Run("show"));
        Assert.True(Shown("Media"));
    }

    [Fact]
    public void FooterAndHeaderButtonsSlidePanelsAndSetStateThemeAndFooter()
    {
        Run("tap Scenes");
        Run("wait 1");
        Assert.True(Shown("ScenesPanel") && !Shown("HomePanel"));
        Assert.Equal((ScreenState.MyScenes, ScreenState.HomeScreen, TransitionState.Idle), (State.screenState, State.previousScreen, State.transitionState));
        Run("tap BookmarksTab");
        Run("wait 1");
        Assert.True(Shown("Bookmarks") && !Shown("MyScenes"));
        Assert.Equal(FontStyles.Bold | FontStyles.UpperCase, Find("BookmarksTab").GetComponent<TMP_Text>().fontStyle);
        // The inactive tab's underline is collapsed to zero width.
        Assert.Equal(new Vector3(0f, 1f, 0f), Find("MyScenesUnderlay").transform.localScale);
        Run("tap MyScenesTab");
        Assert.Equal(FontStyles.Bold | FontStyles.UpperCase, Find("MyScenesTab").GetComponent<TMP_Text>().fontStyle);
        Run("tap EditScenes");
        Assert.True(Find("DoneEditing").GetComponent<Button>().interactable);
        Run("tap DoneEditing");
        Assert.Contains("DoneEditing \"Done\" [button, disabled]", Run("show"));

        Run("tap Scents");
        Run("set MyScentsToggle false");
        Assert.True(Shown("ScentLibrary") && !Shown("MyScents"));
        // With new content pending, the Home tap scrolls the explore list to a set position and
        // marks the content as seen.
        State.contentState = ContentState.NewContentPending;
        Run("tap Home");
        Assert.Equal(13437.23f, ((RectTransform)Find("ExploreContent").transform).anchoredPosition.y);
        Assert.Equal(ContentState.NothingNew, State.contentState);

        RectTransform footer = (RectTransform)Find("Footer").transform;
        Run("tap SettingsButton");
        Run("wait 1");
        Assert.Equal((ThemeState.Dark, FooterState.HideFooter), (State.themesState, State.footerState));
        Assert.Equal(Color.black, Find("Background").GetComponent<Image>().color);
        // Settings moves the footer down to -80, and the back button returns it to 0.
        Assert.Equal(-80f, footer.anchoredPosition.y);
        Run("tap SettingsBack");
        Run("wait 1");
        Assert.True(Shown("HomePanel") && !Shown("SettingsPanel"));
        Assert.Equal(Color.white, Find("Background").GetComponent<Image>().color);
        Assert.Equal(0f, footer.anchoredPosition.y);
    }

    [Fact]
    public void IntroShowsPagesOnceThenNeverAgain()
    {
        Assert.True(Shown("IntroPage1") && !Shown("IntroBack"));
        Run("tap IntroNext");
        Assert.True(Shown("IntroPage2") && !Shown("IntroPage1") && Shown("IntroBack"));
        Run("tap IntroBack");
        Assert.True(Shown("IntroPage1") && !Shown("IntroPage2"));
        Run("tap IntroNext");
        Run("tap IntroNext");
        // Three Next taps from the first page run past the last page and close the intro.
        Run("tap IntroNext");
        Assert.False(Shown("Intro"));
        // After Restart the intro stays hidden, so having seen it is remembered.
        Restart();
        Assert.False(Shown("Intro"));
    }

    [Fact]
    public void EventManagerCallsListenersOfTheTriggeredEventUntilTheyStop()
    {
        int got = 0;
        Action<EventParameter> listener = p => got = p.INTEvent;
        // default is the enum's zero value, used here as the event key.
        EventManager.StartListening(default, listener);
        EventManager.TriggerEvent(default, new EventParameter { INTEvent = 7 });
        Assert.Equal(7, got);
        EventManager.StopListening(default, listener);
        EventManager.TriggerEvent(default, new EventParameter { INTEvent = 9 });
        Assert.Equal(7, got);
    }

    [Fact]
    public void SmallLabelsShowVersionDateCountsAndOpenThePolicy()
    {
        string home = Run("show");
        Assert.Contains("Date \"" + DateTime.Now.ToString("dddd, MMM d") + "\"", home);
        // Either a three-digit count or a one-decimal thousands form such as 1.2K.
        Assert.Matches("ViewCount \"(\\d{3}|\\d\\.\\dK)\"", home);
        TMP_Text likes = Find("LikeCount").GetComponent<TMP_Text>();
        int start = int.Parse(likes.text);
        Run("tap LikeButton");
        // The like button toggles: the first tap adds one and the second removes it.
        Assert.Equal((start + 1).ToString(), likes.text);
        Run("tap LikeButton");
        Assert.Equal(start.ToString(), likes.text);

        Run("tap SettingsButton");
        Assert.Contains("Version \"App version: 1.0.0(110)\"", Run("show"));
        Assert.Contains("OpenURL: https://privilia.example/privacy-policy/", Run("tap PrivacyPolicy"));
    }
}
