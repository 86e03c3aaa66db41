/*
 * Builds the admin app's whole UI tree in code, attaching the app's components and filling their
 * fields by name before any of them wakes. The root is kept inactive while it is built, so no
 * component's Awake runs until every reference is set and the final SetActive turns the tree on.
 * Menu buttons open screens, the Connect screen's BLE and SERIAL buttons drive the LoadingLogo
 * search, and the MFG screen gets the manufacturing panels, whose buttons are routed by name
 * through MFG_Menu. On every BLE connection the scene asks the device for each channel's name.
 */
using System.Collections.Generic;
using System.Linq;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static MobileAppScene;

/// <summary>
/// The ION admin app's scene, built in code like MobileAppScene: main menu, screens, manufacturing tools, loading overlay.
/// </summary>
public static class AdminAppScene
{
    /// <summary>Builds the scene under one root, wakes it and returns the root.</summary>
    public static GameObject Build()
    {
        RectTransform root = Child(null, "AdminApp");
        // Components added below an inactive root wake only when it is activated at the end, so
        // their fields are already set when Awake reads them.
        root.gameObject.SetActive(false);

        ConnectionManager connection = Child(root, "ConnectionManager").gameObject.AddComponent<ConnectionManager>();
        connection.OdorAssetsToUpload = new OdorAsset[0];
        // Null when the variable is unset; the host sets it only when StartFromSetting returned a
        // bridge.
        connection.CompanionBridgeUrl = System.Environment.GetEnvironmentVariable("SELDEREX_COMPANION_BRIDGE_URL");
        GameObject managers = Child(root, "Managers").gameObject;
        managers.AddComponent<DeviceStatus>().internalApp = true;
        managers.AddComponent<IntroAnimation>();
        Orientation orientation = managers.AddComponent<Orientation>();

        MainMenu menu = Child(root, "MainMenu").gameObject.AddComponent<MainMenu>();
        Wire(orientation, "mainMenu", menu);
        List<Button> linked = new List<Button>();
        foreach (string layout in new[] { "Portrait", "Landscape" })
        {
            Transform copy = Child(menu.transform, layout);
            Wire(menu, layout.ToLower(), copy.gameObject);
            // layout[0] gives the suffix, so the two buttons are ConnectBtn_P and ConnectBtn_L.
            Wire(menu, "ConnectBtn_" + layout[0], MenuButton(copy, "Connect").gameObject);
            // Three buttons per layout go into linked, six in all; Privacy_Policy stays out of
            // that list.
            linked.AddRange(new[] { "Device_Status", "CESDemo", "MFG" }.Select(name => MenuButton(copy, name)));
            MenuButton(copy, "Privacy_Policy");
        }

        Wire(menu, "connectionActiveButtons", linked.ToArray());

        ScreenManager screens = Child(root, "Screens").gameObject.AddComponent<ScreenManager>();
        MyScreen_Connect connect = AddScreen<MyScreen_Connect>(screens, "Connect");
        AddScreen<MyScreen_Ble>(screens, "Ble");
        MyScreen status = AddScreen<MyScreen>(screens, "Device_Status");
        AddScreen<MyScreen>(screens, "CESDemo");
        MyScreen mfg = AddScreen<MyScreen>(screens, "MFG");
        mfg.internalApp = true;

        LoadingLogo logo = BuildDeviceSearch(root, connection);
        Button ble = MenuButton(connect.transform, "Ble");
        // Listeners run in the order they were added, so the old device list is cleared before the
        // new scan starts.
        ble.onClick.AddListener(logo.ClearDeviceList);
        ble.onClick.AddListener(logo.StartScan);
        Button serial = AddButton(connect.transform, "SerialButton", "SERIAL");
        serial.onClick.AddListener(logo.StartScan);
        // The SERIAL path starts the same scan and then calls GlobalAutoConnect(false), without
        // clearing the list.
        serial.onClick.AddListener(() => connection.GlobalAutoConnect(false));
        Wire(connect, "serialButton", serial.gameObject);

        Label(status.transform, "ConnectedDevice", "").gameObject.AddComponent<UpdateIONName>();
        // Tube sliders are numbered from 1, TubeLevel1 up to TubeLevelN for N scent channels, each
        // ranging from 0 to 100.
        for (int i = 1; i <= ConnectionManager.ScentChannelCount; i++)
        {
            Slider level = Child(status.transform, "TubeLevel" + i).gameObject.AddComponent<Slider>();
            level.maxValue = 100f;
            level.gameObject.AddComponent<TubeLevelsTestValues>();
        }

        BuildManufacturing(mfg.transform);

        // Asks for the 16 channel names on connect, as the mobile app's scent sliders do; LoadingLogo waits for them.
        connection.OnBLEConnected.AddListener(() =>
        {
            // Channels here are 0-based, 0 to N-1, the index GetChannelData expects; the name
            // replies then fill DeviceStatus.channelData.
            for (int i = 0; i < ConnectionManager.ScentChannelCount; i++)
            {
                DeviceStatus.instance.GetChannelData(i);
            }
        });

        root.gameObject.SetActive(true);
        return root.gameObject;
    }

