/*
 * Before a player's held items are dropped, the player's death is captured for recovery.
 */
using HarmonyLib;
using GameNetcodeStuff;


namespace LostAndFound
{
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DropAllHeldItems))]
    static class DeathDropPatch
    {
        [HarmonyPrefix]
        static void Prefix(PlayerControllerB __instance)
        {
            // Drops by living players pass through untouched.
            if (__instance.isPlayerDead)
                Plugin.Instance.Recovery.CaptureDeath(__instance);
        }
    }
}
