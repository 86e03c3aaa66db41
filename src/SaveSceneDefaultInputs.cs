/*
 * Clears the name field and resets the dropdown to its first option each time the object is
 * disabled.
 */
using TMPro;
using UnityEngine;

public class SaveSceneDefaultInputs : MonoBehaviour
{
    [SerializeField] TMP_InputField inputField;
    [SerializeField] TMP_Dropdown dropdown;

    private void OnDisable()
    {
        inputField.text = "";
        dropdown.value = 0;
    }
}
