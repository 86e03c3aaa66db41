/*
 * Shows one saved scent formula as a row. InitializeUserScentPreview sets the shown name and
 * stores the formula. The add button hands the formula to ScentPlaybackManager, and the preview
 * button plays it through the PlaybackStatusUIHandler.
 */
using MPUIKIT;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

    public class SelderexLibraryScentPreivew : MonoBehaviour
    {
        [SerializeField] Button previewButton;
        [SerializeField] Button addButton;
        [SerializeField] TMP_Text scentName;
        [SerializeField] PlaybackStatusUIHandler playbackStatusUIHandler;
        /// <summary>
        /// Null until InitializeUserScentPreview runs; both buttons pass whatever is stored here.
        /// </summary>
        private SavedFormula _formula;

        private void OnEnable()
        {
            addButton.onClick.AddListener(AddOdor);

            previewButton.onClick.AddListener(PreviewOdor);
        }
        

        private void OnDisable()
        {
            addButton.onClick.RemoveListener(AddOdor);

            previewButton.onClick.RemoveListener(PreviewOdor);
        }

        public void InitializeUserScentPreview(string title, SavedFormula formula)
        {
            scentName.text = title;
            _formula = formula;
        }
        
        
        public void AddOdor()
        {
            Singleton<ScentPlaybackManager>.Instance.AdjustScentWithFormula(_formula);
        }

        public void PreviewOdor()
        {
            // The flag lives on the shared EditableScentManager, so while it is true no row can
            // start another preview; this class only ever sets it to true.
            if (Singleton<EditableScentManager>.Instance.isPreviewingScent == false)
            {
                Singleton<EditableScentManager>.Instance.isPreviewingScent = true;
                                playbackStatusUIHandler.PlayScentPreview(_formula);
            }
        }
    }
