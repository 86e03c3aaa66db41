using System;
using System.Collections.Generic;
using System.Linq;
using MPUIKIT;
using SELDEREX.ColorByResonance;
using SELDEREX.Data;
using UnityEngine.Serialization;
using UnityEngine;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;
using SELDEREX;
using TMPro;
using SELDEREX.API;

/// <summary>
/// Slider-based formula editor that handles naming, channel intensities, preview, save and
/// overwrite.
/// </summary>
public class EditableScentManager : Singleton<EditableScentManager>
{
    public Color[] colors = { Color.green }; // Add your default starting colors here
    public Color[] textColors = { Color.green }; // Add your default starting colors here
    [SerializeField] private Button previewButton;
    [SerializeField] private Button saveButton;
    [SerializeField] private Button backButton;
    [SerializeField] private Button zeroButton;
    [SerializeField] private Slider[] scentSliders;
    [SerializeField] private TMP_InputField _inputField;
    [SerializeField] private TMP_Text[] scentSlidersNameText;
    [SerializeField] private MPImageBasic[] scentSlidersColor;
    public GameObject scentSlidersParent;


    public bool isEditingExistingScent = false;
    public bool isPreviewingScent = false;

    public SavedFormula _savedFormula;

    public OdorAsset[] OdorAssetsTest;

    public void SetSliderNames()
    {
        
        // Call this method when you connect to a device
        // This method will iterate through the lines for each channel on the device and collect the name text and fill image of each slider

        scentSlidersNameText = new TMP_Text[scentSliders.Length];
        // Both arrays are rebuilt to the slider count. Entries stay null for sliders missing the
        // named children.
        scentSlidersColor = new MPImageBasic[scentSliders.Length];
        
        // The counters only advance when a child is found, so a missing child shifts later entries
        // down and leaves null at the end.
        int i = 0;  //index for slidersnametext
        int n = 0; //index for slidersColor
        // Channel order, which is each slider's OrderIndex: an edit may have reordered scentSliders.
        foreach (var slider in scentSliders.OrderBy(s => s.GetComponent<ScentSliderElement>().OrderIndex))
        {
            // Each slider is reset to 0 whenever the device connects.
            slider.GetComponent<Slider>().value = 0;
            string targetName = "Tube Name Text";
            //try to get the tube name text transform 
            Transform tubeNameTransform = slider.transform.Find(targetName);
            GameObject tubeNameObject = null;

            // Check if the Transform is not null before accessing its GameObject property
            if (tubeNameTransform != null)
            {
                tubeNameObject = tubeNameTransform.gameObject;
                if (tubeNameObject != null)
                {
                    scentSlidersNameText[i] = tubeNameObject.GetComponent<TMP_Text>();

                    // Access ChannelData for the corresponding slider
                    TubeData data = DeviceStatus.instance.GetChannelData(i);
                    i++;
                }
                else
                {
                    Debug.LogWarning("Tube Name Text GameObject not found in the hierarchy.");
                }
            }

            else
            {
                Debug.LogWarning("Tube Name Text GameObject not found in the hierarchy.");
            }

            // If "Fill Area" is missing, the inner Find call throws before the null check runs.
            Transform fillTransform = slider.transform.Find("Fill Area").Find("Fill");
            GameObject fillObject = null;


            if (fillTransform != null)
            {
                fillObject = fillTransform.gameObject;
                if (fillObject != null)
                {
                    scentSlidersColor[n] = fillObject.GetComponent<MPImageBasic>();
                    n++;
                
                }else
                {
                    Debug.LogWarning("Fill GameObject not found in the hierarchy.");
                }
            }
            else
            {
                Debug.LogWarning("Fill GameObject not found in the hierarchy.");
            }
        }
    }

