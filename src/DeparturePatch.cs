/*
 * When the ship starts to leave, this prefix begins the plugin's takeoff and then the recovery
 * departure, at first Harmony priority.
 */
using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
    static class DeparturePatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix()
        {
            Plugin.Instance.BeginTakeoff();
            Plugin.Instance.Recovery.BeginDeparture();
        }
    }
}
