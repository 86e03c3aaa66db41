/*
 * Holds the app's shared UI state as plain public fields on one serializable object, which other
 * scripts reach through Singleton<AppManager>.Instance.appStateMachine. The setters only assign,
 * and nothing here checks or orders transitions, so any caller can overwrite any field at any
 * time. Panels write screenState, previousScreen and transitionState as they slide, while the
 * theme, footer, scrolling and content fields are also set directly on the field by other scripts.
 */
using UnityEngine;

[System.Serializable]
public class AppStateMachine
{

    /// <summary>
    /// Set to the outgoing panel's screen when a panel starts sliding away, forward or backward.
    /// </summary>
    public ScreenState previousScreen;
    public ScreenState screenState;
    public TransitionState transitionState;
    public ThemeState themesState;
    public ScrollingState scrollingState;
    public FooterState footerState;
    public LockState lockState;
    /// <summary>
    /// NewContentPending makes ScrollToNewItem jump its list once on enable, after which it sets
    /// this back to NothingNew.
    /// </summary>
    public ContentState contentState;

    /// <summary>
    /// The panel that most recently ran AnimateIn; each entering panel replaces it.
    /// </summary>
    public MainPanelTransitioner currentHomePanel;

    public void SetScreenState(ScreenState screenState) => this.screenState = screenState;
    public void SetPreviousState(ScreenState screenState) => previousScreen = screenState;
    public void SetTransitionState(TransitionState transitionState) => this.transitionState = transitionState;
    public void SetThemeState(ThemeState themeState) => themesState = themeState;
    public void SetScrollingState(ScrollingState scrollingState) => this.scrollingState = scrollingState;
    public void SetLockState(LockState lockState) => this.lockState = lockState;
}

public enum ScreenState
{
    HomeScreen,
    MediaLibraryScreen,
    MoreScreen,
    ScentLibraryScreen,
    ScentEditorScreen,
    BluetoothSelectionScreen,
    ConnectingScreen,
    ConnectedScreen,
    FailedToConnectScreen,
    VolumeTestScreen,
    ScentReportErrorScreen,
    SceneEditorScreen,
    SelectMediaPanel,
    PlaybackSourceSelectionScreen,
    Delete,
    PlayingMediaScreen,
    PlayingSceneScreen,
    ScentReportFormScreen,
    TermsOfServiceScreen,
    PrivacyPolicyScreen,
    AddImageScreen,
    HowToMakeScentScreen,
    WelcomeScreen,
    MyScenes,
}

public enum TransitionState
{
    Idle,
    MovingForward,
    MovingBackward,
}

public enum ThemeState
{
    Light,
    Dark
}

public enum ScrollingState
{
    Idle,
    Scrolling
}

public enum FooterState
{
    LibraryFooter,
    MediaFooter,
    MoreFooter,
    BluetoothFooter,
    ConnectingFooter,
    ConnectedFooter,
    PlaybackFooter,
    ScentEditorFooter,
    VolumeTestFooter,
    SelectMediaFooter,
    SceneEditorFooter,
    HideFooter
}

public enum LockState
{
    Unlocked,
    Locked
}

public enum ContentState
{
    NewContentPending,
    NothingNew,
}
