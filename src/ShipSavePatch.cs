using HarmonyLib;


namespace LostAndFound
{
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip))]
    static class ShipSavePatch
    {
        /// <summary>
        /// Writes the bin's contents with the game's ship save; RecoverySaveRules keeps it to the
        /// host in orbit.
        /// </summary>
        [HarmonyPostfix] static void Postfix() => Plugin.Instance.Recovery.CommitShipSave();
    }
}
