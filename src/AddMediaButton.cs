/*
 * Lets the user pick an .mp4 or .mp3 file in a file browser, builds a SELDEREXMedia entry for it,
 * adds a preview element to the UI and adds the entry to the media library. An audio file is
 * finished at once. A video file is loaded into the shared video player from MediaPlaybackManager
 * and played until its first frame is ready. That frame is copied into a thumbnail sprite and the
 * duration is read from the player. The Button is looked up in Awake, and its click listener
 * follows the component's enabled state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SimpleFileBrowser;
using SELDEREX;
using System.IO;
using UnityEngine.Video;
using TMPro;

public class AddMediaButton : MonoBehaviour {

    /// <summary>
    /// Set in Awake, which Unity runs before OnEnable, so the listener can be attached on the first
    /// enable.
    /// </summary>
    private Button _button;
    private string _mediaFileType;
    // Start is called before the first frame update
    void Start() {
        _mediaFileType = NativeFilePicker.ConvertExtensionToFileType("mp4");
        var permission = NativeFilePicker.CheckPermission();
        switch(permission) {
            case NativeFilePicker.Permission.Denied: break;
            case NativeFilePicker.Permission.Granted: break;
            case NativeFilePicker.Permission.ShouldAsk: break;
        }
        // Each case of the switch breaks without acting, so the permission result is only logged.
        Debug.Log("Permission result: " + permission);
    }

    private void Awake() {
        _button = GetComponent<Button>();
    }
    /// <summary>
    /// Removing the listener in OnDisable keeps repeated enable cycles from adding AddMedia more
    /// than once.
    /// </summary>
    private void OnEnable() => _button.onClick.AddListener(AddMedia);
    private void OnDisable() => _button.onClick.RemoveListener(AddMedia);
    private void AddMedia() => OnAddMediaButtonClicked();

    public void OnAddMediaButtonClicked() {
        Debug.Log("Wants to import media");
        string[] extensionList = { ".mp4", ".mp3" };
        // The first argument keeps an all-files filter next to the two extensions.
        FileBrowser.SetFilters(true, extensionList);
        // Single selection with no initial folder or file name; the dialog returns later through
        // OnSuccessImport or OnCancelImport.
        FileBrowser.ShowLoadDialog(OnSuccessImport, OnCancelImport, FileBrowser.PickMode.Files, false, null, null, "Load", "Select");
    }

    public string GetFileName(string file) {
        return Path.GetFileNameWithoutExtension(file);
    }
    public string GetFileExtension(string file) {
        return Path.GetExtension(file);
    }

    void OnSuccessImport(string[] results) {
        // Uses FileBrowser.Result when it is set and falls back to the callback's array otherwise;
        // the title and URL below still read results[0].
        var path = FileBrowser.Result == null ? results[0] : FileBrowser.Result[0];
        if (path == null) {
            Debug.Log("Import File: NO valid File Path");
            return;
        }
        Debug.Log("Import Success");
        //Get the filename and its extension to determine the MediaType
        //Each Media Type requires different URL parameters
        //Use a VideoPlayer to get the Duration and preview the media

        SELDEREXMedia newMedia = new SELDEREXMedia();
        newMedia.FilePath = path;
        //Add the filename parameter
        newMedia.SetMediaTitle(GetFileName(results[0]));
        // Audio needs no frame capture, so the entry is completed without touching the video
        // player.
        if (GetFileExtension(path) == ".mp3") {
            FinishCreatingMedia(ref newMedia, results[0]);
            return;
        }
        MediaPlaybackManager.Instance.GetVideoPlayer().errorReceived += delegate (VideoPlayer source, string message) {
            Debug.Log("Error: " + message);
        };
        // Playback starts once preparation finishes, because playing is what produces the frame
        // that frameReady reports.
        MediaPlaybackManager.Instance.GetVideoPlayer().prepareCompleted += delegate (VideoPlayer source) {
            Debug.Log("Prepare Completed");
            MediaPlaybackManager.Instance.GetVideoPlayer().Play();
        };
        // frameReady only fires while this is on; FinishCreatingMedia switches it off again after
        // the capture.
        MediaPlaybackManager.Instance.GetVideoPlayer().sendFrameReadyEvents = true;
        // Declared as null first so the delegate can refer to itself and unsubscribe, which limits
        // it to a single FinishCreatingMedia call for the first frame.
        VideoPlayer.FrameReadyEventHandler onFrameReady = null;
        onFrameReady = delegate (VideoPlayer source, long frameIndex) {
            Debug.Log("Frame Ready");
            source.frameReady -= onFrameReady;
            FinishCreatingMedia(ref newMedia, results[0]);
        };
        MediaPlaybackManager.Instance.GetVideoPlayer().frameReady += onFrameReady;
        string fileExtension = GetFileExtension(path);
        if (fileExtension == ".mp4") {
            
            string MP4URL = "file://" + results[0];
            MediaPlaybackManager.Instance.GetVideoPlayer().url = MP4URL;
            // Prepare runs asynchronously, which leads to prepareCompleted, then Play, then
            // frameReady, then FinishCreatingMedia.
            MediaPlaybackManager.Instance.GetVideoPlayer().Prepare();
            MediaPlaybackManager.Instance.GetVideoPlayer().time = 0;
        }

    }
    public void FinishCreatingMedia(ref SELDEREXMedia newMedia, string result) {
        if (GetFileExtension(result) == ".mp4") {
            //Turn Video Audio Off
            VideoAudioOutputMode prevAudioSetting = MediaPlaybackManager.Instance.GetVideoPlayer().audioOutputMode;
            // Mutes the video while its first frame is grabbed; the previous mode is restored
            // after the pause.
            MediaPlaybackManager.Instance.GetVideoPlayer().audioOutputMode = VideoAudioOutputMode.None;
            //Record the current RenderTexture of the playback manager
            //Copy it to a new texture so it can be used for the preview
            RenderTexture currentRenderTexture = new RenderTexture(MediaPlaybackManager.Instance.GetVideoPlayer().targetTexture);
            Graphics.Blit(MediaPlaybackManager.Instance.GetVideoPlayer().targetTexture, currentRenderTexture);
            // RGB24 has no alpha channel, so the thumbnail is opaque.
            Texture2D currentTexture = new Texture2D(currentRenderTexture.width, currentRenderTexture.height, TextureFormat.RGB24, false);
            RenderTexture activeRenderTexture = RenderTexture.active;
            // ReadPixels reads from RenderTexture.active, so the copy is made active for the read,
            // and the texture that was active before is put back afterwards.
            RenderTexture.active = currentRenderTexture;
            currentTexture.ReadPixels(new Rect(0, 0, currentRenderTexture.width, currentRenderTexture.height), 0, 0);
            // Apply uploads the read pixels to the GPU so the sprite shows them.
            currentTexture.Apply();

            RenderTexture.active = activeRenderTexture;
            // The pixels are in currentTexture now, so the copy's memory is freed.
            currentRenderTexture.Release();
            Rect previewRect = new Rect(0, 0, currentTexture.width, currentTexture.height);
            Vector2 pivotPoint = new Vector2(0.5f, 0.5f);
            Sprite thumbnailSprite = Sprite.Create(currentTexture, previewRect, pivotPoint);

            //Set the thumbnail
            newMedia.SetThumbnail(thumbnailSprite);
            MediaPlaybackManager.Instance.GetVideoPlayer().Pause();
            MediaPlaybackManager.Instance.GetVideoPlayer().sendFrameReadyEvents = false;
            MediaPlaybackManager.Instance.GetVideoPlayer().audioOutputMode = prevAudioSetting;

            // Duration in seconds is the frame count divided by the frame rate, for example 900
            // frames at 30 fps gives 30.
            newMedia.mediaDuration = MediaPlaybackManager.Instance.GetVideoPlayer().frameCount / MediaPlaybackManager.Instance.GetVideoPlayer().frameRate;
            newMedia.CurrentMediaType = MediaType.Video;
            //After its set, Create a VideoPreview in the Media Queue
            UIManager.Instance.AddVideoPreviewElement(newMedia);
        }
        else if (GetFileExtension(result) == ".mp3") {
            newMedia.CurrentMediaType = MediaType.Audio;
            UIManager.Instance.AddAudioPreviewElement(newMedia);
        }
        // The entry is added to the library after its type and, for video, its thumbnail and
        // duration have been set.
        MediaManager.Instance.mediaLibrary.Add(newMedia);
    }

    void OnCancelImport() {
        Debug.Log("Import Canceled");
    }
}
