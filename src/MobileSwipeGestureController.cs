using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Turns a drag over this object into one swipe event (left, right, up or down).</summary>
public class MobileSwipeGestureController : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public enum SwipeDirection
    {
        Left,
        Right,
        Up,
        Down
    }

    public struct SwipeEvent
    {
        public SwipeDirection Direction;
    }

    public event Action<SwipeEvent> SwipeDetected;

    private bool allowLeft, allowRight, allowUp, allowDown;
    private float minDistancePixels;
    private float minDistanceScreenFraction;
    private float flickSpeedPixelsPerSecond;
    private float maxDurationSeconds;
    private float axisDominance;
    private float flickMinDistancePixels;
    private float cooldownSeconds;
    private float maxOffAxisPixels;
    private bool useUnscaledTime, detectDuringDrag, acceptMouse, acceptTouch;

    private bool tracking;
    private Vector2 startPosition;
    private float startTime;
    private float lastSwipeTime = float.NegativeInfinity;

    /// <summary>
    /// A drag is a swipe when it stays within maxDurationSeconds and maxOffAxisPixels, its main axis holds at
    /// least axisDominance of the movement, and it covers the larger of minDistancePixels and
    /// minDistanceScreenFraction of the shorter screen side, or is a flick of flickMinDistancePixels at
    /// flickSpeedPixelsPerSecond. Swipes closer together than cooldownSeconds are dropped.
    /// </summary>
    public void Configure(
        bool left, bool right, bool up, bool down,
        float minDistance, float minScreenFraction, float flickSpeed, float maxDuration,
        float dominance, float flickMinDistance, float cooldown, float maxOffAxis,
        bool unscaledTime, bool duringDrag, bool mouse, bool touch)
    {
        allowLeft = left;
        allowRight = right;
        allowUp = up;
        allowDown = down;
        minDistancePixels = minDistance;
        minDistanceScreenFraction = minScreenFraction;
        flickSpeedPixelsPerSecond = flickSpeed;
        maxDurationSeconds = maxDuration;
        axisDominance = dominance;
        flickMinDistancePixels = flickMinDistance;
        cooldownSeconds = cooldown;
        maxOffAxisPixels = maxOffAxis;
        useUnscaledTime = unscaledTime;
        detectDuringDrag = duringDrag;
        acceptMouse = mouse;
        acceptTouch = touch;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Mouse buttons have negative pointer ids, touches start at 0.
        tracking = eventData.pointerId < 0 ? acceptMouse : acceptTouch;
        startPosition = eventData.position;
        startTime = Now;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (tracking && detectDuringDrag)
        {
            TryDetect(eventData.position);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (tracking)
        {
            TryDetect(eventData.position);
        }

        tracking = false;
    }

    private float Now
    {
        get { return useUnscaledTime ? Time.unscaledTime : Time.time; }
    }

    private void TryDetect(Vector2 position)
    {
        Vector2 delta = position - startPosition;
        float duration = Now - startTime;
        bool horizontal = Mathf.Abs(delta.x) >= Mathf.Abs(delta.y);
        float along = horizontal ? Mathf.Abs(delta.x) : Mathf.Abs(delta.y);
        float across = horizontal ? Mathf.Abs(delta.y) : Mathf.Abs(delta.x);
        if (along <= 0f || duration > maxDurationSeconds || across > maxOffAxisPixels || along / (along + across) < axisDominance)
        {
            return;
        }

        float required = Mathf.Max(minDistancePixels, minDistanceScreenFraction * Mathf.Min(Screen.width, Screen.height));
        bool flick = along >= flickMinDistancePixels && along / Mathf.Max(duration, 0.001f) >= flickSpeedPixelsPerSecond;
        if (along < required && !flick)
        {
            return;
        }

        SwipeDirection direction = horizontal
            ? (delta.x < 0f ? SwipeDirection.Left : SwipeDirection.Right)
            : (delta.y < 0f ? SwipeDirection.Down : SwipeDirection.Up);
        bool allowed = direction == SwipeDirection.Left ? allowLeft
            : direction == SwipeDirection.Right ? allowRight
            : direction == SwipeDirection.Up ? allowUp
            : allowDown;
        if (!allowed || Now - lastSwipeTime < cooldownSeconds)
        {
            return;
        }

        // One swipe per drag: tracking stops until the next drag begins.
        tracking = false;
        lastSwipeTime = Now;
        SwipeDetected?.Invoke(new SwipeEvent { Direction = direction });
    }
}
