/*
 * Registers the placeable furniture unlockable with LethalLib through reflection. It builds the
 * unlockable's network prefab with an invisible placement box, ship-parenting components and a
 * child interaction trigger. Once a round exists, ResolveItem finds the unlockable's index by name
 * and refreshes Item from the live list; Configure, ApplyPrice, IsOwned, BindReplica and Find all
 * depend on that index. A Harmony prefix binds each instance's unlockable ID before
 * AutoParentToShip.Awake runs.
 */
using System;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LostAndFound;

internal static class Furniture
{
    internal const string UnlockableName = "Lost and Found";
    /// <summary>
    /// Derived from the prefab name alone, so every peer computes the same value.
    /// </summary>
    internal static uint PrefabHash;
    internal static UnlockableItem Item;
    internal static GameObject Prefab;

    // Live price updates must reach unlock entries already cloned into terminal nodes.
    private static Terminal pricedTerminal;
    /// <summary>
    /// pricedTerminal and appliedPrice cache the last successful repricing, letting ApplyPrice skip
    /// repeated calls. ResetPrice clears them.
    /// </summary>
    private static int appliedPrice;

    internal static void Register(int price) {
        // The library's assembly is reached through the loaded plugin instance, and all its types
        // and methods are invoked by reflection. A missing plugin or member therefore throws here.
        var assembly = BepInEx.Bootstrap.Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        Prefab = (GameObject)assembly.GetType("LethalLib.Modules.NetworkPrefabs")
            .GetMethod("CreateNetworkPrefab", new[] { typeof(string) }).Invoke(null, new object[] { "fenvalio.lostandfound.Furniture.v2" });
        // Overwriting GlobalObjectIdHash with the name-derived hash gives the prefab the same
        // network identity on every machine.
        PrefabHash = StablePrefabHash("fenvalio.lostandfound.Furniture.v2");
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .SetValue(Prefab.GetComponent<NetworkObject>(), PrefabHash);
        int layer = LayerMask.NameToLayer("PlaceableShipObjects");
        // The ship's furniture layer keeps its NetworkObject synchronized while the bin remains in the terminal's InteractableObject layer.
        if (layer < 0) throw new InvalidOperationException("Missing native PlaceableShipObjects layer.");
        Prefab.layer = layer; Prefab.tag = "PlaceableObject";
        var sound = Prefab.AddComponent<AudioSource>(); sound.playOnAwake = false; sound.spatialBlend = 1f;
        sound.rolloffMode = AudioRolloffMode.Linear; sound.minDistance = 1f; sound.maxDistance = 12f;
        var parent = Prefab.AddComponent<AutoParentToShip>();
        var placeable = Prefab.AddComponent<PlaceableShipObject>();
        var collider = Prefab.AddComponent<BoxCollider>(); collider.size = new Vector3(.58f, .78f, .58f);
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var mesh = UnityEngine.Object.Instantiate(model.GetComponent<MeshFilter>().sharedMesh);
        // The cube primitive spans ±0.5, so scaling yields a 0.55×0.77×0.55 placement mesh. Its
        // renderer is disabled below, so it is never drawn.
        var vertices = mesh.vertices; for (int i = 0; i < vertices.Length; i++) vertices[i] = Vector3.Scale(vertices[i], new Vector3(.55f, .77f, .55f)); mesh.vertices = vertices; mesh.RecalculateBounds();
        var filter = Prefab.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
        var render = Prefab.AddComponent<MeshRenderer>(); render.sharedMaterial = model.GetComponent<MeshRenderer>().sharedMaterial;
        // The temporary cube is discarded once its mesh has been copied and its shared material
        // borrowed.
        UnityEngine.Object.Destroy(model); render.enabled = false;
        placeable.parentObject = parent; placeable.mainMesh = filter; placeable.mainTransform = Prefab.transform;
        // yOffset 0.39 is half of the collider's 0.78 height.
        placeable.placeObjectCollider = collider; placeable.yOffset = .39f;
        placeable.AllowPlacementOnCounters = true; placeable.AllowPlacementOnWalls = false;
        placeable.overrideWallOffset = true; placeable.wallOffset = .18f;
        Prefab.AddComponent<FurnitureMarker>();
        var child = new GameObject("Empty bin interaction"); child.transform.SetParent(Prefab.transform, false);
        var interactableLayer = LayerMask.NameToLayer("InteractableObject");
        // Falls back to layer 9 when the named layer is absent.
        child.layer = interactableLayer >= 0 ? interactableLayer : 9; child.tag = "InteractTrigger"; child.AddComponent<BinMarker>();
        child.AddComponent<BoxCollider>().size = new Vector3(.56f, .76f, .56f);
        var trigger = child.AddComponent<InteractTrigger>();
        // Every event field gets a fresh instance, so none of them is null. The trigger starts
        // non-interactable.
        trigger.onInteract = new InteractEvent(); trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent(); trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent(); trigger.holdingInteractEvent = new InteractEventFloat(); trigger.interactable = false;
        // A single placeable, storable unlockable that is always in stock and not unlocked from
        // the start.
        Item = new UnlockableItem {
            unlockableName = UnlockableName, prefabObject = Prefab, unlockableType = 1,
            IsPlaceable = true, canBeStored = true, maxNumber = 1, alreadyUnlocked = false,
            spawnPrefab = true, alwaysInStock = true,
        };
        // Picks the one public static RegisterUnlockable overload taking an UnlockableItem, an int
        // and a third argument; Single throws if none or several match. That third parameter's
        // type is an enum, and the name "ShipUpgrade" is parsed into it.
        var registerMethod = assembly.GetType("LethalLib.Modules.Unlockables").GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "RegisterUnlockable" && m.GetParameters().Length == 3
                && m.GetParameters()[0].ParameterType == typeof(UnlockableItem)
                && m.GetParameters()[1].ParameterType == typeof(int));
        var shipUpgradeType = registerMethod.GetParameters()[2].ParameterType;
        registerMethod.Invoke(null, new object[] { Item, price, Enum.Parse(shipUpgradeType, "ShipUpgrade") });
    }

    internal static void ResetPrice() {
        pricedTerminal = null; appliedPrice = 0;
    }

    // Reprice only nodes that reference this registered unlockable.
    internal static void ApplyPrice(Terminal terminal, int price) {
        // Skips the work when the same terminal has already received this price.
        if (pricedTerminal == terminal && appliedPrice == price) return;
        int id = ResolveItem();
        if (id < 0 || terminal.terminalNodes == null) return;
        // FindObjectsOfTypeAll also returns inactive TerminalNode instances that are not in the
        // scene, so cloned nodes are included.
        var nodes = UnityEngine.Resources.FindObjectsOfTypeAll<TerminalNode>()
            .Where(node => node && node.shipUnlockableID == id).ToArray();
        // Returning before the cache is set means a later call retries once matching nodes exist.
        if (nodes.Length == 0) return;
        var assembly = BepInEx.Bootstrap.Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        assembly.GetType("LethalLib.Modules.Unlockables").GetMethod("UpdateUnlockablePrice", new[] { typeof(UnlockableItem), typeof(int) })
            .Invoke(null, new object[] { Item, price });
        foreach (var node in nodes) node.itemCost = price;
        pricedTerminal = terminal; appliedPrice = price;
    }

    // Presence alone is not ownership.
    internal static bool IsOwned => ResolveItem() >= 0
                                    && (Item.hasBeenUnlockedByPlayer || Item.alreadyUnlocked);

    /// <summary>
    /// Does nothing until a round exists and Register has created the prefab.
    /// </summary>
    internal static void Configure() {
        var start = StartOfRound.Instance; if (!start || !Prefab) return;
        int id = ResolveItem(); if (id < 0) return;
        var placeable = Prefab.GetComponent<PlaceableShipObject>();
        var parent = Prefab.GetComponent<AutoParentToShip>();
        placeable.unlockableID = parent.unlockableID = id;
        // Borrows the placement sound from the first other placeable that has one. FurnitureMarker
        // excludes this furniture's own instances.
        foreach (var candidate in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>()) {
            if (candidate && candidate.placeObjectSFX && !candidate.GetComponent<FurnitureMarker>())
            {
                placeable.placeObjectSFX = candidate.placeObjectSFX;
                break;
            }
        }
        parent.overrideOffset = true;
        // The default spot is stored relative to the elevator, and the rotation copies the
        // elevator's world rotation.
        parent.positionOffset = start.elevatorTransform.InverseTransformPoint(DefaultPosition());
        parent.rotationOffset = start.elevatorTransform.eulerAngles;
    }

    internal static Vector3 DefaultPosition() {
        // Casts down from the centre of the room bounds over their height plus 5 units, ignoring
        // triggers, and lifts the hit point by 0.4. If nothing is hit, it uses the bottom of the
        // bounds plus 0.4.
        var bounds = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        var center = bounds.center;
        if (Physics.Raycast(center, Vector3.down, out var ground, bounds.size.y + 5f,
            LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
            return ground.point + Vector3.up * .4f;
        return new Vector3(center.x, bounds.min.y + .4f, center.z);
    }

    /// <summary>
    /// XORs each UTF-16 char into the running value and then multiplies, wrapping in unchecked
    /// arithmetic. Unlike string.GetHashCode, the result is identical in every process.
    /// </summary>
    internal static uint StablePrefabHash(string name) { unchecked { uint h = 2166136261; foreach (char c in name) h = (h ^ c) * 16777619; return h; } }
    internal static int ResolveItem() {
        var start = StartOfRound.Instance;
        if (!start || !start.unlockablesList) return -1;
        // Matches the name ordinally, and returns -1 when there is no round, no unlockable list or
        // no matching entry. Item is then replaced by the list entry, so later flag reads use the
        // live entry rather than the registered one.
        int id = start.unlockablesList.unlockables.FindIndex(item => item != null &&
            string.Equals(item.unlockableName, UnlockableName, StringComparison.Ordinal));
        if (id >= 0) Item = start.unlockablesList.unlockables[id];
        return id;
    }
    /// <summary>
    /// Points an instance's placeable and auto-parent at the resolved ID. With register set, it
    /// also records the object as the spawned unlockable for that ID, replacing any earlier entry.
    /// </summary>
    internal static bool BindReplica(FurnitureMarker marker, bool register = true) {
        int id = ResolveItem(); if (id < 0) return false;
        var placeable = marker.GetComponent<PlaceableShipObject>();
        var parent = marker.GetComponent<AutoParentToShip>();
        placeable.unlockableID = parent.unlockableID = id;
        placeable.parentObject = parent;
        var start = StartOfRound.Instance;
        if (register && start.SpawnedShipUnlockables != null)
            start.SpawnedShipUnlockables[id] = marker.gameObject;
        return true;
    }
    // The terminal's request dictionary is server-only, so a client must discover the completed order through its replica.
    internal static FurnitureMarker Find(ulong? networkId = null) {
        var manager = NetworkManager.Singleton;
        if (!manager || manager.SpawnManager == null || ResolveItem() < 0) return null;
        if (networkId.HasValue) {
            // With an ID, only that exact spawned object counts; if it is missing or lacks the
            // marker, the result is null.
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkId.Value, out var exact)) return null;
            var marker = exact.GetComponent<FurnitureMarker>();
            if (!marker || !BindReplica(marker)) return null;
            return marker;
        }
        // Without an ID, returns the first spawned object that carries the marker and binds, in
        // dictionary enumeration order.
        foreach (var net in manager.SpawnManager.SpawnedObjects.Values) {
            if (!net || !net.IsSpawned) continue;
            var marker = net.GetComponent<FurnitureMarker>();
            if (marker && BindReplica(marker)) return marker;
        }
        return null;
    }
}

/// <summary>
/// Empty component that tags the furniture prefab and its network instances; Configure, Find and
/// the Awake patch look for it.
/// </summary>
public sealed class FurnitureMarker : MonoBehaviour {}

[HarmonyLib.HarmonyPatch(typeof(AutoParentToShip), "Awake")]
internal static class FurnitureAwakePatch
{
    /// <summary>
    /// Runs before AutoParentToShip.Awake, so the IDs are already set when it runs. register is
    /// false, so the spawned-unlockable table is left untouched at this point.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(AutoParentToShip __instance)
    {
        var marker = __instance.GetComponent<FurnitureMarker>();
        if (marker) Furniture.BindReplica(marker, false);
    }
}
