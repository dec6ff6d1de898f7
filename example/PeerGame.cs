// The per-peer part of the example, loaded into each peer's own context: starts one game instance
// (networking, the loader with its plug-ins, the ship scene) and turns each command into what a
// player or the game would do there.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Example;

public static class PeerGame
{
    /// <summary>
    /// Session calls this by reflection, once per peer, in that peer's own load context, so the
    /// static EngineLoop, Transport and Paths settings made here belong to this peer alone. The
    /// delegates come back as receive, step and run, and Session.Start casts them by that index, so
    /// the order must stay the same.
    /// </summary>
    public static Delegate[] Start(ulong id, string folder, string save, Action<string> print, Action<ulong, byte[]> send)
    {
        // Peer 0 is always the host; any other id gets a label such as "client 2".
        EngineLoop.Label = id == 0 ? "host" : "client " + id;
        EngineLoop.Output = print;
        // This must come before LoadPlugins, because each plug-in's constructor builds its config
        // file path from Paths.ConfigPath, which hangs off the game root.
        Paths.SetGameRoot(folder);
        Transport.LocalId = id;
        Transport.Send = send;
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var plugin = AssemblyLoadContext.GetLoadContext(typeof(PeerGame).Assembly).LoadFromAssemblyName(new AssemblyName("LostAndFound"));
        // Both assemblies are scanned for plug-in classes, and the plug-ins are created before the
        // host or client starts.
        Chainloader.LoadPlugins(typeof(GameScene).Assembly, plugin);
        if (id == 0) network.StartHost();
        else network.StartClient();
        GameScene.Create(save);
        return new Delegate[] { (Action<ulong, byte[]>)Transport.Receive, (Action<float>)EngineLoop.Step, (Func<string[], string>)Run };
    }

    static StartOfRound Round => StartOfRound.Instance;
    static Terminal Terminal => UnityEngine.Object.FindObjectOfType<Terminal>();
    /// <summary>
    /// The number indexes allPlayerScripts. Text that is not a number, or an index out of range,
    /// throws, and Session prints the message as the reply.
    /// </summary>
    static PlayerControllerB Player(string number) => Round.allPlayerScripts[int.Parse(number)];
    /// <summary>
    /// This is -1 when no unlockable has that name.
    /// </summary>
    static int BinId => Round.unlockablesList.unlockables.FindIndex(unlockable => unlockable.unlockableName == "Lost and Found");
    /// <summary>
    /// A null from FindPlaced becomes an exception, so a command that needs the bin answers with
    /// this message.
    /// </summary>
    static PlaceableShipObject Bin => StartOfRound.FindPlaced(BinId) ?? throw new InvalidOperationException("there is no Lost and Found bin here.");

    /// <summary>
    /// words[0] is the command. For player commands words[1] is the player number, which Session
    /// also used to pick this peer.
    /// </summary>
    static string Run(string[] words)
    {
        switch (words[0])
        {
            case "buy":
                // First throws when no terminal node carries the bin's unlockable id, for example
                // when BinId is -1.
                return Terminal.LoadNewNodeIfAffordable(Terminal.terminalNodes.terminalNodes.First(node => node.shipUnlockableID == BinId));
            case "store":
                // Lists the buyable items first, then one line per terminal node, named after its
                // ship unlockable.
                return string.Join("\n", Terminal.buyableItemsList.Select(item => $"{item.itemName}: ${item.creditsWorth}")
                    .Concat(Terminal.terminalNodes.terminalNodes.Select(node => $"{Round.unlockablesList.unlockables[node.shipUnlockableID].unlockableName}: ${node.itemCost}")));
            case "credits":
                if (words.Length < 2) return $"Credits: ${Terminal.groupCredits}";
                // The current dropship count is passed back unchanged, so only the credits change.
                Terminal.SyncGroupCreditsClientRpc(int.Parse(words[1]), Terminal.numberOfItemsInDropship);
                return $"Credits set to ${words[1]}.";
            case "give":
                return Give(Player(words[1]), words[2], words.Skip(3).ToArray());
            case "drop":
                Player(words[1]).DropAllHeldItemsServerRpc();
                return $"Player {words[1]} drops everything.";
            case "grab":
                // The item id is the NetworkObjectId that "items" prints first on each line.
                Player(words[1]).GrabObjectServerRpc(new NetworkObjectReference { NetworkObjectId = ulong.Parse(words[2]) });
                return $"Player {words[1]} reaches for item {words[2]}.";
            case "goto":
                var spot = words[2] switch
                {
                    "ship" => Round.shipInnerRoomBounds.bounds.center + new Vector3(-4f, 0f, 0f),
                    "bin" => Bin.transform.position + new Vector3(0f, 0f, 1f),
                    "outside" => Round.elevatorTransform.position + new Vector3(0f, 0f, 40f),
                    _ => throw new ArgumentException("go to ship, outside or bin."),
                };
                // The second argument is true for ship and bin and false only for outside.
                Player(words[1]).UpdatePlayerPositionServerRpc(spot, words[2] != "outside");
                return $"Player {words[1]} goes to {words[2]}.";
            case "land": Round.StartGame(); return "The ship is landing.";
            case "leave": Round.EndGameClientRpc(); return "The ship is leaving.";
            case "orbit": Round.ShipHasLeft(); return "The ship is in orbit.";
            case "fired": Round.ResetShip(); return "The crew was fired; the ship is reset.";
            case "kill":
                // "nobody" anywhere in the line turns off the body, so "kill 1 nobody" gives a
                // death without one.
                Player(words[1]).KillPlayer(Vector3.zero, !words.Contains("nobody"));
                return $"Player {words[1]} dies" + (words.Contains("nobody") ? " without a body." : ".");
            case "press":
                // Passing true also finds a trigger on an inactive child.
                Bin.GetComponentInChildren<InteractTrigger>(true).Interact(Player(words[1]).transform);
                return $"Player {words[1]} presses E on the bin.";
            case "stow":
                ShipBuildModeManager.Instance.StoreObjectServerRpc(new NetworkObjectReference(Bin.GetComponent<NetworkObject>()), 0);
                return "The bin is put in storage.";
            case "unstow":
                Round.ReturnUnlockableFromStorageServerRpc(BinId);
                return "The bin is taken out of storage.";
            case "items":
                // Only spawned objects with a GrabbableObject are kept; the Unity bool check drops
                // the rest. They are sorted by network id, and an empty result becomes the single
                // line "No items."
                return string.Join("\n", NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values.Select(spawned => spawned.GetComponent<GrabbableObject>())
                    .Where(item => item).OrderBy(item => item.NetworkObjectId).Select(Describe).DefaultIfEmpty("No items."));
            case "bin":
                return DescribeBin();
            case "disconnect":
                // On a client, Session removes the peer after this returns.
                NetworkManager.Singleton.Shutdown();
                return "Disconnected.";
            default:
                return "Unknown command: " + words[0];
        }
    }

