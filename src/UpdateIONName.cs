/*
 * Shows the connected device's name each time it is enabled; when not connected, the text keeps
 * whatever it last showed.
 */
using SELDEREX;
using TMPro;
using UnityEngine;

public class UpdateIONName : MonoBehaviour
{
    TMP_Text _tmpText;

    private void Awake()
    {
        _tmpText = GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        if(ConnectionManager.instance.isConnected)
            _tmpText.text = "Connected to " + ConnectionManager.instance.activeDeviceName;
    }
}
