using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Video;
using UnityEngine.Rendering;
#if UNITY_IOS || UNITY_ANDROID
using NativeFilePickerNamespace;
#endif
using SimpleFileBrowser;
using MediaType = SELDEREX.MediaType;

public class MediaManager : Singleton<MediaManager>
{
    public List<SELDEREXVideo> videoLibrary =new List<SELDEREXVideo>();
    public List<SELDEREXAudio> audioLibrary = new List<SELDEREXAudio>();
    public List<SELDEREXMedia> mediaLibrary = new List<SELDEREXMedia>();

    private const string MEDIA_DIRECTORY = "MediaLibraryAssets";

    private const string AUDIO_ASSETS_DIRECTORY = "Audio";
    
    private const string VIDEOS_ASSETS_DIRECTORY = "Videos";
    
    
    private void OnValidate()
    {
        for (int i = 0; i < mediaLibrary.Count; i++)
        {
            string filePath = MEDIA_DIRECTORY;
            var media = mediaLibrary[i];
            if (media.CurrentMediaType == MediaType.Audio)
            {
                filePath = Path.Combine(filePath, AUDIO_ASSETS_DIRECTORY);
                filePath = Path.Combine(filePath, media.GetAudioClip().name+".mp3");
            }
            if(media.CurrentMediaType == MediaType.Video)
            {
				filePath = Path.Combine(filePath, VIDEOS_ASSETS_DIRECTORY);
				filePath = Path.Combine(filePath, media.GetVideoClip().name + ".mp4");
			}
            media.FilePath = filePath;
        }
    }

    public SELDEREXVideo GetVideoByName(string name)
    {
        for (int i = 0; i < videoLibrary.Count; i++)
        {
            if (videoLibrary[i].videoClip.name == name)
            {
                return videoLibrary[i];
            }
        }
        return null;
    }

    public SELDEREXMedia GetMediaByName(string queryTitle)
    {
        
        for (int i = 0; i < mediaLibrary.Count; i++)
        {
            if (mediaLibrary[i].GetMediaName() == queryTitle)
            {
                return mediaLibrary[i];
            }
        }
        return null;
    }
    
    public SELDEREXMedia GetMediaByNameAndType(MediaType mediaType,string queryTitle)
    {
        
        for (int i = 0; i < mediaLibrary.Count; i++)
        {
	        if (mediaLibrary[i].CurrentMediaType == mediaType && mediaLibrary[i].GetTitle() == queryTitle)
	        {
		        return mediaLibrary[i];
	        }
        }
        return null;
    }
}
