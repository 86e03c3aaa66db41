/*
 * Mirrors the sibling Slider's value as a rounded percent label, refreshing it in Awake and on
 * every slider change while enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScentPercentagePreview : MonoBehaviour
{
    [SerializeField] TMP_Text percentText;
    Slider _slider;

    private void Awake()
    {
        _slider = GetComponent<Slider>();
        UpdatePercentage(_slider.value);
    }

    private void OnEnable()
    {
        _slider.onValueChanged.AddListener(UpdatePercentage);
    }

    private void OnDisable()
    {
        _slider.onValueChanged.RemoveListener(UpdatePercentage);
    }

    /// <summary>
    /// Shows the slider's (snapped) value as a whole percentage.
    /// </summary>
    public void UpdatePercentage(float value)
    {
        // The argument is ignored and the slider is read directly; e.g. a value of 42.6 shows
        // "43%".
        percentText.text = Mathf.RoundToInt(_slider.value) + "%";
    }
}
