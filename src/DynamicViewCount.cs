/*
 * Shows a random placeholder view count. It is drawn once at wake from the serialized min/max
 * range, and values of a thousand or more are shortened to one decimal with a K suffix.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

public class DynamicViewCount : MonoBehaviour
{
    [SerializeField] private int maxCount;
    [SerializeField] private int minCount;
    private TMP_Text _text;
    private float _viewCount;
    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
        
        // Both bounds are ints, so the int overload runs and excludes maxCount; the largest count
        // shown is maxCount - 1.
        _viewCount = Random.Range(minCount, maxCount);
        
        if (_viewCount >= 1000)
        {
            _viewCount *= .001f;
            var str = _viewCount.ToString("0.0########", CultureInfo.InvariantCulture);
            int point = str.IndexOf('.');
            // The digit after the point is cut, not rounded: 1999 becomes 1.999 and shows "1.9K".
            _text.text = $"{str.Substring(0, point)}.{(str[point + 1])}K";
        }
        else
        {
            _text.text= _viewCount.ToString();    
        }
        
    }
}
