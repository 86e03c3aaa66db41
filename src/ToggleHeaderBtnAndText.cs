/*
 * When its own Button is clicked, sets another button's interactability and label color from a
 * fixed serialized flag, unless the app state machine is locked. Every click applies the same
 * value, so it sets a state rather than flipping one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ToggleHeaderBtnAndText : MonoBehaviour
{
    [SerializeField] private Button targetButton;
    [SerializeField] private TMP_Text buttonText;
    [SerializeField] private Color activeColor;
    [SerializeField] private Color inactiveColor;
    [SerializeField] private bool toggleCondition;
    private Button _button;
    
    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    void ToggleButton()
    {
        // A locked state makes the click a no-op, leaving the target button and its text as they
        // were.
        if (AppManager.Instance.appStateMachine.lockState == LockState.Locked)
        {
            return;
        }
        
        targetButton.interactable = toggleCondition;
        
        if (!toggleCondition)
        {
            buttonText.color = inactiveColor;
        }
        else
        {
            buttonText.color = activeColor;
        }
    }
    
    
    private void OnEnable()
    {
        _button.onClick.AddListener(ToggleButton);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(ToggleButton);
    }
    
}
