// Stand-in for LethalLib, the modding library the plug-in depends on: its plug-in class and the
// two modules the plug-in reaches through that plug-in's assembly (network prefabs and ship
// unlockables sold in the store).
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => GameScene.StoreFilling += Modules.Unlockables.AddToRound;
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>
        /// A hidden prefab with a NetworkObject, registered with the game's NetworkManager.
        /// </summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.AddComponent<NetworkObject>();
            NetworkManager.Singleton.AddNetworkPrefab(prefab);
            return prefab;
        }
    }

    public static class Unlockables
    {
        public enum StoreType { None, ShipUpgrade, Decor }

        static readonly List<(UnlockableItem unlockable, int price)> registered = new List<(UnlockableItem, int)>();

        public static void RegisterUnlockable(UnlockableItem unlockable, int price = -1, StoreType storeType = StoreType.None) =>
            registered.Add((unlockable, price));

        public static void UpdateUnlockablePrice(UnlockableItem unlockable, int price)
        {
            int index = registered.FindIndex(entry => entry.unlockable.unlockableName == unlockable.unlockableName);
            if (index >= 0) registered[index] = (registered[index].unlockable, price);
        }

        /// <summary>
        /// Runs when a round's scene is made, before the terminal wakes: adds each registered
        /// unlockable to the round's list, with a store node at its price.
        /// </summary>
        internal static void AddToRound(Terminal terminal)
        {
            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            foreach (var (unlockable, price) in registered)
            {
                if (unlockables.Exists(existing => existing.unlockableName == unlockable.unlockableName)) continue;
                unlockables.Add(unlockable);
                var node = ScriptableObject.CreateInstance<TerminalNode>();
                node.name = unlockable.unlockableName + " store node";
                node.shipUnlockableID = unlockables.Count - 1;
                node.itemCost = price;
                terminal.terminalNodes.terminalNodes.Add(node);
            }
        }
    }
}
