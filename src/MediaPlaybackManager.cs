using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// The app's shared video player and audio source, and which of the two is in use.
/// </summary>
public class MediaPlaybackManager : Singleton<MediaPlaybackManager>
{
    public enum MediaType
    {
        Video,
        Audio,
    }

    [SerializeField] VideoPlayer videoPlayer;
    [SerializeField] AudioSource audioSource;

    public MediaType CurrentMediaType { get; private set; }
    public SELDEREXMedia SelectedMedia { get; private set; }

    public VideoPlayer GetVideoPlayer()
    {
        return videoPlayer;
    }

    public AudioSource GetAudioSource()
    {
        return audioSource;
    }

    /// <summary>
    /// Puts a media item's clip on the player its type needs, for the scene being made.
    /// </summary>
    public void SelectMedia(SELDEREXMedia media)
    {
        SelectedMedia = media;
        if (media.CurrentMediaType == SELDEREX.MediaType.Video)
        {
            audioSource.Stop();
            videoPlayer.clip = media.GetVideoClip();
            CurrentMediaType = MediaType.Video;
        }
        else
        {
            videoPlayer.Stop();
            audioSource.clip = media.GetAudioClip();
            CurrentMediaType = MediaType.Audio;
        }
    }

    public void PlayVideo(VideoClip clip)
    {
        audioSource.Stop();
        videoPlayer.clip = clip;
        videoPlayer.Play();
        CurrentMediaType = MediaType.Video;
    }

    public void PlayAudio(AudioClip clip)
    {
        videoPlayer.Stop();
        audioSource.clip = clip;
        audioSource.Play();
        CurrentMediaType = MediaType.Audio;
    }
}
