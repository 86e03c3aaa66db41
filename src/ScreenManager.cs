using UnityEngine;

/// <summary>
/// Shows one child screen (named Screen_X) at a time and initialises it.
/// </summary>
public class ScreenManager : MonoBehaviour
{
    public static ScreenManager instance;

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetScreen(string screenName)
    {
        Transform screen = transform.Find(screenName);
        return screen != null ? screen.gameObject : null;
    }

    /// <summary>
    /// An empty message calls Init(), which the screen subclasses override.
    /// </summary>
    public void LoadScreen(string screenName, string specialMess)
    {
        GameObject screen = GetScreen(screenName);
        if (screen == null)
        {
            Debug.LogWarning("Screen not found: " + screenName);
            return;
        }

        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(child.gameObject == screen);
        }

        MyScreen myScreen = screen.GetComponent<MyScreen>();
        if (myScreen == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(specialMess))
        {
            myScreen.Init();
        }
        else
        {
            myScreen.Init(specialMess);
        }
    }
}