    /// <summary>
    /// Host: spawns the item where the player stands and hands it over (or puts it in the player's
    /// belt bag). The number is the charge of an item with a battery, or the value of scrap.
    /// </summary>
    static string Give(PlayerControllerB player, string name, string[] options)
    {
        // Picks the first item whose name contains the text, ignoring case, so "shot" matches a
        // shotgun. List order settles ties, and no match throws.
        var item = Round.allItemsList.itemsList.First(candidate => candidate.itemName.ToLowerInvariant().Contains(name.ToLowerInvariant()));
        // When the player is in the ship room, the item is parented to the elevator transform so
        // it counts as part of the ship.
        var spawned = UnityEngine.Object.Instantiate(item.spawnPrefab, player.transform.position, Quaternion.identity, player.isInHangarShipRoom ? Round.elevatorTransform : null);
        var network = spawned.GetComponent<NetworkObject>();
        // The item is spawned before the RPCs below so that they can reach every peer.
        network.Spawn();
        var grabbable = spawned.GetComponent<GrabbableObject>();
        // The number is read only from the first option, in invariant culture, so "give 0 shovel
        // bag" leaves it null.
        float? number = options.Length > 0 && float.TryParse(options[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        // Scrap gets the number truncated to an int as its value, otherwise its credits worth;
        // every item gets the number as charge, otherwise 1. For example, "give 0 flash 0.5" gives
        // a non-scrap flashlight value 0 and charge 0.5.
        grabbable.SyncItemStateClientRpc(item.isScrap ? (int)(number ?? item.creditsWorth) : 0, number ?? 1f, grabbable.GetItemDataToSave());
        // The bag is used only when "bag" is given and the player's item-only slot holds a belt
        // bag; otherwise the player grabs the item.
        if (options.Contains("bag") && player.ItemOnlySlot is BeltBagItem bag) bag.PutObjectInBagClientRpc(network);
        else player.GrabObjectServerRpc(network);
        return $"Player {player.playerClientId} gets {item.itemName} (item {network.NetworkObjectId}).";
    }

    static string Describe(GrabbableObject item)
    {
        var bag = BeltBagItem.Holding(item);
        // The holder is the player's name, else the bag that contains the item, else "-".
        var holder = item.playerHeldBy ? item.playerHeldBy.playerUsername : bag ? "bag " + bag.NetworkObjectId : "-";
        var charge = item.insertedBattery != null ? item.insertedBattery.charge.ToString("0.00", CultureInfo.InvariantCulture) : "-";
        return $"{item.NetworkObjectId} {item.itemProperties.itemName}: value={item.scrapValue} charge={charge} data={item.GetItemDataToSave()} inShip={item.isInShipRoom} holder={holder}";
    }

    static string DescribeBin()
    {
        var bin = Bin;
        var trigger = bin.GetComponentInChildren<InteractTrigger>(true);
        // The model is found by its child name; when it is absent, the lamp and lid stay null and
        // the reply shows model=none.
        var model = bin.transform.Find("Lost and Found trash can");
        var lamp = model ? model.GetComponentInChildren<Light>(true) : null;
        var lid = model ? model.Find("Lid pivot") : null;
        float angle = lid ? lid.localEulerAngles.x : 0f;
        return $"Bin object={bin.GetComponent<NetworkObject>().NetworkObjectId} model={(model ? "built" : "none")} interactable={trigger.interactable} " +
               $"hover=\"{trigger.hoverTip?.Replace("\n", " / ")}\" disabled=\"{trigger.disabledHoverTip}\" lamp={(lamp && lamp.enabled ? "lit" : "dark")} " +
               $"lid={(angle > 180f ? angle - 360f : angle):0} position={bin.transform.position}";
    }
}