    /// <summary>The MFG_Menu with its General and Frequency panels; every MFGButton's name is its action.</summary>
    static void BuildManufacturing(Transform screen)
    {
        MFG_Menu menu = Child(screen, "MFG_Menu").gameObject.AddComponent<MFG_Menu>();
        // The object name is the action key MFG_Menu switches on, so General and Frequency must
        // match its cases exactly.
        MfgButton(menu.transform, "General", "General");
        MfgButton(menu.transform, "Frequency", "Frequency");

        RectTransform general = Child(menu.transform, "GeneralPanel");
        // Both panels start hidden; MFG_Menu.ShowPanel turns on one at a time.
        general.gameObject.SetActive(false);
        Wire(menu, "generalPanel", general.gameObject);
        MfgGeneral mfgGeneral = general.gameObject.AddComponent<MfgGeneral>();
        Wire(mfgGeneral, "deviceNameTF", Label(general, "IonName", ""));
        Wire(mfgGeneral, "firmwareVersionTF", Label(general, "FirmwareVersion", ""));
        Wire(mfgGeneral, "ionSerialTF", Input(general, "IonSerial"));
        Wire(mfgGeneral, "deviceVersionTF", Input(general, "DeviceVersion"));
        Wire(mfgGeneral, "cartridgeSerialTF", Input(general, "CartridgeSerial"));
        Wire(mfgGeneral, "catridgeFillDateTF", Input(general, "FillDate"));
        MfgButton(general, "SubmitGeneral", "Submit");
        MfgButton(general, "SetDefaults", "Set Defaults");

        RectTransform frequency = Child(menu.transform, "FrequencyPanel");
        frequency.gameObject.SetActive(false);
        Wire(menu, "frequencyPanel", frequency.gameObject);
        MfgFrequency mfgFrequency = frequency.gameObject.AddComponent<MfgFrequency>();
        RectTransform block = Child(frequency, "Block");
        block.gameObject.SetActive(false);
        Wire(mfgFrequency, "block", block.gameObject);
        Wire(mfgFrequency, "defaultValue", Input(block, "DefaultFrequency"));
        MfgButton(block, "SetDefaultFrequency", "Set Default");
        RectTransform scents = Child(frequency, "Scents");
        Wire(mfgFrequency, "scents", scents.gameObject);
        // Select is lazy, but ToList runs it at once, so Channel1 to ChannelN are created in order
        // before the Submit and Default buttons below are added.
        Wire(mfgFrequency, "tMaxTList", Enumerable.Range(1, ConnectionManager.ScentChannelCount).Select(i =>
        {
            MfgFrequency_UI channel = Child(scents, "Channel" + i).gameObject.AddComponent<MfgFrequency_UI>();
            // Each channel's label and input carry its 1-based number, ScentName1 and Freq1 for
            // the first channel.
            channel.scentName = Label(channel.transform, "ScentName" + i, "");
            channel.valueTF = Input(channel.transform, "Freq" + i);
            return channel.gameObject;
        }).ToList());
        MfgButton(frequency, "SubmitFrequency", "Submit");
        MfgButton(frequency, "ToggleDefault", "Default");
    }

    /// <summary>A main menu entry: MainMenuButton labels it from its name and opens Screen_NAME.</summary>
    static Button MenuButton(Transform parent, string name)
    {
        Button button = AddButton(parent, name, "");
        button.gameObject.AddComponent<Image>();
        MainMenuButton item = button.gameObject.AddComponent<MainMenuButton>();
        Wire(item, "text", button.GetComponent<TextMeshProUGUI>());
        Wire(item, "internalColor", new Color(1f, 0.8f, 0.4f));
        button.onClick.AddListener(item.OnClick);
        return button;
    }

    static T AddScreen<T>(ScreenManager screens, string name) where T : MyScreen
    {
        RectTransform screen = Child(screens.transform, "Screen_" + name);
        // Each screen starts hidden under Screens; its component wakes only when the screen is
        // first shown.
        screen.gameObject.SetActive(false);
        return screen.gameObject.AddComponent<T>();
    }

    static void MfgButton(Transform parent, string name, string label)
    {
        Button button = AddButton(parent, name, label);
        // The label is only display text: the object name, such as SetDefaults under the label Set
        // Defaults, is the key MFG_Menu acts on.
        button.onClick.AddListener(button.gameObject.AddComponent<MFGButton>().OnClick);
    }

    static TMP_InputField Input(Transform parent, string name)
    {
        return Child(parent, name).gameObject.AddComponent<TMP_InputField>();
    }
}
