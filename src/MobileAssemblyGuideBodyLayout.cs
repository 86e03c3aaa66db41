/// <summary>Which body block an assembly-guide slide shows below its media.</summary>
public enum MobileAssemblyGuideBodyLayout
{
    StandardText,
    OrderedList,
    RecommendationList
}