    // sets strings upon connect recieving data from ble, also sets strings and color on update
    void OnScentNameReceived(string scentName, int channelIndex)
    {
        // A channel not yet in the channelData list is added first, so the color below can be read.
        if (DeviceStatus.instance.channelData.Count <= channelIndex )
        {
            TubeData tubeData = new TubeData  {name = scentName};
            DeviceStatus.instance.channelData.Add(tubeData);
        }
        else
        {
            var tubeData = DeviceStatus.instance.channelData[channelIndex];
            tubeData.name = scentName;
            // The entry is read and written back, so the change persists even if TubeData is a
            // struct.
            DeviceStatus.instance.channelData[channelIndex] = tubeData;
        }

        // channelIndex must already be inside both arrays, or these two lines throw.
        scentSlidersNameText[channelIndex].text = scentName;
        scentSlidersColor[channelIndex].color = DeviceStatus.instance.channelData[channelIndex].color;
    }
    
    /// <summary>
    /// Subscribes to device events and gives each slider its order index.
    /// </summary>
    void Start()
    {
        // The OnScentNameReceived is the name of your method you want to listen for the event. 
        // channelIndex is the slider index because that is the same as the channel for the FW
        // and the name is the string that should be pushed to the text box above the slider.

        SELDEREXMessage.OnScentNameReceived.AddListener(OnScentNameReceived);

       
        //indexing sliders tube 0 - tube 7
        scentSlidersNameText = new TMP_Text[scentSliders.Length];

        //set all our tubes to be their index
        foreach (var scentSlider in scentSliders)
        {
            scentSlider.GetComponent<ScentSliderElement>().UpdateOrderIndex();
        }
        
        // The slider labels and colors are rebuilt on every BLE connection.
        ConnectionManager.instance.OnBLEConnected.AddListener(SetSliderNames);
    }
    
    private void OnEnable()
    {
        saveButton.onClick.AddListener(SaveScent);
        backButton.onClick.AddListener(ResetScentEditor);
        previewButton.onClick.AddListener(PreviewScentFormula);
        zeroButton.onClick.AddListener(ZeroSliders);

        // Add interaction control at OnEnable to initialize
        foreach (var slider in scentSliders)
        {
            slider.onValueChanged.AddListener(OnAnySliderChanged);
        }

        // Applies the active-slider limit right away for any values kept from before.
        UpdateSliderInteractivity();
    }

    private void OnDisable()
    {
        saveButton.onClick.RemoveListener(SaveScent);
        backButton.onClick.RemoveListener(ResetScentEditor);
        previewButton.onClick.RemoveListener(PreviewScentFormula);
        zeroButton.onClick.RemoveListener(ZeroSliders);
        // Remove interaction control at OnDisable
        foreach (var slider in scentSliders)
        {
            slider.onValueChanged.RemoveListener(OnAnySliderChanged);
        }
    }

    /// <summary>
    /// The path depends on whether EditExistingScent started an edit. The flag itself is set
    /// elsewhere.
    /// </summary>
    private void SaveScent()
    {
        if (isEditingExistingScent)
        {
            OverwriteExistingScent();
        }
        else
        {
            SaveNewScentToLibrary();
        }
    }

    /// <summary>
    /// Empties the name, the sliders and the edit flag, and starts a fresh formula with an empty
    /// data list.
    /// </summary>
    private void ResetScentEditor()
    {
        _inputField.text = string.Empty;
        isEditingExistingScent = false;
        ClearSliders();
        // Replacing the formula object, rather than clearing it, keeps the saved formula from
        // being changed later.
        _savedFormula = new SavedFormula();
        _savedFormula.formulaDataList = new List<FormulaData>();


    }

    public void ClearSliders()
    {
        foreach (var slider in scentSliders)
        {
            slider.value = 0;
        }
    }

