/*
 * Tracks gear held by crew members who die during a round and moves the eligible pieces into a
 * persisted bin, despawning the originals. On the host, Observe polls living inventories to record
 * who holds what and what was just dropped, and CaptureDeath stages a player's inventory while
 * alive and confirms it into death claims once dead; clients report their own inventory to the
 * host as a named message instead. Collect, CollectLateDeaths and CollectBodiless turn claims into
 * saved records. Empty respawns records in the ship, charges credits and sends each item's state
 * to clients, who apply it through ApplyPending. Save only stages JSON in memory; CommitShipSave
 * and Reset write it to Easy Save, and a failed load pauses every path that could overwrite the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace LostAndFound;

internal sealed class RecoveryService
{
    /// <summary>
    /// Easy Save key holding an array of JSON strings, one per RecoveredItem in the bin.
    /// </summary>
    private const string SaveKey = "LostAndFound.Items.v1";
    /// <summary>
    /// Named-message channels: restore and bag-remove go from host to clients, death goes from the
    /// owning client to the host; Attach registers all three and Detach unregisters them.
    /// </summary>
    private const string RestoreMessage = "fenvalio.lostandfound.restored.v1";
    private const string DeathMessage = "fenvalio.lostandfound.death.v1";
    private const string BagRemoveMessage = "fenvalio.lostandfound.bag-remove.v1";
    private readonly Plugin plugin;
    private NetworkManager network;
    private string saveFile;
    /// <summary>
    /// Set when the save could not be read; it hides the contents, makes Save throw, and makes
    /// Collect, Empty and Reset stop, so the file on disk is never overwritten.
    /// </summary>
    private bool loadFailed;
    /// <summary>
    /// Set by BeginDeparture and cleared by EndRound; Collect does nothing until it is set, and
    /// deaths confirmed after it trigger a late collection.
    /// </summary>
    private bool departureStarted;
    /// <summary>
    /// True only while CollectClaims runs, so a second collection cannot start inside the first.
    /// </summary>
    private bool collecting;
    private bool lateDeathPending;
    /// <summary>
    /// Client-side inventory read while the owning player was still alive; it is merged into the
    /// death report only if the death is seen within 3 seconds.
    /// </summary>
    private HashSet<ulong> clientDeathStage;
    private double clientDeathStageTime;
    /// <summary>
    /// JSON form of contents rebuilt by Save; items collected between commits live only here and in
    /// contents until CommitShipSave or Reset writes them out.
    /// </summary>
    private string[] stagedContents = Array.Empty<string>();
    private readonly List<RecoveredItem> contents = new();
    private readonly DeathClaims claims = new();
    private readonly DeathSnapshots deathSnapshots = new();
    /// <summary>
    /// Host only: the last inventory read for each living client, including belt bag contents.
    /// </summary>
    private readonly Dictionary<ulong, HashSet<ulong>> inventory = new();
    /// <summary>
    /// Item id to the client who last held it alive; it keeps items another player picked up out of
    /// a death claim and validates client death reports.
    /// </summary>
    private readonly Dictionary<ulong, ulong> lastHolder = new();
    private readonly RecentDrops recentDrops = new();
    /// <summary>
    /// Validated ids from client death messages, kept until the host sees that player as dead in
    /// CaptureDeath.
    /// </summary>
    private readonly Dictionary<ulong, HashSet<ulong>> deathReports = new();
    /// <summary>
    /// Client side: clients that already sent a death report, so one death yields one message;
    /// cleared on revival.
    /// </summary>
    private readonly HashSet<ulong> capturedDeaths = new();
    private readonly HashSet<ulong> observedDead = new();
    /// <summary>
    /// Return state per spawned network id; on the host it is kept so SendPending can resend it to
    /// clients.
    /// </summary>
    private readonly Dictionary<ulong, RestoredItem> restored = new();
    /// <summary>
    /// Network id to the earliest unscaled time at which ApplyPending may apply the restored state.
    /// </summary>
    private readonly Dictionary<ulong, float> pending = new();
    /// <summary>
    /// Ticket of the last state applied per id, so a repeated message with the same ticket is
    /// ignored.
    /// </summary>
    private readonly Dictionary<ulong, string> applied = new();
    internal RecoveryService(Plugin owner) { plugin = owner; }
    internal bool HasContents { get { return !loadFailed && contents.Count > 0; } }
    private bool Host { get { return network && network.IsServer && network.IsListening; } }
    internal void Attach(NetworkManager manager) { network = manager; manager.CustomMessagingManager.RegisterNamedMessageHandler(RestoreMessage, ReceiveRestored); manager.CustomMessagingManager.RegisterNamedMessageHandler(DeathMessage, ReceiveDeath); manager.CustomMessagingManager.RegisterNamedMessageHandler(BagRemoveMessage, ReceiveBagRemove); }
    /// <summary>
    /// Reloads only when the save file name changes, and first clears the bin and all round
    /// tracking. saveFile is set before reading, so a failed file is not retried until the name
    /// changes. A single null or nameless record fails the whole load, which sets loadFailed rather
    /// than keeping a partial bin.
    /// </summary>
    internal void EnsureLoaded() { if (!Host || !GameNetworkManager.Instance) return; string file = GameNetworkManager.Instance.currentSaveFileName; if (string.IsNullOrEmpty(file) || file == saveFile) return; contents.Clear(); EndRound(); saveFile = file; loadFailed = false; try { foreach (string serialized in ES3.Load(SaveKey, file, Array.Empty<string>())) { var record = JsonUtility.FromJson<RecoveredItem>(serialized); if (record == null || string.IsNullOrEmpty(record.Name)) throw new InvalidOperationException("Invalid saved recovery record."); contents.Add(record); } stagedContents = contents.Select(JsonUtility.ToJson).ToArray(); plugin.LogInfo($"Loaded {contents.Count} Lost and Found items."); } catch (Exception exception) { loadFailed = true; plugin.Error("Lost and Found save could not be loaded; recovery is paused to preserve it", exception); } }
    /// <summary>
    /// Only rebuilds the staged JSON and writes nothing to disk; callers rely on its exception to
    /// undo the change they just made to contents.
    /// </summary>
    private void Save() { if (saveFile == null || loadFailed) throw new InvalidOperationException("Recovery save is not ready."); stagedContents = contents.Select(JsonUtility.ToJson).ToArray(); }
    /// <summary>
    /// Gated by RecoverySaveRules on host status and the ship phase flags, then writes the staged
    /// array under SaveKey.
    /// </summary>
    internal void CommitShipSave() { var ship = StartOfRound.Instance; if (!RecoverySaveRules.CanCommit(Host, ship && ship.inShipPhase, ship && ship.shipHasLanded, ship && ship.shipIsLeaving)) return; EnsureLoaded(); if (saveFile == null || loadFailed) return; try { Save(); ES3.Save(SaveKey, stagedContents, saveFile); plugin.LogInfo($"Committed {contents.Count} Lost and Found items with ship inventory save."); } catch (Exception exception) { plugin.Error("Could not checkpoint Lost and Found with ship inventory", exception); } }
    /// <summary>
    /// Items that are missing or not spawned map to null, and belt bags add their objectsInBag, so
    /// the resulting id set includes bag contents.
    /// </summary>
    private static HashSet<ulong> ExpandItems(IEnumerable<GrabbableObject> roots) => InventoryTraversal.Expand(roots, item => item && item.NetworkObject && item.NetworkObject.IsSpawned ? item.NetworkObjectId : null, item => item is BeltBagItem bag && bag.objectsInBag != null ? bag.objectsInBag : Enumerable.Empty<GrabbableObject>());
    /// <summary>
    /// Regular slots plus the utility slot; a null slot array counts as empty.
    /// </summary>
    private static HashSet<ulong> ReadInventory(GameNetcodeStuff.PlayerControllerB player) => ExpandItems((player.ItemSlots ?? Array.Empty<GrabbableObject>()).Concat(new[] { player.ItemOnlySlot }));
    /// <summary>
    /// Called both while the player is alive, which only stages a snapshot, and after death, which
    /// confirms it; clients report to the host, and the host builds claims.
    /// </summary>
    internal void CaptureDeath(GameNetcodeStuff.PlayerControllerB player)
    {
        if (!network || !player) return;
        if (!Host)
        {
            // A client reports only its own player, only while connected, and only once per death.
            if (!player.IsOwner || !network.IsConnectedClient || capturedDeaths.Contains(player.actualClientId)) return;
            var read = ReadInventory(player);
            if (!player.isPlayerDead) { clientDeathStage = read; clientDeathStageTime = Time.unscaledTime; return; }
            // Example: a snapshot staged at 10.0 s and death seen at 12.5 s is merged; death seen
            // at 13.5 s is not.
            if (clientDeathStage != null && Time.unscaledTime - clientDeathStageTime <= 3d) read.UnionWith(clientDeathStage);
            clientDeathStage = null;
            capturedDeaths.Add(player.actualClientId);
            // At most 4096 ids are sent; the buffer holds a 4-byte count plus 8 bytes per id, so 3
            // ids need 28 bytes, matching what ReceiveDeath checks.
            var ids = read.Take(4096).ToArray();
            using var writer = new FastBufferWriter(4 + ids.Length * 8, Allocator.Temp);
            int count = ids.Length;
            writer.WriteValueSafe(in count);
            foreach (var id in ids) writer.WriteValueSafe(in id);
            network.CustomMessagingManager.SendNamedMessage(DeathMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            return;
        }
        {
            // The host claim is the union of the current read, the last known living inventory and
            // recent drops that are not inside the ship room.
            var read = ReadInventory(player);
            if (inventory.TryGetValue(player.actualClientId, out var known)) read.UnionWith(known);
            read.UnionWith(recentDrops.For(player.actualClientId, Time.unscaledTime).Where(id => !InShip(id)));
            if (!player.isPlayerDead) { deathSnapshots.Stage(player.actualClientId, read, Time.unscaledTime); return; }
            bool changed = false;
            // Confirm yields a set only when a staged snapshot can be confirmed; otherwise this
            // block is skipped.
            if (deathSnapshots.Confirm(player.actualClientId, read, Time.unscaledTime) is { } confirmed)
            {
                // Items whose last living holder was another client stay out of this death claim.
                confirmed.RemoveWhere(id => lastHolder.TryGetValue(id, out var holder) && holder != player.actualClientId);
                claims.MarkDeath(player.actualClientId, confirmed);
                changed = true;
                plugin.LogInfo($"Death confirmed for client {player.actualClientId}: tracking {confirmed.Count} items (including belt bag contents).");
            }
            if (deathReports.TryGetValue(player.actualClientId, out var validated))
            {
                claims.MarkDeath(player.actualClientId, validated);
                deathReports.Remove(player.actualClientId);
                changed = true;
                plugin.LogInfo($"Applied death report for client {player.actualClientId}: {validated.Count} validated items.");
            }
            // A claim added after departure has begun sets the flag that CollectLateDeaths acts
            // on.
            if (changed && departureStarted) lateDeathPending = true;
        }
    }
    internal void CollectLateDeaths() { if (!LateDeathRules.CollectNow(lateDeathPending, departureStarted, collecting)) return; lateDeathPending = false; Collect("death after departure"); }
    /// <summary>
    /// Host only and only from a connected client. The count must be between 0 and 4096 and fully
    /// present in the buffer. An id is kept only if it is spawned and was last held by, or is owned
    /// by, the sender. A later report replaces the earlier one.
    /// </summary>
    private void ReceiveDeath(ulong sender, FastBufferReader reader)
    {
        if (!Host || !network.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(4)) return;
        reader.ReadValueSafe(out int count); if (count < 0 || count > 4096 || !reader.TryBeginRead(count * 8)) return;
        var validated = new HashSet<ulong>();
        for (int i = 0; i < count; i++) { reader.ReadValueSafe(out ulong id); if (network.SpawnManager.SpawnedObjects.TryGetValue(id, out var item) && (lastHolder.TryGetValue(id, out var holder) && holder == sender || item.OwnerClientId == sender)) validated.Add(id); }
        deathReports[sender] = validated;
    }
    internal void Observe()
    {
        var ship = StartOfRound.Instance;
        if (!network || !ship || ship.allPlayerScripts == null) return;
        // Clients track only their own player, so that a revival clears capturedDeaths and the
        // next death can be reported again.
        if (!Host)
        {
            foreach (var player in ship.allPlayerScripts)
                if (player && player.IsOwner)
                {
                    if (player.isPlayerDead) observedDead.Add(player.actualClientId);
                    else if (observedDead.Remove(player.actualClientId)) ResumePlayer(player.actualClientId);
                }
            return;
        }
        var alive = new List<ulong>();
        foreach (var player in ship.allPlayerScripts)
            if (player && !player.isPlayerDead && player.isPlayerControlled)
            {
                if (observedDead.Remove(player.actualClientId)) ResumePlayer(player.actualClientId);
                var current = ReadInventory(player);
                // Ids in the previous read but missing now are recorded as drops by this player.
                if (inventory.TryGetValue(player.actualClientId, out var previous))
                    recentDrops.Dropped(player.actualClientId, previous.Where(id => !current.Contains(id)), Time.unscaledTime);
                alive.AddRange(current);
                foreach (var id in current)
                {
                    // An item held by a living player is updated in claims and death snapshots and
                    // dropped from every pending death report.
                    claims.ObserveLiving(id, player.actualClientId);
                    deathSnapshots.ObserveLiving(id, player.actualClientId);
                    foreach (var report in deathReports.Values) report.Remove(id);
                    lastHolder[id] = player.actualClientId;
                }
                inventory[player.actualClientId] = current;
            }
        // Anything held by any living player is cleared from the recent drop records.
        foreach (var held in alive) recentDrops.Held(held);
        foreach (var player in ship.allPlayerScripts)
            if (player && player.isPlayerDead) { observedDead.Add(player.actualClientId); CaptureDeath(player); }
    }
    /// <summary>
    /// Host only: clears claims and reports for the object and everything inside it, and records
    /// the given holder as last holder.
    /// </summary>
    internal void Recovered(NetworkObjectReference reference, ulong holder)
    {
        if (Host && reference.TryGet(out var obj))
            foreach (var id in ExpandItems(new[] { obj.GetComponent<GrabbableObject>() }))
            { claims.Recovered(id); deathSnapshots.Recovered(id); foreach (var report in deathReports.Values) report.Remove(id); lastHolder[id] = holder; }
    }
    internal void BeginDeparture()
    {
        if (!Host) return;
        EnsureLoaded();
        departureStarted = true;
        Collect("ship departure");
    }
    /// <summary>
    /// HeldRules decides from the held flags and whether the holding player is dead.
    /// </summary>
    private static bool Held(GrabbableObject item) => HeldRules.IsHeld(item.isHeld, item.isHeldByEnemy, item.playerHeldBy, item.playerHeldBy && item.playerHeldBy.isPlayerDead);
    /// <summary>
    /// Spray paint, non-scrap items and, when enabled, weapons are eligible; other scrap is
    /// eligible only if the terminal sells it.
    /// </summary>
    private static bool Eligible(GrabbableObject item, bool weapons) { if (!item || !item.itemProperties || !item.itemProperties.spawnPrefab) return false; if (item is SprayPaintItem || (weapons && IsWeapon(item)) || !item.itemProperties.isScrap) return true; return InStore(item.itemProperties, UnityEngine.Object.FindObjectOfType<Terminal>()); }
    /// <summary>
    /// A store entry matches by being the same asset, or by the same item name and the same prefab
    /// name, compared ordinally.
    /// </summary>
    private static bool InStore(Item item, Terminal terminal) => terminal && terminal.buyableItemsList != null && terminal.buyableItemsList.Any(definition => definition && (definition == item || string.Equals(definition.itemName, item.itemName, StringComparison.Ordinal) && definition.spawnPrefab && item.spawnPrefab && string.Equals(definition.spawnPrefab.name, item.spawnPrefab.name, StringComparison.Ordinal)));
    private static bool IsWeapon(GrabbableObject item) => item is KnifeItem || item is ShotgunItem || item is GunAmmo;
    private bool InShip(ulong id) { return network && network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj && obj.GetComponent<GrabbableObject>() is { } item && item && item.isInShipRoom; }
    /// <summary>
    /// Data is captured only for items flagged with saveItemVariable, and charge only when a
    /// battery is present.
    /// </summary>
    private static RecoveredItem Snapshot(GrabbableObject item) => new() { Name = item.itemProperties.itemName, Prefab = item.itemProperties.spawnPrefab.name, ItemId = item.itemProperties.itemId, Data = item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0, HasBattery = item.insertedBattery != null, Charge = item.insertedBattery != null ? item.insertedBattery.charge : 0f, ScrapValue = item.scrapValue, UsedUp = item.itemUsedUp };
    /// <summary>
    /// Maps each spawned item inside any spawned belt bag to that bag, by scanning all spawned
    /// objects.
    /// </summary>
    private Dictionary<ulong, BeltBagItem> BagParents()
    {
        var parents = new Dictionary<ulong, BeltBagItem>();
        foreach (var obj in network.SpawnManager.SpawnedObjects.Values)
            if (obj && obj.IsSpawned && obj.GetComponent<BeltBagItem>() is { } bag && bag.objectsInBag != null)
                foreach (var item in bag.objectsInBag)
                    if (item && item.NetworkObject && item.NetworkObject.IsSpawned) parents[item.NetworkObjectId] = bag;
        return parents;
    }
    private static int BagDepth(ulong id, Dictionary<ulong, BeltBagItem> parents) => InventoryTraversal.Depth(id, key => parents.TryGetValue(key, out var parent) ? parent.NetworkObjectId : null);
    /// <summary>
    /// Every enclosing bag must exist in parents, be spawned, be claimed itself and pass
    /// claims.CanCollect. Held state is checked only for the outermost bag, and not at all when
    /// ignoreHeld is set.
    /// </summary>
    private bool CanRecoverAncestors(ulong id, Dictionary<ulong, BeltBagItem> parents, Dictionary<ulong, ulong> owners, bool ignoreHeld) => InventoryTraversal.AncestorsAllowed(id, key => parents.TryGetValue(key, out var parent) ? parent.NetworkObjectId : null, parentId =>
    {
        var bag = parents.Values.FirstOrDefault(item => item && item.NetworkObjectId == parentId);
        if (!bag || !bag.NetworkObject.IsSpawned || !owners.ContainsKey(parentId)) return false;
        bool parentHeld = !ignoreHeld && !parents.ContainsKey(parentId) && Held(bag);
        return claims.CanCollect(parentId, parentHeld, true);
    });
    internal void Collect(string reason = "departure")
    {
        if (!Host || !plugin.RecoveryEnabled || !StartOfRound.Instance || !departureStarted || collecting) return;
        EnsureLoaded();
        if (saveFile == null || loadFailed) { plugin.LogInfo("Collection skipped: recovery save unavailable."); return; }
        collecting = true;
        try { CollectClaims(reason); }
        finally { collecting = false; }
    }

    /// <summary>
    /// Used when a death leaves no body: the victim's current inventory is claimed and collected
    /// immediately, even before departure, and afterwards slots pointing at despawned objects are
    /// cleared.
    /// </summary>
    internal void CollectBodiless(GameNetcodeStuff.PlayerControllerB victim)
    {
        if (!Host || !plugin.RecoveryEnabled || !victim || collecting) return;
        EnsureLoaded();
        if (saveFile == null || loadFailed) { plugin.LogInfo("Bodiless collection skipped: recovery save unavailable."); return; }
        var inventory = ReadInventory(victim);
        if (inventory.Count == 0) return;
        claims.MarkDeath(victim.actualClientId, inventory);
        collecting = true;
        try { CollectClaims($"bodiless death of client {victim.actualClientId}", inventory); }
        finally { collecting = false; }
        var slots = victim.ItemSlots ?? Array.Empty<GrabbableObject>();
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] && (!slots[i].NetworkObject || !slots[i].NetworkObject.IsSpawned)) slots[i] = null;
        if (victim.ItemOnlySlot && (!victim.ItemOnlySlot.NetworkObject || !victim.ItemOnlySlot.NetworkObject.IsSpawned))
            victim.ItemOnlySlot = null;
    }
    /// <summary>
    /// Drops an item from all round tracking after it has been despawned into the bin.
    /// </summary>
    private void Forget(ulong id)
    {
        claims.Recovered(id);
        deathSnapshots.Recovered(id);
        recentDrops.Held(id);
        lastHolder.Remove(id);
        foreach (var held in inventory.Values) held.Remove(id);
        foreach (var report in deathReports.Values) report.Remove(id);
    }
    private void CollectClaims(string reason, HashSet<ulong> only = null)
    {
        bool bodiless = only != null;
        // Departure collection refreshes tracking first; bodiless collection works only on the
        // given ids.
        if (!bodiless) Observe();
        int collected = 0, missing = 0, heldSkips = 0, excluded = 0, blockedBag = 0;
        var parents = BagParents();
        // A copy of the claims, so removing claims inside the loop does not disturb it.
        var owners = claims.Snapshot().Where(pair => !bodiless || only.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
        // Deepest first: an item inside a bag (depth 1) is taken before the bag (depth 0), so the
        // bag is already empty when its own turn comes at the belt bag check.
        foreach (var claim in owners.OrderByDescending(pair => BagDepth(pair.Key, parents)))
        {
            ulong id = claim.Key;
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || !obj) { missing++; continue; }
            var item = obj.GetComponent<GrabbableObject>();
            if (!item) { missing++; continue; }
            bool inBag = parents.TryGetValue(id, out var bag);
            if (!CanRecoverAncestors(id, parents, owners, bodiless)) { blockedBag++; continue; }
            // Items inside a bag skip the held check, because the enclosing bag was already
            // checked.
            if (!inBag && !bodiless && Held(item)) { heldSkips++; plugin.LogInfo($"Collection blocked for {item.itemProperties.itemName}, id={id}: isHeld={item.isHeld}, enemyHeld={item.isHeldByEnemy}, holderDead={(item.playerHeldBy ? item.playerHeldBy.isPlayerDead.ToString() : "none")}."); continue; }
            if (!Eligible(item, plugin.RecoverWeapons)) { excluded++; plugin.LogInfo($"Collection excluded {item.itemProperties.itemName}, id={id}, type={item.GetType().Name}: not recognized as equipment/store item."); continue; }
            // Destroyed entries are removed first; a bag that still holds anything stays in place.
            if (item is BeltBagItem childBag && childBag.objectsInBag != null) { childBag.objectsInBag.RemoveAll(child => !child); if (childBag.objectsInBag.Count > 0) { blockedBag++; plugin.LogInfo("Leaving belt bag in place because some contents could not be recovered."); continue; } }
            string name = item.itemProperties.itemName;
            try
            {
                // The record is added and staged before the despawn, and removed again if staging
                // fails.
                var recovered = Snapshot(item);
                contents.Add(recovered);
                try { Save(); }
                catch { contents.Remove(recovered); throw; }
                // The item is taken out of its bag list before the despawn and put back at the
                // same index if the despawn fails.
                int index = inBag && bag && bag.objectsInBag != null ? bag.objectsInBag.IndexOf(item) : -1;
                if (index >= 0) bag.objectsInBag.RemoveAt(index);
                try
                {
                    obj.Despawn(true);
                    // Despawn is treated as failed if the object is still spawned, which triggers
                    // the rollback below.
                    if (obj && obj.IsSpawned) throw new InvalidOperationException("Original item is still spawned; recovery cancelled.");
                }
                catch
                {
                    if (index >= 0 && bag && item) bag.objectsInBag.Insert(Math.Min(index, bag.objectsInBag.Count), item);
                    contents.Remove(recovered);
                    Save();
                    throw;
                }
                Forget(id);
                collected++;
                if (inBag && bag) BroadcastBagRemove(bag.NetworkObjectId, id);
            }
            catch (Exception exception) { plugin.Error("Could not collect " + name, exception); }
        }
        plugin.LogInfo($"Collection [{reason}]: claims={owners.Count}, collected={collected}, queued={contents.Count}; skipped missing={missing}, held={heldSkips}, excluded={excluded}, blockedBag={blockedBag}.");
    }

    /// <summary>
    /// Sixteen bytes: bag id then item id, sent to every client except the host itself.
    /// </summary>
    private void BroadcastBagRemove(ulong bagId, ulong itemId)
    {
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        writer.WriteValueSafe(in bagId);
        writer.WriteValueSafe(in itemId);
        foreach (var client in network.ConnectedClientsIds)
            if (client != network.LocalClientId)
                network.CustomMessagingManager.SendNamedMessage(BagRemoveMessage, client, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Accepted only from the server; destroyed entries are removed along with the named item.
    /// </summary>
    private void ReceiveBagRemove(ulong sender, FastBufferReader reader)
    {
        if (Host || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(16)) return;
        reader.ReadValueSafe(out ulong bagId);
        reader.ReadValueSafe(out ulong itemId);
        if (!network || !network.SpawnManager.SpawnedObjects.TryGetValue(bagId, out var obj)) return;
        if (obj.GetComponent<BeltBagItem>() is { } bag && bag.objectsInBag != null)
            bag.objectsInBag.RemoveAll(item => !item || item.NetworkObjectId == itemId);
    }

    /// <summary>
    /// Matches by item name and prefab name; if several match, the saved itemId picks one, and null
    /// means none fit.
    /// </summary>
    private static Item Resolve(RecoveredItem record)
    {
        var matches = StartOfRound.Instance.allItemsList.itemsList.Where(i => i && i.spawnPrefab && i.itemName == record.Name && i.spawnPrefab.name == record.Prefab).ToArray();
        return matches.Length == 1 ? matches[0] : matches.FirstOrDefault(i => i.itemId == record.ItemId);
    }
    /// <summary>
    /// Scrap not sold in the store is priced at its saved scrap value, everything else at its store
    /// price, never below 0.
    /// </summary>
    private static int StorePrice(RecoveredItem record, Terminal terminal)
    {
        if (!StartOfRound.Instance || !StartOfRound.Instance.allItemsList) return 0;
        var item = Resolve(record);
        if (!item) return 0;
        bool scrap = item.isScrap && !InStore(item, terminal);
        return Math.Max(0, scrap ? record.ScrapValue : item.creditsWorth);
    }
    internal int Fee(int percent)
    {
        // No fee when the bin is empty, unreadable, or the percent clamps to 0.
        if (!HasContents || RecoveryFee.Clamp(percent) == 0) return 0;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        return RecoveryFee.Total(contents.Select(record => StorePrice(record, terminal)), percent);
    }
    internal void Empty(Vector3 outlet, int feePercent)
    {
        if (!Host || !plugin.CanEmptyBin) return;
        EnsureLoaded();
        if (loadFailed || saveFile == null) { plugin.LogInfo("Empty request blocked: recovery save unavailable."); return; }
        // Refreshes round tracking before returning items.
        Observe();
        plugin.LogInfo($"Emptying Lost and Found: {contents.Count} queued items.");
        if (contents.Count == 0) { plugin.PlayEmptySound(outlet + Vector3.up * 0.5f, true); return; }
        // A copy, because records are removed from contents inside the loop.
        var records = contents.ToArray();
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        var prices = records.Select(record => RecoveryFee.ForItem(StorePrice(record, terminal), feePercent)).ToArray();
        // Without a terminal the budget is 0, and RecoveryFee.Affordable marks which records fit
        // it.
        int budget = terminal ? terminal.groupCredits : 0;
        bool[] affordable = RecoveryFee.Affordable(prices, budget, out _);
        int returned = 0, chargedReturned = 0, unaffordable = 0;
        for (int index = 0; index < records.Length; index++)
        {
            var record = records[index];
            if (!affordable[index]) { unaffordable++; continue; }
            var item = Resolve(record);
            if (!item) { plugin.LogInfo("Keeping unavailable item in Lost and Found: " + record.Name); continue; }
            GameObject instance = null;
            bool saved = false;
            try
            {
                // Items are laid out in a 3 by 3 grid 0.1 apart, with layers stacked 0.025 higher
                // every 9 items. Example: item 0 sits at x -0.1, z 0; item 4 at x 0, z 0.1; item 9
                // at x -0.1, z 0, one layer up.
                var position = outlet + new Vector3((returned % 3 - 1) * 0.1f, returned / 9 * 0.025f, returned / 3 % 3 * 0.1f);
                instance = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.Euler(item.restingRotation), StartOfRound.Instance.elevatorTransform);
                var grabbable = instance.GetComponent<GrabbableObject>();
                var spawned = instance.GetComponent<NetworkObject>();
                if (!grabbable || !spawned) throw new InvalidOperationException("Recovered prefab lacks native item/network components.");
                // The ship flags are set before Spawn.
                grabbable.isInShipRoom = grabbable.isInElevator = true;
                spawned.Spawn();
                // A fresh ticket per return lets clients tell a new return from a repeat; the
                // position is stored relative to the elevator.
                var state = new RestoredItem { Id = spawned.NetworkObjectId, Ticket = Guid.NewGuid().ToString("N"), Item = record, Position = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(position) };
                contents.Remove(record);
                // If staging fails, the record goes back into the bin and the catch removes the
                // spawned object.
                try { Save(); }
                catch { contents.Add(record); throw; }
                // From here on a failure keeps the spawned item, because the bin no longer holds
                // the record.
                saved = true;
                returned++;
                chargedReturned += prices[index];
                restored[state.Id] = state;
                // The host applies its own state too, after 0.2 s, through ApplyPending.
                pending[state.Id] = Time.unscaledTime + 0.2f;
                foreach (ulong client in network.ConnectedClientsIds)
                    if (client != network.LocalClientId) Send(client, state);
            }
            catch (Exception exception)
            {
                if (instance && !saved)
                {
                    var spawned = instance.GetComponent<NetworkObject>();
                    if (spawned && spawned.IsSpawned) spawned.Despawn(true);
                    else UnityEngine.Object.Destroy(instance);
                }
                plugin.Error(saved ? "Returned item but state broadcast failed: " + record.Name : "Could not return item; kept in bin: " + record.Name, exception);
            }
        }
        // Only items actually returned are charged; credits are clamped at 0 and synced to
        // clients.
        if (chargedReturned > 0 && terminal)
        {
            terminal.groupCredits = Math.Max(0, terminal.groupCredits - chargedReturned);
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        }
        plugin.PlayEmptySound(outlet + Vector3.up * 0.5f, !BinSoundSamples.ShouldPlay(returned));
        plugin.LogInfo($"Lost and Found returned {returned} items for {chargedReturned} credits; {contents.Count} remaining" + (unaffordable > 0 ? $" ({unaffordable} not affordable at {feePercent}% fee)." : "."));
    }

    private void Send(ulong client, RestoredItem state)
    {
        // The wire format is a 4-byte length followed by UTF-8 JSON; the fragmented channel allows
        // messages larger than one packet.
        var bytes = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(state));
        using var writer = new FastBufferWriter(bytes.Length + 4, Allocator.Temp);
        int length = bytes.Length;
        writer.WriteValueSafe(in length);
        writer.WriteBytesSafe(bytes);
        network.CustomMessagingManager.SendNamedMessage(RestoreMessage, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }
    /// <summary>
    /// Resends return state to one client. Entries whose objects no longer exist are dropped, and
    /// held items are skipped. Each resend carries a fresh snapshot and position but the original
    /// ticket, so a client that already applied it ignores it.
    /// </summary>
    internal void SendPending(ulong client)
    {
        if (!Host) return;
        foreach (var pair in restored.ToArray())
        {
            if (!network.SpawnManager.SpawnedObjects.ContainsKey(pair.Key)) { restored.Remove(pair.Key); continue; }
            var item = network.SpawnManager.SpawnedObjects[pair.Key].GetComponent<GrabbableObject>();
            if (!item || item.isHeld || item.playerHeldBy) continue;
            var state = new RestoredItem { Id = pair.Key, Ticket = pair.Value.Ticket, Item = Snapshot(item), Position = StartOfRound.Instance.elevatorTransform.InverseTransformPoint(item.transform.position) };
            Send(client, state);
        }
    }
    private void ReceiveRestored(ulong sender, FastBufferReader reader)
    {
        if (Host || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(4)) return;
        // Lengths from 1 to 16384 bytes are accepted, and only if fully present.
        reader.ReadValueSafe(out int length); if (length < 1 || length > 16384 || !reader.TryBeginRead(length)) return;
        var data = new byte[length]; reader.ReadBytesSafe(ref data, length);
        // A state whose ticket was already applied for that id is ignored; an existing due time is
        // kept rather than pushed back.
        try { var state = JsonUtility.FromJson<RestoredItem>(System.Text.Encoding.UTF8.GetString(data)); if (state != null && state.Item != null && (!applied.TryGetValue(state.Id, out var seen) || seen != state.Ticket)) { restored[state.Id] = state; if (!pending.ContainsKey(state.Id)) pending[state.Id] = Time.unscaledTime + 0.2f; } }
        catch (Exception exception) { plugin.Error("Invalid recovered item state", exception); }
    }
    /// <summary>
    /// Runs on host and clients and applies each state once it is due. If the object has not
    /// spawned yet it retries for up to 30 s past the due time, then gives up. The entry leaves
    /// pending even when applying throws.
    /// </summary>
    internal void ApplyPending()
    {
        if (!network || !StartOfRound.Instance) return;
        foreach (var pair in pending.ToArray())
        {
            if (Time.unscaledTime < pair.Value) continue;
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out var obj)) { if (Time.unscaledTime > pair.Value + 30f) pending.Remove(pair.Key); continue; }
            var item = obj.GetComponent<GrabbableObject>();
            if (!item) { pending.Remove(pair.Key); continue; }
            try
            {
                var state = restored[pair.Key]; var saved = state.Item;
                if (item.itemProperties && item.itemProperties.saveItemVariable) item.LoadItemSaveData(saved.Data);
                item.itemUsedUp = saved.UsedUp;
                // A battery with charge at or below 0 is restored as empty; charge is clamped to
                // 0..1.
                if (saved.HasBattery) item.insertedBattery = new Battery(saved.Charge <= 0f, Mathf.Clamp01(saved.Charge));
                if (item.itemProperties && item.itemProperties.isScrap) item.SetScrapValue(saved.ScrapValue);
                // Held items keep their place; loose ones are moved back under the elevator at the
                // saved local position and dropped to the ground.
                if (!item.isHeld && !item.playerHeldBy)
                {
                    item.transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
                    item.transform.localPosition = state.Position; item.parentObject = null; item.isInShipRoom = item.isInElevator = true; item.isInFactory = false;
                    item.startFallingPosition = state.Position; item.FallToGround(false, false, default);
                }
                applied[pair.Key] = state.Ticket;
            }
            catch (Exception exception) { plugin.Error("Could not restore all saved state for recovered item", exception); }
            pending.Remove(pair.Key);
        }
    }
    /// <summary>
    /// Clears the player's death tracking so a later death is captured afresh; claims already made
    /// are kept.
    /// </summary>
    private void ResumePlayer(ulong player)
    {
        deathSnapshots.Revive(player);
        capturedDeaths.Remove(player);
        inventory.Remove(player);
        deathReports.Remove(player);
        plugin.LogInfo($"Client {player} revived: death-drop claims remain active until pickup or mission end.");
    }
    /// <summary>
    /// Treats every living player as revived.
    /// </summary>
    internal void Revived()
    {
        var ship = StartOfRound.Instance;
        if (!ship || ship.allPlayerScripts == null) return;
        foreach (var player in ship.allPlayerScripts)
            if (player && !player.isPlayerDead)
            {
                observedDead.Remove(player.actualClientId);
                ResumePlayer(player.actualClientId);
            }
    }

    internal void BeginMission()
    {
        if (Host && claims.Snapshot().Length > 0) plugin.LogInfo($"New mission: clearing {claims.Snapshot().Length} old death-drop claims; {contents.Count} items remain saved in the bin.");
        EndRound();
    }

    internal void EndRound()
    {
        // Clears per-round tracking only; the bin contents and return state survive.
        departureStarted = lateDeathPending = false; clientDeathStage = null; observedDead.Clear(); deathSnapshots.Clear(); claims.Clear(); inventory.Clear(); capturedDeaths.Clear(); lastHolder.Clear(); deathReports.Clear(); recentDrops.Clear();
    }

    /// <summary>
    /// Clears the bin and writes the empty array to disk immediately.
    /// </summary>
    internal void Reset()
    {
        if (!Host) return;
        EnsureLoaded();
        // No valid local save: never wipe a possibly-corrupt one.
        if (loadFailed) return;
        contents.Clear();
        EndRound();
        try { Save(); ES3.Save(SaveKey, stagedContents, saveFile); }
        catch (Exception exception) { plugin.Error("Could not clear recovery after ship reset", exception); }
    }

    internal void Detach()
    {
        if (network && network.CustomMessagingManager != null) { network.CustomMessagingManager.UnregisterNamedMessageHandler(RestoreMessage); network.CustomMessagingManager.UnregisterNamedMessageHandler(DeathMessage); network.CustomMessagingManager.UnregisterNamedMessageHandler(BagRemoveMessage); }
        // Drops the save binding and all in-memory state, so the next host session reloads from
        // disk.
        network = null; saveFile = null; contents.Clear(); stagedContents = Array.Empty<string>(); EndRound(); restored.Clear(); pending.Clear(); applied.Clear(); loadFailed = false;
    }
}
