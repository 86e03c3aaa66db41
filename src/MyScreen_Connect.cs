/*
 * Parameterless Init shows or hides the optional serial button by platform support; Start only
 * logs.
 */
using UnityEngine;

public class MyScreen_Connect : MyScreen {
    [SerializeField] GameObject serialButton;

    public void Start(){
        Debug.Log("MyScreen_Connect START!!!!");
    }
    public override void Init(){
        Debug.Log("MyScreen_Connect:Init");
        // An unassigned button is skipped.
        if (serialButton != null) {
            serialButton.SetActive(IsSerialUiSupportedOnCurrentPlatform());
        }
    }

    static bool IsSerialUiSupportedOnCurrentPlatform() {
        // Every platform counts as supported, so the button is always shown.
        return true;
    }
}
