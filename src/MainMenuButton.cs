/*
 * Sets up one main menu button. At Start it hides or tints buttons whose screen is marked
 * internal, then sets the label from friendlyName or from the object's name. Clicks send the
 * object name to MainMenu, which picks the target from that name.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuButton : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI text;


    [SerializeField] private string friendlyName = "";

    string buttonName;

    [SerializeField] Color internalColor;

    void Start()
    {
        // The internal check runs first, so hidden buttons still get their label set.
        CheckInternalApp();
        InitButtonNames();
    }

    void CheckInternalApp()
    {
        // Privacy_Policy opens a web page rather than a screen, so no screen is looked up for it.
        if (this.gameObject.name == "Privacy_Policy")
        {
            return;
        }

        // For screens marked internal, the button is tinted with internalColor when DeviceStatus
        // reports an internal app, and hidden otherwise.
        if (ScreenManager.instance.GetScreen("Screen_" + this.gameObject.name).GetComponent<MyScreen>().internalApp == true)
        {
            if (DeviceStatus.instance.internalApp)
            {
                this.GetComponent<Image>().color = internalColor;
            }
            else
            {
                this.gameObject.SetActive(false);
            }

        }
    }

    void InitButtonNames()
    {
        if (friendlyName != "")
        {
            buttonName = friendlyName;
        }
        else
        {
            // For example, Device_Status becomes DEVICE STATUS: each part is uppercased and the
            // parts are joined with single spaces.
            String[] nameParts = this.gameObject.name.Split('_');

            buttonName = "";

            for (int i = 0; i < nameParts.Length; i++)
            {
                buttonName += nameParts[i].ToUpper();

                if (i + 1 < nameParts.Length)
                {
                    buttonName += " ";
                }
            }
        }
        
        text.text = buttonName;
    }

    public void UpdateButtonName(string str)
    {
        // MainMenu uses this to switch the connect label between CONNECT and DISCONNECT.
        buttonName = str;
        text.text = buttonName;
    }

    public void OnClick() 
    {
        
        MainMenu.instance.OnClick(this.gameObject.name);

    }
}
