/*
 * Shows one of the user's own scenes as a card. InitializeUserSceneVisuals stores the OMD and
 * fills the texts and thumbnail, and Start reads that OMD. Start relabels the MetaMemory category,
 * shows or hides the category element, and destroys the card when the scene has no name. On each
 * enable the card shows published visuals if its OMD is among the published entries of MyScenes,
 * then wires the options and play buttons. Play opens a fullscreen popup with the scene's video or
 * audio clip.
 */
using System.Collections.Generic;
using System.Linq;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using MPUIKIT;

    public class UserScenePreview : MonoBehaviour
    {
        [SerializeField] TMP_Text categoryText;
        [SerializeField] TMP_Text dateText;
        [SerializeField] TMP_Text durationText;
        [SerializeField] TMP_Text title;
        [SerializeField] MPImageBasic previewImage;
        [SerializeField] Button previewMediaButton;
        [SerializeField] Button additionalOptionsButton;
        [SerializeField] PublishButton publishButton;
        [SerializeField] GameObject sceneOptionsModal;
        [SerializeField] GameObject categoryElement;
        public OMD SceneOmd { get; private set; }
        /// <summary>
        /// Rebuilt from MyScenes on each enable and used only for the membership check.
        /// </summary>
        List<OMD> publishedScenes = new List<OMD>();
        bool _isPublished = false;

        private void Start()
        {
            FixMemoryBoosting();
            DisableCategoryPreview();
            //Remove when adding OFP Scents on the library.
            if (SceneOmd.OMDSceneName == null)
            {
                // Destroy takes effect at the end of the frame, so the card is still present for
                // the rest of this one.
                Destroy(gameObject);
            }
        }

        private void OnEnable()
        {
            publishedScenes = Singleton<SavedDataManager>.Instance.MyScenes.Where(x => x.IsPublished).ToList();
            // Contains depends on how OMD decides equality, not on the scene name. The published
            // visuals are only set here, never cleared.
            _isPublished = publishedScenes.Contains(SceneOmd);
            if (_isPublished)
            {
                publishButton.SetPublishedVisuals();
            }

            // Paired with the removals in OnDisable, so each enable adds exactly one listener per
            // button.
            additionalOptionsButton.onClick.AddListener(OpenModal);
            previewMediaButton.onClick.AddListener(PlayPreview);
        }


        private void OnDisable()
        {
            additionalOptionsButton.onClick.RemoveListener(OpenModal);
            previewMediaButton.onClick.RemoveListener(PlayPreview);
        }

        private void OpenModal()
        {
            sceneOptionsModal.SetActive(true);
        }

        /// <summary>
        /// Must be called before the card's first frame, because Start reads SceneOmd and
        /// overwrites the category text for MetaMemory.
        /// </summary>
        public void InitializeUserSceneVisuals(OMD omd,string sceneTitle, string category, string duration, string creationDate, Sprite mediaThumbnail)
        {
            SceneOmd = omd;
            categoryText.text = category;
            dateText.text = creationDate;
            title.text = sceneTitle;
            previewImage.sprite = mediaThumbnail;
            durationText.text = duration;
        }

        public void DisableCategoryPreview()
        {
            if (SceneOmd.CategoryType == CategoryType.none)
            {
                categoryElement.SetActive(false);
            }
            else
            {
                categoryElement.SetActive(true);
            }
        }
        
        /// <summary>
        /// Overrides the caller's category text only for MetaMemory; every other category keeps the
        /// initializer's text.
        /// </summary>
        public void FixMemoryBoosting()
        {
            if (SceneOmd.CategoryType == CategoryType.MetaMemory)
            {
                categoryText.text = "Memory Boosting";
            }
        }

        /// <summary>
        /// Video scenes pass the media's video clip and every other type passes its audio clip,
        /// both to the same fullscreen preview call.
        /// </summary>
        private void PlayPreview()
        {
            Singleton<UIManager>.Instance.SetFullscreenMediaPopUpActive(true);
            //Added logic when playing pressing the play button on the preview Thumbnail
            if (SceneOmd.MediaType == MediaType.Video)
            {
                SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
                Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(media.GetVideoClip(), SceneOmd);
            }
            else
            {
                SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
                Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(media.GetAudioClip(), SceneOmd);
            }
        }
    }
