/*
 * Holds one frequency row. Init fills the scent name and frequency from DeviceStatus.channelData
 * at the given index, and SetValue replaces only the value field.
 */
using TMPro;
using UnityEngine;

public class MfgFrequency_UI : MonoBehaviour
{
    public TextMeshProUGUI scentName;
    public TMP_InputField valueTF;

    int tube;

    public void Init(int i)
    {

        scentName.text = DeviceStatus.instance.channelData[i].name;
        valueTF.text = DeviceStatus.instance.channelData[i].frequency.ToString();

        tube = i;

    }

    public void SetValue(string value)
    {
        valueTF.text = value;
    }
}
