using UnityEngine;

/// <summary>One page of the mobile assembly guide: texts, media resources and layout.</summary>
public struct MobileAssemblyGuideSlide
{
    public string title;
    public string subtitle;
    public string body;
    public bool mediaVisible;
    public string imageResource;
    public string videoResource;
    public Vector2 imageSize;
    public Vector2 imageOffset;
    public MobileAssemblyGuideBodyLayout bodyLayout;
    public float bodyHeight;
    public bool showSwipeTip;
    public int dotIndex;
}
