/*
 * Cancel button for the timeline. While edits may be discarded, a click opens the discard-changes
 * pop-up, and SetPossibleDiscard switches that mode on or off.
 */
using UnityEngine;
using UnityEngine.UI;
public class TimelineCancelButton : MonoBehaviour
{
    [SerializeField] private GameObject DiscardChangesPopUp;
    [SerializeField] private NavigationButton navigationButton;
    private Button _button;
    private bool _possibleDiscard;

    private void Awake()
    {
        _button = GetComponent<Button>();
    }
    
    private void OnEnable()
    {
        _button.onClick.AddListener(Cancel);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(Cancel);
    }

    void Cancel()
    {
        if (_possibleDiscard)
        {
            DiscardChangesPopUp.SetActive(true);
        }
    }

    public void SetPossibleDiscard(bool possibleDiscard)
    {
        // When possibleDiscard is false, Cancel opens nothing, and navigation is left to the
        // re-enabled navigationButton.
        _possibleDiscard = possibleDiscard;

        //disable connection to the app state machine UI Page
        navigationButton.enabled = !possibleDiscard;
    }
    
}
