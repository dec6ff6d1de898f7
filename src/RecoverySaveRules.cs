/*
 * Recovery state may be saved only by the host, while in orbit, not landed and not leaving.
 */
namespace LostAndFound
{
    internal static class RecoverySaveRules
    {
        internal static bool CanCommit(bool host, bool inOrbit, bool landed, bool leaving)
        {
            return host && inOrbit && !landed && !leaving;
        }
    }
}
