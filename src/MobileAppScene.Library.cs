/*
 * Builds the library side of the scene under root: the two card templates UIManager copies from,
 * the delete-confirmation and full-screen player modals, an add-scene button, the reset-my-data
 * block and three branded scenes appended to the preset library. Components are added to named
 * children, then passed to Wire with a field-name string of the component that uses them, so each
 * string has to match a field on that component. The two bookmark sprites are made first and kept
 * in static fields, because every card and bookmark button builder reads them.
 */
using System.Collections.Generic;
using System.IO;
using MPUIKIT;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class MobileAppScene
{
    /// <summary>
    /// The scene cards, their options modals, the delete confirmation, the full-screen player, the scene import
    /// button, the reset-my-data block in the settings and the branded scenes.
    /// </summary>
    static partial void BuildLibraryParts(Transform root)
    {
        UIManager ui = root.GetComponentInChildren<UIManager>(true);
        // These must be set before SceneCard and ExploreCard run; otherwise every bookmark sprite
        // those builders wire would be null.
        Bookmarked = Icon("Bookmarked");
        NotBookmarked = Icon("NotBookmarked");
        Transform templates = Child(root, "SceneTemplates");
        Wire(ui, "scenePreviewTemplate", SceneCard(templates));
        Wire(ui, "explorePreviewTemplate", ExploreCard(templates));

        RectTransform delete = Child(root, "DeleteSceneModal");
        Label(delete, "DeleteQuestion", "Delete this scene?");
        Button confirm = AddButton(delete, "ConfirmDelete", "Delete");
        confirm.gameObject.AddComponent<RemoveUserSceneButton>();
        // Confirm and Cancel both close the modal; Confirm also carries a RemoveUserSceneButton,
        // which handles the deletion itself.
        confirm.onClick.AddListener(() => ui.SetDeleteSceneModalActive(false));
        AddButton(delete, "CancelDelete", "Cancel").onClick.AddListener(() => ui.SetDeleteSceneModalActive(false));
        // The modal starts hidden, and UIManager toggles it through SetDeleteSceneModalActive,
        // which is why the object is also wired to it.
        delete.gameObject.SetActive(false);
        Wire(ui, "deleteSceneModal", delete.gameObject);

        RectTransform player = Child(root, "FullscreenPlayer");
        Wire(ui, "fullscreenTitle", Label(player, "NowPlaying", ""));
        AddButton(player, "CloseFullscreen", "Close").onClick.AddListener(() => ui.SetFullscreenMediaPopUpActive(false));
        player.gameObject.SetActive(false);
        Wire(ui, "fullscreenMediaPopUp", player.gameObject);

        AddButton(root.Find("Panels/ScenesPanel"), "AddScene", "Add scene").gameObject.AddComponent<AddSceneButton>();

        Transform reset = Child(root.Find("Panels/SettingsPanel"), "ResetMyData");
        EmailSender sender = AddButton(reset, "ResetData", "Reset my data").gameObject.AddComponent<EmailSender>();
        Wire(sender, "title", Label(reset, "ResetTitle", "Reset my data"));
        Wire(sender, "subheader", Label(reset, "ResetSubheader", "Enter the PIN to erase your scenes, scents and bookmarks"));
        Wire(sender, "inputField", Child(reset, "ResetPin").gameObject.AddComponent<TMP_InputField>());
        // Hidden deactivates the label's object and returns the GameObject, so wrongPin and
        // noContent receive GameObjects that start hidden.
        Wire(sender, "wrongPin", Hidden(Label(reset, "WrongPin", "Wrong PIN")));
        Wire(sender, "noContent", Hidden(Label(reset, "NoContent", "You have no scenes or scents to reset")));

        MediaManager media = root.GetComponentInChildren<MediaManager>(true);
        // AddRange appends to the list GetBrandedLibrary returns, so the three scenes go into that
        // library's own list.
        root.GetComponentInChildren<PresetLibraryManager>(true).GetBrandedLibrary().AddRange(new[]
        {
            Branded(media, "Forest Trail", "forest", CategoryType.none, ("Pine", 0f), ("Rain", 4f)),
            Branded(media, "Morning Focus", "ocean", CategoryType.MetaMemory, ("Citrus", 0f), ("Mint", 3f)),
            Branded(media, "Rainy Evening", "rain", CategoryType.none, ("Rain", 0f), ("Cedar", 5f)),
        });
    }

    /// <summary>A scene the app ships with, on bundled media, its scents on the ION's channels.</summary>
    static OMD Branded(MediaManager library, string name, string mediaName, CategoryType category, params (string odor, float at)[] scents)
    {
        // Each name and time pair becomes a one-second TimedOdor with a one-component formula of
        // the same name at 200; for Forest Trail, Pine starts at 0 s and Rain at 4 s, each lasting
        // 1 s.
        List<TimedOdor> odors = new List<TimedOdor>();
        foreach ((string odor, float at) in scents)
        {
            SavedFormula formula = new SavedFormula { name = odor, formulaDataList = new List<FormulaData> { new FormulaData(odor, 200) } };
            odors.Add(new TimedOdor { formula = formula, startTime = at, duration = 1f });
        }

        SELDEREXMedia media = library.GetMediaByName(mediaName);
        // Video takes the clip's original path; audio builds one from the media name, so "rain"
        // gives MediaLibraryAssets/Audio/rain.mp3 and an extension of ".mp3", dot included.
        string path = media.CurrentMediaType == MediaType.Video ? media.GetVideoClip().originalPath : "MediaLibraryAssets/Audio/" + mediaName + ".mp3";
        return new OMD(name, odors, media.CurrentMediaType, category, "01/15/2026", mediaName, Path.GetExtension(path), path, false, "PriviLia", null, false);
    }

    /// <summary>The card of My Scenes, Bookmarks and published scenes, with its two options modals.</summary>
    static ScenePreview SceneCard(Transform parent)
    {
        RectTransform card = Child(parent, "SceneCard");
        // The card is hidden at once; it exists only as a template for UIManager.
        card.gameObject.SetActive(false);
        ScenePreview preview = card.gameObject.AddComponent<ScenePreview>();
        CardTexts(preview, card, "sceneTitle", "usernameText");
        Wire(preview, "iconImage", Child(card, "AuthorIcon").gameObject.AddComponent<Image>());
        Wire(preview, "previewMediaButton", AddButton(card, "PlayScene", "Play"));
        Wire(preview, "optionsModalButton", AddButton(card, "SceneOptions", "..."));
        Wire(preview, "saveButton", AddButton(card, "ShareScene", "Share"));
        Wire(preview, "detailsBookmarkButton", AddButton(card, "BookmarkScene", "Bookmark"));
        // card.Find relies on AddButton having made a child named BookmarkScene; the icon goes
        // under that button.
        Wire(preview, "bookmarkImage", Child(card.Find("BookmarkScene"), "BookmarkIcon").gameObject.AddComponent<Image>());

        // The options modal shown for the user's own scenes, with publish, edit and delete.
        RectTransform mine = Modal(card, "MySceneOptions");
        Button publish = AddButton(mine, "PublishScene", "Publish");
        Button edit = AddButton(mine, "EditScene", "Edit");
        PublishButton publisher = publish.gameObject.AddComponent<PublishButton>();
        Wire(publisher, "preview", preview);
        // GetComponent looks only on the button's own object, so the TMP_Text has to sit there and
        // not on a child.
        Wire(publisher, "buttonText", publish.GetComponent<TMP_Text>());
        Wire(publisher, "editText", edit.GetComponent<TMP_Text>());
        Wire(publisher, "editButton", edit);
        Wire(publisher, "publishButton", publish);
        Wire(publisher, "publishSprite", Child(publish.transform, "PublishIcon").gameObject.AddComponent<Image>());
        Wire(publisher, "editSprite", Child(edit.transform, "EditIcon").gameObject.AddComponent<Image>());
        // The same grey as modalInactiveColors below.
        Wire(publisher, "inactiveColor", new Color(0.6f, 0.6f, 0.6f));
        // The delete button is tied to this card's preview, so the confirmation knows which scene
        // to remove.
        Wire(AddButton(mine, "DeleteScene", "Delete").gameObject.AddComponent<DeleteSceneConfirmationButton>(), "previewScene", preview);
        Wire(preview, "publishButton", publisher);
        Wire(preview, "myScenesModal", mine.gameObject);

        // The second modal carries only a bookmark button with its own icon.
        RectTransform other = Modal(card, "BookmarkOptions");
        Wire(preview, "modalBookmarkButton", AddButton(other, "ModalBookmark", "Bookmark"));
        Wire(preview, "modalBookmarkImage", Child(other.Find("ModalBookmark"), "ModalBookmarkIcon").gameObject.AddComponent<Image>());
        Wire(preview, "bookmarkModal", other.gameObject);

        // The card's bookmark and the details bookmark share one pair of sprites: filled when
        // bookmarked, empty otherwise.
        foreach (string field in new[] { "activeSprite", "detailsActiveSprite" })
        {
            Wire(preview, field, Bookmarked);
        }

        foreach (string field in new[] { "inactiveSprite", "detailsInactiveSprite" })
        {
            Wire(preview, field, NotBookmarked);
        }

        Wire(preview, "modalActiveColors", Color.black);
        Wire(preview, "modalInactiveColors", new Color(0.6f, 0.6f, 0.6f));
        return preview;
    }

    /// <summary>The card of a branded scene in Explore, whose bookmark buttons are BrandedBookmarkButtons.</summary>
    static ExploreScenePreview ExploreCard(Transform parent)
    {
        RectTransform card = Child(parent, "ExploreCard");
        card.gameObject.SetActive(false);
        ExploreScenePreview preview = card.gameObject.AddComponent<ExploreScenePreview>();
        CardTexts(preview, card, "title", "username");
        Wire(preview, "userIcon", Child(card, "AuthorIcon").gameObject.AddComponent<Image>());
        // The avatar sprite comes from Icon, like the bookmark sprites.
        Wire(preview, "selderexUserAvatar", Icon("PriviLiaAvatar"));
        Wire(preview, "previewMediaButton", AddButton(card, "PlayScene", "Play"));
        Wire(preview, "additionalOptionsButton", AddButton(card, "SceneOptions", "..."));
        // The card and its options modal each get their own BrandedBookmarkButton, both pointing
        // to the same preview.
        Wire(preview, "bookmarkButton", BookmarkButton(card, "BookmarkScene", preview));
        RectTransform modal = Modal(card, "ExploreOptions");
        Wire(preview, "modalBookmarkButton", BookmarkButton(modal, "ModalBookmark", preview));
        Wire(preview, "sceneOptionsModal", modal.gameObject);
        return preview;
    }

    /// <summary>The texts and thumbnail both card kinds have; title and author fields are named per kind.</summary>
    static void CardTexts(Component preview, Transform card, string titleField, string authorField)
    {
        // Only the title and author field names differ between ScenePreview and
        // ExploreScenePreview; every other field name here must exist on both.
        Wire(preview, titleField, Label(card, "SceneTitle", ""));
        RectTransform category = Child(card, "Category");
        Wire(preview, "categoryElement", category.gameObject);
        Wire(preview, "categoryText", Label(category, "CategoryText", ""));
        Wire(preview, "dateText", Label(card, "SceneDate", ""));
        Wire(preview, "durationText", Label(card, "Duration", ""));
        Wire(preview, authorField, Label(card, "Author", ""));
        Wire(preview, "previewImage", Child(card, "Thumbnail").gameObject.AddComponent<MPImageBasic>());
    }

    /// <summary>
    /// A bookmark button for Explore cards with its icon, both bookmark sprites and the preview it
    /// acts for.
    /// </summary>
    static BrandedBookmarkButton BookmarkButton(Transform parent, string name, ExploreScenePreview preview)
    {
        BrandedBookmarkButton bookmark = AddButton(parent, name, "Bookmark").gameObject.AddComponent<BrandedBookmarkButton>();
        Wire(bookmark, "icon", Child(bookmark.transform, "BookmarkIcon").gameObject.AddComponent<Image>());
        Wire(bookmark, "activeSprite", Bookmarked);
        Wire(bookmark, "inactiveSprite", NotBookmarked);
        Wire(bookmark, "preview", preview);
        return bookmark;
    }

    /// <summary>
    /// Adds a SceneOptionsModal to a named child of the card and leaves it hidden until opened.
    /// </summary>
    static RectTransform Modal(Transform card, string name)
    {
        RectTransform modal = Child(card, name);
        modal.gameObject.AddComponent<SceneOptionsModal>();
        modal.gameObject.SetActive(false);
        return modal;
    }

    /// <summary>
    /// Hides a component's object and returns the object, for fields that take a GameObject.
    /// </summary>
    static GameObject Hidden(Component c)
    {
        c.gameObject.SetActive(false);
        return c.gameObject;
    }

    /// <summary>
    /// Set by BuildLibraryParts and read by the card and bookmark builders.
    /// </summary>
    static Sprite Bookmarked, NotBookmarked;

    static Sprite Icon(string name)
    {
        // A 64 by 64 sprite with a centered pivot and no texture, told apart only by the name set
        // next.
        Sprite sprite = Sprite.Create(null, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
