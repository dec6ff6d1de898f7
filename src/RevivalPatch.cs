/*
 * Around ReviveDeadPlayers, recovery observes before the revival and is notified after it
 * completes.
 */
using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    static class RevivalPatch
    {
        [HarmonyPrefix] static void Prefix() => Plugin.Instance.Recovery.Observe();
        [HarmonyPostfix] static void Postfix() => Plugin.Instance.Recovery.Revived();
    }
}
