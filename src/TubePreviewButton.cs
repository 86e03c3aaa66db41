using SELDEREX;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Row button in the scent editor that puffs the row's device channel at the row slider's level.
/// </summary>
public class TubePreviewButton : MonoBehaviour
{
    public int channelIndex;
    [SerializeField] Slider slider;
    private Button _button;

    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(PreviewTube);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(PreviewTube);
    }

    void PreviewTube()
    {
        ConnectionManager.instance.PlayOdorNormalized(ScentPlaybackManager.Instance.coreOdorAssets[channelIndex],
            slider.value / 100f);
    }
}