    /// <summary>
    /// Loads a saved formula's name, send rate, burst count, slider values and notes into the
    /// editor.
    /// </summary>
    public void EditExistingScent(SavedFormula savedFormula)
    {
        ClearSliders();

        // The same object is kept here, so later edits change it directly until it is saved or
        // reset.
        _savedFormula = savedFormula;

        _inputField.text = savedFormula.name;


        ScentPlaybackManager.Instance.BurstUpdateInterval = _savedFormula.SendRateInternal;
        ScentPlaybackManager.Instance.SendRateInput.text =
            _savedFormula.SendRateInternal.ToString();
        ScentPlaybackManager.Instance.PlayBurstInputField.text = _savedFormula.BurstCountInternal.ToString();

        // Sorting by OrderIndex lines slider i up with coreOdorAssets[i].
        Array.Sort(scentSliders, (x, y) => x.GetComponent<ScentSliderElement>().OrderIndex.CompareTo(y.GetComponent<ScentSliderElement>().OrderIndex));

        //loop through OdorAssets
        for (int i = 0; i < ScentPlaybackManager.Instance.coreOdorAssets.Length; i++)
        {
            //loop through the data in the formula...find the index where the odor names match
            for (int j = 0; j < savedFormula.formulaDataList.Count; j++)
            {
                if (savedFormula.formulaDataList[j].odor == ScentPlaybackManager.Instance.coreOdorAssets[i].odorName)
                {
                    // Moves the row for the matching slider to position j in the hierarchy,
                    // following the formula's order.
                    scentSliders[i].transform.parent.transform.SetSiblingIndex(j);
                }
            }
        }

        for (int i = 0; i < ScentPlaybackManager.Instance.coreOdorAssets.Length; i++)
        {
            //loop through the _saved formula, if the string matches up in both the odor and formaulaDataList, then push the formula data into the slider and name
            for (int j = 0; j < _savedFormula.formulaDataList.Count; j++)
            {
                if (savedFormula.formulaDataList[j].odor == ScentPlaybackManager.Instance.coreOdorAssets[i].odorName)
                {
                    // Stored intensities run 0-255 and sliders 0-100. Example: 128 becomes about
                    // 50.2.
                    float toPercentFromBase = (_savedFormula.formulaDataList[j].intensity / 255f) * 100;
                     
                    int sliderIndex = i;
                    scentSliders[sliderIndex].value = toPercentFromBase;
                    scentSliders[sliderIndex].gameObject.GetComponent<ScentSliderElement>().ChannelNoteInput.text =
                        savedFormula.formulaDataList[j].notes;
                }
            }
        }
    }

    //organizes values from sliders and puts them in a FormulaData prop of saved formula
    //formaulaData should have valid index, odor names, intensity, etc
    //arguments: none, gets references from this instance*

    //gets axuilary information from the scentPlaybackManager 
    public void PrepareSliderAndInputs()
    {
        // Reloads the sliders in hierarchy order, which follows any reordering done by
        // EditExistingScent.
        if(scentSlidersParent != null)
        {
            var sliders = scentSlidersParent.GetComponentsInChildren<Slider>();
            for (int i = 0; i < sliders.Length; i++)
            {
                // This needs scentSliders to be at least as long as the children found, or it
                // throws.
                scentSliders[i] = sliders[i];
            }
        }
        

        _savedFormula.formulaDataList.Clear();
        for( int i = 0; i < scentSliders.Length; i++)
        {
            //takes the current slider at index i, and converts it's 0-100 float range to a 0-255 int range
            int intensity =  Mathf.FloorToInt(scentSliders[i].value * 255 / 100);
            string note = scentSliders[i].gameObject.GetComponent<ScentSliderElement>().ChannelNoteInput.text;

            Debug.Log(intensity);

            // This only logs. A missing manager still causes a null error below.
            if (!ScentPlaybackManager.Instance)
                Debug.Log("Attempted to save formulas with no reference to a ScentPlaybackManager in scene");
            var tubePreviewButton = scentSliders[i].transform.parent.GetComponentInChildren<TubePreviewButton>();
            // The odor comes from the row's TubePreviewButton channel, not from the slider's
            // index.
            FormulaData newFormulaData = new FormulaData(ScentPlaybackManager.Instance.coreOdorAssets
                    [tubePreviewButton.channelIndex].odorName, intensity);
            newFormulaData.notes = note;
            _savedFormula.formulaDataList.Add(newFormulaData);
        }
    }

