/*
 * Keeps a per-save "lost and found" bin of items left behind by players who died, and returns
 * those items to the ship for a credit fee. While a round runs, Observe records which living
 * player holds each spawned item and feeds DeathClaims and DeathSnapshots. CaptureDeath turns a
 * death into item claims, either from host-side reads or from an inventory report the dying client
 * sends. At departure, Collect snapshots each claimed eligible item into the bin, stages it and
 * despawns the original. CommitShipSave writes the staged bin to disk, and Empty later respawns
 * the saved items and broadcasts their state, which ApplyPending applies on every peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LostAndFound;

internal sealed class RecoveryService
{
    /// <summary>
    /// ES3 key under which the serialized bin is stored inside the current save file.
    /// </summary>
    const string SaveKey = "LostAndFound.Items.v1";
    /// <summary>
    /// The three named-message channels are registered in Attach and unregistered in Detach, so
    /// messages only arrive between those calls.
    /// </summary>
    const string RestoreMessage = "fenvalio.lostandfound.restored.v1";
    const string DeathMessage = "fenvalio.lostandfound.death.v1";
    const string BagRemoveMessage = "fenvalio.lostandfound.bag-remove.v1";

    readonly Plugin plugin;
    NetworkManager? network;
    string? saveFile;
    /// <summary>
    /// Once set, Save throws and commit, collect, empty and reset all stop, so an unreadable bin is
    /// never overwritten; it clears only when a different save file loads or on Detach.
    /// </summary>
    bool loadFailed;
    /// <summary>
    /// Collect does nothing until BeginDeparture sets this; EndRound clears it again.
    /// </summary>
    bool departureStarted;
    /// <summary>
    /// Client-side inventory read while the owner was still alive; it is merged into the death
    /// report only if death is seen within 3 seconds.
    /// </summary>
    HashSet<ulong>? clientDeathStage;
    double clientDeathStageTime;
    /// <summary>
    /// JSON form of contents; only CommitShipSave and Reset write it to disk, Save just rebuilds it
    /// in memory.
    /// </summary>
    string[] stagedContents = [];
    readonly List<RecoveredItem> contents = [];
    readonly DeathClaims claims = new();
    readonly DeathSnapshots deathSnapshots = new();
    /// <summary>
    /// Host-side last inventory observed for each living client, merged into the read taken at
    /// death.
    /// </summary>
    readonly Dictionary<ulong, HashSet<ulong>> inventory = [];
    /// <summary>
    /// Maps an item id to the last living client Observe or Recovered saw holding it; death
    /// attribution and client reports are checked against it.
    /// </summary>
    readonly Dictionary<ulong, ulong> lastHolder = [];
    /// <summary>
    /// Validated client death reports, waiting to be applied by the next host CaptureDeath for that
    /// client.
    /// </summary>
    readonly Dictionary<ulong, HashSet<ulong>> deathReports = [];
    /// <summary>
    /// Client ids whose death has already been reported, so one death sends one report until
    /// ResumePlayer clears the entry.
    /// </summary>
    readonly HashSet<ulong> capturedDeaths = [];
    /// <summary>
    /// Clients seen dead; removing an entry when the player is seen alive again is how revival is
    /// detected.
    /// </summary>
    readonly HashSet<ulong> observedDead = [];
    /// <summary>
    /// restored holds the latest state per respawned item, pending its due time, applied the ticket
    /// last applied, so a repeated message is ignored.
    /// </summary>
    readonly Dictionary<ulong, RestoredItem> restored = [];
    readonly Dictionary<ulong, float> pending = [];
    readonly Dictionary<ulong, string> applied = [];

    internal RecoveryService(Plugin owner) => plugin = owner;
    internal bool HasContents => !loadFailed && contents.Count > 0;
    /// <summary>
    /// False when no manager is attached, and also on a server that has stopped listening.
    /// </summary>
    bool Host => network && network!.IsServer && network.IsListening;

    internal void Attach(NetworkManager manager)
    {
        network = manager;
        manager.CustomMessagingManager.RegisterNamedMessageHandler(RestoreMessage, ReceiveRestored);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(DeathMessage, ReceiveDeath);
        manager.CustomMessagingManager.RegisterNamedMessageHandler(BagRemoveMessage, ReceiveBagRemove);
    }

    /// <summary>
    /// Does work only on the host and only when the current save file name differs from the loaded
    /// one, so repeated calls are cheap. Round tracking is cleared, because claims from another
    /// save do not apply. Any record with an empty Name fails the whole load and sets loadFailed
    /// instead of loading a partial bin. HasContents then reports false even though contents may
    /// hold the records read before the failure.
    /// </summary>
    internal void EnsureLoaded()
    {
        if (!Host || !GameNetworkManager.Instance) return;
        string currentSave = GameNetworkManager.Instance.currentSaveFileName;
        if (string.IsNullOrEmpty(currentSave) || currentSave == saveFile) return;

        contents.Clear();
        EndRound();
        saveFile = currentSave;
        loadFailed = false;
        try
        {
            // A missing key yields the empty default, so a fresh save loads zero items without
            // error.
            foreach (string raw in ES3.Load<string[]>(SaveKey, currentSave, []))
            {
                RecoveredItem? item = JsonUtility.FromJson<RecoveredItem>(raw);
                if (item is null || string.IsNullOrEmpty(item.Name)) throw new InvalidOperationException("Invalid saved recovery record.");
                contents.Add(item);
            }
            // Staged data starts equal to what was loaded, so a commit before any change writes
            // the bin back unchanged.
            stagedContents = contents.Select(JsonUtility.ToJson).ToArray();
            plugin.LogInfo($"Loaded {contents.Count} Lost and Found items.");
        }
        catch (Exception error)
        {
            loadFailed = true;
            plugin.Error("Lost and Found save could not be loaded; recovery is paused to preserve it", error);
        }
    }

    /// <summary>
    /// Throws instead of returning, so callers that already changed contents can catch, undo their
    /// change and rethrow.
    /// </summary>
    void Save()
    {
        if (saveFile is null || loadFailed) throw new InvalidOperationException("Recovery save is not ready.");
        stagedContents = contents.Select(JsonUtility.ToJson).ToArray();
    }

    /// <summary>
    /// RecoverySaveRules decides from host status and the ship phase flags; a missing StartOfRound
    /// passes false for all three flags. Loading runs first so a commit never writes a bin for the
    /// wrong save.
    /// </summary>
    internal void CommitShipSave()
    {
        StartOfRound? round = StartOfRound.Instance;
        if (!RecoverySaveRules.CanCommit(
                Host,
                round && round.inShipPhase,
                round && round.shipHasLanded,
                round && round.shipIsLeaving)) return;
        EnsureLoaded();
        if (saveFile is null || loadFailed) return;
        try { Save(); ES3.Save(SaveKey, stagedContents, saveFile); plugin.LogInfo($"Committed {contents.Count} Lost and Found items with ship inventory save."); }
        catch (Exception error) { plugin.Error("Could not checkpoint Lost and Found with ship inventory", error); }
    }

    /// <summary>
    /// Returns the network ids of the given items plus everything nested in belt bags; unspawned
    /// items get no id from the selector, while their bag contents are still offered to the
    /// traversal.
    /// </summary>
    static HashSet<ulong> ExpandItems(IEnumerable<GrabbableObject?> roots) => InventoryTraversal.Expand(roots, item =>
        item && item!.NetworkObject && item.NetworkObject.IsSpawned
            ? item.NetworkObjectId
            : null,
        item => item is BeltBagItem { objectsInBag: { } children } ? children : Enumerable.Empty<GrabbableObject>());

    /// <summary>
    /// Covers the normal slots and the dedicated item-only slot; a null slot array counts as empty.
    /// </summary>
    static HashSet<ulong> ReadInventory(PlayerControllerB player) =>
        ExpandItems((player.ItemSlots ?? []).Concat([player.ItemOnlySlot]));

    /// <summary>
    /// Called both while a player is alive and after death: the living call only stages an
    /// inventory read, and the dead call turns it into claims. A client reports only its own
    /// player, once per death. The host merges its read with the last observed inventory, because a
    /// corpse may already have dropped items by the time it is read.
    /// </summary>
    internal void CaptureDeath(PlayerControllerB player)
    {
        if (!network || !player) return;
        if (!Host)
        {
            // Clients act only for the player they own and stop after the first report, so later
            // calls during the same death do nothing.
            if (!player.IsOwner || !network!.IsConnectedClient || capturedDeaths.Contains(player.actualClientId)) return;
            HashSet<ulong> ownInventory = ReadInventory(player);
            if (!player.isPlayerDead)
            {
                clientDeathStage = ownInventory;
                clientDeathStageTime = Time.unscaledTime;
                return;
            }
            if (clientDeathStage is not null && Time.unscaledTime - clientDeathStageTime <= 3)
                ownInventory.UnionWith(clientDeathStage);
            clientDeathStage = null;
            capturedDeaths.Add(player.actualClientId);
            // Capped at 4096 ids, the most ReceiveDeath accepts; the buffer is 4 bytes of count
            // plus 8 per id, so 3 ids take 28 bytes.
            ulong[] ids = [.. ownInventory.Take(4096)];
            using FastBufferWriter writer = new(4 + ids.Length * 8, Allocator.Temp);
            int count = ids.Length;
            writer.WriteValueSafe(in count);
            foreach (ulong id in ids) writer.WriteValueSafe(in id);
            // Fragmented delivery lets a large report, up to 4 + 32768 bytes, exceed one packet.
            network.CustomMessagingManager.SendNamedMessage(DeathMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        else
        {
            HashSet<ulong> current = ReadInventory(player);
            if (inventory.TryGetValue(player.actualClientId, out HashSet<ulong>? latest))
                current.UnionWith(latest);
            if (!player.isPlayerDead)
            {
                deathSnapshots.Stage(player.actualClientId, current, Time.unscaledTime);
                return;
            }
            // DeathSnapshots returns null when it has no set to confirm, and then only a client
            // report can create claims.
            HashSet<ulong>? captured = deathSnapshots.Confirm(player.actualClientId, current, Time.unscaledTime);
            if (captured is not null)
            {
                // Never attribute an item to the corpse that visibly held it
                // at the last living presence point. Bees/ghosts/clients can
                // leave first-observation/damage evidence while holding an
                // item; without this guard that item could split between the
                // former holder and the corpse.
                captured!.RemoveWhere(id => lastHolder.TryGetValue(id, out ulong holder) && holder != player.actualClientId);
                claims.MarkDeath(player.actualClientId, captured);
                plugin.LogInfo($"Death confirmed for client {player.actualClientId}: tracking {captured.Count} items (including belt bag contents).");
            }
            if (deathReports.TryGetValue(player.actualClientId, out HashSet<ulong>? reported))
            {
                // The client report is applied in addition to the host capture, then dropped so it
                // is not applied twice.
                claims.MarkDeath(player.actualClientId, reported);
                deathReports.Remove(player.actualClientId);
                plugin.LogInfo($"Applied death report for client {player.actualClientId}: {reported.Count} validated items.");
            }
        }
    }

    /// <summary>
    /// Accepts reports only on the host and only from a connected client, replacing any earlier
    /// report from that client.
    /// </summary>
    void ReceiveDeath(ulong sender, FastBufferReader reader)
    {
        if (!Host || !network!.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(4)) return;
        reader.ReadValueSafe(out int count);
        // With count at most 4096, count * 8 cannot overflow, and the whole payload is checked
        // before any id is read.
        if (count < 0 || count > 4096 || !reader.TryBeginRead(count * 8)) return;
        HashSet<ulong> ids = [];
        for (int index = 0; index < count; index++)
        {
            reader.ReadValueSafe(out ulong id);
            // An id is kept only if it is spawned and was last held by the sender or is owned by
            // the sender's client, so a client cannot claim another player's items.
            if (network!.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject? item) &&
                ((lastHolder.TryGetValue(id, out ulong holder) && holder == sender) || item.OwnerClientId == sender))
                ids.Add(id);
        }
        deathReports[sender] = ids;
    }

    /// <summary>
    /// Clients track only their own player, to notice revival and re-arm death reporting. The host
    /// first records every living controlled player's items and only then captures deaths, so
    /// lastHolder is current when CaptureDeath filters corpse items.
    /// </summary>
    internal void Observe()
    {
        StartOfRound? round = StartOfRound.Instance;
        if (!network || !round || round!.allPlayerScripts is null) return;
        if (!Host)
        {
            foreach (PlayerControllerB player in round!.allPlayerScripts)
            {
                if (!player || !player!.IsOwner) continue;
                if (player!.isPlayerDead) observedDead.Add(player!.actualClientId);
                else if (observedDead.Remove(player!.actualClientId)) ResumePlayer(player!.actualClientId);
            }
            return;
        }
        foreach (PlayerControllerB player in round!.allPlayerScripts)
        {
            if (!player || player!.isPlayerDead || !player!.isPlayerControlled) continue;
            if (observedDead.Remove(player!.actualClientId)) ResumePlayer(player!.actualClientId);
            HashSet<ulong> playerInventory = ReadInventory(player!);
            foreach (ulong id in playerInventory)
            {
                claims.ObserveLiving(id, player!.actualClientId);
                deathSnapshots.ObserveLiving(id, player!.actualClientId);
                // An item seen with a living player can no longer be attributed to anyone's
                // reported death.
                foreach (HashSet<ulong> reported in deathReports.Values) reported.Remove(id);
                lastHolder[id] = player!.actualClientId;
            }
            inventory[player!.actualClientId] = playerInventory;
        }
        foreach (PlayerControllerB player in round!.allPlayerScripts)
            if (player && player!.isPlayerDead) { observedDead.Add(player!.actualClientId); CaptureDeath(player); }
    }

    /// <summary>
    /// Clears claims and death-report entries for the item and everything nested in it, and records
    /// the given holder as the last holder.
    /// </summary>
    internal void Recovered(NetworkObjectReference reference, ulong holder)
    {
        if (Host && reference.TryGet(out NetworkObject item))
        {
            GrabbableObject grabbable = item!.GetComponent<GrabbableObject>();
            foreach (ulong id in ExpandItems([grabbable]))
            {
                claims.Recovered(id);
                deathSnapshots.Recovered(id);
                foreach (HashSet<ulong> reported in deathReports.Values) reported.Remove(id);
                lastHolder[id] = holder;
            }
        }
    }

    /// <summary>
    /// Sets the flag Collect needs, then runs the first collection.
    /// </summary>
    internal void BeginDeparture()
    {
        if (!Host) return;
        EnsureLoaded();
        departureStarted = true;
        Collect("ship departure");
    }

    static bool Held(GrabbableObject item) =>
        HeldRules.IsHeld(
            item.isHeld,
            item.isHeldByEnemy,
            item.playerHeldBy,
            item.playerHeldBy && item.playerHeldBy!.isPlayerDead);

    /// <summary>
    /// Spray paint, and weapons when that option is on, always qualify; non-scrap items qualify;
    /// scrap qualifies only when the terminal sells an item matching it. Anything without a spawn
    /// prefab is rejected, since it could not be respawned.
    /// </summary>
    static bool Eligible(GrabbableObject item, bool weapons)
    {
        if (!item || !item!.itemProperties || !item!.itemProperties!.spawnPrefab) return false;
        if (item is SprayPaintItem || (weapons && IsWeapon(item))) return true;
        if (!item!.itemProperties!.isScrap) return true;
        return InStore(item!.itemProperties, Object.FindObjectOfType<Terminal>());
    }

    /// <summary>
    /// Matches the same asset, or the same item name and prefab name by ordinal comparison; no
    /// terminal means nothing is in the store.
    /// </summary>
    static bool InStore(Item item, Terminal? terminal) =>
        terminal && terminal!.buyableItemsList is { } items &&
        items.Any(definition => definition && (definition == item ||
            (string.Equals(definition.itemName, item.itemName, StringComparison.Ordinal) &&
             definition.spawnPrefab && item.spawnPrefab &&
             string.Equals(definition.spawnPrefab.name, item.spawnPrefab.name, StringComparison.Ordinal))));

    static bool IsWeapon(GrabbableObject item) => item is KnifeItem or ShotgunItem or GunAmmo;
    /// <summary>
    /// Data is read only for items that save a variable, and charge is 0 when no battery is
    /// inserted.
    /// </summary>
    static RecoveredItem Snapshot(GrabbableObject item) => new()
    {
        Name = item.itemProperties.itemName,
        Prefab = item.itemProperties.spawnPrefab!.name,
        ItemId = item.itemProperties.itemId,
        Data = item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0,
        HasBattery = item.insertedBattery != null,
        Charge = item.insertedBattery != null ? item.insertedBattery.charge : 0f,
        ScrapValue = item.scrapValue,
        UsedUp = item.itemUsedUp
    };

    /// <summary>
    /// Maps each spawned child to the spawned belt bag listing it; iterating over a copy keeps the
    /// spawned-objects table unchanged during the loop.
    /// </summary>
    Dictionary<ulong, BeltBagItem> BagParents()
    {
        Dictionary<ulong, BeltBagItem> map = [];
        foreach (NetworkObject networkItem in network!.SpawnManager.SpawnedObjects.Values.ToArray())
        {
            if (!networkItem || !networkItem.IsSpawned) continue;
            BeltBagItem? bag = networkItem.GetComponent<BeltBagItem>();
            if (!bag || bag!.objectsInBag is null) continue;
            foreach (GrabbableObject child in bag!.objectsInBag!)
                if (child && child!.NetworkObject && child!.NetworkObject!.IsSpawned)
                    map[child!.NetworkObjectId] = bag!;
        }
        return map;
    }

    /// <summary>
    /// Depth follows the child-to-bag chain from BagParents; Collect uses it to handle deeper items
    /// first.
    /// </summary>
    static int BagDepth(ulong id, Dictionary<ulong, BeltBagItem> parents) =>
        InventoryTraversal.Depth(id, key =>
            parents.TryGetValue(key, out BeltBagItem? parent)
                ? parent.NetworkObjectId
                : null);

    /// <summary>
    /// An item may be collected only if every enclosing bag is spawned, is itself claimed and
    /// passes DeathClaims.CanCollect. A bag counts as held only when it is not inside another bag.
    /// </summary>
    bool CanRecoverAncestors(
        ulong id,
        Dictionary<ulong, BeltBagItem> parents,
        Dictionary<ulong, ulong> owners) =>
        InventoryTraversal.AncestorsAllowed(
            id,
            key => parents.TryGetValue(key, out BeltBagItem? parent)
                ? parent.NetworkObjectId
                : null,
            parentId =>
            {
                BeltBagItem? parentBag = parents.Values.FirstOrDefault(
                    bag => bag && bag!.NetworkObjectId == parentId);
                if (!parentBag || !parentBag!.NetworkObject.IsSpawned ||
                    !owners.ContainsKey(parentId)) return false;
                bool parentHeld = !parents.ContainsKey(parentId) &&
                                  Held(parentBag!);
                return claims.CanCollect(
                    parentId,
                    parentHeld,
                    topLevel: true);
            });

    /// <summary>
    /// Runs only on the host after departure has started, with a loaded bin. Each claim ends as
    /// collected, missing, held, excluded or blocked by its bag, and the counts are logged at the
    /// end. An exception for one item is logged and the loop goes on with the next.
    /// </summary>
    internal void Collect(string reason = "departure")
    {
        if (!Host || !plugin.RecoveryEnabled || !StartOfRound.Instance || !departureStarted) return;
        EnsureLoaded();
        if (saveFile is null || loadFailed) { plugin.LogInfo("Collection skipped: recovery save unavailable."); return; }
        // Refresh membership now so currently held items are not missed by
        // this collection.
        Observe();
        int found = 0, missing = 0, held = 0, excluded = 0, skippedBagItems = 0;
        Dictionary<ulong, BeltBagItem> parents = BagParents();
        // Copied into a dictionary so claims.Recovered calls inside the loop cannot change what is
        // being iterated.
        Dictionary<ulong, ulong> owners = claims.Snapshot().ToDictionary(pair => pair.Key, pair => pair.Value);
        // Collect children before parents so a rejected/missing sibling cannot
        // make us move or despawn a belt bag prematurely.
        foreach (KeyValuePair<ulong, ulong> pair in owners.OrderByDescending(pair => BagDepth(pair.Key, parents)))
        {
            if (!network!.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out NetworkObject? networkItem) || !networkItem)
            { missing++; continue; }
            GrabbableObject? item = networkItem!.GetComponent<GrabbableObject>();
            bool nestedItem = parents.TryGetValue(pair.Key, out BeltBagItem? parentBag);
            if (!item) { missing++; continue; }
            if (!CanRecoverAncestors(pair.Key, parents, owners))
            { skippedBagItems++; continue; }
            // Items inside a bag skip the held check, since their bag, not a player, carries them.
            if (!nestedItem && Held(item!)) { held++; plugin.LogInfo($"Collection blocked for {item!.itemProperties.itemName}, id={pair.Key}: isHeld={item.isHeld}, enemyHeld={item.isHeldByEnemy}, holderDead={(item!.playerHeldBy ? item.playerHeldBy!.isPlayerDead.ToString() : "none")}."); continue; }
            if (!Eligible(item!, plugin.RecoverWeapons)) { excluded++; plugin.LogInfo($"Collection excluded {item!.itemProperties.itemName}, id={pair.Key}, type={item.GetType().Name}: not recognized as equipment/store item."); continue; }
            // Null entries are pruned first; a bag that still has contents after its children were
            // processed is left in place, so nothing inside it is lost.
            if (item is BeltBagItem bag && bag.objectsInBag is not null)
            {
                bag!.objectsInBag!.RemoveAll(child => !child);
                if (bag!.objectsInBag!.Count > 0)
                {
                    skippedBagItems++;
                    plugin.LogInfo("Leaving belt bag in place because some contents could not be recovered.");
                    continue;
                }
            }
            string itemName = item!.itemProperties.itemName;
            try
            {
                // The record is staged before the despawn; if staging fails the record is removed
                // again and the item stays in the world.
                RecoveredItem record = Snapshot(item!);
                contents.Add(record);
                try { Save(); }
                catch { contents.Remove(record); throw; }
                // The child's index is remembered so a failed despawn can put it back at the same
                // place in the bag.
                int bagItemIndex = nestedItem && parentBag && parentBag!.objectsInBag is not null
                    ? parentBag!.objectsInBag!.IndexOf(item!)
                    : -1;
                if (bagItemIndex >= 0) parentBag!.objectsInBag!.RemoveAt(bagItemIndex);
                try
                {
                    networkItem!.Despawn(true);
                    // A despawn that reports no error but leaves the object spawned is treated as
                    // a failure too.
                    if (networkItem && networkItem!.IsSpawned)
                        throw new InvalidOperationException("Original item is still spawned; recovery cancelled.");
                }
                catch
                {
                    // A failed despawn must not leave a saved copy that can be
                    // returned from the bin while the original still exists.
                    if (bagItemIndex >= 0 && parentBag && item)
                        parentBag!.objectsInBag!.Insert(
                            Math.Min(bagItemIndex, parentBag!.objectsInBag!.Count), item!);
                    contents.Remove(record);
                    Save();
                    throw;
                }
                claims.Recovered(pair.Key);
                found++;
                // Clients drop the collected child from their own copy of the bag's list.
                if (nestedItem && parentBag) BroadcastBagRemove(parentBag!.NetworkObjectId, pair.Key);
            }
            catch (Exception error) { plugin.Error("Could not collect " + itemName, error); }
        }
        plugin.LogInfo($"Collection [{reason}]: claims={owners.Count}, collected={found}, queued={contents.Count}; skipped missing={missing}, held={held}, excluded={excluded}, blockedBag={skippedBagItems}.");
    }


    /// <summary>
    /// Sends the bag id and the item id as two 8-byte values to every connected client except the
    /// host.
    /// </summary>
    void BroadcastBagRemove(ulong bagId, ulong itemId)
    {
        using FastBufferWriter writer = new(16, Allocator.Temp);
        writer.WriteValueSafe(in bagId);
        writer.WriteValueSafe(in itemId);
        foreach (ulong client in network!.ConnectedClientsIds)
            if (client != network!.LocalClientId)
                network!.CustomMessagingManager.SendNamedMessage(BagRemoveMessage, client, writer);
    }

    void ReceiveBagRemove(ulong sender, FastBufferReader reader)
    {
        // Only clients act on this, and only when it comes from the server; destroyed entries are
        // pruned at the same time.
        if (Host || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(16)) return;
        reader.ReadValueSafe(out ulong bagId);
        reader.ReadValueSafe(out ulong itemId);
        if (!network || !network!.SpawnManager.SpawnedObjects.TryGetValue(bagId, out NetworkObject? bag)) return;
        BeltBagItem? belt = bag!.GetComponent<BeltBagItem>();
        if (belt && belt!.objectsInBag is not null) belt!.objectsInBag!.RemoveAll(item => !item || item!.NetworkObjectId == itemId);
    }

    /// <summary>
    /// When name and prefab name match exactly one item, it is used even if its itemId differs;
    /// with several matches the saved itemId chooses, and with none null is returned.
    /// </summary>
    static Item? Resolve(RecoveredItem record)
    {
        Item[] matches = StartOfRound.Instance.allItemsList.itemsList
            .Where(item => item && item!.spawnPrefab && item.itemName == record.Name && item.spawnPrefab!.name == record.Prefab)
            .ToArray();
        if (matches.Length == 1) return matches[0];
        return matches.FirstOrDefault(item => item.itemId == record.ItemId);
    }

    /// <summary>
    /// Scrap the store does not sell is priced at its saved scrap value; other items cost their
    /// store price; unresolved items and negative values give 0.
    /// </summary>
    static int StorePrice(RecoveredItem record, Terminal? terminal)
    {
        if (!StartOfRound.Instance || !StartOfRound.Instance.allItemsList) return 0;
        Item? source = Resolve(record);
        if (!source) return 0;
        bool foundScrap = source!.isScrap && !InStore(source, terminal);
        return Math.Max(0, foundScrap ? record.ScrapValue : source.creditsWorth);
    }

    /// <summary>
    /// Totals RecoveryFee over each saved item's price; an empty bin or a percent that clamps to 0
    /// costs nothing.
    /// </summary>
    internal int Fee(int percent)
    {
        if (!HasContents || RecoveryFee.Clamp(percent) == 0) return 0;
        Terminal? terminal = Object.FindObjectOfType<Terminal>();
        return RecoveryFee.Total(contents.Select(record => StorePrice(record, terminal)), percent);
    }

    /// <summary>
    /// Fees are worked out per item, and RecoveryFee.Affordable marks which items the group's
    /// credits cover. Unaffordable or unresolvable items stay in the bin. Credits are charged once
    /// after the loop, only for items actually returned.
    /// </summary>
    internal void Empty(Vector3 outlet, int feePercent)
    {
        if (!Host || !plugin.CanEmptyBin) return;
        EnsureLoaded();
        if (loadFailed || saveFile is null) { plugin.LogInfo("Empty request blocked: recovery save unavailable."); return; }
        Observe();
        plugin.LogInfo($"Emptying Lost and Found: {contents.Count} queued items.");
        if (contents.Count == 0) { plugin.PlayEmptySound(outlet + Vector3.up * 0.5f, true); return; }
        RecoveredItem[] items = contents.ToArray();
        Terminal? terminal = Object.FindObjectOfType<Terminal>();
        int[] fees = items.Select(record => RecoveryFee.ForItem(StorePrice(record, terminal), feePercent)).ToArray();
        int groupCredits = terminal ? terminal!.groupCredits : 0;
        bool[] affordable = RecoveryFee.Affordable(fees, groupCredits, out int paid);
        int returned = 0, spent = 0, unaffordable = 0;
        for (int index = 0; index < items.Length; index++)
        {
            RecoveredItem record = items[index];
            if (!affordable[index])
            {
                unaffordable++;
                continue;
            }
            Item? source = Resolve(record);
            if (!source) { plugin.LogInfo("Keeping unavailable item in Lost and Found: " + record.Name); continue; }
            GameObject? instance = null;
            bool persisted = false;
            try
            {
                // Returned items are laid out in 3 by 3 layers: for the n-th item, n = 4 sits at x
                // 0, y 0, z 0.1, and n = 10 starts a second layer at x 0, y 0.025, z 0.
                Vector3 world = outlet + new Vector3((returned % 3 - 1) * 0.1f, returned / 9 * 0.025f, returned / 3 % 3 * 0.1f);
                instance = Object.Instantiate(source!.spawnPrefab!, world, Quaternion.Euler(source.restingRotation), StartOfRound.Instance!.elevatorTransform);
                GrabbableObject? item = instance!.GetComponent<GrabbableObject>();
                NetworkObject? networkItem = instance!.GetComponent<NetworkObject>();
                if (!item || !networkItem) throw new InvalidOperationException("Recovered prefab lacks native item/network components.");
                // Mark it inside the ship before spawning, like a purchased item.
                item!.isInShipRoom = item!.isInElevator = true;
                networkItem!.Spawn();
                // Each return gets a fresh ticket so peers apply it once; the position is stored
                // relative to the elevator so it still holds when the ship moves.
                RestoredItem state = new() { Id = networkItem!.NetworkObjectId, Ticket = Guid.NewGuid().ToString("N"), Item = record, Position = StartOfRound.Instance!.elevatorTransform.InverseTransformPoint(world) };
                contents.Remove(record);
                // The bin is re-staged without the record before counting it returned; if that
                // fails the record is put back and the catch below removes the spawned copy.
                try { Save(); } catch { contents.Add(record); throw; }
                persisted = true;
                returned++;
                spent += fees[index];
                restored[state.Id] = state;
                // The host also applies this state through ApplyPending, 0.2 seconds later.
                pending[state.Id] = Time.unscaledTime + 0.2f;
                foreach (ulong client in network!.ConnectedClientsIds)
                    if (client != network!.LocalClientId) Send(client, state);
            }
            catch (Exception error)
            {
                // Only an instance not yet recorded as removed from the bin is undone, so a saved
                // item is never duplicated or lost.
                if (instance && !persisted)
                {
                    NetworkObject? networkItem = instance!.GetComponent<NetworkObject>();
                    if (networkItem && networkItem!.IsSpawned) networkItem!.Despawn();
                    else Object.Destroy(instance);
                }
                plugin.Error(persisted ? "Returned item but state broadcast failed: " + record.Name : "Could not return item; kept in bin: " + record.Name, error);
            }
        }
        if (spent > 0 && terminal)
        {
            // Credits never go below 0, and the new balance is synced to clients.
            terminal!.groupCredits = Math.Max(0, terminal!.groupCredits - spent);
            terminal!.SyncGroupCreditsClientRpc(terminal!.groupCredits, terminal!.numberOfItemsInDropship);
        }
        plugin.PlayEmptySound(outlet + Vector3.up * 0.5f, !BinSoundSamples.ShouldPlay(returned));
        plugin.LogInfo($"Lost and Found returned {returned} items for {spent} credits; {contents.Count} remaining" + (unaffordable > 0 ? $" ({unaffordable} not affordable at {feePercent}% fee)." : "."));
    }

    /// <summary>
    /// Message layout: a 4-byte length, then the UTF-8 JSON of the state.
    /// </summary>
    void Send(ulong client, RestoredItem state)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(state));
        using FastBufferWriter writer = new(bytes.Length + 4, Allocator.Temp);
        int length = bytes.Length;
        writer.WriteValueSafe(in length);
        writer.WriteBytesSafe(bytes);
        network!.CustomMessagingManager.SendNamedMessage(RestoreMessage, client, writer);
    }

    /// <summary>
    /// Resends state for restored items to one client, using the same ticket so a client that
    /// already applied it ignores it. Entries whose object is gone are dropped, held items are
    /// skipped, and the snapshot and position are read fresh from the live item.
    /// </summary>
    internal void SendPending(ulong client)
    {
        if (!Host) return;
        foreach (KeyValuePair<ulong, RestoredItem> pair in restored.ToArray())
        {
            if (!network!.SpawnManager.SpawnedObjects.ContainsKey(pair.Key)) { restored.Remove(pair.Key); continue; }
            GrabbableObject item = network!.SpawnManager.SpawnedObjects[pair.Key].GetComponent<GrabbableObject>();
            if (!item || item!.isHeld || item!.playerHeldBy) continue;
            RestoredItem state = new() { Id = pair.Key, Ticket = pair.Value.Ticket, Item = Snapshot(item!), Position = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(item!.transform.position) };
            Send(client, state);
        }
    }

    void ReceiveRestored(ulong sender, FastBufferReader reader)
    {
        if (Host || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(4)) return;
        reader.ReadValueSafe(out int length);
        // Payloads outside 1 to 16384 bytes, or longer than what arrived, are dropped before
        // allocating.
        if (length < 1 || length > 16384 || !reader.TryBeginRead(length)) return;
        byte[] bytes = new byte[length];
        reader.ReadBytesSafe(ref bytes, length);
        try
        {
            RestoredItem? state = JsonUtility.FromJson<RestoredItem>(System.Text.Encoding.UTF8.GetString(bytes));
            // A newer ticket replaces older state; the due time set by an earlier message is kept.
            if (state is null || state.Item is null || applied.TryGetValue(state.Id, out string? ticket) && ticket == state.Ticket) return;
            restored[state.Id] = state;
            if (!pending.ContainsKey(state.Id)) pending[state.Id] = Time.unscaledTime + 0.2f;
        }
        catch (Exception error) { plugin.Error("Invalid recovered item state", error); }
    }

    /// <summary>
    /// Runs on host and clients. An entry waits for its due time, then keeps waiting while the
    /// object has not spawned here, up to 30 seconds past due. State is applied once and the entry
    /// removed even if applying throws. The item is placed in the ship only when nobody holds it.
    /// </summary>
    internal void ApplyPending()
    {
        if (!network || !StartOfRound.Instance) return;
        foreach (KeyValuePair<ulong, float> pair in pending.ToArray())
        {
            if (Time.unscaledTime < pair.Value) continue;
            if (!network!.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out NetworkObject? networkItem))
            { if (Time.unscaledTime > pair.Value + 30f) pending.Remove(pair.Key); continue; }
            GrabbableObject? item = networkItem!.GetComponent<GrabbableObject>();
            if (!item) { pending.Remove(pair.Key); continue; }
            try
            {
                RestoredItem state = restored[pair.Key];
                RecoveredItem record = state.Item!;
                if (item!.itemProperties && item!.itemProperties.saveItemVariable) item.LoadItemSaveData(record.Data);
                item.itemUsedUp = record.UsedUp;
                // A saved charge of -0.2 gives an empty battery at 0; 0.5 gives a non-empty
                // battery at 0.5.
                if (record.HasBattery) item.insertedBattery = new Battery(record.Charge <= 0f, Mathf.Clamp01(record.Charge));
                if (item!.itemProperties && item!.itemProperties!.isScrap) item.SetScrapValue(record.ScrapValue);
                if (!item!.isHeld && !item!.playerHeldBy)
                {
                    item.transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
                    item.transform.localPosition = state.Position;
                    item.parentObject = null;
                    item.isInShipRoom = item.isInElevator = true;
                    item.isInFactory = false;
                    item.FallToGround(false, true);
                }
                applied[pair.Key] = state.Ticket;
            }
            catch (Exception error) { plugin.Error("Could not restore all saved state for recovered item", error); }
            pending.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Only per-death tracking is cleared, so a later death of the same client is captured and
    /// reported again.
    /// </summary>
    void ResumePlayer(ulong player)
    {
        // Revival does not retroactively invalidate a confirmed death drop.
        // The persistent claim remains until an eligible client collects it.
        deathSnapshots.Revive(player);
        capturedDeaths.Remove(player); inventory.Remove(player); deathReports.Remove(player);
        plugin.LogInfo($"Client {player} revived: death-drop claims remain active until pickup or mission end.");
    }

    /// <summary>
    /// Treats every living player as revived, whether or not they were seen dead.
    /// </summary>
    internal void Revived()
    {
        StartOfRound? round = StartOfRound.Instance;
        if (!round || round!.allPlayerScripts is null) return;
        foreach (PlayerControllerB player in round!.allPlayerScripts)
            if (player && !player!.isPlayerDead) { observedDead.Remove(player!.actualClientId); ResumePlayer(player!.actualClientId); }
    }

    internal void BeginMission()
    {
        if (Host && claims.Snapshot().Length > 0)
            plugin.LogInfo($"New mission: clearing {claims.Snapshot().Length} old death-drop claims; {contents.Count} items remain saved in the bin.");
        // Claims are cleared for the new mission; the saved bin is left untouched.
        EndRound();
    }

    /// <summary>
    /// Clears round tracking only; the bin, staged data and restore state survive.
    /// </summary>
    internal void EndRound()
    {
        departureStarted = false;
        clientDeathStage = null;
        observedDead.Clear();
        deathSnapshots.Clear();
        claims.Clear(); inventory.Clear(); capturedDeaths.Clear();
        lastHolder.Clear();
        deathReports.Clear();
    }

    /// <summary>
    /// Empties the bin and writes the empty array straight to disk; it is skipped when the bin
    /// could not be loaded.
    /// </summary>
    internal void Reset()
    {
        if (!Host) return;
        EnsureLoaded();
        if (loadFailed) return;
        contents.Clear();
        EndRound();
        try { Save(); ES3.Save(SaveKey, stagedContents, saveFile); }
        catch (Exception error) { plugin.Error("Could not clear recovery after ship reset", error); }
    }

    /// <summary>
    /// Clears all state so the next Attach and EnsureLoaded start from scratch.
    /// </summary>
    internal void Detach()
    {
        if (network && network!.CustomMessagingManager != null)
        {
            network!.CustomMessagingManager.UnregisterNamedMessageHandler(RestoreMessage);
            network!.CustomMessagingManager.UnregisterNamedMessageHandler(DeathMessage);
            network!.CustomMessagingManager.UnregisterNamedMessageHandler(BagRemoveMessage);
        }
        network = null; saveFile = null; contents.Clear(); stagedContents = []; EndRound(); restored.Clear(); pending.Clear(); applied.Clear(); loadFailed = false;
    }
}
