/*
 * Begins the plugin's landing handling when the game starts, at first Harmony priority.
 */
using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    static class LandingInteractionPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix() => Plugin.Instance.BeginLanding();
    }
}
