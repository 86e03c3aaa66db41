/*
 * Runs the manufacturing general-info screen. Init clears the fields and requests firmware
 * version, device serial, device version, cartridge serial and fill date 40 ms apart, then queues
 * a local LOADING_COMPLETE status. LoadComplete copies the DeviceStatus values into the fields and
 * hides the overlay. Submit writes back only the fields that differ from DeviceStatus. SetDefaults
 * resets the pack name and each channel's name, frequency, maxT, burst count and SMaxT.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using SELDEREX;
using SELDEREX.API;

public class MfgGeneral : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI deviceNameTF;
    [SerializeField] TextMeshProUGUI firmwareVersionTF;

    [SerializeField] TMP_InputField ionSerialTF;
    [SerializeField] TMP_InputField deviceVersionTF;
    [SerializeField] TMP_InputField cartridgeSerialTF;
    [SerializeField] TMP_InputField catridgeFillDateTF; 

    /// <summary>
    /// Pause between default-setting messages. Each channel gets five messages, so about 0.5 s per
    /// channel.
    /// </summary>
    float messageDelay = 0.1f;

    /// <summary>
    /// Values that SetDefaults writes to every channel.
    /// </summary>
    int defaultFrequency = 256000;
    int defaultMaxT = 10000;

    public static MfgGeneral instance;

    

    private void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        StartCoroutine(IEinit());
        
    }

    public void SetDefaults()
    {
        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Set Defaults...");

        StartCoroutine(IESetDefaults());
    }

    void ClearData()
    {
        // Placeholder shown until LoadComplete fills the fields.
        deviceNameTF.text = "...";
        firmwareVersionTF.text = "...";

        ionSerialTF.text = "...";
        cartridgeSerialTF.text = "...";
        catridgeFillDateTF.text = "...";
        deviceVersionTF.text = "...";

    }

    public void LoadComplete()
    {
        // The name is built as ION2-version-serial; for example, version A and serial 0042 give
        // ION2-A-0042.
        deviceNameTF.text = "ION2-" + DeviceStatus.instance.deviceVersion + "-" + DeviceStatus.instance.deviceSerial;
        firmwareVersionTF.text = DeviceStatus.instance.firmwareVersion;

        ionSerialTF.text = DeviceStatus.instance.deviceSerial;
        cartridgeSerialTF.text = DeviceStatus.instance.cartridgeSerial;
        catridgeFillDateTF.text = DeviceStatus.instance.cartridgeFillDate;
        deviceVersionTF.text = DeviceStatus.instance.deviceVersion;

        LoadingLogo.instance.HideBg();
        LoadingLogo.instance.KillLoading();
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
        LoadingLogo.instance.UpdateText("Updating General...");
        
        StartCoroutine(IEwriteData());
    }

    IEnumerator IEinit()
    {
        ClearData();

        LoadingLogo.instance.ShowBG();
        LoadingLogo.instance.ShowText();
        LoadingLogo.instance.PlayFlashTriWhiteLoop();
        LoadingLogo.instance.UpdateText("Get Firmware Versiom");
        DeviceStatus.instance.GetFirmwareVersion();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Device Serial Number");
        DeviceStatus.instance.GetDeviceSerial();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Device Versiom");
        DeviceStatus.instance.GetDeviceVersion();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Cartridge Serial Number");
        DeviceStatus.instance.GetCartridgeSerial();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Get Cartridge Fill Date");
        DeviceStatus.instance.GetCartridgeFillDate();
        yield return new WaitForSeconds(0.04f);

        LoadingLogo.instance.UpdateText("Loading Complete");
        yield return new WaitForSeconds(0.12f);

        // Completion is queued with LocalStatusMarker; the fields are filled only in LoadComplete.
        MessageQueueManager.Add(new byte[] { MessageQueueManager.LocalStatusMarker, (byte)MFG_Status.LOADING_COMPLETE });

    }


    IEnumerator IESetDefaults()
    {


        yield return new WaitForSeconds(messageDelay);
        // The pack name is sent with channel -1 instead of a channel index.
        ConnectionManager.instance.SendData(MessageTypes.CARTRIDGE_SET_SCENT_PACK_NAME, -1, "Default");
        LoadingLogo.instance.UpdateText("Set Sent Pack Name: Default");

        yield return new WaitForSeconds(messageDelay);
        // With N channels the whole reset takes about 0.2 + 0.5 × N s.
        for (int i = 0; i < ConnectionManager.ScentChannelCount; i++)
        {
            // Names count from 1: channel 0 gets Scent 1, and channel 1 gets Scent 2.
            ConnectionManager.instance.SendData(MessageTypes.CARTRIDGE_SET_SCENT_NAME, i, "Scent " + (i + 1));
            LoadingLogo.instance.UpdateText("Tube " + i + " scent name: " + "Scent " + (i + 1));
            yield return new WaitForSeconds(messageDelay);

            ConnectionManager.instance.SendData(MessageTypes.ION_SET_FREQUENCY, i, ByteHelper.ConvertIntTo3Bytes(defaultFrequency));
            LoadingLogo.instance.UpdateText("Tube " + i + " frequency: " + defaultFrequency);
            yield return new WaitForSeconds(messageDelay);

            DeviceStatus.instance.SetTMaxT(i, defaultMaxT);
            LoadingLogo.instance.UpdateText("Tube " + i + " maxT: " + defaultMaxT);
            yield return new WaitForSeconds(messageDelay);

            DeviceStatus.instance.SetBurstCount(i, 0);
            LoadingLogo.instance.UpdateText("Tube " + i + " burstCount: " + 0);
            yield return new WaitForSeconds(messageDelay);

            DeviceStatus.instance.SetSMaxT(i, 100);
            LoadingLogo.instance.UpdateText("Tube " + i + " calibrate: " + 0);
            yield return new WaitForSeconds(messageDelay);

        }

        // Ends by queuing the same LOADING_COMPLETE status as IEinit.
        MessageQueueManager.Add(new byte[] { MessageQueueManager.LocalStatusMarker, (byte)MFG_Status.LOADING_COMPLETE });

    }


    IEnumerator IEwriteData()
    {
        yield return new WaitForSeconds(0.5f);

        bool bChanged = false;

        // Each field is compared with the last value in DeviceStatus, and only the differing ones
        // are sent.
        if (ionSerialTF.text != DeviceStatus.instance.deviceSerial)
        {
           
            bChanged = true;
            DeviceStatus.instance.SetDeviceSerial(ionSerialTF.text);
        }

        if (cartridgeSerialTF.text != DeviceStatus.instance.cartridgeSerial)
        {
            bChanged = true;
            DeviceStatus.instance.SetCartridgeSerial(cartridgeSerialTF.text);
        }

        if (catridgeFillDateTF.text != DeviceStatus.instance.cartridgeFillDate)
        {
            bChanged = true;
            DeviceStatus.instance.SetCartridgeFillDate(catridgeFillDateTF.text);
        }

        if (deviceVersionTF.text != DeviceStatus.instance.deviceVersion)
        {
            bChanged = true;
            DeviceStatus.instance.SetDeviceVersion(deviceVersionTF.text);
        }

        // When nothing changed, the notice stays on screen for 0.5 s before completion is queued.
        if (!bChanged)
        {
            LoadingLogo.instance.UpdateText("There are no updates!");
            yield return new WaitForSeconds(0.5f);
        }

        // The shown name is rebuilt from the edited fields whether or not anything was sent.
        deviceNameTF.text = "ION2-" + deviceVersionTF.text + "-" + ionSerialTF.text;
        MessageQueueManager.Add(new byte[] { MessageQueueManager.LocalStatusMarker, (byte)MFG_Status.SEND_COMPLETE_SET_GENERAL });

    }


}
