/*
 * Stores a timed odor and the saved formula it carries, then logs each formula entry's intensity
 * to the console, one line per entry.
 */
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ScentEditor : MonoBehaviour
{
    [SerializeField] private TMP_Text _scentNameText;
    [SerializeField] private Slider[] _sliders;
    [SerializeField] private Button _previewScentButton;
    [SerializeField] private Button _saveScentButton;
    private string _scentName;
    private TimedOdor _timedOdor;
    private SavedFormula _savedFormula;

    void Awake()
    {
    }

    public void InitializeScent(TimedOdor timedOdor)
    {
        _timedOdor = timedOdor;
        // _timedOdor.formula and its formulaDataList must be non-null, or the loop below throws.
        _savedFormula = _timedOdor.formula;
        foreach (var datapoint in _savedFormula.formulaDataList)
        {
            Debug.Log($"{datapoint.intensity}");
        }
    }

    private void OnEnable()
    {
    }
    
    private void OnDisable()
    {
    }
}
