/*
 * Shows one scene card, used for both the user's own scenes and library scenes. SetupVisuals
 * stores the OMD and fills the card; Start then relabels the category, shows or hides it, and
 * initializes BetterStreamingAssets. On each enable the card hides the details bookmark on the
 * MyScenes screen, reloads the bookmark and published lists from SavedDataManager to set its
 * visuals, and wires its buttons. A bookmark click either saves the scene or removes it by its
 * index in the bookmark list, updating saved data and the UI. The save button opens a file dialog;
 * OnSuccessExport builds a temp folder, zips it to the chosen path and deletes the folder two
 * seconds later.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using Assets.SimpleZip;
using SimpleFileBrowser;
using MPUIKIT;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


        public class ScenePreview : MonoBehaviour
        {
                [SerializeField] TMP_Text categoryText;
                [SerializeField] TMP_Text dateText;
                [SerializeField] TMP_Text durationText;
                [SerializeField] TMP_Text sceneTitle;
                [SerializeField] TMP_Text usernameText;
                [SerializeField] MPImageBasic previewImage;
                [SerializeField] Image iconImage;
                [SerializeField] Button previewMediaButton;
                [SerializeField] Button optionsModalButton;
                [SerializeField] Button detailsBookmarkButton;
                [SerializeField] Button modalBookmarkButton;
                [SerializeField] PublishButton publishButton;
                [SerializeField] Button saveButton;
                [SerializeField] GameObject categoryElement;
                [SerializeField] GameObject myScenesModal;
                [SerializeField] GameObject bookmarkModal;
                [SerializeField] Image bookmarkImage;
                [SerializeField] Image modalBookmarkImage;
                [SerializeField] Sprite activeSprite;
                [SerializeField] Sprite inactiveSprite;
                [SerializeField] Sprite detailsActiveSprite;
                [SerializeField] Sprite detailsInactiveSprite;

                [SerializeField] private Color activeColors;
                [SerializeField] private Color inactiveColors;
                [SerializeField] private Color modalActiveColors;
                [SerializeField] private Color modalInactiveColors;

                public OMD SceneOmd { get; private set; }
                
                /// <summary>
                /// Reassigned on each enable from SavedDataManager's BookmarkedScenes;
                /// BookmarkScene looks up indices in it to remove entries.
                /// </summary>
                private List<OMD> bookmarks = new List<OMD>();
                /// <summary>
                /// Filtered with Where and ToList on each enable, so this is a new list, used only
                /// for the published check.
                /// </summary>
                private List<OMD> published = new List<OMD>();
                
                bool isBranded = false;
                
                bool isBookmarked = false;

                bool isPublished = false;
                /// <summary>
                /// Set by SetupVisuals; it decides which modal OpenModal opens.
                /// </summary>
                bool isUserContent = false;


                private void Start()
                {
                        FixMemoryBoosting();
                        DisableCategoryPreview();
                        // Called from every card's Start.
                        BetterStreamingAssets.Initialize();
                }

                private void OnEnable()
                {
                        //Bookmark Stuff
                        SetupBookmark();
                        
                        // All five listeners added here are removed in OnDisable, so handlers do
                        // not pile up across enables.
                        optionsModalButton.onClick.AddListener(OpenModal);
                        previewMediaButton.onClick.AddListener(PlayPreview);
                        detailsBookmarkButton.onClick.AddListener(BookmarkScene);
                        modalBookmarkButton.onClick.AddListener(BookmarkScene);
                        
                        
                        // Bookmark state is read from saved data on every enable rather than kept,
                        // so a re-enabled card shows bookmarks changed elsewhere.
                        bookmarks = Singleton<SavedDataManager>.Instance.BookmarkedScenes;
                        // Matches by OMDSceneName, so a different OMD object with the same name
                        // counts as bookmarked.
                        if (SceneExistsInBookmarks())
                        {
                                SetBookmarked();
                        }
                        else
                        {
                                RemoveBookmark();
                        }
                        
                        //Public Stuff
                        published = Singleton<SavedDataManager>.Instance.MyScenes.Where(x => x.IsPublished).ToList();
                        // Unlike the bookmark check, this uses Contains, so it depends on how OMD
                        // decides equality rather than on the name.
                        isPublished = published.Contains(SceneOmd);
                        if (isPublished)
                        {
                                publishButton.SetPublishedVisuals();
                        }

                        saveButton.onClick.AddListener(OnSaveMediaToDevice);
                }

                public void OnSaveMediaToDevice()
                {
                        Debug.Log("Wants to export");
                        // The dialog filter offers only the .omf extension.
                        string[] filter = new string [] { ".omf" };
                        FileBrowser.SetFilters( true, filter );
                        // Suggests the scene name plus .omf as the file name; the chosen paths go
                        // to OnSuccessExport, and OnCancelExport does nothing.
                        FileBrowser.ShowSaveDialog(OnSuccessExport, OnCancelExport, FileBrowser.PickMode.Files, false, "C:\\", $"{SceneOmd.OMDSceneName}.omf", "Save As", "Save" );
                }

                private void OnCancelExport()
                {
                }

                private void OnSuccessExport(string[] results)
                {
                        Debug.Log("Saving Media To Device: " + SceneOmd.MediaDirectory);

                        // CreateDirectory does nothing when the folder already exists, so repeated
                        // exports do not fail here.
                        Directory.CreateDirectory(Application.persistentDataPath + "/Temp");

                        if (SceneOmd.MediaType == MediaType.Video)
                        {
                                var media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
                        }
                        else
                        {
                                var media = Singleton<MediaManager>.Instance.GetMediaByName(SceneOmd.MediaFileName);
                        }
                        
                        // The per-scene working folder inside Temp; its contents become the
                        // archive.
                        var       path        = Application.persistentDataPath + "/Temp/" + SceneOmd.OMDSceneName;        
                        // The name comes from user or shared content: one that would not be a
                        // folder right inside Temp is not exported.
                        if (Path.GetDirectoryName(Path.GetFullPath(path)) != Path.GetFullPath(Application.persistentDataPath + "/Temp"))
                        {
                                Debug.Log("Scene name is not a valid folder name: " + SceneOmd.OMDSceneName);
                                return;
                        }
                        // Only the first returned path is used as the archive target.
                        var       zip         = results[0];


                        // An existing file at the chosen path ends the export before anything is
                        // written, so it is never replaced.
                        if (File.Exists(zip))
                        {
                                Debug.Log("Zip file already exist no need to re-make/save");
                                return;
                        }
                    
                        // The folder may remain from an earlier attempt; the existence checks
                        // below reuse whatever files it already holds.
                        Directory.CreateDirectory(path);
                        
                        // The media copy and the .omd write are each skipped when that file is
                        // already in the folder.
                        if (!File.Exists(Path.Combine(path, SceneOmd.GetNameWithExtension())))
                        {
                                try
                                {
                                        string       mediaPath   = SceneOmd.GetDirectory();
                                        Debug.Log("Attempting a file copy...");
                                        // File.Copy throws if the target exists, which the check
                                        // above prevents. Any exception logs and returns before
                                        // zipping, leaving the temp folder in place.
                                        File.Copy(mediaPath, Path.Combine(path, SceneOmd.GetNameWithExtension()));
                                }
                                catch (Exception e)
                                {
                                        Debug.Log("Failed to copy media with error: " + e.Message + "-.omf file save will fail");
                                        return;
                                }
                        }

                        if (!File.Exists(Path.Combine(path, SceneOmd.OMDSceneName + ".omd")))
                        {
                                // Writes the scene's data next to the media, named after the scene
                                // with an .omd extension.
                                OlfactoryMediaDataHandler.SaveOMDAsByteFile(SceneOmd, Path.Combine(path, SceneOmd.OMDSceneName + ".omd"));
                        }
                        
                        // Archives the whole working folder into the chosen file.
                        Zip.CompressDirectory(path, zip , true);
                        // The temp folder is deleted only when the archive is found on disk;
                        // otherwise it stays in Temp.
                        if (File.Exists(results[0]))
                        {
                                Debug.Log("Saved Media Scented Media Successfully");
                                StartCoroutine(DeleteDirectory(path));
                        }
                }

                /// <summary>
                /// WaitForSeconds counts scaled time, then the folder and everything in it are
                /// deleted. Unity stops the coroutine if the card is deactivated or destroyed
                /// first, and the folder then stays.
                /// </summary>
                IEnumerator DeleteDirectory(string path)
                {
                        yield return new WaitForSeconds(2f); //Kinda gross sorry, but need to wait until file reads
                        Directory.Delete(path, true);
                        Debug.Log("Deleted Directory");
                }

                private void OnDisable()
                        {
                                optionsModalButton.onClick.RemoveListener(OpenModal);
                                previewMediaButton.onClick.RemoveListener(PlayPreview);
                                detailsBookmarkButton.onClick.RemoveListener(BookmarkScene);
                                modalBookmarkButton.onClick.RemoveListener(BookmarkScene);
                                saveButton.onClick.RemoveListener(OnSaveMediaToDevice);
                        }

                /// <summary>
                /// Start reads SceneOmd and the texts set here, so this must be called before the
                /// card's first frame.
                /// </summary>
                public void SetupVisuals(OMD omd, string sceneTitle, string category, string duration, string creationDate,
                        Sprite mediaThumbnail, Sprite icon, string username, bool isUserScene)
                {
                        SceneOmd = omd;
                        categoryText.text = category;
                        dateText.text = creationDate;
                        this.sceneTitle.text = sceneTitle;
                        previewImage.sprite = mediaThumbnail;
                        durationText.text = duration;
                        isUserContent = isUserScene;
                        usernameText.text = username;
                        // The icon is swapped only when the card's image exists and already has a
                        // sprite; otherwise the passed icon is ignored.
                        if (iconImage != null && iconImage.sprite != null)
                        {
                                iconImage.sprite = icon;
                        }
                }

                /// <summary>
                /// Same flow as the other preview cards: open the popup, then pass the video clip
                /// for video scenes and the audio clip for every other type.
                /// </summary>
                private void PlayPreview()
                {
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
                /// Depends only on CategoryType: none hides the element and any other value shows
                /// it.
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

                public void SetupBookmark()
                {
                        // Runs on every enable, so the button follows the screen state current at
                        // that moment.
                        if (Singleton<AppManager>.Instance.appStateMachine.screenState.Equals(ScreenState.MyScenes))
                        {
                                //My Scenes screen doesn't need bookmark, ony publish and share.
                                detailsBookmarkButton.gameObject.SetActive(false);
                                return;
                        }
                        detailsBookmarkButton.gameObject.SetActive(true);
                }
                
                /// <summary>
                /// Must run after SetupVisuals, which would otherwise overwrite this MetaMemory
                /// label with the caller's text.
                /// </summary>
                public void FixMemoryBoosting()
                {
                        if (SceneOmd.CategoryType == CategoryType.MetaMemory)
                        {
                                categoryText.text = "Memory Boosting";
                        }
                }

                /// <summary>
                /// The user's own scenes open the my-scenes modal; every other scene opens the
                /// bookmark modal.
                /// </summary>
                private void OpenModal()
                {
                        if (isUserContent)
                        {
                                myScenesModal.SetActive(true);
                                return;
                        }
                        bookmarkModal.SetActive(true);
                }
                
                private bool SceneExistsInBookmarks()
                {
                        // Compares by name, the same key BookmarkScene uses to find the index for
                        // removal.
                        return bookmarks.Any(x => x.OMDSceneName == SceneOmd.OMDSceneName);
                }
        
                /// <summary>
                /// Chooses the branch from isBookmarked, which the bookmark visuals set, not from
                /// the current list contents.
                /// </summary>
                private void BookmarkScene()
                {
                        if (isBookmarked == false)
                        {
                                SetBookmarked();
                                // The scene is saved first and the UI is then told to add a
                                // bookmark entry.
                                Singleton<SavedDataManager>.Instance.SaveBookmark(SceneOmd);
                                Singleton<UIManager>.Instance.AddNewBookmark();

                        }
                        else //Is Checkmark
                        {
                                      RemoveBookmark();
                                      // The index comes from the list read at the last enable and
                                      // is passed to both remove calls, so the saved list and the
                                      // UI list must share order. If no name matches, FindIndex
                                      // returns -1, and that value is passed on.
                                      var bookmarkIndex = bookmarks.FindIndex(x => x.OMDSceneName == SceneOmd.OMDSceneName);
                                      Debug.Log($"trying to remove {SceneOmd.OMDSceneName} at {bookmarkIndex}");
                                      Singleton<SavedDataManager>.Instance.RemoveBookmarkFromList(bookmarkIndex);
                                      Singleton<UIManager>.Instance.RemoveBookmarkAtIndex(bookmarkIndex);
                        }
                }
                
                /// <summary>
                /// Sets the details sprite, the modal sprite and the modal color; the details image
                /// keeps its color.
                /// </summary>
                private void SetBookmarked()
                {
                        bookmarkImage.sprite = detailsActiveSprite;
                        modalBookmarkImage.sprite = activeSprite;
                        modalBookmarkImage.color = modalActiveColors;
                        isBookmarked = true;
                }
                
                /// <summary>
                /// The inactive counterpart of SetBookmarked, resetting the same three properties
                /// and the flag.
                /// </summary>
                private void RemoveBookmark()
                {
                        bookmarkImage.sprite = detailsInactiveSprite;
                        modalBookmarkImage.sprite = inactiveSprite;
                        modalBookmarkImage.color = modalInactiveColors;
                        isBookmarked = false;
                }

        }
