/*
 * Fills the app's scrolling lists by copying inactive card templates into content transforms, and
 * shows or hides its popups, footer and background theme. Every list is rebuilt from scratch: it
 * is emptied, then refilled from SavedDataManager or PresetLibraryManager, so each add, update or
 * remove entry point just rebuilds its whole list. Scene cards get their Edit hook and button
 * names in code. The fullscreen preview starts media through MediaPlaybackManager and timed scents
 * through ScentPlaybackManager, and closing it stops both.
 */
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// The mobile UI: builds the scene and scent lists from the saved data, and shows the modals,
/// footer, background theme and full-screen preview.
/// </summary>
public class UIManager : Singleton<UIManager>
{
    public GameObject ScentEditorDelete;
    public GameObject ScentEditorSpacer;

    // Card templates are inactive and live outside the list contents, which are emptied wholesale.
    [SerializeField] ScenePreview scenePreviewTemplate;
    [SerializeField] ExploreScenePreview explorePreviewTemplate;
    [SerializeField] MyScentPreview myScentTemplate;
    [SerializeField] UserScentLibraryPreview libraryScentTemplate;
    [SerializeField] SelderexLibraryScentPreivew presetScentTemplate;
    [SerializeField] GameObject mediaPreviewTemplate;

    /// <summary>
    /// Every child of these transforms is destroyed when its list is rebuilt, so nothing but
    /// generated cards should live under them.
    /// </summary>
    [SerializeField] Transform myScenesContent;
    [SerializeField] Transform bookmarksContent;
    [SerializeField] Transform exploreContent;
    [SerializeField] Transform myScentsContent;
    [SerializeField] Transform libraryScentsContent;
    [SerializeField] Transform presetScentsContent;
    [SerializeField] Transform mediaQueueContent;
    /// <summary>
    /// EditScene compares this with the current home panel to decide whether a panel transition is
    /// needed.
    /// </summary>
    [SerializeField] MainPanelTransitioner sceneEditorPanel;

    [SerializeField] GameObject deleteSceneModal;
    [SerializeField] GameObject discardScentModal;
    [SerializeField] GameObject overwritePopUp;
    [SerializeField] GameObject saveScenePopUp;
    [SerializeField] GameObject fullscreenMediaPopUp;
    [SerializeField] TMP_Text fullscreenTitle;
    [SerializeField] TMP_InputField saveSceneNameInput;
    [SerializeField] TMP_Dropdown saveSceneCategoryDropdown;

    [SerializeField] StaticFooterTransitioner footer;
    [SerializeField] Image background;
    [SerializeField] Color lightBackground = Color.white;
    [SerializeField] Color darkBackground = Color.black;

    private void Start()
    {
        // Despite its name, ClearUserContent builds the scene, bookmark, explore and scent lists
        // from saved data.
        ClearUserContent();
        // Preset rows are built only here; none of the rebuild methods clear presetScentsContent.
        foreach (SavedFormula formula in Singleton<PresetLibraryManager>.Instance.GetBuiltInScents())
        {
            SelderexLibraryScentPreivew row = Instantiate(presetScentTemplate, presetScentsContent);
            row.InitializeUserScentPreview(formula.name, formula);
            NameRowButtons(row, formula.name);
            // Copies inherit the template's inactive state, so each card is shown only after it is
            // filled.
            row.gameObject.SetActive(true);
        }
    }

    #region Lists

    /// <summary>
    /// The index isn't needed because the whole My Scenes list is rebuilt.
    /// </summary>
    public void AddNewSceneToSceneLibrary() => OnSceneSaved();
    public void UpdateEditedScene(int index) => OnSceneSaved();

    /// <summary>
    /// A saved scene leaves the editor empty, with nothing to discard.
    /// </summary>
    void OnSceneSaved()
    {
        // Clearing the timeline also resets its changed flag, so leaving the editor no longer asks
        // to discard.
        ScentPlaybackManager.Instance.scentTimeline.Clear();
        ReinitalizeUserScenes();
    }

    /// <summary>
    /// A My Scenes card's Edit: opens the scene editor on the scene; its save then overwrites it.
    /// </summary>
    public void EditScene(OMD omd)
    {
        // These are set before Load so the later save opens the overwrite popup for this scene's
        // index.
        Singleton<TimelineManager>.Instance.isEditingScene = true;
        // The index is found by scene name, so scenes sharing a name resolve to whichever one
        // GetOMDIndexByName returns.
        Singleton<TimelineManager>.Instance.indexToEdit = Singleton<SavedDataManager>.Instance.GetOMDIndexByName(omd.OMDSceneName);
        // Load ends with nothing unsaved, so Cancel leaves the editor at once until the user
        // changes something.
        ScentPlaybackManager.Instance.scentTimeline.Load(omd);
        MainPanelTransitioner current = Singleton<AppManager>.Instance.appStateMachine.currentHomePanel;
        // If the editor is already the current panel, no transition runs.
        if (current != sceneEditorPanel)
        {
            current.AnimateForward();
            sceneEditorPanel.gameObject.SetActive(true);
        }
    }

