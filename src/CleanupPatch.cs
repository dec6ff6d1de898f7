/*
 * Calls recovery's Collect with the reason "native cleanup" just before props are despawned at
 * round end, at first Harmony priority.
 */
using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
    static class CleanupPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix() => Plugin.Instance.Recovery.Collect("native cleanup");
    }
}
