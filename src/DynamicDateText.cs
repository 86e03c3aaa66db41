using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows today's date once, when the object wakes.
/// </summary>
public class DynamicDateText : MonoBehaviour
{

    private TMP_Text _text;

    private void Awake()
    {
        //get text component to change dynamically
        _text = GetComponent<TMP_Text>();
        
        //get the current date
        var date = DateTime.Now;
        
        // Uses weekday, short month name and day, in the current culture's language.
        _text.text = date.ToString("dddd, MMM d");
    }
}