    public void AddNewBookmark() => ReinitalizeBookmarks();
    public void RemoveBookmarkAtIndex(int index) => ReinitalizeBookmarks();
    public void AddNewUserScent() => ReinitializeFormulas();
    public void UpdateExistingScent(int index) => ReinitializeFormulas();
    public void InitializeMyScentPreviews() => ReinitializeFormulas();

    public void ReinitalizeUserScenes()
    {
        Clear(myScenesContent);
        foreach (OMD omd in Singleton<SavedDataManager>.Instance.MyScenes)
        {
            AddSceneCard(myScenesContent, omd, true);
        }
    }

    public void ReinitalizeBookmarks()
    {
        Clear(bookmarksContent);
        foreach (OMD omd in Singleton<SavedDataManager>.Instance.BookmarkedScenes)
        {
            AddSceneCard(bookmarksContent, omd, false);
        }
    }

    /// <summary>
    /// Branded scenes first, then the user's published scenes.
    /// </summary>
    public void ReinitalizeExplore()
    {
        // Branded scenes get the explore card; published user scenes reuse the plain scene card
        // without the Edit hook.
        Clear(exploreContent);
        foreach (OMD omd in Singleton<PresetLibraryManager>.Instance.GetBrandedLibrary())
        {
            AddExploreCard(omd).SwapAssetsForUser();
        }
        foreach (OMD omd in Singleton<SavedDataManager>.Instance.MyScenes)
        {
            if (omd.IsPublished)
            {
                AddSceneCard(exploreContent, omd, false);
            }
        }
    }

