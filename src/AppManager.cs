/*
 * Keeps app-wide UI state in step with the device connection. Start begins Unity Services setup
 * without waiting for it, hooks the connection manager's BLE events and restores the dev-mode
 * flag. The connect, disconnect and no-connection buttons get their click handlers on the first
 * BLE init only, so clicks before that do nothing. Each connect or disconnect toggles the overlay
 * and buttons and keeps UpdateErrors subscribed. UpdateErrors compares the previous and current
 * error bytes and fires CartridgeRefreshEvent when the no-cartridge code goes away.
 */
using System;
using System.Collections.Generic;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using System.Linq;

public class AppManager : Singleton<AppManager>
{
    [SerializeField]
    private List<GameObject> appPanels;

    [FormerlySerializedAs("screenStateMachine")] public AppStateMachine appStateMachine;

    [SerializeField] private String Username;
    [SerializeField] private Sprite userIcon;

    [SerializeField] private String fallbackUsername;
    [SerializeField] private Sprite fallbackIcon;

    [SerializeField]
    public UnityEvent OnConnectBtnPressed = new UnityEvent();

    [SerializeField]
    private GameObject noConnectionUI;
    [SerializeField]
    private GameObject connectBtn;
    [SerializeField]
    private GameObject disconnectBtn;

    //settings
    [SerializeField]
    private GameObject cesSettings;

    public List<GameObject> DevModeFeaturedGameObjectList = new List<GameObject>();

	public UnityEvent CartridgeRefreshEvent = new UnityEvent();

	// error state
	public byte[] lastErrorData;
	private const byte NO_CARTRIDGE_ERROR_CODE = 1;
	public byte[] errorData;

	public bool isDevModeEnabled;

	/// <summary>
	/// Start calls this without awaiting, so any exception is caught and logged here rather than
	/// reaching the caller.
	/// </summary>
	async void AsyncStart()
    {
        try
        {
            await QuariraAnalyticsService.EnsureUnityServicesInitializedForExternalUse();
            Debug.Log("Unity Services successfully initialized through QuariraAnalyticsService.");
        }
        catch (System.Exception e)
        {
            Debug.LogError("Failed to initialize Unity Services: " + e.Message);
        }
    }
    void Start()
    {
        AsyncStart();

		// These listeners go on the connection manager's instance, so that instance must exist by
		// the time Start runs.
		SELDEREX.ConnectionManager.instance.OnBLEInit.AddListener(() => 
		{ 
			OnBLEInit();
		});
        SELDEREX.ConnectionManager.instance.OnBLEConnected.AddListener(() =>
        {
			ShowNoConnection(false);
        });
        SELDEREX.ConnectionManager.instance.OnBLEDisconnected.AddListener(() =>
		{
			ShowNoConnection(true);
        });

		// The flag is stored as an int where 1 means enabled; a missing key reads as 0, so dev
		// mode starts off.
		bool isDevModeEnabledState = PlayerPrefs.GetInt("isDevModeEnabled", 0) == 1;
		Singleton<AppManager>.Instance.isDevModeEnabled = isDevModeEnabledState;
		RefreshDevModeGameObjectListStates();
    }

    private bool buttonsWired;

    private void OnBLEInit()
    {
        // BLE init fires on every search; the buttons are wired on the first one only.
        if (buttonsWired)
        {
            return;
        }

        buttonsWired = true;
        noConnectionUI.GetComponent<Button>().onClick.AddListener(() => GoToSettings());
        connectBtn.GetComponent<Button>().onClick.AddListener(() =>
        {
			OnConnectBtnPressed.Invoke();
		});
        disconnectBtn.GetComponent<Button>().onClick.AddListener(() =>
        {
			SELDEREX.ConnectionManager.instance.Disconnect();
		});
	}

    /// <summary>
    /// Entry 0 is never hidden: only its child label switches between "Create" and "Scents". Every
    /// other entry is shown or hidden to match the flag. An empty list does nothing.
    /// </summary>
    public void RefreshDevModeGameObjectListStates()
	{
		for (int i = 0; i < DevModeFeaturedGameObjectList.Count; i++)
		{
			if(i == 0)
			{
				//we will do special things here
				var text = DevModeFeaturedGameObjectList[i].GetComponentInChildren<TextMeshProUGUI>();
				if(isDevModeEnabled)
				{
					text.text = "Create";
                }
				else
                {
					text.text = "Scents";
				}


			}
			else
			{
				DevModeFeaturedGameObjectList[i].SetActive(isDevModeEnabled);

			}
		}
	}

    /// <summary>
    /// Linear search on exact GameObject names, so the first panel with a matching name wins; null
    /// is returned, after a log, when none matches.
    /// </summary>
    public GameObject GetPanelByName(String panelName)
    {
        for (int i = 0; i < appPanels.Count; i++)
        {
            if (panelName == appPanels[i].gameObject.name )
            {
                return appPanels[i].gameObject;
            }
        }
        Debug.Log(panelName + " not found.");
        return null;
    }

    public String GetUsername()
    {
        return Username;
    }

    public Sprite GetUserIcon()
    {
        return userIcon;
    }

    public String GetFallbackUser()
    {
        return fallbackUsername;
    }

    public Sprite GetFallbackIcon()
    {
        return fallbackIcon;
    }
	/// <summary>
	/// Shifts the stored bytes into lastErrorData before storing the new ones, with null read as
	/// empty. Example: previous {1}, new {} gives hadNoCart true and hasNoCartNow false, so the
	/// event fires. Previous {} and new {1} fires nothing. On the first call lastErrorData is
	/// empty, so no event can fire.
	/// </summary>
	public void UpdateErrors(byte[] data)
	{
		lastErrorData = errorData ?? Array.Empty<byte>();
		errorData = data ?? Array.Empty<byte>();

		bool hadNoCart = lastErrorData.Contains(NO_CARTRIDGE_ERROR_CODE);
		bool hasNoCartNow = errorData.Contains(NO_CARTRIDGE_ERROR_CODE);

		// transition: error present -> gone
		if (hadNoCart && !hasNoCartNow)
		{
			Debug.Log("Cartridge swap detected, refreshing UI…");
			CartridgeRefreshEvent.Invoke();   // ← fire here
		}
	}

    /// <summary>
    /// Besides toggling the UI, every call asks DeviceStatus for the firmware version and serial.
    /// </summary>
    public void ShowNoConnection(bool show = true)
    {
        DeviceStatus.instance.GetFirmwareVersion();
        DeviceStatus.instance.GetDeviceSerial();

		// This runs on every connect and disconnect, so UpdateErrors is removed before it is added
		// and stays subscribed once.
		SELDEREX.ConnectionManager.instance.OnErrorUpdateResponse -= UpdateErrors;
		SELDEREX.ConnectionManager.instance.OnErrorUpdateResponse += UpdateErrors;

		// show true displays the overlay and connect button and hides disconnect; false does the
		// reverse.
		noConnectionUI.SetActive(show);
        if (show)
        {
            connectBtn.SetActive(true);
            disconnectBtn.SetActive(false);
        }
        else
        {
            connectBtn.SetActive(false);
            disconnectBtn.SetActive(true);
        }
	}

	/// <summary>
	/// Runs only while settings are inactive in the hierarchy, so a repeated tap does not animate
	/// the home panel forward a second time.
	/// </summary>
	private void GoToSettings()
    {
        if (cesSettings.activeInHierarchy == false)
        {
            Singleton<AppManager>.Instance.appStateMachine.currentHomePanel.AnimateForward();
            cesSettings.SetActive(true);
        }
    }
}
