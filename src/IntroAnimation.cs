using UnityEngine;

/// <summary>
/// Intro/connect animation steps driven by the loading overlay.
/// </summary>
public class IntroAnimation : MonoBehaviour
{
    public static IntroAnimation instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The firmware circle has filled: flash the device triangle as done.
    /// </summary>
    public void HandleFirmwareCircleFinish()
    {
        LoadingLogo.instance.PlayFlashTriGood();
    }
}
