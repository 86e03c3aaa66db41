/*
 * Routes each manufacturing button's action key to MfgGeneral or MfgFrequency through their static
 * instances. Panel keys show their panel and then call Init; submit and default keys act without
 * changing the visible panel; any other key is logged with the sender's name.
 */
using UnityEngine;

/// <summary>
/// Manufacturing menu: each MFGButton passes its object name as the action to run.
/// </summary>
public class MFG_Menu : MonoBehaviour
{
    [SerializeField] GameObject generalPanel;
    [SerializeField] GameObject frequencyPanel;

    /// <summary>
    /// sender is used only in the warning for unknown keys.
    /// </summary>
    public void OnClick(string actionKey, GameObject sender)
    {
        switch (actionKey)
        {
            case "General":
                ShowPanel(generalPanel);
                MfgGeneral.instance.Init();
                break;
            case "Frequency":
                ShowPanel(frequencyPanel);
                MfgFrequency.instance.Init();
                break;
            case "SubmitGeneral":
                MfgGeneral.instance.Submit();
                break;
            case "SetDefaults":
                MfgGeneral.instance.SetDefaults();
                break;
            case "SubmitFrequency":
                MfgFrequency.instance.Submit();
                break;
            case "SetDefaultFrequency":
                MfgFrequency.instance.SetDefault();
                break;
            case "ToggleDefault":
                MfgFrequency.instance.ToggleDefault();
                break;
            default:
                Debug.LogWarning("MFG_Menu: unknown action " + actionKey + " from " + sender.name);
                break;
        }
    }

    /// <summary>
    /// Shows exactly the panel given and hides the other; any other object hides both.
    /// </summary>
    void ShowPanel(GameObject panel)
    {
        generalPanel.SetActive(panel == generalPanel);
        frequencyPanel.SetActive(panel == frequencyPanel);
    }
}
