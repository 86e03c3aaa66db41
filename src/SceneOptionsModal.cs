/*
 * Options modal that hides itself on any frame in which the shared scrolling state is Scrolling.
 */
using UnityEngine;

public class SceneOptionsModal : MonoBehaviour
{
    void Update()
    {
        if (Singleton<AppManager>.Instance.appStateMachine.scrollingState == ScrollingState.Scrolling)
        {
            this.gameObject.SetActive(false);
        }
    }

    private void OnDisable()
    {
        this.gameObject.SetActive(false);
    }
}
