/*
 * Runs a firmware update through the settings screen against a simulated ION with an SMP server.
 * It checks upload progress, the image state and reset afterwards, skipping an identical image,
 * resuming from reported offsets, a silent device, and a file that is not an image. Update
 * connects the ION, writes _image to ion-2.5.0.bin in the data folder, and queues that path as the
 * file dialog's answer. It then starts the update and collects every status text seen until one
 * starts with "Firmware Update" or time runs out. Each test sets SMP server fields or replaces
 * _image before calling Update.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IonSimulator;
using SELDEREX;
using SELDEREXTechnology.CoreBluetooth;
using TMPro;
using UnityEngine;
using Xunit;

public class FirmwareTests : SceneTest
{
    private readonly SimulatedIon _ion = new SimulatedIon();
    /// <summary>
    /// An image tagged 2.5.0, which the first test reads back, around 1000 bytes counting up and
    /// wrapping past 255. It is not readonly because one test replaces it.
    /// </summary>
    private byte[] _image = SmpServer.MakeImage(2, 5, 0, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());

    private TMP_Text Status => Find("FirmwareStatus").GetComponent<TMP_Text>();

    /// <summary>Opens the settings, connects the ION, chooses the image file and starts the update; returns the status texts shown.</summary>
    private HashSet<string> Update(float seconds = 20f)
    {
        // Empties the peripheral list first, so only this test's ION can be found.
        CoreBluetoothManager.SimulatedPeripherals.Clear();
        CoreBluetoothManager.SimulatedPeripherals.Add(_ion);
        Run("tap SettingsButton");
        Run("wait 1");
        Run("tap ConnectButton");
        Run("wait 2");
        Run("tap DeviceListItem(Clone)");
        Run("wait 3");
        Assert.True(ConnectionManager.instance.isConnected);

        string path = Path.Combine(DataPath, "ion-2.5.0.bin");
        File.WriteAllBytes(path, _image);
        ConsoleHost.QueueAnswer(path);
        Run("tap ChooseFirmwareFile");
        Run("tap StartFirmwareUpdate");
        HashSet<string> shown = new HashSet<string>();
        // Adds the status text to the set on every frame, so each distinct message along the way
        // is kept. The wait ends on a final "Firmware Update ..." text or after `seconds`.
        Player.RunUntil(() =>
        {
            shown.Add(Status.text);
            return Status.text.StartsWith("Firmware Update");
        }, seconds);
        return shown;
    }

    [Fact]
    public void UpdateUploadsTheImageMarksItForTestAndResetsTheDevice()
    {
        HashSet<string> shown = Update();
        Assert.Contains("Uploading Firmware: 6.8%", shown);
        Assert.Contains("Firmware Update Complete", Run("show"));
        // The device must have been reset, and so disconnected, when the update completes.
        Assert.False(_ion.IsConnected);
        Run("tap ConnectButton");
        Run("wait 2");
        Run("tap DeviceListItem(Clone)");
        Run("wait 3");
        // After reconnecting, a second start must print the image list. In it, slot 0 must be
        // active, not pending, and hold 2.5.0, and only the one reset may have been counted.
        Run("tap StartFirmwareUpdate");
        Assert.Contains("\"slot\": 0, \"active\": true, \"pending\": false, \"version\": \"2.5.0\"", Run("wait 2"));
        Assert.Equal(1, _ion.Smp.Resets);
    }

    [Fact]
    public void SameFirmwareIsSkippedAndReportedAsSuccess()
    {
        // Slot 0 already holds the identical image. The update must therefore end as complete
        // without an upload, a write to slot 1 or a reset.
        _ion.Smp.Slot0 = _image;
        HashSet<string> shown = Update();
        Assert.Equal("Firmware Update Complete", Status.text);
        Assert.DoesNotContain(shown, t => t.StartsWith("Uploading"));
        Assert.Null(_ion.Smp.Slot1);
        Assert.Equal(0, _ion.Smp.Resets);
    }

    [Fact]
    public void UploadGoesOnFromTheOffsetTheDeviceReportsUntilTheImageEnd()
    {
        // With ChunkLimit at 100, the upload must carry on from each offset the device reports
        // until all of _image is in slot 0.
        _ion.Smp.ChunkLimit = 100;
        Update();
        Assert.Equal("Firmware Update Complete", Status.text);
        Assert.Equal(_image, _ion.Smp.Slot0);
    }

    [Fact]
    public void SilentDeviceFailsTheUpdateWithinAMinute()
    {
        // The device never answers, and the update must declare failure within the 60-second
        // budget.
        _ion.Smp.Silent = true;
        Update(60f);
        Assert.StartsWith("Firmware Update Failed", Status.text);
    }

    [Fact]
    public void FileThatIsNoImageFailsTheUpdate()
    {
        // ASCII text in place of an image must fail on the size read from its header.
        _image = System.Text.Encoding.ASCII.GetBytes("not a firmware image");
        Update();
        Assert.Equal("Firmware Update Failed: Invalid image size from header.", Status.text);
    }
}
