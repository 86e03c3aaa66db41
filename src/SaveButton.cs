/*
 * Forwards clicks on its own Button to the timeline manager's SaveNewScene, subscribing on enable
 * and unsubscribing on disable.
 */
using UnityEngine;
using UnityEngine.UI;

public class SaveButton : MonoBehaviour
{
    private Button _button;

    private void Awake()
    {
        _button = GetComponent<Button>();
         
    }

    private void SaveOMDFile()
    {
        TimelineManager.Instance.SaveNewScene();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(SaveOMDFile);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(SaveOMDFile);
    }
}
