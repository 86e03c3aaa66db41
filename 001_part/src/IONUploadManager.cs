using TMPro;
using UnityEngine.UI;

/// <summary>
/// Firmware-update screen; MCUBootDFU writes its progress here.
/// </summary>
public class IONUploadManager : Singleton<IONUploadManager>
{
    public Slider ProgressBar;
    public TMP_Text TMPProgressText;
}
