using UnityEngine;

/// <summary>
/// Follows the screen's shape and lays the main menu out in its portrait or landscape copy.
/// </summary>
public class Orientation : MonoBehaviour
{
    public static Orientation instance;

    public bool isPortrait = true;

    [SerializeField] MainMenu mainMenu;

    bool applied;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        bool portrait = Screen.height >= Screen.width;
        if (applied && portrait == isPortrait)
        {
            return;
        }

        applied = true;
        isPortrait = portrait;
        if (mainMenu != null)
        {
            mainMenu.ChangeOrientation();
        }
    }
}
