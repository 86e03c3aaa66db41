/*
 * Drives the first-run flow through console commands against a simulated device that the
 * constructor makes the only Bluetooth peripheral, and Dispose empties that list again after the
 * base teardown. The ToFirmware table walks the welcome, assembly guide, permissions, device pick
 * and notification pages, checking after each command that a text of the expected page appears in
 * the show output. WalkToFirmwareCheck writes a firmware image into the data folder before
 * restarting, so the firmware page later compares that image with the device's. The tests then
 * split into the up-to-date, updating and failing paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IonSimulator;
using SELDEREXTechnology.CoreBluetooth;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The first-run onboarding (MainMobileFlowController) against the simulated ION.
public class OnboardingTests : SceneTest, IDisposable
{
    /// <summary>
    /// Shared start of every guide swipe command; a direction word is appended to it.
    /// </summary>
    private const string Swipe = "swipe \"Assembly Guide Swipe Surface\" ";
    private readonly SimulatedIon _ion = new SimulatedIon();

    /// <summary>Each step and a text the page it leads to shows, from welcome to the firmware check.</summary>
    private static readonly (string Command, string Shows)[] ToFirmware =
    {
        ("wait 0", "Text Header \"Nice to see you!\""),
        ("tap WelcomeContinueButton", "Text Header \"Assembly guide\""),
        (Swipe + "left", "Charge it"),
        (Swipe + "left", "Insert the scent cassette"),
        (Swipe + "left", "Close the lid"),
        (Swipe + "left", "Find a good spot"),
        (Swipe + "left", "Text Header \"You're all set!\""),
        ("tap AssemblyGuideContinueButton", "Text Header \"App Permissions\""),
        ("tap PermissionsContinueButton", "to find and connect to nearby devices?"),
        ("tap PermissionsAllowButton", "Searching for your ION"),
        ("wait 1", "DeviceName \"ION-0001\""),
        ("tap DeviceListItem(Clone)", "DeviceListItem(Clone)"),
        ("wait 3", "Text Header \"ION-0001 connected!\""),
        ("tap ConnectedContinueButton", "Text Header \"Let us notify you\""),
        ("tap NotificationContinueButton", "notifications?"),
    };

    public OnboardingTests()
    {
        // Clearing first keeps peripherals left by an earlier test out of the device list, so
        // tapping DeviceListItem(Clone) picks this simulated device.
        CoreBluetoothManager.SimulatedPeripherals.Clear();
        CoreBluetoothManager.SimulatedPeripherals.Add(_ion);
    }

    void IDisposable.Dispose()
    {
        base.Dispose();
        CoreBluetoothManager.SimulatedPeripherals.Clear();
    }

    private string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

    /// <summary>
    /// Width of one page-indicator dot; the tests expect 12 for the current page's dot and 8 for
    /// the others.
    /// </summary>
    private float Dot(int number) => Find("Dot " + number).GetComponent<LayoutElement>().preferredWidth;

    /// <summary>Starts again with the app holding this firmware image and walks to the notification prompt.</summary>
    private void WalkToFirmwareCheck(byte[] firmware)
    {
        // The file has to exist before Restart so that the started app finds this image when it
        // reaches the firmware check.
        File.WriteAllBytes(Path.Combine(DataPath, "firmware.bin"), firmware);
        Restart();
        foreach ((string command, string shows) in ToFirmware)
        {
            Run(command);
            Assert.Contains(shows, Run("show"));
        }
    }

    [Fact]
    public void SwipesMoveBetweenGuideSlidesAndTheLastShowsContinue()
    {
        Run("tap WelcomeContinueButton");
        Assert.True(Shown("Media Card") && Shown("Text Body") && Shown("Content / Speech Bubble Tip") && !Shown("AssemblyGuideContinueButton"));
        // On the first guide slide the first dot is wide (12) and the second narrow (8).
        Assert.Equal((12f, 8f), (Dot(1), Dot(2)));
        Run(Swipe + "left");
        Run(Swipe + "left");
        Assert.Equal("Insert the scent cassette", Text("Text Subtitle"));
        Assert.True(Shown("Ordered Body") && !Shown("Text Body") && !Shown("Content / Speech Bubble Tip"));
        // Two left swipes from slide one land on slide three, so dot 3 widens and dot 1 narrows.
        Assert.Equal((8f, 12f), (Dot(1), Dot(3)));
        Run(Swipe + "right");
        Assert.Equal("Charge it", Text("Text Subtitle"));
        Assert.True(Shown("Text Body") && !Shown("Ordered Body") && Dot(2) == 12f);
        // Five more left swipes from Charge it reach the last page, where the fifth dot is
        // expected wide, the media card hidden and the guide's continue button shown.
        for (int i = 0; i < 5; i++)
        {
            Run(Swipe + "left");
        }

        Assert.Equal(("You're all set!", 12f), (Text("Text Header"), Dot(5)));
        Assert.True(!Shown("Media Card") && Shown("AssemblyGuideContinueButton"));
    }

    [Fact]
    public void OnboardingWalksFromWelcomeToAllDoneOnceOnly()
    {
        // Giving the app the device's own slot 0 image makes the check report up to date, and no
        // reset reaches the device.
        WalkToFirmwareCheck(_ion.Smp.Slot0);
        Run("tap NotificationDontAllowButton");
        Assert.Contains("Checking for updates...", Run("show"));
        Run("wait 1");
        Assert.Contains("Text Header \"Your firmware is up to date\"", Run("show"));
        Run("tap FirmwareContinueButton");
        Assert.Contains("Hey there, I'm OliVR.", Run("show"));
        Run("tap AlmostThereContinueButton");
        Assert.Contains("Text Header \"All done!\"", Run("show"));
        Run("tap AllDoneButton");
        Assert.False(Shown("Onboarding"));
        Assert.Equal(0, _ion.Smp.Resets);
        // A second start still skips onboarding, so completing it survives a restart.
        Restart();
        Assert.False(Shown("Onboarding"));
    }

    [Fact]
    public void AnUpdateShowsItsProgressUntilDone()
    {
        byte[] image = SmpServer.MakeImage(2, 5, 0, new byte[1000]);
        WalkToFirmwareCheck(image);
        Run("tap NotificationAllowButton");
        HashSet<string> shown = new HashSet<string>();
        // Runs the player until the progress text reads Done, with 20 as the limit, collecting
        // each text seen so that an intermediate 7% can be checked.
        Assert.True(Player.RunUntil(() =>
        {
            TMP_Text progress = Root.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Text Progress");
            shown.Add(progress?.text);
            return progress?.text == "Done";
        }, 20f));
        Assert.Contains("7%", shown);
        Assert.Contains("Updating...", Run("show"));
        Assert.Equal(image, _ion.Smp.Slot0);
        Assert.True(Shown("FirmwareContinueButton"));
    }

    [Fact]
    public void AFailedUpdateShowsTheErrorCard()
    {
        WalkToFirmwareCheck(SmpServer.MakeImage(2, 5, 0, new byte[1000]));
        // Dropping the link before the update starts makes the transfer fail with the
        // not-connected message on the error card, and Continue still moves on.
        _ion.Disconnect();
        Run("tap NotificationAllowButton");
        Assert.True(Player.RunUntil(() => Root.GetComponentsInChildren<Transform>().Any(t => t.name == "Card Error"), 20f));
        Assert.Contains("BLE not connected or SMP characteristic not ready.", Run("show"));
        Run("tap FirmwareContinueButton");
        Assert.Contains("Hey there, I'm OliVR.", Run("show"));
    }
}
