using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;

public static partial class MobileAppScene
{
    /// <summary>
    /// The legacy screens (the BLE connect screen and the
    /// demo screen LoadingLogo opens once the device data is in), the connected device's name beside
    /// the disconnect button, and the connect button starting a new search.
    /// </summary>
    static partial void BuildDeviceParts(Transform root)
    {
        ScreenManager screens = Child(root, "Screens").gameObject.AddComponent<ScreenManager>();
        MyScreen_Ble bleScreen = Child(screens.transform, "Screen_Ble").gameObject.AddComponent<MyScreen_Ble>();
        bleScreen.gameObject.SetActive(false);
        Child(screens.transform, "Screen_CESDemo").gameObject.SetActive(false);

        Label(root.Find("Panels/SettingsPanel/DisconnectButton"), "ConnectedDevice", "").gameObject.AddComponent<UpdateIONName>();

        AppManager app = root.GetComponentInChildren<AppManager>(true);
        app.OnConnectBtnPressed.AddListener(root.GetComponentInChildren<LoadingLogo>(true).ClearDeviceList);
        app.OnConnectBtnPressed.AddListener(bleScreen.Init);
    }
}
