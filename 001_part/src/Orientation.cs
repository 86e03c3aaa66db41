using UnityEngine;

/// <summary>
/// Holds whether the app is laid out in portrait; read by the screens that swap layouts.
/// </summary>
public class Orientation : MonoBehaviour
{
    public static Orientation instance;

    public bool isPortrait = true;

    private void Awake()
    {
        instance = this;
    }
}
