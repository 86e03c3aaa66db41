/*
 * Runs the manufacturing frequency screen, with one row per entry in tMaxTList. Init clears the
 * rows, shows the loading overlay, requests channel data and then frequencies for each channel 40
 * ms apart, and queues a local LOADING_COMPLETE_FREQUENCY status. LoadComplete fills the rows from
 * DeviceStatus.channelData and hides the overlay. Submit checks each non-empty row against 200000
 * to 400000, sends only the valid values, then queues SEND_COMPLETE_UPDATE_FREQS.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using SELDEREX;
using SELDEREX.API;


public class MfgFrequency : MonoBehaviour
{
    public static MfgFrequency instance;

    /// <summary>
    /// Inclusive accepted range for submitted frequencies, plus the fallback written into rows that
    /// fail the check.
    /// </summary>
    float maxFrequency = 400000;
    float minFrequency = 200000;
    float defaultFrequency = 256000;

    /// <summary>
    /// True while the default block is shown in place of the per-scent rows.
    /// </summary>
    bool isDefault = false;

    [SerializeField] GameObject block;
    [SerializeField] GameObject scents;

    [SerializeField] List<GameObject> tMaxTList;

    [SerializeField] TMP_InputField defaultValue;


    void Awake()    
    {
        instance = this;
    }

    public void Init()
    {

        StartCoroutine(IEinit());
    }

    IEnumerator IEinit() 
    {
        ClearData();
        
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get Frequency Data");

        // Each request waits 0.04 s, so with N channels both loops take about 2 × N × 0.04 s
        // before completion is queued.
        for (int i = 0; i < ConnectionManager.ScentChannelCount; i++) 
        {
            DeviceStatus.instance.GetChannelData(i);
            yield return new WaitForSeconds(0.04f);
        }

        for (int i = 0; i < ConnectionManager.ScentChannelCount; i++)
        {
            DeviceStatus.instance.GetFreq(i);
            yield return new WaitForSeconds(0.04f);
        }

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);

        // Completion is posted through MessageQueueManager with LocalStatusMarker; this coroutine
        // does not call LoadComplete itself.
        MessageQueueManager.Add(new byte[] { MessageQueueManager.LocalStatusMarker, (byte)MFG_Status.LOADING_COMPLETE_FREQUENCY });

    }

    public void LoadComplete()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            // Row i reads channelData[i], so the list order must follow channel order.
            tMaxTList[i].GetComponent<MfgFrequency_UI>().Init(i);
        }

        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    public void SetDefault()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            // Copies the text without checking it; range checks happen only on submit.
            tMaxTList[i].GetComponent<MfgFrequency_UI>().SetValue(defaultValue.text);
        }
    }

    public void ToggleDefault()
    {
        isDefault = !isDefault;
        block.SetActive(isDefault);
        scents.SetActive(!isDefault);
    }

    void ClearData()
    {
        for (int i = 0; i < tMaxTList.Count; i++)
        {
            tMaxTList[i].GetComponent<MfgFrequency_UI>().valueTF.text = "";
            tMaxTList[i].GetComponent<MfgFrequency_UI>().scentName.text = "...";
        }
    }

    public void OnSubmit()
    {
        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
    }

    public void Submit()
    {
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Updating Scents...");

        StartCoroutine(IEsubmit());
    }

    IEnumerator IEsubmit()
    {
        yield return new WaitForSeconds(0.5f);

        for (int i = 0; i < tMaxTList.Count; i++)
        {
            MfgFrequency_UI row = tMaxTList[i].GetComponent<MfgFrequency_UI>();

            // Empty rows are skipped, and nothing is sent for them.
            if (row.valueTF.text != "" )
            {
                // Text that is not a whole number is treated like a value out of range.
                if (!int.TryParse(row.valueTF.text, out int frequency) || frequency < minFrequency || frequency > maxFrequency)
                {
                    // For example, 150000 is below 200000, so the field is reset to 256000 and
                    // nothing is sent for that row. A value of 300000 would be sent.
                    row.valueTF.text = defaultFrequency.ToString();
                }
                else
                {
                    // The row index is used as the channel index, and the value is sent as three
                    // bytes.
                    ConnectionManager.instance.SendData(MessageTypes.ION_SET_FREQUENCY, i, ByteHelper.ConvertIntTo3Bytes(frequency));
                }
            }
        }

        MessageQueueManager.Add(new byte[] { MessageQueueManager.LocalStatusMarker, (byte)MFG_Status.SEND_COMPLETE_UPDATE_FREQS });
    }

}
