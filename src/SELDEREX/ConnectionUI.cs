using TMPro;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// Shows which link ("usb" or "bluetooth") the device is connected over.
    /// </summary>
    public class ConnectionUI : MonoBehaviour
    {
        [SerializeField] private TMP_Text connectionText;

        public void Connected(string kind)
        {
            if (connectionText != null)
            {
                connectionText.text = "Connected via " + kind;
            }
        }
    }
}
