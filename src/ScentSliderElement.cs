using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One channel slider in the scent editor, linked to an intensity field and a note field.
/// </summary>
public class ScentSliderElement : MonoBehaviour
{
    [SerializeField] Button playPreviewButton;

    ScentPercentagePreview _scentPercentagePreview;
    Slider _slider;

    public TMP_InputField IntensityInput; // e.g. "10", "50", etc.
    public TMP_InputField ChannelNoteInput; // e.g. "Rose", "Lavender", etc.

    /// <summary>
    /// Position of the row's parent among its siblings; refresh it with UpdateOrderIndex after
    /// reordering.
    /// </summary>
    public int OrderIndex;

    private void Awake()
    {
        _slider = GetComponent<Slider>();
        _scentPercentagePreview = GetComponent<ScentPercentagePreview>();

        // The placeholder shows the slider value from when the component woke.
        IntensityInput.placeholder.GetComponent<TextMeshProUGUI>().text = _slider.value.ToString();
        ChannelNoteInput.placeholder.GetComponent<TextMeshProUGUI>().text = "No Note";
    }

    /// <summary>
    /// The 0.005 threshold treats only a value above zero as playable.
    /// </summary>
    void CheckValueThreshold(float value)
    {
        if (value > 0.005f)
        {
            playPreviewButton.interactable = true;
        }
        else
        {
            playPreviewButton.interactable = false;
        }
    }

    /// <summary>
    /// Only an existing scent with a nonzero value enables the preview button and refreshes the
    /// percentage.
    /// </summary>
    void CheckInitialValue()
    {
        if (Singleton<EditableScentManager>.Instance.isEditingExistingScent && _slider.value != 0)
        {
            playPreviewButton.interactable = true;
            _scentPercentagePreview.UpdatePercentage(_slider.value);
        }
        else
        {
            playPreviewButton.interactable = false;
        }
    }

    /// <summary>
    /// Moves the slider to the typed value and shows the slider's value; e.g. "150" gives 100 and
    /// "42.7" gives 40 (snapped).
    /// </summary>
    void UpdateSliderOnInputChanged(string input)
    {

        // Setting text here triggers onValueChanged again; the second pass leaves the text
        // unchanged, so it stops.
        float inputValue = 0f;
        if (float.TryParse(input, out inputValue))
        {
            // Clamp if needed
            if (inputValue > 100f) { inputValue = 100f; }
            if (inputValue < 0f) { inputValue = 0f; }

            // floor it, so the slider snaps from an integer; only a slider the user could move
            // moves, and the field shows where it is
            if (_slider.IsInteractable()) { _slider.value = Mathf.FloorToInt(inputValue); }
            IntensityInput.text = _slider.value.ToString();
        }
        else
        {
            // if user typed something that isn't a number or is empty, revert
            IntensityInput.text = "";
        }
    }

    void UpdateInputField(float value)
    {
        IntensityInput.text = value.ToString();
    }

    void OnEnable()
    {
        CheckInitialValue();
        _slider.onValueChanged.AddListener(SnapAndHandleValueChanged);

        if (IntensityInput != null)
        {
            IntensityInput.onValueChanged.AddListener(UpdateSliderOnInputChanged);
        }
    }

    void OnDisable()
    {
        _slider.onValueChanged.RemoveListener(SnapAndHandleValueChanged);
        if (IntensityInput != null)
        {
            IntensityInput.onValueChanged.RemoveListener(UpdateSliderOnInputChanged);
        }
    }

    /// <summary>
    /// Rounds to steps of 10, e.g. 34 becomes 30 and 35 becomes 40; setting the value without
    /// notify avoids calling this method again.
    /// </summary>
    void SnapAndHandleValueChanged(float rawValue)
    {
        // Halves round up: 25 gives 30, as 35 gives 40.
        float snappedValue = Mathf.FloorToInt(rawValue / 10f + 0.5f) * 10f;

        _slider.SetValueWithoutNotify(snappedValue);
        CheckValueThreshold(snappedValue);
        UpdateInputField(snappedValue);
    }

    public void UpdateOrderIndex()
    {
        OrderIndex = transform.parent.GetSiblingIndex();
    }
}
