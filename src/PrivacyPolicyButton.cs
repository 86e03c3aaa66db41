/*
 * Opens the privacy policy page when the attached Button is clicked. The listener is added on
 * enable and removed on disable, so repeated enable cycles do not stack listeners.
 */
using UnityEngine;
using UnityEngine.UI;

public class PrivacyPolicyButton : MonoBehaviour
{
    private Button _button;
    private static readonly string _privacyPolicyURL = "https://privilia.example/privacy-policy/";
    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(OpenPolicy);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(OpenPolicy);
    }

    void OpenPolicy()
    {
        Application.OpenURL(_privacyPolicyURL);
    }
}
