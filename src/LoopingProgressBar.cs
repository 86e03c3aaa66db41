using UnityEngine;

/// <summary>Moves the "Loading Fill" child back and forth inside its track while a wait has no known end.</summary>
public class LoopingProgressBar : MonoBehaviour
{
    private float speed = 100f;
    private RectTransform track;
    private RectTransform fill;
    private float travelled;

    public void SetSpeed(float unitsPerSecond)
    {
        speed = unitsPerSecond;
    }

    private void Awake()
    {
        track = GetComponent<RectTransform>();
        Transform child = transform.Find("Loading Fill");
        fill = child != null ? child.GetComponent<RectTransform>() : null;
        travelled = fill != null ? fill.anchoredPosition.x : 0f;
    }

    private void Update()
    {
        if (fill == null || track == null)
        {
            return;
        }

        // The fill travels between the track's left edge and the point where it touches the right edge.
        float range = track.rect.width - fill.sizeDelta.x;
        if (range <= 0f)
        {
            return;
        }

        travelled += speed * Time.deltaTime;
        fill.anchoredPosition = new Vector2(Mathf.PingPong(travelled, range), fill.anchoredPosition.y);
    }
}