    //we assume that we have identified a scent as the scent we want to edit and are populating the data into the editor here
    //if they are no values in sliders, sets all values above based on _savedFormula.formulaDataList
    private void SetSliderValuesFromBytes()
    {
        // Assumes the formula's entry order matches the slider order. Extra entries beyond the
        // slider count throw.
        for (int i = 0; i < _savedFormula.formulaDataList.Count; i++)
        {
            float toPercentFromBase = (_savedFormula.formulaDataList[i].intensity / 255f) * 100;
            scentSliders[i].value = toPercentFromBase;
        }
    }

    /// <summary>
    /// Saves the formula as a new library entry and then resets the editor.
    /// </summary>
    public void SaveNewScentToLibrary()
    {
        _savedFormula.cartridgeName = DeviceStatus.instance.scentPackName;
        _savedFormula.name = _inputField.text;
        _savedFormula.SendRateInternal = ScentPlaybackManager.Instance.BurstUpdateInterval;
        int burstCount = 1;
        bool success = Int32.TryParse(ScentPlaybackManager.Instance.PlayBurstInputField.text, out burstCount);
        // Non-numeric burst text falls back to 1.
        _savedFormula.BurstCountInternal = success ? burstCount : 1;

        // An empty name stops the save, but the send rate and burst fields set above are kept.
        if (String.IsNullOrEmpty(_savedFormula.name))
        {
            Debug.Log("No scene name given");
            return;
        }

        PrepareSliderAndInputs();

        SavedDataManager.Instance.SaveScentToUserLibrary(_savedFormula);
        SavedDataManager.Instance.SaveJsonData();
        UIManager.Instance.AddNewUserScent();
        
        //analytics
        DataAnalyticsEvents.RecordCustomScentCreated(_savedFormula);
        
        ResetScentEditor();
    }

    public void OverwriteExistingScent()
    {
        //find the index of our existing scent in the saved Data based on his name, there may be some edge cases- maybe refactor to use SavedFormula info and not strings to compare because they can't have duplicates
        int index = SavedDataManager.Instance.GetScentIndexByName(_savedFormula.name);

        if (this._inputField != null)
        {
            if (this._savedFormula.name != this._inputField.text)
            {
                Debug.Log("new scent name detected");
                this._savedFormula.name = this._inputField.text;
            }
        }


        _savedFormula.SendRateInternal = ScentPlaybackManager.Instance.BurstUpdateInterval;
        int burstCount = 1;
        bool success = Int32.TryParse(ScentPlaybackManager.Instance.PlayBurstInputField.text, out burstCount);
        _savedFormula.BurstCountInternal = success ? burstCount : 1;
        
        PrepareSliderAndInputs();

        // Replaces the entry at the index found above. That index must be valid.
        SavedDataManager.Instance.ReplaceOdorAtIndex(_savedFormula, index);
        SavedDataManager.Instance.SaveJsonData();
        isEditingExistingScent = false;
        UIManager.Instance.UpdateExistingScent(index);

        ResetScentEditor();
    }

    /// <summary>
    /// Rebuilds the formula from the sliders, stops current playback, then plays the preview.
    /// </summary>
    private void PreviewScentFormula()
    {
        PrepareSliderAndInputs();

        ScentPlaybackManager.Instance.StopSmellPlayback();
        ScentPlaybackManager.Instance.PlayScentPreview(_savedFormula,
            ScentPlaybackManager.Instance.GetPreviewDuration());
    }

    public Slider[] GetSliders()
    {
        return scentSliders;
    }

    #region InteractionControl

    private void OnAnySliderChanged(float newValue)
    {
        UpdateSliderInteractivity();
    }

    private void ZeroSliders()
    {
        ClearSliders();
        UpdateSliderInteractivity();
    }

    //interactability is based on how many values are greater than and less than 0 - this enforces the min/max scent combination rules
    private void UpdateSliderInteractivity()
    {
        var activeSlidersCount = scentSliders.Count(s => s.value > 0);

        if (activeSlidersCount >= 3)
        {
            foreach (var slider in scentSliders)
            {
                slider.interactable = slider.value > 0;
            }
        }
        else
        {
            foreach (var slider in scentSliders)
            {
                slider.interactable = true;
            }
        }
    }
    #endregion
}
