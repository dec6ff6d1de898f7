// Stand-in for the game's ship scene: builds on this peer the objects that every peer has with
// the same network ids (round, ship, players, terminal, build mode), the item catalogue and the
// ship's own unlockables; the host then loads its save.
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class GameScene
{
    /// <summary>
    /// Raised when the terminal's store is filled, before the terminal wakes; mods add their
    /// store entries here.
    /// </summary>
    public static event Action<Terminal> StoreFilling;

    /// <summary>
    /// Name, kind, store price (0: not sold), scrap, battery, saved data.
    /// </summary>
    static readonly (string name, Type kind, int price, bool scrap, bool battery, bool data)[] catalogue =
    {
        ("Flashlight", typeof(GrabbableObject), 25, false, true, false),
        ("Shovel", typeof(GrabbableObject), 30, false, false, false),
        ("Belt bag", typeof(BeltBagItem), 45, false, false, false),
        ("Spray paint", typeof(SprayPaintItem), 50, false, false, false),
        ("Shotgun", typeof(ShotgunItem), 0, true, false, true),
        ("Ammo", typeof(GunAmmo), 0, true, false, false),
        ("Kitchen knife", typeof(KnifeItem), 0, true, false, false),
        ("Gold bar", typeof(GrabbableObject), 0, true, false, false),
    };

    static GameObject Networked(string name, ulong id)
    {
        var gameObject = new GameObject(name);
        gameObject.AddComponent<NetworkObject>().Register(id, NetworkManager.ServerClientId, true);
        return gameObject;
    }

    public static void Create(string saveFileName)
    {
        var network = NetworkManager.Singleton;
        Networked("RoundManager", 1).AddComponent<RoundManager>();
        var round = Networked("StartOfRound", 2).AddComponent<StartOfRound>();
        round.elevatorTransform = Networked("HangarShip", 3).transform;
        round.elevatorTransform.position = new Vector3(1.3f, 0.3f, -14.1f);
        var inside = new GameObject("ShipInnerRoomBounds").AddComponent<BoxCollider>();
        inside.transform.SetParent(round.elevatorTransform, false);
        inside.transform.localPosition = new Vector3(2f, 1.75f, 0f);
        inside.size = new Vector3(11f, 3.5f, 5f);
        round.shipInnerRoomBounds = inside;
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", alreadyUnlocked = true });
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (var entry in catalogue)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = entry.name; item.itemId = round.allItemsList.itemsList.Count;
            item.creditsWorth = entry.scrap ? 40 : entry.price; item.isScrap = entry.scrap;
            item.requiresBattery = entry.battery; item.saveItemVariable = entry.data;
            item.spawnPrefab = new GameObject(entry.name) { hideFlags = HideFlags.HideAndDontSave };
            // Each peer builds the catalogue in the same order, so each peer gives a prefab the
            // same hash, 100 plus its item id (the Shovel, item 1, gets 101). Netcode for
            // GameObjects normally derives this hash from the prefab asset instead of having it
            // set in code.
            item.spawnPrefab.AddComponent<NetworkObject>().GlobalObjectIdHash = 100u + (uint)item.itemId;
            ((GrabbableObject)item.spawnPrefab.AddComponent(entry.kind)).itemProperties = item;
            network.AddNetworkPrefab(item.spawnPrefab);
            round.allItemsList.itemsList.Add(item);
        }
        round.allPlayerScripts = Enumerable.Range(0, 4).Select(index =>
        {
            var player = Networked("Player " + index, 10 + (ulong)index).AddComponent<PlayerControllerB>();
            player.NetworkObject.Owner = player.actualClientId = player.playerClientId = (ulong)index;
            player.playerUsername = "Player " + index;
            player.isInHangarShipRoom = true;
            player.transform.position = inside.bounds.center + new Vector3(-4f, 0f, index * .5f);
            return player;
        }).ToArray();
        var saves = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        saves.currentSaveFileName = saveFileName;
        saves.localPlayerController = round.allPlayerScripts[network.LocalClientId];
        saves.localPlayerController.isPlayerControlled = true;
        Networked("ShipBuildModeManager", 5).AddComponent<ShipBuildModeManager>();
        // The terminal wakes once its store is filled, as a scene object would.
        var terminalObject = Networked("Terminal", 4);
        terminalObject.SetActive(false);
        var terminal = terminalObject.AddComponent<Terminal>();
        terminal.groupCredits = StartOfRound.StartingCredits;
        terminal.buyableItemsList = round.allItemsList.itemsList.Where(item => !item.isScrap).ToArray();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        var screen = new GameObject("Terminal trigger").AddComponent<InteractTrigger>();
        screen.transform.SetParent(terminalObject.transform, false);
        screen.hoverTip = "Access terminal : [E]";
        screen.hoverIcon = new Sprite { name = "Hand icon" };
        StoreFilling?.Invoke(terminal);
        terminalObject.SetActive(true);
        if (network.IsServer)
        {
            saves.LoadShip();
            network.OnClientConnectedCallback += client => round.SyncShipState();
            network.OnClientDisconnectCallback += client => round.SyncShipState();
        }
    }
}
