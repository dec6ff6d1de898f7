/*
 * Only the host may commit, while in orbit and neither landed nor leaving.
 */
namespace LostAndFound
{
    internal static class RecoverySaveRules
    {
        internal static bool CanCommit(bool host, bool inOrbit, bool landed, bool leaving) =>
            host && inOrbit && !landed && !leaving;
    }
}
