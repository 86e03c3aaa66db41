/*
 * Parameterless Init clears ion buttons before starting the connection manager in BLE scan mode.
 */
using SELDEREX;
using SELDEREX.API;

public class MyScreen_Ble : MyScreen
{
    public override void Init()
    {
        ConnectionManager.instance.CleanIonButtons();
        ConnectionManager.instance.Init(DeviceState.BLE_STATE, BLEConnectionStyle.SCAN);
    }
}
