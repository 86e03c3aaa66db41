using System.Collections.Generic;
using SELDEREX.Data;
using TMPro;
using UnityEngine;

namespace Timeline
{
    /// <summary>
    /// The scene editor's chosen media and its row of scent blocks, in timeline order.
    /// </summary>
    public class ScentTimeline : MonoBehaviour
    {
        [SerializeField] ScentBlock blockTemplate;
        [SerializeField] Transform content;
        [SerializeField] TMP_Text mediaTitle;
        [SerializeField] TimelineSaveButton saveButton;
        [SerializeField] TimelineCancelButton cancelButton;

        private readonly List<ScentBlock> _blocks = new List<ScentBlock>();
        private bool _hasMedia;
        private bool _changed;

        private void OnEnable()
        {
            Refresh();
        }

        public IEnumerable<ScentBlock> GetScentBlocks()
        {
            return _blocks;
        }

        public void SetMedia(SELDEREXMedia media)
        {
            MediaPlaybackManager.Instance.SelectMedia(media);
            mediaTitle.text = media.GetTitle();
            _hasMedia = true;
            SetChanged(true);
            Refresh();
        }

        /// <summary>
        /// Adds a block at the end; leaving now asks to discard.
        /// </summary>
        public void AddScentBlock(TimedOdor odor)
        {
            ScentBlock block = Instantiate(blockTemplate, content);
            block.Initialize(odor);
            block.gameObject.SetActive(true);
            _blocks.Add(block);
            SetChanged(true);
            Refresh();
        }

        /// <summary>
        /// Shows a saved scene's media and blocks, with nothing unsaved yet.
        /// </summary>
        public void Load(OMD omd)
        {
            Clear();
            SetMedia(MediaManager.Instance.GetMediaByName(omd.MediaFileName));
            foreach (TimedOdor odor in omd.TimedOdors)
            {
                AddScentBlock(odor);
            }
            SetChanged(false);
        }

        public void Clear()
        {
            foreach (ScentBlock block in _blocks)
            {
                Destroy(block.gameObject);
            }
            _blocks.Clear();
            mediaTitle.text = "";
            _hasMedia = false;
            SetChanged(false);
            Refresh();
        }

        public void Discard()
        {
            Clear();
            TimelineManager.Instance.isEditingScene = false;
        }

        /// <summary>
        /// The cancel button's click: with nothing unsaved the editor is left at once, so editing ends.
        /// </summary>
        public void Cancel()
        {
            if (!_changed)
            {
                Discard();
            }
        }

        /// <summary>
        /// Unsaved changes make leaving ask to discard them.
        /// </summary>
        void SetChanged(bool changed)
        {
            _changed = changed;
            cancelButton.SetPossibleDiscard(changed);
        }

        /// <summary>
        /// Saving an edited scene asks to overwrite it; a new scene asks for its name and category.
        /// </summary>
        public void OpenSavePopUp()
        {
            if (TimelineManager.Instance.isEditingScene)
            {
                UIManager.Instance.SetOverwritePopUpActive(true);
            }
            else
            {
                UIManager.Instance.SetSaveScenePopUpActive(true);
            }
        }

        /// <summary>
        /// The save button wakes with the editor, so it is only set while the timeline is shown.
        /// </summary>
        void Refresh()
        {
            if (isActiveAndEnabled)
            {
                saveButton.SetSaveReady(_hasMedia && _blocks.Count > 0);
            }
        }
    }
}
