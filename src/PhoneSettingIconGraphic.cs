/*
 * Draws a "setting off" icon as a vector graphic. OnPopulateMesh lays the Bluetooth or Location
 * polyline and a diagonal slash into the rect, both in the graphic's colour. Points are fractions
 * of the rect, so the icon scales with it. Setting Kind marks the vertices dirty so the mesh is
 * rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Draws a small "Bluetooth off" or "Location off" icon as strokes in its rect.</summary>
public class PhoneSettingIconGraphic : Graphic
{
    private static readonly Vector2[] BluetoothStroke =
    {
        new Vector2(0.28f, 0.3f), new Vector2(0.72f, 0.7f), new Vector2(0.5f, 0.92f),
        new Vector2(0.5f, 0.08f), new Vector2(0.72f, 0.3f), new Vector2(0.28f, 0.7f)
    };

    /// <summary>
    /// A closed outline: the last point repeats the first.
    /// </summary>
    private static readonly Vector2[] LocationStroke =
    {
        new Vector2(0.5f, 0.06f), new Vector2(0.24f, 0.5f), new Vector2(0.28f, 0.78f), new Vector2(0.5f, 0.94f),
        new Vector2(0.72f, 0.78f), new Vector2(0.76f, 0.5f), new Vector2(0.5f, 0.06f)
    };

    private static readonly Vector2[] OffSlash = { new Vector2(0.12f, 0.88f), new Vector2(0.88f, 0.12f) };

    [SerializeField] private PhoneSettingIconKind kind;

    public PhoneSettingIconKind Kind
    {
        get { return kind; }
        set
        {
            kind = value;
            // Without this, the mesh keeps the old shape until something else dirties it.
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Clear drops the previous mesh, so each rebuild starts empty.
        vh.Clear();
        Rect rect = rectTransform.rect;
        AddStroke(vh, rect, color, kind == PhoneSettingIconKind.Bluetooth ? BluetoothStroke : LocationStroke);
        AddStroke(vh, rect, color, OffSlash);
    }

    /// <summary>Adds a polyline through points given in 0..1 of the rect, one quad per segment.</summary>
    internal static void AddStroke(VertexHelper vh, Rect rect, Color32 strokeColor, Vector2[] points)
    {
        // The stroke width is a tenth of the shorter side, and at least 1 unit; e.g. a 40x60 rect
        // gives width 4, so half-width 2.
        float halfWidth = Mathf.Max(1f, Mathf.Min(rect.width, rect.height) * 0.1f) * 0.5f;
        for (int i = 1; i < points.Length; i++)
        {
            Vector2 a = rect.min + Vector2.Scale(points[i - 1], rect.size);
            Vector2 b = rect.min + Vector2.Scale(points[i], rect.size);
            // This is perpendicular to a→b and scaled to the half-width. A zero-length segment
            // gives a zero vector and a flat quad.
            Vector2 side = new Vector2(a.y - b.y, b.x - a.x).normalized * halfWidth;
            // Triangle indices start after the vertices already in vh, so later strokes append
            // without clashing.
            int first = vh.currentVertCount;
            vh.AddVert(a - side, strokeColor, Vector4.zero);
            vh.AddVert(a + side, strokeColor, Vector4.zero);
            vh.AddVert(b + side, strokeColor, Vector4.zero);
            vh.AddVert(b - side, strokeColor, Vector4.zero);
            vh.AddTriangle(first, first + 1, first + 2);
            vh.AddTriangle(first + 2, first + 3, first);
        }
    }
}
