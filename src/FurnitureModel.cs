/*
 * Defines the Lost and Found furniture: a shop-bought ship unlockable whose network prefab is
 * built at runtime through LethalLib, and a visible trash-can model attached to it. Register runs
 * once to build the prefab, give it a fixed network hash and add it to the shop. Later,
 * ResolveItem finds the item in the live unlockables list, and Configure, BindReplica and the
 * Awake patch write that index into each copy. DispenserSnapshot packs the bin's state and pose
 * into a 39-byte message. BinModel draws the can, its lamp and its hover text on the prefab's
 * interaction trigger.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ReflectionBindingFlags = System.Reflection.BindingFlags;

namespace LostAndFound;

/// <summary>
/// Fixed-layout network record. Byte offsets are 0–3 Protocol, 4 Enabled, 5 Available, 6–13
/// NetworkId, 14–37 the six floats and 38 HasContents, so 4+1+1+8+24+1 = 39 = Size.
/// </summary>
internal sealed class DispenserSnapshot {
    internal const int Protocol = 4, Size = 39;
    internal bool Enabled, Available, HasContents;
    internal ulong NetworkId;
    internal float X, Y, Z, Pitch, Yaw, Roll;

    /// <summary>
    /// True only when exactly Size bytes remain after position. For example, a 50-byte buffer read
    /// from position 11 passes, and from position 10 fails.
    /// </summary>
    internal static bool HasPayload(int bufferLength, int position) => position >= 0 && bufferLength >= position && bufferLength - position == Size;
    /// <summary>
    /// The write order must match the read order in TryDecode and the fixed offsets it checks.
    /// BinaryWriter writes little-endian, so ToArray returns exactly Size bytes.
    /// </summary>
    internal byte[] Encode()
    {
        using var stream = new MemoryStream(Size);
        using var writer = new BinaryWriter(stream);
        writer.Write(Protocol); writer.Write(Enabled); writer.Write(Available);
        writer.Write(NetworkId); writer.Write(X); writer.Write(Y); writer.Write(Z);
        writer.Write(Pitch); writer.Write(Yaw); writer.Write(Roll); writer.Write(HasContents);
        return stream.ToArray();
    }
    internal static bool TryDecode(byte[] data, out DispenserSnapshot snapshot)
    {
        snapshot = null;
        // Bytes 4, 5 and 38 are the three booleans. Any value above 1 is rejected here because
        // BinaryReader.ReadBoolean would read every nonzero byte as true.
        if (data == null || data.Length != Size || data[4] > 1 || data[5] > 1 || data[38] > 1) return false;
        using var stream = new MemoryStream(data, false);
        using var reader = new BinaryReader(stream);
        // A record from a different Protocol is refused even when its length matches.
        if (reader.ReadInt32() != Protocol) return false;
        var value = new DispenserSnapshot { Enabled = reader.ReadBoolean(), Available = reader.ReadBoolean(), NetworkId = reader.ReadUInt64(),
            X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(), Pitch = reader.ReadSingle(), Yaw = reader.ReadSingle(), Roll = reader.ReadSingle(), HasContents = reader.ReadBoolean() };
        // Non-finite positions or angles reject the whole record, so snapshot stays null and the
        // caller never gets a pose it cannot apply.
        foreach (var number in new[] { value.X, value.Y, value.Z, value.Pitch, value.Yaw, value.Roll }) if (float.IsNaN(number) || float.IsInfinity(number)) return false;
        snapshot = value;
        return true;
    }
}

internal static class BinAudio {
    private static AudioClip successClip, emptyClip;
    /// <summary>
    /// Both clips must be loaded before Play. Until then Play returns silently because the chosen
    /// clip is null.
    /// </summary>
    internal static void Load()
    {
        successClip = LoadClip("ding");
        emptyClip = LoadClip("wrong");
    }
    private static AudioClip LoadClip(string name)
    {
        // Reads the embedded resource, turns its bytes into samples with BinSoundSamples, and
        // stores them as a mono 24000 Hz clip. A missing resource or a failed SetData throws.
        using var input = typeof(Plugin).Assembly.GetManifestResourceStream($"LostAndFound.{name}.pcm");
        using var buffer = new MemoryStream();
        input.CopyTo(buffer);
        var samples = BinSoundSamples.Decode(buffer.ToArray());
        var clip = AudioClip.Create($"Lost and Found {name}", samples.Length, 1, 24000, false);
        if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Could not initialize trash can audio.");
        return clip;
    }
    /// <summary>
    /// Picks the "wrong" clip when empty is true and the "ding" clip otherwise. It plays the clip
    /// through a fully 3D source that fades linearly from 1 m to silence at 10 m.
    /// </summary>
    internal static void Play(Vector3 position, bool empty)
    {
        var clip = empty ? emptyClip : successClip;
        if (!clip) return;
        var source = new GameObject("Lost and Found emptying sound") { transform = { position = position } }.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 10f;
        source.dopplerLevel = 0f;
        source.volume = 1f;
        source.clip = clip;
        source.Play();
        // The temporary object removes itself 0.1 s after the clip ends, so repeated calls leave
        // no sources behind.
        UnityEngine.Object.Destroy(source.gameObject, clip.length + .1f);
    }
}

internal static class Furniture {
    internal const string UnlockableName = "Lost and Found";
    internal static uint PrefabHash;
    internal static UnlockableItem Item;
    internal static GameObject Prefab;

    /// <summary>
    /// Must run once at startup, after LethalLib has loaded, because its classes are reached
    /// through reflection on that plugin's assembly.
    /// </summary>
    internal static void Register()
    {
        var lethalLib = Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        Prefab = (GameObject)lethalLib.GetType("LethalLib.Modules.NetworkPrefabs").GetMethod("CreateNetworkPrefab", new[] { typeof(string) })
            .Invoke(null, new object[] { "fenvalio.lostandfound.Furniture.v2" });
        // Every client computes this hash from the same string, so they all give the prefab the
        // same GlobalObjectIdHash. Netcode needs matching hashes to pair spawns across peers.
        PrefabHash = StablePrefabHash("fenvalio.lostandfound.Furniture.v2");
        typeof(NetworkObject).GetField("GlobalObjectIdHash", ReflectionBindingFlags.Instance | ReflectionBindingFlags.NonPublic | ReflectionBindingFlags.Public)
            .SetValue(Prefab.GetComponent<NetworkObject>(), PrefabHash);
        // Putting the object on the ship-object layer with this tag is what lets the ship's
        // placement system handle it. The method stops with an exception rather than using a wrong
        // layer.
        var shipLayer = LayerMask.NameToLayer("PlaceableShipObjects");
        if (shipLayer < 0) throw new InvalidOperationException("Missing native PlaceableShipObjects layer.");
        Prefab.layer = shipLayer;
        Prefab.tag = "PlaceableObject";
        var prefabAudio = Prefab.AddComponent<AudioSource>();
        prefabAudio.playOnAwake = false; prefabAudio.spatialBlend = 1f;
        prefabAudio.rolloffMode = AudioRolloffMode.Linear; prefabAudio.minDistance = 1f; prefabAudio.maxDistance = 12f;
        var attachment = Prefab.AddComponent<AutoParentToShip>();
        var placeable = Prefab.AddComponent<PlaceableShipObject>();
        var collider = Prefab.AddComponent<BoxCollider>();
        // The placement collider is slightly larger than the scaled cube mesh (.55 × .77 × .55).
        // Half of its 0.78 height matches the 0.39 yOffset, so the base sits on the surface.
        collider.size = new Vector3(0.58f, 0.78f, 0.58f);
        // A stock cube is copied only to borrow its mesh and material. Its mesh is duplicated
        // before the vertices are scaled, so the shared primitive mesh stays unchanged.
        var native = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var mesh = UnityEngine.Object.Instantiate(native.GetComponent<MeshFilter>().sharedMesh);
        var vertices = mesh.vertices;
        for (var index = 0; index < vertices.Length; index++) vertices[index] = Vector3.Scale(vertices[index], new Vector3(.55f, .77f, .55f));
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        var filter = Prefab.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = Prefab.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = native.GetComponent<MeshRenderer>().sharedMaterial;
        UnityEngine.Object.Destroy(native);
        // This hidden renderer only supplies mainMesh for placement previews. The visible can is
        // built separately by BinModel.
        renderer.enabled = false;
        placeable.parentObject = attachment;
        placeable.mainMesh = filter;
        placeable.mainTransform = Prefab.transform;
        placeable.placeObjectCollider = collider;
        placeable.yOffset = 0.39f;
        placeable.AllowPlacementOnCounters = true;
        placeable.AllowPlacementOnWalls = false;
        placeable.overrideWallOffset = true;
        placeable.wallOffset = 0.18f;
        Prefab.AddComponent<FurnitureMarker>();
        // This child carries the E-press trigger that BinModel later finds with
        // GetComponentInChildren. It falls back to layer 9 if the named layer does not exist.
        var child = new GameObject("Empty bin interaction");
        child.transform.SetParent(Prefab.transform, false);
        var interactableLayer = LayerMask.NameToLayer("InteractableObject");
        child.layer = interactableLayer >= 0 ? interactableLayer : 9;
        child.tag = "InteractTrigger";
        child.AddComponent<BinMarker>();
        child.AddComponent<BoxCollider>().size = new Vector3(.56f, .76f, .56f);
        var trigger = child.AddComponent<InteractTrigger>();
        // Every event field gets an empty instance, so the trigger's invoke calls find no null
        // events.
        trigger.onInteract = new InteractEvent(); trigger.onInteractEarly = new InteractEvent(); trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent(); trigger.onCancelAnimation = new InteractEvent(); trigger.holdingInteractEvent = new InteractEventFloat();
        // Interaction stays off until BinModel.SetReady(true).
        trigger.interactable = false;
        Item = new UnlockableItem { unlockableName = UnlockableName, prefabObject = Prefab, unlockableType = 1,
            IsPlaceable = true, canBeStored = true, maxNumber = 1, alreadyUnlocked = false,
            spawnPrefab = true,
            alwaysInStock = true };
        // Single throws unless exactly one public static overload takes (UnlockableItem, int,
        // enum). The enum type is read from that overload, so the "ShipUpgrade" value is parsed
        // without referencing the type at compile time. The int argument, 200, is the shop price.
        var shopMethod = lethalLib.GetType("LethalLib.Modules.Unlockables").GetMethods(ReflectionBindingFlags.Public | ReflectionBindingFlags.Static)
            .Single(m => m.Name == "RegisterUnlockable" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(UnlockableItem)
                         && m.GetParameters()[1].ParameterType == typeof(int));
        var mode = shopMethod.GetParameters()[2].ParameterType;
        shopMethod.Invoke(null, new object[] { Item, 200, Enum.Parse(mode, "ShipUpgrade") });
    }
    /// <summary>
    /// Calls ResolveItem first, so the flags are read from the live list entry rather than the
    /// object built in Register.
    /// </summary>
    internal static bool IsOwned => ResolveItem() >= 0 && (Item.hasBeenUnlockedByPlayer || Item.alreadyUnlocked);
    /// <summary>
    /// Does nothing until the round exists and the item appears in the unlockables list. It can be
    /// called again to refresh the index.
    /// </summary>
    internal static void Configure()
    {
        var round = StartOfRound.Instance;
        if (!round || !Prefab) return;
        var id = ResolveItem();
        if (id < 0) return;
        var placeable = Prefab.GetComponent<PlaceableShipObject>();
        var attachment = Prefab.GetComponent<AutoParentToShip>();
        placeable.unlockableID = attachment.unlockableID = id;
        // Borrows the placement sound from the first found ship object that is not this furniture.
        foreach (var installed in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
            if (installed && installed.placeObjectSFX && !installed.GetComponent<FurnitureMarker>()) { placeable.placeObjectSFX = installed.placeObjectSFX; break; }
        attachment.overrideOffset = true;
        // The spawn point is stored relative to the elevator, so the default position moves with
        // the ship.
        attachment.positionOffset = round.elevatorTransform.InverseTransformPoint(DefaultPosition());
        attachment.rotationOffset = round.elevatorTransform.eulerAngles;
    }
    /// <summary>
    /// Casts down from the centre of the ship's inner room, through the room height plus 5 m,
    /// against the Room and Colliders layers and ignoring triggers. It returns the floor hit raised
    /// 0.4 m. If nothing is hit, it uses bounds.min.y + 0.4 below the centre.
    /// </summary>
    internal static Vector3 DefaultPosition()
    {
        var bounds = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        var start = bounds.center;
        if (Physics.Raycast(start, Vector3.down, out var hit, bounds.size.y + 5f,
            LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * .4f;
        return new Vector3(start.x, bounds.min.y + .4f, start.z);
    }
    /// <summary>
    /// 32-bit FNV-1a run over the string's UTF-16 chars. The hash starts at the offset basis, and
    /// for each char it XORs the char in and multiplies by the FNV prime, wrapping modulo 2^32.
    /// </summary>
    internal static uint StablePrefabHash(string name)
    {
        var hash = 0x811c9dc5u;
        foreach (var character in name)
            hash = (hash ^ character) * 0x01000193u;
        return hash;
    }
    /// <summary>
    /// Returns the ordinal name match's index in unlockablesList, or -1 when there is no round, no
    /// list or no match. On a match it also replaces Item with the list's instance.
    /// </summary>
    internal static int ResolveItem()
    {
        var round = StartOfRound.Instance;
        if (!round || !round.unlockablesList) return -1;
        var id = round.unlockablesList.unlockables.FindIndex(item => item != null && string.Equals(item.unlockableName, UnlockableName, StringComparison.Ordinal));
        if (id >= 0) Item = round.unlockablesList.unlockables[id];
        return id;
    }
    /// <summary>
    /// Writes the resolved index into both the placement component and the ship-parent component of
    /// a spawned copy. With register true, it also records the copy as the ship's spawned instance
    /// for that index.
    /// </summary>
    internal static bool BindReplica(FurnitureMarker marker, bool register = true)
    {
        var id = ResolveItem();
        if (id < 0) return false;
        var placeable = marker.GetComponent<PlaceableShipObject>();
        var attachment = marker.GetComponent<AutoParentToShip>();
        placeable.unlockableID = attachment.unlockableID = id;
        placeable.parentObject = attachment;
        var round = StartOfRound.Instance;
        if (register && round.SpawnedShipUnlockables != null) round.SpawnedShipUnlockables[id] = marker.gameObject;
        return true;
    }
    /// <summary>
    /// With an id, only that exact spawned object is accepted. Without one, it returns the first
    /// spawned object that has a marker and can be bound. Each match is bound as a side effect.
    /// </summary>
    internal static FurnitureMarker Find(ulong? networkId = null)
    {
        var manager = NetworkManager.Singleton;
        if (!manager || manager.SpawnManager == null || ResolveItem() < 0) return null;
        if (networkId.HasValue)
        {
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkId.Value, out var exact)) return null;
            var exactMarker = exact.GetComponent<FurnitureMarker>();
            return exactMarker && BindReplica(exactMarker) ? exactMarker : null;
        }
        foreach (var spawned in manager.SpawnManager.SpawnedObjects.Values)
            if (spawned && spawned.IsSpawned)
            {
                var marker = spawned.GetComponent<FurnitureMarker>();
                if (marker && BindReplica(marker)) return marker;
            }
        return null;
    }
}

public sealed class FurnitureMarker : MonoBehaviour { }

/// <summary>
/// Runs before AutoParentToShip.Awake, so a network-spawned copy has its unlockable index before
/// Awake runs. register is false here, and Find registers the copy when it looks it up.
/// </summary>
[HarmonyPatch(typeof(AutoParentToShip), "Awake")]
internal static class FurnitureAwakePatch {
    [HarmonyPrefix]
    static void Prefix(AutoParentToShip __instance)
    {
        var marker = __instance.GetComponent<FurnitureMarker>();
        if (marker) Furniture.BindReplica(marker, register: false);
    }
}

/// <summary>
/// Cycle-safe walks over id graphs supplied through callbacks.
/// </summary>
internal static class InventoryTraversal {
    /// <summary>
    /// Depth-first walk that returns every reached id. An item whose id is null is skipped along
    /// with its children, and an id seen before is not expanded again. For example, roots [A=1],
    /// with A→B=2 and B→A, gives {1, 2}.
    /// </summary>
    internal static System.Collections.Generic.HashSet<ulong> Expand<T>(System.Collections.Generic.IEnumerable<T> roots,
        Func<T, ulong?> identity, Func<T, System.Collections.Generic.IEnumerable<T>> children)
    {
        var visited = new System.Collections.Generic.HashSet<ulong>();
        var pending = new System.Collections.Generic.Stack<T>(roots);
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            var id = identity(item);
            if (!id.HasValue || !visited.Add(id.Value)) continue;
            foreach (var child in children(item)) pending.Push(child);
        }
        return visited;
    }
    /// <summary>
    /// Counts parent steps until a null parent or a repeated id. For 5→3→1→null the result is 2.
    /// For the cycle 1→2→1 it is also 2, because the walk stops when 1 comes back.
    /// </summary>
    internal static int Depth(ulong id, Func<ulong, ulong?> parent)
    {
        var seen = new System.Collections.Generic.HashSet<ulong>();
        var depth = 0;
        while (seen.Add(id))
        {
            var next = parent(id);
            if (!next.HasValue) break;
            depth++;
            id = next.Value;
        }
        return depth;
    }
    /// <summary>
    /// The starting id is never passed to allowed, and only its ancestors are tested. The result is
    /// false on the first disallowed ancestor or on a cycle, and true when a null parent is
    /// reached.
    /// </summary>
    internal static bool AncestorsAllowed(ulong id, Func<ulong, ulong?> parent, Func<ulong, bool> allowed)
    {
        var seen = new System.Collections.Generic.HashSet<ulong> { id };
        while (true)
        {
            var next = parent(id);
            if (!next.HasValue) return true;
            id = next.Value;
            if (!seen.Add(id) || !allowed(id)) return false;
        }
    }
}

/// <summary>
/// Owns a visible model under the furniture and every material it creates. Dispose releases both.
/// </summary>
internal sealed class BinModel : IDisposable {
    internal readonly GameObject Root;
    private readonly InteractTrigger trigger;
    private Material lampMaterial;
    private Light lamp;
    /// <summary>
    /// A fixed local point converted to world space, so it follows the placed can.
    /// </summary>
    internal Vector3 OutletPosition => Root.transform.TransformPoint(new Vector3(0f, -.15f, -.57f));

    /// <summary>
    /// Materials created here are tracked, because Destroy(Root) does not free them.
    /// </summary>
    private readonly System.Collections.Generic.List<Material> materials = new();

    /// <summary>
    /// Needs the furniture's InteractTrigger child from Register. If any step fails, the catch
    /// disposes of the partial model and rethrows.
    /// </summary>
    internal BinModel(Terminal terminal, Transform furniture)
    {
        Root = new GameObject("Lost and Found trash can");
        Root.transform.SetParent(furniture, worldPositionStays: false);
        trigger = furniture.GetComponentInChildren<InteractTrigger>(includeInactive: true);
        try
        {
        var body = Mat(new Color(.25f, .30f, .32f));
        var dark = Mat(new Color(.035f, .045f, .05f));
        var lid = Mat(new Color(.95f, .65f, .12f));
        Part("Can", PrimitiveType.Cylinder, new Vector3(0, -.025f, 0), new Vector3(.5f, .33f, .5f), body);
        Part("Bottom rim", PrimitiveType.Cylinder, new Vector3(0, -.35f, 0), new Vector3(.54f, .025f, .54f), dark);
        Part("Lid", PrimitiveType.Cylinder, new Vector3(0, .315f, 0), new Vector3(.56f, .035f, .56f), lid);
        Part("Lid handle", PrimitiveType.Cube, new Vector3(0, .375f, 0), new Vector3(.16f,.04f,.05f), dark);
        Part("Indicator base", PrimitiveType.Cylinder, new Vector3(.17f,.363f,.04f), new Vector3(.075f,.012f,.075f), dark);
        var lampShader = Shader.Find("HDRP/Unlit");
        // Mat already adds its material to the list, so only the unlit shader's material is added
        // on the next line, and nothing is added twice.
        lampMaterial = lampShader ? new Material(lampShader) : Mat(Color.black);
        if (lampShader) materials.Add(lampMaterial);
        var lampPart = Part("Recovery ready lamp", PrimitiveType.Cylinder, new Vector3(.17f,.398f,.04f), new Vector3(.055f,.022f,.055f), lampMaterial);
        lamp = lampPart.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = new Color(1f,.65f,.08f);
        lamp.range = .65f;
        lamp.intensity = 2f;
        lamp.shadows = LightShadows.None;
        // Runs after lamp exists, because SetContentsReady writes to both the material and the
        // light.
        SetContentsReady(false);
        for (var index = 0; index < 12; index++)
        {
            // Twelve ribs at π/6 (30°) steps on a 0.246 radius, just inside the can's 0.25 radius.
            var angle = index * Mathf.PI / 6f;
            Part("Can rib", PrimitiveType.Cube, new Vector3(Mathf.Sin(angle)*.246f, -.035f, Mathf.Cos(angle)*.246f), new Vector3(.018f,.55f,.018f), dark);
        }
        Part("Pedal", PrimitiveType.Cube, new Vector3(0f,-.34f,-.29f), new Vector3(.18f,.025f,.16f), lid);
        trigger.hoverTip = "Empty Lost and Found : [E]";
        trigger.disabledHoverTip = "Lost and Found unavailable";
        trigger.oneHandedItemAllowed = trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false; trigger.interactCooldown = true; trigger.cooldownTime = 2f;
        // Copies the first hover icon found on another trigger under the terminal, and uses it for
        // both the enabled and the disabled state.
        foreach (var source in terminal.GetComponentsInChildren<InteractTrigger>(true))
            if (source != trigger && source.hoverIcon)
            {
                trigger.hoverIcon = source.hoverIcon;
                trigger.disabledHoverIcon = source.hoverIcon;
                break;
            }
        }
        catch { Dispose(); throw; }
    }
    private Material Mat(Color color)
    {
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
        if (!shader) throw new InvalidOperationException("Cannot find ship model shader.");
        var material = new Material(shader); material.SetColor("_BaseColor", color);
        if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .6f);
        materials.Add(material);
        return material;
    }
    private GameObject Part(string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
    {
        var part = GameObject.CreatePrimitive(type);
        part.name = name;
        part.transform.SetParent(Root.transform, worldPositionStays: false);
        part.transform.localPosition = position; part.transform.localScale = scale;
        // The collider is disabled at once because Destroy only takes effect at the end of the
        // frame. This keeps the parts out of the furniture's own placement and interaction
        // colliders.
        var collider = part.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider);
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }
    internal void SetContentsReady(bool hasContents)
    {
        // ContentsIndicator decides from the contents flag and unscaled time whether the lamp is
        // lit right now. A lit lamp gets the amber colour times 3 and the light on. An unlit one
        // gets a dim brown with no emission.
        var on = ContentsIndicator.IsLit(hasContents, Time.unscaledTime);
        var color = on ? new Color(1f,.65f,.08f) * 3f : new Color(.055f,.035f,.01f);
        foreach (var property in new[] { "_BaseColor", "_UnlitColor", "_Color" }) if (lampMaterial.HasProperty(property)) lampMaterial.SetColor(property, color);
        if (lampMaterial.HasProperty("_EmissiveColor")) lampMaterial.SetColor("_EmissiveColor", on ? color : Color.black);
        if (lampMaterial.HasProperty("_EmissiveExposureWeight")) lampMaterial.SetFloat("_EmissiveExposureWeight", 0f);
        lamp.enabled = on;
    }
    /// <summary>
    /// When not ready, the disabled tip tells players to wait for the ship to stop moving.
    /// </summary>
    internal void SetReady(bool ready) {
        trigger.interactable = ready;
        trigger.disabledHoverTip = ready ? "Lost and Found unavailable"
            : "Wait until the ship stops moving";
    }
    public void Dispose()
    {
        // Turns interaction off before destroying the model, so the surviving trigger cannot be
        // used without a model.
        if (trigger) trigger.interactable = false;
        if (Root) UnityEngine.Object.Destroy(Root);
        foreach (var material in materials) if (material) UnityEngine.Object.Destroy(material);
        materials.Clear();
    }
}
