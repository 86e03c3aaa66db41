/*
 * Shows one library scene as a card. InitializeExploreSceneVisuals stores the scene's OMD and
 * fills the texts and thumbnail. Start reads that OMD, so the initializer has to run before the
 * card's first frame. Start then relabels the MetaMemory category, shows or hides the category
 * element, and destroys the card when the scene has no name. While the card is enabled, the play
 * button opens a fullscreen media preview and the options button opens a modal. The bookmark
 * methods keep two bookmark buttons in step, and SwapAssetsForUser puts in a fixed avatar and
 * name.
 */
using MPUIKIT;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


        public class ExploreScenePreview : MonoBehaviour
        {
           
                [SerializeField] TMP_Text categoryText;
                [SerializeField] TMP_Text dateText;
                [SerializeField] TMP_Text durationText;
                [SerializeField] TMP_Text title;
                [SerializeField] MPImageBasic previewImage;
                [SerializeField] Button previewMediaButton;
                [SerializeField] Button additionalOptionsButton;
                [SerializeField] GameObject sceneOptionsModal;
                [SerializeField] GameObject categoryElement;
                [SerializeField] BrandedBookmarkButton bookmarkButton;
                [SerializeField] BrandedBookmarkButton modalBookmarkButton;
                [SerializeField] Image userIcon;
                [SerializeField] TMP_Text username;
                /// <summary>
                /// Set only by InitializeExploreSceneVisuals; Start, PlayPreview and both category
                /// methods read it.
                /// </summary>
                public OMD SceneOmd { get; private set; }
                [SerializeField] Sprite selderexUserAvatar;

                bool isBranded = false;
                
                /// <summary>
                /// Set by both bookmark methods together with the visuals on both buttons, so it
                /// tracks which of them ran last.
                /// </summary>
                bool isBookmarked = false;

                private void Start()
                {
                        // Both category steps run before the null-name check, so they also run on
                        // a card that is about to be destroyed.
                        FixMemoryBoosting();
                        DisableCategoryPreview();
                        //Remove when adding OFP Scents on the library.
                        if (SceneOmd.OMDSceneName == null)
                        {
                                // Unity performs Destroy at the end of the frame, so the card
                                // still exists for the rest of this one.
                                Destroy(gameObject);
                        }
                }

                private void OnEnable()
                {
                        // Paired with the removals in OnDisable, so each enable adds exactly one
                        // listener per button.
                        additionalOptionsButton.onClick.AddListener(OpenModal);
                        previewMediaButton.onClick.AddListener(PlayPreview);
                }

                private void OnDisable()
                {
                        additionalOptionsButton.onClick.RemoveListener(OpenModal);
                        previewMediaButton.onClick.RemoveListener(PlayPreview);
                }
                
                public void InitializeExploreSceneVisuals(OMD omd, string sceneTitle, string category, string duration, string creationDate,
                        Sprite mediaThumbnail)
                {
                        SceneOmd = omd;
                        categoryText.text = category;
                        dateText.text = creationDate;
                        title.text = sceneTitle;
                        previewImage.sprite = mediaThumbnail;
                        durationText.text = duration;
                }
                
                private void PlayPreview()
                {
                        // The popup opens first and is then given a clip. Video scenes pass the
                        // media's video clip; every other MediaType falls to the audio clip. The
                        // media is found by the OMD's MediaFileName.
                        Singleton<UIManager>.Instance.SetFullscreenMediaPopUpActive(true);
                        //Added logic when playing pressing the play button on the preview Thumbnail
                        if (SceneOmd.MediaType == MediaType.Video)
                        {
                                SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
                                Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(media.GetVideoClip(),SceneOmd);
                        }
                        else
                        {
                                SELDEREXMedia media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
                                Singleton<UIManager>.Instance.ShowFullscreenVideoScentPreview(media.GetAudioClip(),SceneOmd);
                        }
                }

                /// <summary>
                /// Visibility depends only on CategoryType: none hides the element and any other
                /// value shows it, so a card is set correctly either way.
                /// </summary>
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
                /// Overrides the caller's category text only for MetaMemory. It has to run after
                /// InitializeExploreSceneVisuals, or that method writes the original text back.
                /// </summary>
                public void FixMemoryBoosting()
                {
                        if (SceneOmd.CategoryType == CategoryType.MetaMemory)
                        {
                                categoryText.text = "Memory Boosting";
                        }
                }

                private void OpenModal()
                {
                        sceneOptionsModal.SetActive(true);
                }

                /// <summary>
                /// Sets the modal button and the card button together, so both always show the same
                /// bookmark state.
                /// </summary>
                public void SetBookMarkActive()
                {
                        modalBookmarkButton.SetBookmarked();
                        bookmarkButton.SetBookmarked();
                        isBookmarked = true;
                }
                
                public void SetBookmarkInactive()
                {
                        modalBookmarkButton.RemoveBookmark();
                        bookmarkButton.RemoveBookmark();
                        isBookmarked = false;
                }

                /// <summary>
                /// Replaces the avatar sprite and the shown username with fixed values.
                /// </summary>
                public void SwapAssetsForUser()
                {
                        userIcon.sprite = selderexUserAvatar;
                        username.text = "PriviLia";
                }

        }
