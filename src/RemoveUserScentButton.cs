/*
 * On click, removes the scent pending deletion through the saved-data manager. It then rebuilds
 * the formula list so the UI reflects the removal.
 */
using UnityEngine;
using UnityEngine.UI;

public class RemoveUserScentButton : MonoBehaviour
{
    private Button _button;
    void Awake()
    {
        _button = GetComponent<Button>();
    }
    
    void TryDeleteScent()
    {
        SavedDataManager.Instance.RemovePendingScent();
        UIManager.Instance.ReinitializeFormulas();
    }
    
    private void OnEnable()
    {
        _button.onClick.AddListener(TryDeleteScent);
    }
    
    private void OnDisable()
    {
        _button.onClick.RemoveListener(TryDeleteScent);
    }
}
