/*
 * Draws a bell outline and its clapper as two strokes through PhoneSettingIconGraphic.AddStroke,
 * with points given as fractions of the rect, so the icon scales with its RectTransform.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Procedural notification bell, drawn when the bell sprite is missing from Resources.</summary>
public class BellIconGraphic : Graphic
{
    /// <summary>
    /// Ends on its first point, (0.14, 0.24), so the outline closes along the rim.
    /// </summary>
    private static readonly Vector2[] BellOutline =
    {
        new Vector2(0.14f, 0.24f), new Vector2(0.26f, 0.36f), new Vector2(0.26f, 0.62f), new Vector2(0.36f, 0.8f),
        new Vector2(0.5f, 0.86f), new Vector2(0.64f, 0.8f), new Vector2(0.74f, 0.62f), new Vector2(0.74f, 0.36f),
        new Vector2(0.86f, 0.24f), new Vector2(0.14f, 0.24f)
    };

    private static readonly Vector2[] Clapper = { new Vector2(0.42f, 0.12f), new Vector2(0.58f, 0.12f) };

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect rect = rectTransform.rect;
        PhoneSettingIconGraphic.AddStroke(vh, rect, color, BellOutline);
        PhoneSettingIconGraphic.AddStroke(vh, rect, color, Clapper);
    }
}
