using System;
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.Data;
using Timeline;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public static partial class MobileAppScene
{
    /// <summary>
    /// The scene editor on the media panel: bundled media, media queue, import button, scent timeline, its save and
    /// cancel buttons and the save, overwrite and discard popups.
    /// </summary>
    static partial void BuildSceneEditorParts(Transform root)
    {
        UIManager ui = root.GetComponentInChildren<UIManager>(true);
        // Adds a new TimelineManager to Managers; the Overwrite button below calls into it.
        TimelineManager timelineManager = root.Find("Managers").gameObject.AddComponent<TimelineManager>();
        Wire(root.GetComponentInChildren<AppManager>(true), "Username", "Guest");
        // 320 by 180 is 16:9. A depth of 0 gives the texture no depth buffer.
        root.GetComponentInChildren<MediaPlaybackManager>(true).GetVideoPlayer().targetTexture = new RenderTexture(320, 180, 0);
        MainPanelTransitioner editor = root.Find("Panels/MediaPanel").GetComponent<MainPanelTransitioner>();
        Transform p = editor.transform;
        Wire(ui, "sceneEditorPanel", editor);

        MainPanelTransitioner home = root.Find("Panels/HomePanel").GetComponent<MainPanelTransitioner>();
        Button cancel = NavButton(p, "TimelineCancelButton", "Cancel", home, true);
        TimelineCancelButton cancelButton = cancel.gameObject.AddComponent<TimelineCancelButton>();
        // Relies on NavButton putting a NavigationButton on the button object; otherwise this
        // field is null.
        Wire(cancelButton, "navigationButton", cancel.GetComponent<NavigationButton>());
        Button save = AddButton(p, "TimelineSaveButton", "Save");
        TimelineSaveButton saveButton = save.gameObject.AddComponent<TimelineSaveButton>();
        Wire(saveButton, "saveText", save.GetComponent<TMP_Text>());
        Wire(saveButton, "readyToSaveColor", Color.black);
        Wire(saveButton, "disabledColor", new Color(0.6f, 0.6f, 0.6f));
        AddButton(p, "AddMediaButton", "Add media").gameObject.AddComponent<AddMediaButton>();

        // This is a template for media previews, so it stays inactive.
        Button card = AddButton(p, "MediaPreviewTemplate", "");
        Child(card.transform, "Thumbnail").gameObject.AddComponent<Image>();
        Label(card.transform, "MediaKind", "");
        card.gameObject.SetActive(false);
        Wire(ui, "mediaPreviewTemplate", card.gameObject);
        // Each bundled media goes into the library and gets exactly one preview, picked by its
        // type.
        foreach (SELDEREXMedia media in BundledMedia())
        {
            root.GetComponentInChildren<MediaManager>(true).mediaLibrary.Add(media);
            if (media.CurrentMediaType == MediaType.Video)
            {
                ui.AddVideoPreviewElement(media);
            }
            else
            {
                ui.AddAudioPreviewElement(media);
            }
        }

        ScentTimeline timeline = Child(p, "Timeline").gameObject.AddComponent<ScentTimeline>();
        Wire(timeline, "mediaTitle", Label(timeline.transform, "TimelineMedia", ""));
        Wire(timeline, "content", List(timeline.transform, "ScentBlocks"));
        ScentBlock block = Label(timeline.transform, "ScentBlock", "").gameObject.AddComponent<ScentBlock>();
        Wire(block, "label", block.GetComponent<TMP_Text>());
        // This is a template for scent blocks, so it stays inactive.
        block.gameObject.SetActive(false);
        Wire(timeline, "blockTemplate", block);
        Wire(timeline, "saveButton", saveButton);
        Wire(timeline, "cancelButton", cancelButton);
        // Playback and the editor work on this one timeline.
        root.GetComponentInChildren<ScentPlaybackManager>(true).scentTimeline = timeline;
        save.onClick.AddListener(timeline.OpenSavePopUp);
        cancel.onClick.AddListener(timeline.Cancel);

        Transform popup = Popup(p, "SaveScenePopUp");
        TMP_InputField name = Child(popup, "SceneNameInput").gameObject.AddComponent<TMP_InputField>();
        TMP_Dropdown category = Child(popup, "SceneCategory").gameObject.AddComponent<TMP_Dropdown>();
        // Enum.GetNames orders names by underlying value. An option's index therefore equals the
        // enum value only while the values run 0, 1, 2 without gaps.
        category.AddOptions(new List<string>(Enum.GetNames(typeof(CategoryType))));
        SaveSceneDefaultInputs defaults = popup.gameObject.AddComponent<SaveSceneDefaultInputs>();
        Wire(defaults, "inputField", name);
        Wire(defaults, "dropdown", category);
        AddButton(popup, "SaveButton", "Save scene").gameObject.AddComponent<SaveButton>();
        Wire(ui, "saveScenePopUp", popup.gameObject);
        Wire(ui, "saveSceneNameInput", name);
        Wire(ui, "saveSceneCategoryDropdown", category);

        Transform overwrite = Popup(p, "OverwritePopUp");
        AddButton(overwrite, "OverwriteButton", "Overwrite scene").onClick.AddListener(timelineManager.SaveExistingScene);
        Wire(ui, "overwritePopUp", overwrite.gameObject);

        Transform discard = Popup(p, "DiscardChangesPopUp");
        // Listeners run in the order they were added: the edits are discarded first, then the
        // popup is hidden.
        Button leave = NavButton(discard, "DiscardChanges", "Discard changes", home, true);
        leave.onClick.AddListener(timeline.Discard);
        leave.onClick.AddListener(() => discard.gameObject.SetActive(false));
        AddButton(discard, "KeepEditing", "Keep editing").onClick.AddListener(() => discard.gameObject.SetActive(false));
        Wire(cancelButton, "DiscardChangesPopUp", discard.gameObject);
    }

    /// <summary>The media the app ships with: placeholder clips with a name and a length, no art, and the file path
    /// MediaManager.OnValidate gives them in the editor.</summary>
    static IEnumerable<SELDEREXMedia> BundledMedia()
    {
        yield return Media("Forest", new VideoClip { name = "forest", length = 30, originalPath = "MediaLibraryAssets/Videos/forest.mp4" }, null);
        yield return Media("Ocean", new VideoClip { name = "ocean", length = 45, originalPath = "MediaLibraryAssets/Videos/ocean.mp4" }, null);
        // 44100 * 60 samples per channel at 44100 Hz makes 60 seconds of audio, in 2 channels and
        // not streamed.
        yield return Media("Rain", null, AudioClip.Create("rain", 44100 * 60, 2, 44100, false));
    }

    /// <summary>
    /// The type follows the video alone: Video if one is given, else Audio. In the Audio case audio
    /// must be non-null, because its name builds the path.
    /// </summary>
    static SELDEREXMedia Media(string title, VideoClip video, AudioClip audio)
    {
        SELDEREXMedia media = new SELDEREXMedia { CurrentMediaType = video != null ? MediaType.Video : MediaType.Audio };
        media.SetMediaTitle(title);
        media.SetVideoClip(video);
        media.SetAudioClip(audio);
        // Audio paths use the same pattern as in Branded, so "rain" gives
        // "MediaLibraryAssets/Audio/rain.mp3". Keep the two in step.
        media.FilePath = video != null ? video.originalPath : "MediaLibraryAssets/Audio/" + audio.name + ".mp3";
        return media;
    }

    /// <summary>
    /// Popups start hidden.
    /// </summary>
    static Transform Popup(Transform parent, string name)
    {
        RectTransform popup = Child(parent, name);
        popup.gameObject.SetActive(false);
        return popup;
    }
}
