/// <summary>Font weight of the text the mobile onboarding builds in code.</summary>
public enum MobileTypographyWeight
{
    Regular,
    Medium
}
