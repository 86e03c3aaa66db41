/*
 * When enabled while new content is pending, jumps the scroll target to a fixed anchored position
 * once and marks the content as seen.
 */
using UnityEngine;

public class ScrollToNewItem : MonoBehaviour
{
    [SerializeField] RectTransform scrollTarget;

    int childCount;

    private void OnEnable()
    {
        if(Singleton<AppManager>.Instance.appStateMachine.contentState == ContentState.NewContentPending)
        {

            scrollTarget.anchoredPosition = new Vector2(0f, 13437.23f);

            Singleton<AppManager>.Instance.appStateMachine.contentState = ContentState.NothingNew;
        }
    }
}
