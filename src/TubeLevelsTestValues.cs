/*
 * Sets the attached slider to a random value from 75 to 100 in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class TubeLevelsTestValues : MonoBehaviour
{
    Slider _slider;

    private void Awake()
    {
        _slider = GetComponent<Slider>();

        _slider.value = Random.Range(75f, 100f);
    }
}
