/*
 * Lets the user pick a .bin firmware image and hands its bytes to MCUBootDFU, showing status text
 * along the way. The buttons are wired once in Start, while the finish and failure events are
 * subscribed only while this component is enabled, so results reported while it is disabled are
 * not shown.
 */
using System.IO;
using SimpleFileBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Firmware-update screen: choose an MCUboot image file, start MCUBootDFU with it and show its progress and result.
/// </summary>
public class IONUploadManager : Singleton<IONUploadManager>
{
    public Slider ProgressBar;
    public TMP_Text TMPProgressText;
    [SerializeField] private Button chooseFileButton;
    [SerializeField] private Button startButton;
    private string _firmwarePath;

    private void Start()
    {
        chooseFileButton.onClick.AddListener(ChooseFile);
        startButton.onClick.AddListener(StartUpdate);
    }

    private void OnEnable()
    {
        MCUBootDFU.OnDfuFinished += HandleDfuFinished;
        MCUBootDFU.OnDfuFailed += HandleDfuFailed;
    }

    private void OnDisable()
    {
        MCUBootDFU.OnDfuFinished -= HandleDfuFinished;
        MCUBootDFU.OnDfuFailed -= HandleDfuFailed;
    }

    private void ChooseFile()
    {
        FileBrowser.SetFilters(true, ".bin");
        FileBrowser.ShowLoadDialog(paths =>
        {
            // Takes the first chosen path; the file itself is read only when the update starts.
            _firmwarePath = paths[0];
            TMPProgressText.text = "Firmware file: " + Path.GetFileName(_firmwarePath);
        }, null, title: "Choose firmware image");
    }

    private void StartUpdate()
    {
        if (_firmwarePath == null)
        {
            TMPProgressText.text = "Choose a firmware file first";
            return;
        }

        ProgressBar.value = 0f;
        TMPProgressText.text = "Connecting to the firmware service...";
        MCUBootDFU.Instance.SubscribeForFirmwareUpdate();
        // The whole file is read into memory, and the update runs as a coroutine on MCUBootDFU's
        // own instance.
        MCUBootDFU.Instance.StartCoroutine(MCUBootDFU.Instance.PerformDFU(File.ReadAllBytes(_firmwarePath)));
    }

    private void HandleDfuFinished(bool success)
    {
        // A finish without success changes nothing here; failures are shown by HandleDfuFailed.
        if (success)
        {
            ProgressBar.value = 1f;
            TMPProgressText.text = "Firmware Update Complete";
        }
    }

    private void HandleDfuFailed(string error)
    {
        TMPProgressText.text = "Firmware Update Failed: " + error;
    }
}
