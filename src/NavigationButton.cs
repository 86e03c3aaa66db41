using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Moves from the current main panel to a target panel when its button is clicked; disabling
/// this component stops the navigation.
/// </summary>
public class NavigationButton : MonoBehaviour
{
    [SerializeField] private MainPanelTransitioner targetPanel;
    [SerializeField] private bool isBack;
    private Button _button;

    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    private void OnEnable()
    {
        _button.onClick.AddListener(Navigate);
    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(Navigate);
    }

    void Navigate()
    {
        MainPanelTransitioner current = Singleton<AppManager>.Instance.appStateMachine.currentHomePanel;
        if (current == targetPanel)
        {
            return;
        }

        if (current != null)
        {
            if (isBack)
            {
                current.AnimateBackward();
            }
            else
            {
                current.AnimateForward();
            }
        }

        targetPanel.isBacking = isBack;
        targetPanel.gameObject.SetActive(true);
    }
}
