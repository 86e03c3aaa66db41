/*
 * Drives a shared loading overlay with a timed firmware circle, a scanning circle, an animated
 * triangle, message text and a list of scanned devices. Other screens reach it through the static
 * instance to show, update and fade it. Start subscribes it to ConnectionManager BLE events and to
 * MessageQueueManager responses. Each response names itself on screen, and enough scent-name
 * responses after a connection close the overlay and load the demo screen. Fades end by snapping
 * alpha back to 1 before deactivating, so each element is visible the next time it is shown.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SELDEREX;
using SELDEREX.API;
using MPUIKIT;
using UnityEngine.Events;

public class LoadingLogo : MonoBehaviour
{
    [SerializeField] Image firmwareLoadingCircle;
    [SerializeField] Image scanningCircle;
    [SerializeField] GameObject ionTriangle;
    [SerializeField] TextMeshProUGUI messageTF;
    [SerializeField] TextMeshProUGUI extraMessageTF;
    [SerializeField] GameObject bg;
    [SerializeField] GameObject svDeviceListContent;

    /// <summary>
    /// Set by the first device picked from the list and cleared only by ClearDeviceList. Until
    /// then, further picks are ignored.
    /// </summary>
    private bool bDeviceSelectedAndConnecting = false;


    public static LoadingLogo instance;

    /// <summary>
    /// Seconds the firmware circle takes to fill. Update divides elapsedTime by this value.
    /// </summary>
    float totalTime = 60f;
    private float elapsedTime;
    private bool isRunning = false;

    /// <summary>
    /// Counts CARTRIDGE_SCENT_NAME_RESPONSE messages since the last connection. A value of -1 means
    /// counting is paused.
    /// </summary>
    int ScentDataResponseCount = 0;

    void Awake()
    {
        instance = this;
        // Starts hidden. Because the object is inactive, Start runs only when some caller first
        // activates it, and the event listeners exist from then on.
        gameObject.SetActive(false);
    }

    private void Start()
    {
        // BLE Events
        ConnectionManager.instance.OnBLEInitError.AddListener(
                e =>
                {
                    UpdateText("error:" + e);
                });

        ConnectionManager.instance.OnBLEConnected.AddListener(
            () =>
            {
                OnBLECOnnected();

            });

        ConnectionManager.instance.ONBLEStartScan.AddListener(
           () =>
           {
               StartScan();

           });

        ConnectionManager.instance.OnNewDeviceFound.AddListener(
                    device =>
                    {
                        NewDeviceFound(device);
                    });



        // Messages Events
        MessageQueueManager.OnHandleResponse.AddListener(

            response =>
            {
                LoadingDeviceData(response);
            }
            );
    }

    void OnBLECOnnected()
    {
        // Resetting to 0 here re-arms the scent-name count that LoadingDeviceData paused at -1.
        ScentDataResponseCount = 0;

        if (ConnectionManager.instance != null)
        {
            ConnectionManager.instance.StopScan();
            LocalStorage.SaveLastIon(ConnectionManager.instance.GetDeviceName());
        }

        // Fade out connected UI
        if (ConnectionManager.instance.connectedScreen.activeInHierarchy)
        {
            // Fades the connected screen out over 0.25 s, then restores its alpha to 1 and
            // deactivates it, so it is opaque when next shown.
            ConnectionManager.instance.connectedScreen.GetComponent<CanvasGroup>().DOFade(0f, 0.25f).OnComplete(() =>
            {
                ConnectionManager.instance.connectedScreen.GetComponent<CanvasGroup>().DOFade(1, 0f);
                ConnectionManager.instance.connectedScreen.SetActive(false);
            });
        }
    }

    private void LoadingDeviceData(byte[] response)
    {
        // response[1] holds the message type, and its enum name is shown with underscores as
        // spaces. For example, CARTRIDGE_SCENT_NAME_RESPONSE reads CARTRIDGE SCENT NAME RESPONSE.
        UpdateText(System.Enum.GetName(typeof(MessageTypes), response[1]).Replace("_", " "));




        // The >= 0 test skips counting while the counter is paused at -1.
        if (System.Enum.GetName(typeof(MessageTypes), response[1]) == "CARTRIDGE_SCENT_NAME_RESPONSE" && ScentDataResponseCount >= 0)
        {
           ScentDataResponseCount++;
            Debug.Log(ScentDataResponseCount);
            // Counting from 0, the sixteenth scent-name response after a connection is the first
            // to pass 15, and it closes loading.
            if (ScentDataResponseCount > 15)
            {
                StartCoroutine(DelayedKillLoading());
                // -1 stops the count until the next connection, so the MFG frequency screen's name requests do not fire it.
                ScentDataResponseCount = -1;
            }

                

            
        }
        
    }

    IEnumerator DelayedKillLoading()
    {
        // A zero-second wait moves the teardown to a later frame instead of running it inside the
        // response handler.
        yield return new WaitForSeconds(0.0f);

        instance.TurnOffTri();
        instance.KillLoading();
        ScreenManager.instance.LoadScreen("Screen_CESDemo", "");
        DeviceStatus.instance.GetFirmwareVersion();
    }

    void Update()
    {
        if (isRunning)
        {
            elapsedTime += Time.deltaTime;
            // For example, after 30 s the circle is half full, because 30 / 60 = 0.5.
            float fillAmount = elapsedTime / totalTime;

            if (fillAmount > 1f)
            {
                fillAmount = 1f;
                // The fill is clamped at full. StopFirmmwareCircle clears isRunning, so this
                // branch runs once per StartFirmwareCircle.
                StopFirmmwareCircle();

            }
            firmwareLoadingCircle.fillAmount = fillAmount;
        }
    }

    public void ShowBG()
    {
        ChangeOrientation();
        bg.SetActive(true);
    }

    public void HideBg()
    {
        bg.SetActive(false);
    }

    public void StartFirmwareCircle()
    {
        firmwareLoadingCircle.gameObject.SetActive(true);
        elapsedTime = 0;
        isRunning = true;
    }

    public void StopFirmWareCircleHard()
    {
        isRunning = false;
        // Resets alpha and fill at once with no fade, and unlike StopFirmmwareCircle it does not
        // notify IntroAnimation.
        firmwareLoadingCircle.GetComponent<CanvasGroup>().DOFade(1f, 0);
        firmwareLoadingCircle.fillAmount = 0f;
        firmwareLoadingCircle.gameObject.SetActive(false);
    }

    public void StopFirmmwareCircle()
    {
        isRunning = false;

        // Fade out loading circle
        firmwareLoadingCircle.GetComponent<CanvasGroup>().DOFade(0f, 1f).OnComplete(() =>
        {
            firmwareLoadingCircle.GetComponent<CanvasGroup>().DOFade(1f, 0);

            firmwareLoadingCircle.fillAmount = 0f;

            firmwareLoadingCircle.gameObject.SetActive(false);
          

            
     
        });
            

        // This runs right away rather than in the fade callback, so IntroAnimation is told while
        // the circle is still fading.
        IntroAnimation.instance.HandleFirmwareCircleFinish();
    }

    

    public void ShowLogo()
    {
        ChangeOrientation();
        gameObject.SetActive(true);
        // From() makes the overlay fade in from alpha 0 to its current alpha over 1 s.
        gameObject.GetComponent<CanvasGroup>().DOFade(0, 1f).From();
    }

    public void StartScan()
    {
        ChangeOrientation();
        // Called from the BLE scan-start event, so the overlay appears with the scanning circle
        // whenever a scan begins.
        gameObject.SetActive(true);
        scanningCircle.gameObject.SetActive(true);

    }

    public void KillLoading()
    {
        Debug.Log("KillLoading()");

        // Fade out
        gameObject.GetComponent<CanvasGroup>().DOFade(0f, 0.5f).OnComplete(() =>
        {
            scanningCircle.gameObject.SetActive(false);
            gameObject.GetComponent<CanvasGroup>().DOFade(1f, 0);
           gameObject.SetActive(false);
            ionTriangle.SetActive(false);
            UpdateExtraText("");
            UpdateText("");


        });

    }


    public void EndScan()
    {
        // Only the scan circle fades out; the rest of the overlay stays as it is.
        scanningCircle.GetComponent<CanvasGroup>().DOFade(0f, 0.5f).OnComplete(() =>
        {
            scanningCircle.GetComponent<CanvasGroup>().DOFade(1f, 0);

            scanningCircle.gameObject.SetActive(false);



        });
    }

    public void PlayFlashTriGood()
    {
        ionTriangle.SetActive(true);
        // Needs an Animator on the triangle with a state named Triangle_Flash.
        ionTriangle.GetComponent<Animator>().Play("Triangle_Flash");
    }

    public void PlayFlashTriWhiteLoop()
    {
        
        ChangeOrientation();
        gameObject.SetActive(true);
        ionTriangle.SetActive(true);
        // Unlike PlayFlashTriGood, this also activates the overlay itself, so it can open the
        // overlay on its own.
        ionTriangle.GetComponent<Animator>().Play("Triangle_Flash_White_Loop");
    }

    public void TurnOffTri()
    {
        // Fades the triangle out over 1 s, then restores its alpha and hides it.
        ionTriangle.GetComponent<CanvasGroup>().DOFade(0, 1f).OnComplete(() =>
        {
            ionTriangle.GetComponent<CanvasGroup>().DOFade(1f, 0);
            ionTriangle.SetActive(false);

        });
        
        
    }

    public void ShowText()
    {
        messageTF.gameObject.SetActive(true);
        messageTF.GetComponent<CanvasGroup>().DOFade(0f, 1f).From();
    }

    public void ResetText()
    {
        messageTF.gameObject.SetActive(false);
        // Restoring alpha lets the next ShowText fade in from 0 to full.
        messageTF.GetComponent<CanvasGroup>().DOFade(1f, 0f);
        UpdateText("WELCOME!");
    }

    public void UpdateText(string str)
    {
        messageTF.text = str;
    }

    public void UpdateExtraText(string str)
    {
        extraMessageTF.text = str;
    }


    public void ClearExtraText()
    {
        extraMessageTF.text = "";
    }

    public void ChangeOrientation()
    {
        // The background needs a BgOrientation component. ShowBG, ShowLogo, StartScan and
        // PlayFlashTriWhiteLoop all call this before showing anything.
        bg.GetComponent<BgOrientation>().ChangeOrientation();
    }

    public void NewDeviceFound(CrossPlatformDevice device)
    {
       

        // Each found device loads the DeviceListItem prefab from Resources and adds one row under
        // the list content.
        GameObject newDevice = Instantiate(Resources.Load("Prefabs/DeviceListItem") as GameObject, svDeviceListContent.transform);
        newDevice.GetComponentInChildren<TextMeshProUGUI>().text = device.deviceName;
        newDevice.GetComponent<MPImageBasic>().StrokeWidth = 5;

        newDevice.transform.SetParent(svDeviceListContent.transform);

        // The delegate captures this device and row, so each row's button connects to its own
        // device.
        newDevice.GetComponentInChildren<Button>().onClick.AddListener(delegate { DeviceSelect(device, newDevice); });
    }

    public void DeviceSelect(CrossPlatformDevice device, GameObject newDevice = null)
    {
        if (bDeviceSelectedAndConnecting == true)
            return;

        bDeviceSelectedAndConnecting = true;
        // Scanning stops before the connection starts. The chosen row then gets a green outline.
        ConnectionManager.instance.StopScan();

        ConnectionManager.instance.ConnectToDevice(device.nativeDeviceRef);

        newDevice.GetComponentInChildren<MPImageBasic>().OutlineColor = Color.green;
    }

    public void ClearDeviceList()
    {
        bDeviceSelectedAndConnecting = false;
        // Destroy takes effect at the end of the frame, so children can be removed while looping
        // over the transform.
        foreach (Transform child in svDeviceListContent.transform)
        {
           
            Destroy(child.gameObject);
        }
    }


}
