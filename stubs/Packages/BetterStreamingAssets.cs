// Stand-in for the BetterStreamingAssets package (not the real one): streaming assets are plain files on this host, so there is nothing to open.
public static class BetterStreamingAssets
{
    public static void Initialize()
    {
    }
}
