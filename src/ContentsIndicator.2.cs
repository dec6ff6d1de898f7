/*
 * Blinks a lit state while contents exist: 2.3 seconds is lit and 2.7 is dark, while NaN, infinite
 * or negative times are dark.
 */
namespace LostAndFound
{
    internal static class ContentsIndicator
    {
        internal static bool IsLit(bool hasContents, double seconds)
        {
            return hasContents && !double.IsNaN(seconds) && !double.IsInfinity(seconds) &&
                   seconds >= 0 && seconds % 1 < .5;
        }
    }
}
