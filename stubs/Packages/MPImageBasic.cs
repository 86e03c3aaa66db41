// Stand-in for MPUIKit's MPImageBasic (not the real package): an Image with its shape, outline and stroke settings as plain data.
using UnityEngine;
using UnityEngine.UI;

namespace MPUIKIT
{
    public enum DrawShape
    {
        None,
        Circle,
        Rectangle
    }

    public class MPImageBasic : Image
    {
        public DrawShape DrawShape { get; set; }
        public Vector4 RectangleCornerRadius { get; set; }
        public float StrokeWidth { get; set; }
        public float OutlineWidth { get; set; }
        public Color OutlineColor { get; set; } = Color.black;
    }
}
