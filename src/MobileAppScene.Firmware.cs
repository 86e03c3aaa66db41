/*
 * Adds firmware updating to the built scene: an MCUBootDFU under FirmwareUpdater, created only
 * when root has none, and an IONUploadManager on the settings panel's Firmware block, given its
 * choose-file and start buttons, a progress slider and a status label.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class MobileAppScene
{
    /// <summary>The DFU driver and the firmware-update part of the settings panel.</summary>
    static partial void BuildFirmwareParts(Transform root)
    {
        // Inactive objects are searched too, so a disabled one still prevents adding a second.
        if (root.GetComponentInChildren<MCUBootDFU>(true) == null)
        {
            Child(root, "FirmwareUpdater").gameObject.AddComponent<MCUBootDFU>();
        }

        Transform firmware = Child(root.Find("Panels/SettingsPanel"), "Firmware");
        IONUploadManager upload = firmware.gameObject.AddComponent<IONUploadManager>();
        Wire(upload, "chooseFileButton", AddButton(firmware, "ChooseFirmwareFile", "Choose firmware file"));
        Wire(upload, "startButton", AddButton(firmware, "StartFirmwareUpdate", "Update firmware"));
        upload.ProgressBar = Child(firmware, "FirmwareProgress").gameObject.AddComponent<Slider>();
        upload.TMPProgressText = Label(firmware, "FirmwareStatus", "");
    }
}
