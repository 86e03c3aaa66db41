/*
 * Serializable media entry holding a video clip or an audio clip with a matching thumbnail, the
 * pair in use chosen by CurrentMediaType. Getters read the fields for the current type; media with
 * no clip falls back to its title for the name and to mediaDuration for the length.
 */
using System;
using UnityEngine;
using UnityEngine.Video;

[Serializable]
public class SELDEREXMedia
{
    [SerializeField] string mediaTitle;
    public SELDEREX.MediaType CurrentMediaType;
    public string FilePath;

    [SerializeField] Sprite videoThumbnail;
    [SerializeField] VideoClip videoClip;

    [SerializeField] Sprite audioThumbnail;
    [SerializeField] AudioClip audioClip;

    [SerializeField] bool publishToLibrary;
    public float mediaDuration;

    /// <summary>
    /// Any type other than Video reads the audio thumbnail.
    /// </summary>
    public Sprite GetThumbnail() => CurrentMediaType == SELDEREX.MediaType.Video ? videoThumbnail : audioThumbnail;

    public float GetDuration()
    {
        if (CurrentMediaType == SELDEREX.MediaType.Video && videoClip != null)
            return (float)videoClip.length;

        // Reached for audio entries and also for a video entry whose video clip is null, so such
        // an entry reports an assigned audio clip's length.
        if (audioClip != null)
            return audioClip.length;

        return mediaDuration; // Fall back to user-defined duration if null
    }

    /// <summary>
    /// Both branches return mediaTitle, so the type makes no difference here.
    /// </summary>
    public string GetTitle() => CurrentMediaType == SELDEREX.MediaType.Video ? mediaTitle : mediaTitle;

    /// <summary>
    /// The clip's name for the current type; media added from a file has no clip and goes by its title.
    /// </summary>
    public string GetMediaName() => CurrentMediaType == SELDEREX.MediaType.Video ? (videoClip != null ? videoClip.name : mediaTitle) : (audioClip != null ? audioClip.name : mediaTitle);

    public AudioClip GetAudioClip() => audioClip;

    public VideoClip GetVideoClip() => videoClip;

    public bool IsPublished() => publishToLibrary;

    public void SetMediaTitle(string title) => mediaTitle = title;

    /// <summary>
    /// Any type other than Video writes the audio thumbnail.
    /// </summary>
    public void SetThumbnail(Sprite thumbnail)
    {
        if(CurrentMediaType == SELDEREX.MediaType.Video)
        {
            videoThumbnail = thumbnail;
            return;
        }

        audioThumbnail = thumbnail;
        
    }

    public void SetAudioClip(AudioClip clip) => audioClip = clip;

    public void SetVideoClip(VideoClip clip) => videoClip = clip;
}
