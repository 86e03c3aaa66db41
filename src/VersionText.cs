/*
 * Writes Application.version followed by a fixed suffix into the attached text in Awake.
 */
using TMPro;
using UnityEngine;

public class VersionText : MonoBehaviour
{
    TMP_Text _text;
    private void Awake()
    {
        _text = GetComponent<TextMeshProUGUI>();
        _text.text = "App version: " + Application.version + "(110)";
    }
}
