/*
 * Shows one saved user scent in a list and wires its share, open and preview buttons while the
 * object is enabled. InitializeUserPreviewScent must run first to set the formula every button
 * acts on. Share exports that formula through the ImportCSV handler, open starts editing it and
 * shows the editor's delete object while hiding its spacer, and preview plays it unless a preview
 * is already running.
 */
using SELDEREX.Data;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MyScentPreview : MonoBehaviour
{
    [SerializeField] TMP_Text scentName;
    [SerializeField] Button shareButton;
    [SerializeField] Button openScentButton;
    [SerializeField] Button previewScentButton;
    [SerializeField] PlaybackStatusUIHandler previewStatusIconHandler;
    [SerializeField] ImportCSV csvHandler;

    SavedFormula _formula;
    bool isPlaying;

    /// <summary>
    /// Listeners are added on every enable and removed on disable.
    /// </summary>
    private void OnEnable()
    {
        previewStatusIconHandler.ShowPlayIconInSeconds(0, false);
        openScentButton.onClick.AddListener(EditCurrentScent);
        previewScentButton.onClick.AddListener(PreviewScent);
        // A lambda can't be removed by reference, so OnDisable clears every share listener
        // instead.
        shareButton.onClick.AddListener(() =>
        {
            csvHandler.OnExportBtnClicked(_formula);
        });
    }

    private void OnDisable()
    {
        openScentButton.onClick.RemoveListener(EditCurrentScent);
        previewScentButton.onClick.RemoveListener(PreviewScent);
        shareButton.onClick.RemoveAllListeners();
    }

    public void InitializeUserPreviewScent(string title, SavedFormula formula)
    {
        scentName.text = title;
        _formula = formula;
    }

    void EditCurrentScent()
    {
        Singleton<EditableScentManager>.Instance.isEditingExistingScent = true;
        Singleton<EditableScentManager>.Instance.EditExistingScent(_formula);
        Singleton<UIManager>.Instance.ScentEditorDelete.SetActive(true);
        Singleton<UIManager>.Instance.ScentEditorSpacer.SetActive(false);
    }

    public void AddOdor()
    {
        Singleton<ScentPlaybackManager>.Instance.AdjustScentWithFormula(_formula);
    }

    void PreviewScent()
    {
        // The shared isPreviewingScent flag blocks a second preview; this script sets it but never
        // clears it.
        if(!Singleton<EditableScentManager>.Instance.isPreviewingScent)
        {
            Singleton<EditableScentManager>.Instance.isPreviewingScent = true;
            previewStatusIconHandler.PlayScentPreview(_formula);
        }
    }
}