    public void ReinitializeFormulas()
    {
        // Both scent lists are cleared and refilled together, so each user scent has one row in
        // each.
        Clear(myScentsContent);
        Clear(libraryScentsContent);
        foreach (SavedFormula formula in Singleton<SavedDataManager>.Instance.UserScents)
        {
            MyScentPreview myScent = Instantiate(myScentTemplate, myScentsContent);
            myScent.InitializeUserPreviewScent(formula.name, formula);
            // The template's Add button calls AddOdor from the inspector, which a copy here does not keep.
            myScent.transform.Find("Add").GetComponent<Button>().onClick.AddListener(myScent.AddOdor);
            NameRowButtons(myScent, formula.name);
            myScent.gameObject.SetActive(true);

            UserScentLibraryPreview libraryScent = Instantiate(libraryScentTemplate, libraryScentsContent);
            libraryScent.InitializeUserScentPreview(formula.name, formula);
            NameRowButtons(libraryScent, formula.name);
            libraryScent.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// A scent row's buttons take the scent's name ("Edit Rose"), so each row can be tapped by name.
    /// </summary>
    static void NameRowButtons(Component row, string scentName)
    {
        // Passing true includes inactive buttons. Cards are fresh template copies, so the suffix
        // is added once: "Edit" becomes "Edit Rose".
        foreach (Button button in row.GetComponentsInChildren<Button>(true))
        {
            button.name += " " + scentName;
        }
    }

    public void ClearUserContent()
    {
        // Order matters only for display; each call rebuilds its own list independently.
        ReinitalizeUserScenes();
        ReinitalizeBookmarks();
        ReinitalizeExplore();
        ReinitializeFormulas();
    }

    /// <summary>
    /// Video and audio share one card layout; the card's kind label tells them apart.
    /// </summary>
    public void AddVideoPreviewElement(SELDEREXMedia media) => AddMediaCard(media);
    public void AddAudioPreviewElement(SELDEREXMedia media) => AddMediaCard(media);

    /// <summary>
    /// A media queue card, named and titled after the media, shows its thumbnail and kind; a tap puts it on the timeline.
    /// </summary>
    void AddMediaCard(SELDEREXMedia media)
    {
        GameObject card = Instantiate(mediaPreviewTemplate, mediaQueueContent);
        card.name = media.GetTitle();
        card.SetActive(true);
        card.GetComponentInChildren<TMP_Text>(true).text = media.GetTitle();
        // The card must have children named Thumbnail and MediaKind; if one is missing, Find
        // returns null and this line throws.
        card.transform.Find("Thumbnail").GetComponent<Image>().sprite = media.GetThumbnail();
        card.transform.Find("MediaKind").GetComponent<TMP_Text>().text = media.CurrentMediaType.ToString();
        // The lambda captures this media, so each card sets its own media on the timeline, which
        // marks the timeline changed.
        card.GetComponent<Button>().onClick.AddListener(() => ScentPlaybackManager.Instance.scentTimeline.SetMedia(media));
    }

    void AddSceneCard(Transform content, OMD omd, bool isUserScene)
    {
        // GetMediaByName may return null; FormatDuration then gives an empty string and the
        // thumbnail is null.
        SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(omd.MediaFileName);
        ScenePreview card = Instantiate(scenePreviewTemplate, content);
        card.SetupVisuals(omd, omd.OMDSceneName, omd.CategoryType.ToString(), FormatDuration(media),
            omd.CreationDate, media?.GetThumbnail(), omd.userAvatar, omd.username, isUserScene);
        if (isUserScene)
        {
            // The template's Edit button calls EditScene from the inspector, which a copy here does not keep.
            card.transform.Find("MySceneOptions/EditScene").GetComponent<Button>().onClick.AddListener(() => EditScene(omd));
        }
        NameRowButtons(card, omd.OMDSceneName);
        // Activated last, after its visuals and button names are set.
        card.gameObject.SetActive(true);
    }

    ExploreScenePreview AddExploreCard(OMD omd)
    {
        SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(omd.MediaFileName);
        ExploreScenePreview card = Instantiate(explorePreviewTemplate, exploreContent);
        card.InitializeExploreSceneVisuals(omd, omd.OMDSceneName, omd.CategoryType.ToString(), FormatDuration(media),
            omd.CreationDate, media?.GetThumbnail());
        NameRowButtons(card, omd.OMDSceneName);
        card.gameObject.SetActive(true);
        // Returned so ReinitalizeExplore can call SwapAssetsForUser on it.
        return card;
    }

    static string FormatDuration(SELDEREXMedia media)
    {
        if (media == null)
        {
            return "";
        }
        // Rounded to whole seconds first. For example, 125.4 s becomes 125, shown as "2:05", and
        // 59.6 s becomes 60, shown as "1:00".
        int seconds = Mathf.RoundToInt(media.GetDuration());
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    static void Clear(Transform content)
    {
        foreach (Transform child in content)
        {
            // Destroy is deferred to the end of the frame, so removing children while looping over
            // the transform doesn't disturb the loop.
            Destroy(child.gameObject);
        }
    }

    #endregion

    #region Popups

    public void SetDeleteSceneModalActive(bool active) => deleteSceneModal.SetActive(active);
    public void SetDiscardScentActive(bool active) => discardScentModal.SetActive(active);
    public void SetOverwritePopUpActive(bool active) => overwritePopUp.SetActive(active);
    public void SetSaveScenePopUpActive(bool active) => saveScenePopUp.SetActive(active);

    public string GetSavedSceneName() => saveSceneNameInput.text;
    /// <summary>
    /// The dropdown's option index is cast straight to CategoryType, so the options must follow the
    /// enum's order.
    /// </summary>
    public CategoryType GetSavedSceneCategory() => (CategoryType)saveSceneCategoryDropdown.value;

    /// <summary>
    /// Closing the popup stops its media and scents.
    /// </summary>
    public void SetFullscreenMediaPopUpActive(bool active)
    {
        fullscreenMediaPopUp.SetActive(active);
        if (!active)
        {
            // Both players are stopped whichever one was playing, and so is any running scent
            // coroutine.
            MediaPlaybackManager.Instance.GetVideoPlayer().Stop();
            MediaPlaybackManager.Instance.GetAudioSource().Stop();
            ScentPlaybackManager.Instance.StopSmellPlayback();
        }
    }

    public void ShowFullscreenVideoScentPreview(VideoClip clip, OMD omd)
    {
        fullscreenTitle.text = omd.OMDSceneName;
        MediaPlaybackManager.Instance.PlayVideo(clip);
        // PlaySceneScents first stops any earlier scent playback, then times the scene's odors
        // from this moment, alongside the media.
        ScentPlaybackManager.Instance.PlaySceneScents(omd);
    }

    public void ShowFullscreenVideoScentPreview(AudioClip clip, OMD omd)
    {
        fullscreenTitle.text = omd.OMDSceneName;
        MediaPlaybackManager.Instance.PlayAudio(clip);
        // The audio overload works the same way, with the audio source in place of the video
        // player.
        ScentPlaybackManager.Instance.PlaySceneScents(omd);
    }

    #endregion

    #region Chrome

    public void SetBackgroundTheme(ThemeState theme)
    {
        // Any theme other than Dark uses the light color.
        background.color = theme == ThemeState.Dark ? darkBackground : lightBackground;
    }

    public void SetFooterActive(bool active)
    {
        if (active)
        {
            // The footer animates in or out rather than being toggled directly.
            footer.TransitionFooterEnter();
        }
        else
        {
            footer.TransitionFooterExit();
        }
    }

    #endregion
}
