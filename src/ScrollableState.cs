/*
 * Reports drags on this object into the shared scrolling state: Scrolling on every drag event,
 * Idle when the drag ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ScrollableState : MonoBehaviour, IEndDragHandler, IDragHandler
{
    public void OnEndDrag(PointerEventData eventData)
    {
        Singleton<AppManager>.Instance.appStateMachine.scrollingState = ScrollingState.Idle;
    }

    public void OnDrag(PointerEventData eventData)
    {
        Singleton<AppManager>.Instance.appStateMachine.scrollingState = ScrollingState.Scrolling;
    }
}
