/*
 * Decides whether the bin light is on: it is lit during the first half of each second while the
 * bin has contents.
 */
namespace LostAndFound
{
    internal static class ContentsIndicator
    {
        // Pulse once per second rather than with the frame rate.
        internal static bool IsLit(bool hasContents, double seconds)
        {
            // Time 2.3 is lit and 2.7 is dark, while NaN, infinite or negative time is always
            // dark.
            return hasContents && !double.IsNaN(seconds) && !double.IsInfinity(seconds)
                && seconds >= 0 && seconds % 1 < 0.5;
        }
    }
}
