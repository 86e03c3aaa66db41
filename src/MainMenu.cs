/*
 * Runs the main menu. It swaps between portrait and landscape layouts and routes button clicks to
 * screens by object name. Each frame it also copies the ConnectionManager connection state onto
 * the connect buttons' labels and the buttons that need a connection.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenu : MonoBehaviour
{
    public static MainMenu instance;

    [SerializeField] GameObject portrait;
    [SerializeField] GameObject landscape;

    [SerializeField] GameObject ConnectBtn_P;
    [SerializeField] GameObject ConnectBtn_L;

    [SerializeField] Button[] connectionActiveButtons;
    /// <summary>
    /// Starts as true. If no device is connected on the first Update, the buttons are disabled and
    /// labelled CONNECT; if one is connected, the scene's starting state is kept.
    /// </summary>
    bool isConnected = true;

    void Start()
    {
        // Other scripts can reach the menu through instance only after this Start has run.
        instance = this;
    }

    void Update()
    {
        CheckConnection();
    }

    public void ChangeOrientation()
    {
        // Exactly one of the two layouts stays active.
        if(Orientation.instance.isPortrait)
        {
            landscape.SetActive(false);
            portrait.SetActive(true);
        }
        else
        {
            landscape.SetActive(true);
            portrait.SetActive(false);
        }
    }

    public void OnClick(string buttonName)
    {
        
        // The connect button toggles: it disconnects when connected, and otherwise opens the
        // connection screen.
        if(buttonName == "Connect")
        {
            if (SELDEREX.ConnectionManager.instance.isConnected)
            {
                SELDEREX.ConnectionManager.instance.Disconnect();
            }
            else
            {
                ScreenManager.instance.LoadScreen("Screen_Connect", "");
            }

            return;
        }

        if (buttonName == "Device_Status")
        {
            ScreenManager.instance.LoadScreen("Screen_Device_Status", "");
            return;
        }

        if (buttonName == "Privacy_Policy")
        {
            // Opens the privacy policy page in the external browser instead of loading a screen.
            Application.OpenURL("https://docs.vendor.example/software-license/#privacy-policy-ion-admin-app");
            return;
        }

        // Any other name maps to a screen by prefix, so a button named X loads Screen_X. The
        // GameObject name must match an existing screen.
        ScreenManager.instance.LoadScreen("Screen_" + buttonName, "");

    }

    void CheckConnection()
    {
        // Acts only when the state changes, so buttons and labels are updated once per change, not
        // every frame.
        if (SELDEREX.ConnectionManager.instance.isConnected != isConnected)
        {
            isConnected = SELDEREX.ConnectionManager.instance.isConnected;
            if (isConnected)
            {
                EnableButtons();

                // Both layouts' connect buttons are relabelled, so they agree whichever layout is
                // shown.
                ConnectBtn_L.GetComponent<MainMenuButton>().UpdateButtonName("DISCONNECT");
                ConnectBtn_P.GetComponent<MainMenuButton>().UpdateButtonName("DISCONNECT");
            }
            else
            {
                DisableButtons();

                ConnectBtn_L.GetComponent<MainMenuButton>().UpdateButtonName("CONNECT");
                ConnectBtn_P.GetComponent<MainMenuButton>().UpdateButtonName("CONNECT");
            }
        }
    }

    void EnableButtons()
    {
        foreach (Button btn in connectionActiveButtons)
        {
            btn.interactable = true;
        }
    }

    void DisableButtons()
    {
        foreach (Button btn in connectionActiveButtons)
        {
            btn.interactable = false;
        }
    }

}
