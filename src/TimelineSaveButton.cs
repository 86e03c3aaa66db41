/*
 * Switches the attached Button between savable and disabled and recolors the label to match. It
 * starts disabled from Awake until a caller passes true to SetSaveReady.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TimelineSaveButton : MonoBehaviour
{
    [SerializeField] private TMP_Text saveText;
    [SerializeField] private Color readyToSaveColor;
    [SerializeField] private Color disabledColor;

    private Button _button;
    
    private void Awake()
    {
        _button = GetComponent<Button>();
        // _button is assigned just above, so a call to SetSaveReady before this object wakes would
        // throw on a null _button.
        SetSaveReady(false);
    }

    public void SetSaveReady(bool ready)
    {
        if (ready)
        {
            _button.interactable = true;
            saveText.color = readyToSaveColor;
        }
        else
        {
            _button.interactable = false;
            saveText.color = disabledColor;
        }
    }
}
