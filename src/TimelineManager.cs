/*
 * Turns the current timeline into an OMD scene record. It collects each scent block's TimedOdor in
 * order, reads media details from MediaPlaybackManager, builds the OMD, stores it through
 * SavedDataManager and refreshes UIManager. SaveExistingScene overwrites the scene at indexToEdit
 * and keeps that scene's name, category, published flag and author. SaveNewScene takes its name
 * and category from the UI, rejects empty or duplicate names, stamps the current user and inserts
 * at the front. Only the Video and Audio media types produce a saved scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using SELDEREX;
using SELDEREX.Data;
using Timeline;

public class TimelineManager : Singleton<TimelineManager>
{
    /// <summary>
    /// indexToEdit indexes SavedDataManager.MyScenes and must point at the scene being edited;
    /// SaveNewScene inserts at 0, which shifts every index.
    /// </summary>
    public bool isEditingScene = false;
    public int indexToEdit = 0;

    public TimelineState CurrentTimelineState;
    public enum TimelineState
    {
        Clear,
        AddedMedia,
        AddedScents,
    }

    public void SaveExistingScene()
    {
        var currentVideoPlayer = MediaPlaybackManager.Instance.GetVideoPlayer();
        var currentAudioSource = MediaPlaybackManager.Instance.GetAudioSource();
        // Media added from a file has no clip: its title and file path name the scene's media.
        SELDEREXMedia media = MediaPlaybackManager.Instance.SelectedMedia;

        // Read before the replace, so the name and the kept fields come from the stored scene.
        OMD oldOMD = SavedDataManager.Instance.MyScenes[indexToEdit];

        string sceneName = oldOMD.OMDSceneName;
        List<TimedOdor> scentArray = new List<TimedOdor>();

        foreach (ScentBlock scent in ScentPlaybackManager.Instance.scentTimeline.GetScentBlocks())
        {
            scentArray.Add(scent.timedOdor);
          
        }
        
        //turn off all menus and reset ui library
        UIManager.Instance.SetOverwritePopUpActive(false);


        // If the media type is neither Video nor Audio, the popup still closes but nothing is
        // saved, and isEditingScene is still reset.
        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Video)
        {
	        Debug.Log($"Saving video");
            // The "/" in this custom format becomes the current culture's date separator.
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
            // A project clip supplies its originalPath and name; when the clip is null, the
            // media's FilePath and title are used. The extension is cut from that path, e.g.
            // "clips/intro.mp4" gives ".mp4".
            string mediaPath = currentVideoPlayer.clip != null ? currentVideoPlayer.clip.originalPath : media.FilePath;
            // Published flag, username and avatar carry over from the old scene, so an edit never
            // changes authorship or publish state.
            var savedOMD = new OMD(sceneName,scentArray, SELDEREX.MediaType.Video, oldOMD.CategoryType, date,
		        currentVideoPlayer.clip != null ? currentVideoPlayer.clip.name : media.GetTitle(), System.IO.Path.GetExtension(mediaPath),
		        mediaPath,oldOMD.IsPublished, oldOMD.username,oldOMD.userAvatar, true);
           
            SavedDataManager.Instance.ReplaceOMDAtIndex(savedOMD, indexToEdit);
            // The same index goes to the UI so it refreshes the entry that was just replaced.
            UIManager.Instance.UpdateEditedScene(indexToEdit);
            
            
        }

        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Audio)
        {
	        Debug.Log($"Saving audio");
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
			// An audio clip carries no path, so the extension and path come from the media's file.
			var savedOMD = new OMD(sceneName,scentArray, SELDEREX.MediaType.Audio, oldOMD.CategoryType, date,
                currentAudioSource.clip != null ? currentAudioSource.clip.name : media.GetTitle(), System.IO.Path.GetExtension(media.FilePath), media.FilePath, oldOMD.IsPublished, oldOMD.username,oldOMD.userAvatar, true);
			
            SavedDataManager.Instance.ReplaceOMDAtIndex(savedOMD, indexToEdit);
            UIManager.Instance.UpdateEditedScene(indexToEdit);
            
        }
        
        isEditingScene = false;
    }

    public void SaveNewScene()
    {
        var currentVideoPlayer=MediaPlaybackManager.Instance.GetVideoPlayer();
        var currentAudioSource = MediaPlaybackManager.Instance.GetAudioSource();
        SELDEREXMedia media = MediaPlaybackManager.Instance.SelectedMedia;
        
        string sceneName = UIManager.Instance.GetSavedSceneName();
        CategoryType savedSceneCategory = UIManager.Instance.GetSavedSceneCategory();
        // Only the exact empty string is rejected; a name made of spaces passes.
        if (sceneName == "")
        {
            Debug.Log($"Cannot save an empty scene");
            return;
        }
        // Refusing duplicates keeps the name-based lookups in SavedDataManager pointing at one
        // scene.
        if (SavedDataManager.Instance.CheckForExistingSceneName(sceneName))
        {
            Debug.Log($"This scene already exists, denying");
            return;
        }

        List<TimedOdor> scentArray = new List<TimedOdor>();

        foreach (ScentBlock scent in ScentPlaybackManager.Instance.scentTimeline.GetScentBlocks())
        {
            scentArray.Add(scent.timedOdor);
          
        }
        
        //turn off all menus and reset ui library
        UIManager.Instance.SetSaveScenePopUpActive(false);
        


        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Video)
        {
	        Debug.Log($"Saving video");
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
            string mediaPath = currentVideoPlayer.clip != null ? currentVideoPlayer.clip.originalPath : media.FilePath;
            // New scenes start unpublished, with the author taken from AppManager's current
            // username and icon.
            var tempOMD = new OMD(sceneName,scentArray, SELDEREX.MediaType.Video, savedSceneCategory, date,
		        currentVideoPlayer.clip != null ? currentVideoPlayer.clip.name : media.GetTitle(),System.IO.Path.GetExtension(mediaPath), mediaPath,false, AppManager.Instance.GetUsername(),AppManager.Instance.GetUserIcon(), true);
            // Inserted at index 0, then the UI adds its entry for the new scene.
            SavedDataManager.Instance.SaveOMDToLibrary(tempOMD);
            UIManager.Instance.AddNewSceneToSceneLibrary();
        }

        if (MediaPlaybackManager.Instance.CurrentMediaType == MediaPlaybackManager.MediaType.Audio)
        {
	        Debug.Log($"Saving audio");
            string date = System.DateTime.Now.ToString("MM/dd/yyyy");
			var tempOMD = new OMD(sceneName,scentArray, SELDEREX.MediaType.Audio, savedSceneCategory, date,
                currentAudioSource.clip != null ? currentAudioSource.clip.name : media.GetTitle(),System.IO.Path.GetExtension(media.FilePath), media.FilePath, false, AppManager.Instance.GetUsername(),AppManager.Instance.GetUserIcon(), true);
			SavedDataManager.Instance.SaveOMDToLibrary(tempOMD);
            UIManager.Instance.AddNewSceneToSceneLibrary();
        }
    }
    
}
