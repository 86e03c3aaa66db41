/*
 * Distinguishes video media from audio media.
 */
namespace SELDEREX
{
    public enum MediaType
    {
        Video,
        Audio
    }
}
