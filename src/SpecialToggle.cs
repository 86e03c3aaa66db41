/*
 * Mirrors a Toggle onto two panels: when on, only truePanel is active, and when off, only
 * falsePanel is. Panels change only on value changes, so their starting states come from the scene
 * setup.
 */
using UnityEngine;
using UnityEngine.UI;
public class SpecialToggle: MonoBehaviour
{
    private Toggle _toggle;
    [SerializeField] private GameObject truePanel;
    [SerializeField] private GameObject falsePanel;
    private void Awake()
    {
        _toggle = GetComponent<Toggle>();
    }
    private void OnEnable()
    {
        _toggle.onValueChanged.AddListener(SwapPanel);
    }
    private void OnDisable()
    {
        _toggle.onValueChanged.RemoveListener(SwapPanel);
    }
    void SwapPanel(bool isOn)
    {
        if (isOn)
        {
            truePanel.gameObject.SetActive(true);
            falsePanel.gameObject.SetActive(false);
            
        }
        else
        {
            truePanel.gameObject.SetActive(false);
            falsePanel.gameObject.SetActive(true);
        }
    }
}
