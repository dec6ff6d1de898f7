using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    static class MissionStartPatch
    {
        /// <summary>
        /// Starts a new mission's tracking before the floor is generated. The floor is generated
        /// on every peer when landing starts, so clients latch landing here.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix()
        {
            Plugin.Instance.Recovery.BeginMission();
            Plugin.Instance.ClientLanding();
        }
    }
}
