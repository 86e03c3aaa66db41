/*
 * Runs a two-tab switch. Clicking either button shows its content and gives its label the active
 * color in bold uppercase. Its underlay tweens to full width over 0.15 seconds while the other
 * tab's underlay shrinks to zero width and its content hides. Both handlers mirror each other and
 * ignore clicks while the app state machine is locked.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TwoToggleElementController : MonoBehaviour
{
    [SerializeField] private TMP_Text toggleOneText;
    [SerializeField] private TMP_Text toggleTwoText;
    [SerializeField] private Button toggleOneButton;
    [SerializeField] private Button toggleTwoButton;
    [SerializeField] private Color activeColor;
    [SerializeField] private Color disabledColor;
    [SerializeField] private GameObject underlayOne;
    [SerializeField] private GameObject underlayTwo;
    [SerializeField] private GameObject toggleOneContent;
    [SerializeField] private GameObject toggleTwoContent;
    private void OnEnable()
    {
        toggleOneButton.onClick.AddListener(SetToggleOneActive);
        toggleTwoButton.onClick.AddListener(SetToggleTwoActive);
    }

    private void OnDisable()
    {
        toggleOneButton.onClick.RemoveListener(SetToggleOneActive);
        toggleTwoButton.onClick.RemoveListener(SetToggleTwoActive);
    }

    void SetToggleOneActive()
    {
        if (AppManager.Instance.appStateMachine.lockState == LockState.Locked)
        {
            return;
        }
        
        // Scale x 1 shows this underlay at full width. The other underlay goes to x 0, so only one
        // is visible once both tweens finish.
        underlayOne.transform.DOScale(new Vector2(1, 1),.15f);
        toggleOneContent.SetActive(true);
        toggleOneText.color = activeColor;
        
        // Both labels keep UpperCase in their final style, so only weight and color tell the
        // active tab from the inactive one.
        toggleOneText.fontStyle = FontStyles.Bold;
        toggleOneText.fontStyle = FontStyles.Bold | FontStyles.UpperCase;//set dirty flag and force a change
        
        toggleTwoText.color = disabledColor;
        
        toggleTwoText.fontStyle = FontStyles.Normal;
        toggleTwoText.fontStyle = FontStyles.UpperCase;//set dirty flag and force a change
        
        toggleTwoContent.SetActive(false);
        underlayTwo.transform.DOScale(new Vector2(0, 1),.15f);
    }

    /// <summary>
    /// Same steps as SetToggleOneActive with tab one and tab two swapped, so any change to one
    /// handler must be copied to the other to keep the tabs consistent.
    /// </summary>
    void SetToggleTwoActive()
    {
        if (AppManager.Instance.appStateMachine.lockState == LockState.Locked)
        {
            return;
        }
        
        underlayTwo.transform.DOScale(new Vector2(1, 1),.15f);
        toggleTwoContent.SetActive(true);
        toggleTwoText.color = activeColor;
        
        toggleTwoText.fontStyle = FontStyles.Bold;
        toggleTwoText.fontStyle = FontStyles.Bold | FontStyles.UpperCase;//set dirty flag and force a change
        
        toggleOneText.color = disabledColor;
        
        toggleOneText.fontStyle = FontStyles.Normal;
        toggleOneText.fontStyle = FontStyles.UpperCase;//set dirty flag and force a change
        
        toggleOneContent.SetActive(false);
        underlayOne.transform.DOScale(new Vector2(0, 1),.15f);
    }
}
