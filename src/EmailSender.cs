/*
 * Clears the user's saved scenes and scents after a PIN check, driven by a Button on the same
 * GameObject. Awake caches that button and the current title and subheader texts. OnEnable wires
 * the click, then empties and focuses the input field. OnDisable restores the texts and hides the
 * warnings before unhooking the click. On a click, ShareJson refuses when there is no content,
 * then compares the typed text with the Passcode constant: a match logs the saved scene file, if
 * one exists, and clears saved data and UI content, while a mismatch shakes the field and shows
 * the wrong-PIN object.
 */
using DG.Tweening;
using JetBrains.Annotations;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


    public class EmailSender : MonoBehaviour
    {
        [SerializeField] TMP_InputField inputField;
        [SerializeField] TMP_Text title;
        [SerializeField] TMP_Text subheader;
        [SerializeField] GameObject wrongPin;
        [SerializeField] GameObject noContent;
        /// <summary>
        /// Captured in Awake so RestoreDefaults can put back whatever the title and subheader
        /// showed before they were changed.
        /// </summary>
        private string originalTitle;
        private string originalSubheader;
        /// <summary>
        /// Compared as its decimal text, so input with extra spaces or leading zeros does not
        /// match.
        /// </summary>
        private static readonly int Passcode = 6878;
        private Button _button;

        private void Awake()
        {
            // Awake runs before OnEnable, so the button is already cached when the listener is
            // added.
            _button = GetComponent<Button>();
            originalTitle = title.text;
            originalSubheader = subheader.text;
        }

        private void OnEnable()
        {
            // Added on every enable and removed in OnDisable, so closing and reopening the panel
            // does not stack handlers.
            _button.onClick.AddListener(ShareJson);
            
            inputField.text = "";
            
            inputField.Select();
        }

        private void OnDisable()
        {
            RestoreDefaults();
            _button.onClick.RemoveListener(ShareJson);
        }

        [UsedImplicitly]
        public void ShareJson()
        {
            // With no scenes and no scents there is nothing to reset: this stops here before the
            // PIN is checked.
            if (Singleton<SavedDataManager>.Instance.MyScenes.Count == 0 && Singleton<SavedDataManager>.Instance.UserScents.Count == 0)
            {
                Debug.Log("User tried resetting application without content to send. Ignoring.");
                inputField.transform.DOShakePosition(.25f, 10f);
                noContent.SetActive(true);
                return;
            }
            if (inputField.text == Passcode.ToString())
            {
                var data = string.Empty;
                // The saved file is logged only when one was loaded: on a first run it is not
                // written yet.
                if (FileManager.LoadFromFile("UserScenes.dat", out data))
                {
                    // Parses the file and reserializes it indented for the log; JObject.Parse
                    // throws if the file does not hold a JSON object.
                    var formattedJson = JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(data), Formatting.Indented);
                    
                    Debug.Log("sending" + formattedJson);
                }
                // Saved data is cleared before the UI content.
                Singleton<SavedDataManager>.Instance.ClearUserData();
                
                Singleton<UIManager>.Instance.ClearUserContent();

                // Returning here keeps the shake and the wrong-PIN message below for mismatched
                // input only.
                return;
            }
            
            //Animate Wrong pin
            inputField.transform.DOShakePosition(.25f, 10f);
            wrongPin.SetActive(true);
            Debug.Log("We stopped and we're not clearing anything");
        }

        private string warningTitle = "Data Send Failure";
        private string warningSubheader = "We couldn't send this data event, please wait and try again.";
        private string sendingTitle = "Sending Data";

        private void RestoreDefaults()
        {
            // Returns the panel to its starting look: original texts, an interactable button and
            // input field, and both warning objects hidden.
            title.text = originalTitle;
            subheader.text = originalSubheader;
            _button.interactable = true;
            inputField.gameObject.SetActive(true);
            inputField.interactable = true;
            wrongPin.SetActive(false);
            noContent.SetActive(false);
        }
    }
