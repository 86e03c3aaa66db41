using System.Collections.Generic;
using System.Linq;
using MPUIKIT;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class MobileAppScene
{
    /// <summary>
    /// The scent managers, the scent editor (16 channel rows), the library's import button, the
    /// delete-scent modal, the scent row templates and the preset scents.
    /// </summary>
    static partial void BuildScentParts(Transform root)
    {
        UIManager ui = root.GetComponentInChildren<UIManager>(true);
        GameObject managers = Child(root, "ScentManagers").gameObject;
        ScentPlaybackManager playback = managers.AddComponent<ScentPlaybackManager>();
        playback.coreOdorAssets = Enumerable.Range(1, ConnectionManager.ScentChannelCount)
            .Select(n => new OdorAsset { odorName = "Scent " + n }).ToArray();
        EditableScentManager editor = managers.AddComponent<EditableScentManager>();
        editor._savedFormula = new SavedFormula();
        root.GetComponentInChildren<AppManager>(true).CartridgeRefreshEvent.AddListener(editor.SetSliderNames);

        Transform scents = root.Find("Panels/ScentsPanel");
        MainPanelTransitioner panel = Panel(root.Find("Panels"), "ScentEditorPanel", ScreenState.ScentEditorScreen, ThemeState.Light, FooterState.HideFooter);
        NavButton(scents, "NewScent", "New scent", panel);
        Transform p = panel.transform;
        Button back = NavButton(p, "ScentEditorBack", "Back", scents.GetComponent<MainPanelTransitioner>(), true);
        Wire(editor, "_inputField", ScentInput(p, "ScentName", ""));
        playback.SendRateInput = ScentInput(p, "SendRate", "1");
        playback.PlayBurstInputField = ScentInput(p, "BurstCount", "1");
        Wire(editor, "previewButton", AddButton(p, "PreviewScent", "Preview"));
        Wire(editor, "saveButton", AddButton(p, "SaveScent", "Save"));
        Wire(editor, "zeroButton", AddButton(p, "ZeroScent", "Zero"));
        Wire(editor, "backButton", back);
        Button delete = AddButton(p, "ScentEditorDelete", "Delete scent");
        delete.gameObject.SetActive(false);
        ui.ScentEditorDelete = delete.gameObject;
        ui.ScentEditorSpacer = Child(p, "ScentEditorSpacer").gameObject;
        back.onClick.AddListener(() =>
        {
            ui.ScentEditorDelete.SetActive(false);
            ui.ScentEditorSpacer.SetActive(true);
        });
        delete.onClick.AddListener(() =>
        {
            SavedDataManager.Instance.RemoveUserScent();
            back.onClick.Invoke();
        });

        Transform tubes = Child(p, "Tubes");
        editor.scentSlidersParent = tubes.gameObject;
        Wire(editor, "scentSliders", Enumerable.Range(0, ConnectionManager.ScentChannelCount).Select(i => TubeRow(tubes, i)).ToArray());

        Transform library = root.Find("Panels/ScentsPanel/ScentLibrary");
        Button import = AddButton(library, "ImportScent", "Import");
        ImportCSV csv = import.gameObject.AddComponent<ImportCSV>();
        import.onClick.AddListener(csv.OnImportBtnClicked);

        GameObject modal = Child(root, "DiscardScentModal").gameObject;
        modal.SetActive(false);
        Label(modal.transform, "DiscardScentText", "Delete this scent?");
        AddButton(modal.transform, "ConfirmDeleteScent", "Delete").gameObject.AddComponent<RemoveUserScentButton>()
            .GetComponent<Button>().onClick.AddListener(() => ui.SetDiscardScentActive(false));
        AddButton(modal.transform, "CancelDeleteScent", "Cancel").onClick.AddListener(() => ui.SetDiscardScentActive(false));
        Wire(ui, "discardScentModal", modal);

        Transform templates = Child(root, "ScentTemplates");
        RectTransform mine = ScentRowTemplate(templates, "MyScent", out PlaybackStatusUIHandler status);
        MyScentPreview my = mine.gameObject.AddComponent<MyScentPreview>();
        Wire(my, "scentName", mine.Find("ScentTitle").GetComponent<TMP_Text>());
        Wire(my, "previewScentButton", mine.Find("Preview").GetComponent<Button>());
        Wire(my, "previewStatusIconHandler", status);
        Wire(my, "shareButton", AddButton(mine, "Share", "Share"));
        Wire(my, "openScentButton", NavButton(mine, "Edit", "Edit", panel));
        Wire(my, "csvHandler", csv);
        Wire(ui, "myScentTemplate", my);

        RectTransform user = ScentRowTemplate(templates, "LibraryScent", out status);
        UserScentLibraryPreview lib = user.gameObject.AddComponent<UserScentLibraryPreview>();
        Wire(lib, "scentName", user.Find("ScentTitle").GetComponent<TMP_Text>());
        Wire(lib, "previewButton", user.Find("Preview").GetComponent<Button>());
        Wire(lib, "addButton", user.Find("Add").GetComponent<Button>());
        Wire(lib, "playbackStatusUIHandler", status);
        Wire(lib, "deleteButton", AddButton(user, "Delete", "Delete"));
        Wire(lib, "editButton", NavButton(user, "Edit", "Edit", panel));
        Wire(ui, "libraryScentTemplate", lib);

        RectTransform preset = ScentRowTemplate(templates, "PresetScent", out status);
        SelderexLibraryScentPreivew pre = preset.gameObject.AddComponent<SelderexLibraryScentPreivew>();
        Wire(pre, "scentName", preset.Find("ScentTitle").GetComponent<TMP_Text>());
        Wire(pre, "previewButton", preset.Find("Preview").GetComponent<Button>());
        Wire(pre, "addButton", preset.Find("Add").GetComponent<Button>());
        Wire(pre, "playbackStatusUIHandler", status);
        Wire(ui, "presetScentTemplate", pre);

        List<SavedFormula> presets = root.GetComponentInChildren<PresetLibraryManager>(true).GetBuiltInScents();
        presets.AddRange(new[]
        {
            Preset("Forest Walk", ("Pine", 180), ("Cedar", 120), ("Grass", 60)),
            Preset("Morning Coffee", ("Coffee", 200), ("Vanilla", 80)),
            Preset("Sea Breeze", ("Ocean", 170), ("Citrus", 90), ("Mint", 50)),
        });
        root.GetComponentInChildren<ConnectionManager>(true).OdorAssetsToUpload = presets.Select(s => new OdorAsset
        {
            odorName = s.name, cartridgeName = s.cartridgeName, mixCount = (uint)s.formulaDataList.Count, formulasData = s.formulaDataList
        }).ToArray();
    }

    static SavedFormula Preset(string name, params (string Odor, int Intensity)[] odors)
    {
        return new SavedFormula
        {
            name = name,
            SendRateInternal = 1f,
            BurstCountInternal = 3f,
            formulaDataList = odors.Select(o => new FormulaData(o.Odor, o.Intensity)).ToList()
        };
    }

    /// <summary>An input field with its placeholder text child.</summary>
    static TMP_InputField ScentInput(Transform parent, string name, string text)
    {
        TMP_InputField field = Child(parent, name).gameObject.AddComponent<TMP_InputField>();
        field.placeholder = Label(field.transform, "Placeholder", "");
        field.text = text;
        return field;
    }

    /// <summary>
    /// Channel row "TubeRowN": slider "TubeN" (0-100, with the "Tube Name Text" and "Fill Area/Fill" children
    /// the editor looks up), its percent label, intensity and note fields and the tube's preview button.
    /// </summary>
    static Slider TubeRow(Transform tubes, int channel)
    {
        string n = "Tube" + (channel + 1);
        RectTransform row = Child(tubes, "TubeRow" + (channel + 1));
        Slider slider = Child(row, n).gameObject.AddComponent<Slider>();
        slider.maxValue = 100f;
        Label(slider.transform, "Tube Name Text", "Scent " + (channel + 1));
        Child(Child(slider.transform, "Fill Area"), "Fill").gameObject.AddComponent<MPImageBasic>().color = new Color(0.5f, 0.5f, 0.5f);
        Button preview = AddButton(row, n + "Preview", "Preview");
        TubePreviewButton tube = preview.gameObject.AddComponent<TubePreviewButton>();
        tube.channelIndex = channel;
        Wire(tube, "slider", slider);
        ScentSliderElement element = slider.gameObject.AddComponent<ScentSliderElement>();
        Wire(element, "playPreviewButton", preview);
        element.IntensityInput = ScentInput(row, n + "Intensity", "");
        element.ChannelNoteInput = ScentInput(row, n + "Note", "");
        Wire(slider.gameObject.AddComponent<ScentPercentagePreview>(), "percentText", Label(row, n + "Percent", ""));
        // The element's OnEnable shows the percentage before this component's Awake has run.
        Wire(slider.GetComponent<ScentPercentagePreview>(), "_slider", slider);
        return slider;
    }

    /// <summary>An inactive scent row with its name, Preview and Add buttons and play/playing icons.</summary>
    static RectTransform ScentRowTemplate(Transform templates, string name, out PlaybackStatusUIHandler status)
    {
        RectTransform row = Child(templates, name);
        row.gameObject.SetActive(false);
        Label(row, "ScentTitle", "");
        AddButton(row, "Preview", "Preview");
        AddButton(row, "Add", "Add");
        status = row.gameObject.AddComponent<PlaybackStatusUIHandler>();
        Wire(status, "playIcon", Label(row, "PlayIcon", "Play").gameObject);
        GameObject playing = Label(row, "PlayingIcon", "Playing").gameObject;
        playing.SetActive(false);
        Wire(status, "playingIcon", playing);
        return row;
    }
}
