/*
 * Library row for one saved user scent that wires its add, edit, delete and preview buttons while
 * enabled. InitializeUserScentPreview sets the formula every button acts on. SetEditActive swaps
 * the preview button for the delete button. Delete only opens the discard prompt and queues the
 * formula with SavedDataManager, and preview starts playback only when no preview is already
 * running.
 */
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UserScentLibraryPreview : MonoBehaviour
{
    [SerializeField] Button previewButton;
    [SerializeField] Button deleteButton;
    [SerializeField] Button addButton;
    [SerializeField] Button editButton;
    [SerializeField] TMP_Text scentName;
    [SerializeField] PlaybackStatusUIHandler playbackStatusUIHandler;

    SavedFormula _formula;

    private void OnEnable()
    {
        addButton.onClick.AddListener(AddOdor);
        editButton.onClick.AddListener(EditCurrentScent);
        deleteButton.onClick.AddListener(DeleteScent);
        previewButton.onClick.AddListener(PreviewOdor);
        playbackStatusUIHandler.ShowPlayIconInSeconds(0, false);
    }

    private void OnDisable()
    {
        addButton.onClick.RemoveListener(AddOdor);
        editButton.onClick.RemoveListener(EditCurrentScent);
        deleteButton.onClick.RemoveListener(DeleteScent);
        previewButton.onClick.RemoveListener(PreviewOdor);
    }

    public void SetEditActive(bool editActive)
    {
        // With no preview button assigned neither branch runs, so the delete button keeps whatever
        // visibility it had.
        if (editActive && previewButton != null)
        {
            // in edit mode
            previewButton.gameObject.SetActive(false);
            deleteButton.gameObject.SetActive(true);
        }
        else if (previewButton != null)
        {
            // regular library mode
            previewButton.gameObject.SetActive(true);
            deleteButton.gameObject.SetActive(false);
        }
    }

    void DeleteScent()
    {
        Singleton<UIManager>.Instance.SetDiscardScentActive(true);
        Singleton<SavedDataManager>.Instance.SetPendingScentToDelete(_formula);
    }

    public void InitializeUserScentPreview(string title, SavedFormula formula)
    {
        scentName.text = title;
        _formula = formula;
    }

    void EditCurrentScent()
    {
        // Sets the editing flag before handing over the formula, so the editor treats it as an
        // existing scent.
        Singleton<EditableScentManager>.Instance.isEditingExistingScent = true;
        Singleton<EditableScentManager>.Instance.EditExistingScent(_formula);
    }

    public void AddOdor()
    {
        Singleton<ScentPlaybackManager>.Instance.AdjustScentWithFormula(_formula);
    }

    public void PreviewOdor()
    {
        // Uses the same shared isPreviewingScent flag as other previews; once it is set here,
        // further presses do nothing until it is cleared.
        if (!Singleton<EditableScentManager>.Instance.isPreviewingScent)
        {
            Singleton<EditableScentManager>.Instance.isPreviewingScent = true;
            playbackStatusUIHandler.PlayScentPreview(_formula);
        }
    }
}
