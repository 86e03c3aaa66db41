/*
 * Fills one input field with the given value through Init.
 */
using TMPro;
using UnityEngine;

public class MfgGeneral_UI : MonoBehaviour
{
    [SerializeField] TMP_InputField valueTF;
    public void Init(string value)
    {
        valueTF.text = value;
    }

}
