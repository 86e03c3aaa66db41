using UnityEngine;

public class MyScreen : MonoBehaviour {
    public bool internalApp = false;

    // More than one Init method for your convenience
    public virtual void Init(string specialMess = "") { Debug.Log("MyScreen:Init"); }
    /// <summary>
    /// Calling Init() with no arguments binds to this overload, not the optional-string one, so
    /// subclasses overriding Init() get that call.
    /// </summary>
    public virtual void Init() { Debug.Log("MyScreen:Init NO parameter!!!!!!!!!!!!!!!"); }
    public virtual void Init(bool shouldRefresh) { Debug.Log("MyScreen:Init (refresh)"); }
}
