/*
 * Resets recovery tracking before each ResetShip call does the game's own reset.
 */
using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    static class ShipResetPatch
    {
        [HarmonyPrefix] static void Prefix() => Plugin.Instance.Recovery.Reset();
    }
}
