using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>Plays an assembly-guide clip (or URL) into a RawImage through a VideoPlayer and a RenderTexture.</summary>
public class AssemblyGuideVideoPlayer : MonoBehaviour
{
    public enum VideoSourceMode
    {
        VideoClip,
        Url
    }

    private VideoPlayer player;
    private RawImage target;
    private RenderTexture ownedTexture;
    private float startSeconds;
    private bool hideUntilPrepared;
    private bool prepared;
    private bool playRequested;
    private bool visible;

    /// <summary>
    /// Sets the source and options. targetImage null means the RawImage on this object; targetTexture null means
    /// a texture made at the video's size once it is prepared. The same source is kept playing unless
    /// restartSameSource is set.
    /// </summary>
    public void Configure(VideoSourceMode mode, VideoClip clip, string url, RawImage targetImage, bool loop, bool mute,
        float startTime, RenderTexture targetTexture, bool hideUntilReady, bool restartSameSource)
    {
        EnsurePlayer();
        target = targetImage != null ? targetImage : GetComponent<RawImage>();
        if (target == null)
        {
            target = gameObject.AddComponent<RawImage>();
        }

        player.isLooping = loop;
        player.audioOutputMode = mute ? VideoAudioOutputMode.None : VideoAudioOutputMode.Direct;
        startSeconds = startTime;
        hideUntilPrepared = hideUntilReady;
        if (targetTexture != null && player.targetTexture != targetTexture)
        {
            ReleaseOwnedTexture();
            player.targetTexture = targetTexture;
            target.texture = targetTexture;
        }

        bool sameSource = mode == VideoSourceMode.VideoClip
            ? player.source == VideoSource.VideoClip && player.clip == clip
            : player.source == VideoSource.Url && player.url == url;
        if (sameSource && !restartSameSource)
        {
            return;
        }

        player.Stop();
        prepared = false;
        if (ownedTexture != null)
        {
            // A texture made for the previous video may have the wrong size for the new one.
            player.targetTexture = null;
            target.texture = null;
            ReleaseOwnedTexture();
        }

        if (mode == VideoSourceMode.VideoClip)
        {
            player.source = VideoSource.VideoClip;
            player.clip = clip;
        }
        else
        {
            player.source = VideoSource.Url;
            player.url = url;
        }
    }

    /// <summary>Plays or pauses, optionally from the start time, and shows or hides the picture.</summary>
    public void ApplyFlowState(bool play, bool restart, bool show)
    {
        playRequested = play;
        visible = show;
        if (player != null)
        {
            if (!play)
            {
                player.Pause();
            }
            else if (!prepared)
            {
                player.Prepare();
            }
            else
            {
                if (restart)
                {
                    player.time = startSeconds;
                }

                player.Play();
            }
        }

        RefreshVisibility();
    }

    /// <summary>Stops playback and frees the texture; clearSource also forgets the clip and URL.</summary>
    public void ReleasePlaybackResources(bool clearSource)
    {
        playRequested = false;
        prepared = false;
        if (player != null)
        {
            player.Stop();
            player.targetTexture = null;
            if (clearSource)
            {
                player.clip = null;
                player.url = null;
            }
        }

        if (target != null)
        {
            target.texture = null;
        }

        ReleaseOwnedTexture();
        RefreshVisibility();
    }

    private void EnsurePlayer()
    {
        if (player != null)
        {
            return;
        }

        player = gameObject.AddComponent<VideoPlayer>();
        player.playOnAwake = false;
        player.renderMode = VideoRenderMode.RenderTexture;
        player.prepareCompleted += HandlePrepared;
    }

    private void HandlePrepared(VideoPlayer source)
    {
        prepared = true;
        if (player.targetTexture == null)
        {
            ownedTexture = new RenderTexture(Mathf.Max(1, (int)player.width), Mathf.Max(1, (int)player.height), 0);
            player.targetTexture = ownedTexture;
        }

        if (target != null)
        {
            target.texture = player.targetTexture;
        }

        player.time = startSeconds;
        if (playRequested)
        {
            player.Play();
        }

        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        if (target != null)
        {
            target.enabled = visible && target.texture != null && (prepared || !hideUntilPrepared);
        }
    }

    private void ReleaseOwnedTexture()
    {
        if (ownedTexture == null)
        {
            return;
        }

        ownedTexture.Release();
        Destroy(ownedTexture);
        ownedTexture = null;
    }
}
