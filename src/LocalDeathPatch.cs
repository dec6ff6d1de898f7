/*
 * Captures a player's death for recovery at the start of each KillPlayer call, before the game's
 * own handling.
 */
using HarmonyLib;
using GameNetcodeStuff;


namespace LostAndFound
{
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    static class LocalDeathPatch
    {
        [HarmonyPrefix] static void Prefix(PlayerControllerB __instance) =>
            Plugin.Instance.Recovery.CaptureDeath(__instance);
    }
}
