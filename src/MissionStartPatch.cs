using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    static class MissionStartPatch
    {
        /// <summary>
        /// Starts a new mission's tracking before the floor is generated.
        /// </summary>
        [HarmonyPrefix] static void Prefix() => Plugin.Instance.Recovery.BeginMission();
    }
}
