using UnityEngine;

/// <summary>
/// Base for scene managers: Instance is looked up lazily (no base Awake) and is null when none exists.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<T>(true);
            }
            return _instance;
        }
    }
}
