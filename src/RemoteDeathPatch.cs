using HarmonyLib;
using GameNetcodeStuff;


namespace LostAndFound
{
    /// <summary>
    /// Catches deaths of other players, which this client only learns through the death RPC.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
    static class RemoteDeathPatch
    {
        [HarmonyPrefix]
        static void Prefix(int playerId, bool spawnBody)
        {
            var round = StartOfRound.Instance;
            // The id arrives over the network, so it is bounds-checked before indexing the player
            // array.
            if (round && playerId >= 0 && playerId < round.allPlayerScripts.Length)
            {
                Plugin.Instance.Recovery.CaptureDeath(round.allPlayerScripts[playerId]);
                // A death without a body leaves nothing to collect later, so it is collected now.
                if (!spawnBody) Plugin.Instance.Recovery.CollectBodiless(round.allPlayerScripts[playerId]);
            }
        }
    }
}
