/*
 * Adds a buyable ship furniture bin that gives back items that dead players dropped. The host
 * decides the rules, and each client copies the host's state. Tick is polled over and over: it
 * attaches named-message handlers to whichever NetworkManager is listening, runs recovery work,
 * and every 0.25 s either tells clients the host's settings or sends a protocol hello to the host.
 * A Harmony prefix sends bin interactions to Interact, and the host checks each empty request
 * before it empties the bin and broadcasts a sound message. Detach resets all per-session state
 * whenever the network stops or is replaced.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LostAndFound;

/// <summary>
/// Plugin entry point: it owns the config, the network handshake, the bin model and the checks on
/// each request to empty the bin.
/// </summary>
[BepInPlugin(Id, "Lost and Found", Version)]
[BepInDependency("evaisa.lethallib", "1.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used as the Harmony id and as the prefix of every named-message channel, so handlers here
    /// only receive messages sent under the same names.
    /// </summary>
    public const string Id = "fenvalio." + "lost" + "and" + "found";
    public const string Version = "0.2.7";
    /// <summary>
    /// The four channel names below are registered in Tick and unregistered in Detach, and the two
    /// lists must stay in step.
    /// </summary>
    private const string Hello = Id + ".hello.v5";
    private const string Settings = Id + ".settings.v5";
    private const string Dispense = Id + "." + "dis" + "p" + "ense.v1";
    private const string EmptySound = Id + ".empty-sound.v2";
    internal static Plugin Instance;
    private ConfigEntry<bool> enabledConfig;
    private ConfigEntry<int> priceConfig;
    private ConfigEntry<int> feeConfig;
    private ConfigEntry<bool> weaponsConfig;
    /// <summary>
    /// hostPrice starts at the config default, and a client replaces it with the price from the
    /// host's snapshot. On the host, hostFee is recomputed on every throttled pass.
    /// </summary>
    private int hostPrice = 200, hostFee;
    /// <summary>
    /// These are null until the first broadcast, so the first host pass always differs from them
    /// and sends state to every client. Detach sets them back to null so a new session announces
    /// again.
    /// </summary>
    private int? announcedPrice, announcedFeePercent, announcedFee;
    private float nextUse;
    /// <summary>
    /// One cooldown for everyone, stored in nextUse. RequestGate adds its own check per sender on
    /// top of it.
    /// </summary>
    internal const float SecondsBetweenUses = 2f;
    private NetworkManager network;
    private Terminal terminal;
    private BinModel model;
    private FurnitureMarker furniture, positionedFurniture;
    /// <summary>
    /// False when no round exists; otherwise ShipMotionGate decides from the round's phase,
    /// landing, leaving and travel flags.
    /// </summary>
    internal bool CanEmptyBin
    {
        get
        {
            StartOfRound round = StartOfRound.Instance;
            return round && shipMotion.CanEmpty(round.inShipPhase, round.shipHasLanded, round.shipIsLeaving, round.travellingToNewLevel);
        }
    }
    internal void BeginLanding() => shipMotion.BeginLanding();
    internal void BeginTakeoff() => shipMotion.BeginTakeoff();
    private readonly ShipMotionGate shipMotion = new();
    /// <summary>
    /// Needs both the host toggle and ownership of the furniture unlockable.
    /// </summary>
    internal bool RecoveryEnabled => enabledConfig.Value && Furniture.IsOwned;
    /// <summary>
    /// Read through RecoveryFee.Clamp each time, so fees and the byte sent in the snapshot use the
    /// clamped value.
    /// </summary>
    private int FeePercent { get => RecoveryFee.Clamp(feeConfig.Value); }
    internal bool RecoverWeapons { get => weaponsConfig.Value; }
    private Harmony harmony;
    private bool attached, haveSettings, activeEnabled;
    private float nextUpdate, nextHello;
    /// <summary>
    /// Null means "not applied yet", so colliders are switched on the next pass after the furniture
    /// object changes.
    /// </summary>
    private bool? collidersEnabled;
    private bool hostHasFurniture, hostHasContents;
    private bool? announcedContents;
    private ulong hostFurnitureId;
    private Vector3 hostPositionOffset, hostRotationOffset;
    /// <summary>
    /// Set by ReceiveSettings when the host's placement differs from the last one. It stays set
    /// until Tick can apply the placement outside build mode.
    /// </summary>
    private bool applyHostPlacement;
    private float nextDiagnostic;
    /// <summary>
    /// A wait reason is logged at once when it changes, and otherwise at most once every 20 s.
    /// </summary>
    private string lastWaitReason = "";
    /// <summary>
    /// Goes up by one on each local Interact and is sent with the request, so the host's
    /// RequestGate can tell each press from a sender apart.
    /// </summary>
    private uint localSequence;
    private readonly RequestGate requests = new();
    /// <summary>
    /// Clients whose hello carried a matching protocol. The first hello from a client also makes
    /// the host send it the pending recovery data.
    /// </summary>
    private readonly HashSet<ulong> handshakePeers = new();
    /// <summary>
    /// After BinModel construction throws, no new model is built until this time, 10 s later.
    /// </summary>
    private float nextModelAttempt;
    internal RecoveryService Recovery;

    private void Awake()
    {
        Instance = this;
        BinAudio.Load();
        // Every setting is marked "Host": clients take price, fee and the enabled state from the
        // host snapshot, not from their own config.
        enabledConfig = Config.Bind("Recovery", "Enabled", true, "Host: enable the Lost and Found bin.");
        priceConfig = Config.Bind("Store", "BinPrice", 200, new ConfigDescription(
            "Host: purchase price of the Lost and Found bin in credits.", new AcceptableValueRange<int>(100, 1000)));
        feeConfig = Config.Bind("Recovery", "RecoveryFeePercent", 0, new ConfigDescription(
            "Host: percentage of each recovered item's store price charged to the group's credits when the bin is emptied. 0 = free (off).",
            new AcceptableValueRange<int>(0, RecoveryFee.MaxPercent)));
        weaponsConfig = Config.Bind("Recovery", "RecoverWeapons", true,
            "Host: also recover shotguns (with loaded shells), shotgun shells and kitchen knives dropped by dead players.");
        // Binding and then removing the retired key drops it, so the Save that follows writes the
        // file without it. The delay is now the SecondsBetweenUses constant.
        var legacyDelay = new ConfigDefinition("Recovery", "SecondsBetweenUses");
        Config.Bind(legacyDelay, 2f);
        Config.Remove(legacyDelay);
        Config.Save();
        Recovery = new RecoveryService(this);
        // Registers the furniture at the price from load time. Tick later pushes the current price
        // into the terminal through ApplyPrice.
        Furniture.Register(priceConfig.Value);
        Logger.LogInfo($"Registered Lost and Found network prefab hash={Furniture.PrefabHash}.");
        harmony = new Harmony(Id);
        harmony.PatchAll();
        // Hidden, unsaved and DontDestroyOnLoad, so the runner survives scene changes for the
        // whole game session.
        var runner = new GameObject("LostAndFound.Runner") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();
        Logger.LogInfo($"Lost and Found {Version} loaded. Install on host AND all clients, with LethalLib.");
    }

    internal void Tick()
    {
        var active = NetworkManager.Singleton;
        // Detaches if the manager was replaced, destroyed or stopped listening. For example,
        // leaving a lobby makes IsListening false, and all session state is cleared before the
        // next one.
        if (network is not null && (active != network || !active || !active.IsListening)) Detach();
        if (!active || !active.IsListening || active.CustomMessagingManager == null) return;
        // Registration happens once per attached manager. Setting nextHello and nextUpdate to zero
        // makes the first throttled pass run at once.
        if (!attached)
        {
            network = active;
            active.CustomMessagingManager.RegisterNamedMessageHandler(EmptySound, ReceiveEmptySound);
            active.CustomMessagingManager.RegisterNamedMessageHandler(Hello, ReceiveHello);
            active.CustomMessagingManager.RegisterNamedMessageHandler(Settings, ReceiveSettings);
            active.CustomMessagingManager.RegisterNamedMessageHandler(Dispense, ReceiveDispense);
            Recovery.Attach(active);
            active.OnClientDisconnectCallback += Disconnected;
            active.OnClientConnectedCallback += Connected;
            attached = true;
            nextHello = nextUpdate = 0;
        }

        Recovery.Observe();
        Recovery.CollectLateDeaths();
        Recovery.ApplyPending();
        if (model != null && model.Root) model.Animate(Time.unscaledDeltaTime);

        // Observe, late-death collection, ApplyPending and animation run every frame. The rest runs
        // at most every 0.25 s.
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + .25f;
        // The host sends state to remote clients only when contents, price, fee percent or
        // computed fee changed. A fee percent going from 0 to 10 gives one broadcast, not one
        // every 0.25 s.
        if (active.IsServer)
        {
            activeEnabled = enabledConfig.Value;
            haveSettings = true;
            Recovery.EnsureLoaded();
            hostFee = Recovery.Fee(FeePercent);
            if (announcedContents != Recovery.HasContents || announcedPrice != priceConfig.Value ||
                announcedFeePercent != FeePercent || announcedFee != hostFee)
            {
                announcedContents = Recovery.HasContents;
                announcedPrice = priceConfig.Value;
                announcedFeePercent = FeePercent;
                announcedFee = hostFee;
                foreach (var client in active.ConnectedClientsIds)
                    if (client != active.LocalClientId) SendState(client);
            }
        }
        else if (active.IsConnectedClient && Time.unscaledTime >= nextHello)
        {
            nextHello = Time.unscaledTime + 2f;
            using var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            int protocol = DispenserSnapshot.Protocol;
            writer.WriteValueSafe(in protocol);
            active.CustomMessagingManager.SendNamedMessage(Hello, NetworkManager.ServerClientId, writer);
        }
        if (!terminal) terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // A client sets the terminal price only after a snapshot has arrived, and then uses the
        // host's price.
        if (terminal && haveSettings) Furniture.ApplyPrice(terminal, active.IsServer ? priceConfig.Value : hostPrice);

        // The host looks for any placed bin. A client looks only for the object id the host
        // announced, and only after the host says one is deployed.
        var found = active.IsServer ? Furniture.Find(null) : haveSettings && hostHasFurniture ? Furniture.Find(hostFurnitureId) : null;
        // A different furniture object needs a new model and a fresh collider pass.
        if (found != furniture)
        {
            DestroyModel(); furniture = found; collidersEnabled = null;
        }
        // BindReplica must succeed first. If the local player is placing this object in build
        // mode, the placement waits, because applyHostPlacement stays set for the next pass.
        if (!active.IsServer && found && applyHostPlacement && Furniture.BindReplica(found, true))
        {
            var target = found.GetComponent<PlaceableShipObject>();
            var build = ShipBuildModeManager.Instance;
            if (!(build && build.InBuildMode && Traverse.Create(build).Field("placingObject").GetValue() == target))
            {
                var placement = found.GetComponent<AutoParentToShip>();
                placement.overrideOffset = true; placement.disableObject = false;
                placement.positionOffset = hostPositionOffset; placement.rotationOffset = hostRotationOffset;
                placement.MoveToOffset();
                if (!found.gameObject.activeSelf) found.gameObject.SetActive(true);
                Furniture.Item.inStorage = false;
                applyHostPlacement = false;
            }
        }
        // Logs which handshake step a client is stuck on: missing settings, no bin on the host, or
        // the network object not yet spawned here.
        if (!active.IsServer && (!haveSettings || !hostHasFurniture || !furniture))
        {
            var diagnostic = !haveSettings ? $"waiting for host handshake (confirm every player uses {Version})"
                : !hostHasFurniture ? "host reports no deployed Lost and Found"
                : $"waiting for network object {hostFurnitureId}; check matching mods/dependencies and prefab registration";
            if (Time.unscaledTime >= nextDiagnostic || diagnostic != lastWaitReason)
            {
                Logger.LogWarning("Lost and Found client: " + diagnostic);
                nextDiagnostic = Time.unscaledTime + 20f;
                lastWaitReason = diagnostic;
            }
        }
        // While the host reports a deployed bin, the client's copy is kept out of storage.
        if (!active.IsServer && furniture && hostHasFurniture) Furniture.Item.inStorage = false;

        // The host needs the bin out of storage; a client trusts the host's availability flag.
        // With no settings the bin is always disabled.
        bool enabled = haveSettings && activeEnabled && (active.IsServer ? !Furniture.Item.inStorage : hostHasFurniture);
        if (furniture && collidersEnabled != enabled)
        {
            // The true argument includes inactive children, so hidden colliders change too and are
            // right when they become active.
            var colliders = furniture.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; ++index) colliders[index].enabled = enabled;
            collidersEnabled = enabled;
        }
        if (!enabled || !terminal || !furniture) { DestroyModel(); return; }

        if (model == null || !model.Root)
        {
            if (Time.unscaledTime < nextModelAttempt) return;
            try
            {
                model = new BinModel(terminal, furniture.transform);
                Logger.LogInfo($"Created movable ship Lost and Found bin on {(active.IsServer ? "host" : "client")}, object={furniture.GetComponent<NetworkObject>().NetworkObjectId}, unlockable={Furniture.ResolveItem()}.");
            }
            catch (Exception error)
            {
                nextModelAttempt = Time.unscaledTime + 10f;
                Logger.LogError("Could not build Lost and Found; will retry in 10 seconds: " + error);
                return;
            }
        }

        // Runs once per furniture object on the host. It centres the bin when this save has no
        // placement flag or the bin was never moved. On a new save the bin is centred and the flag
        // stored; later loads keep a moved bin where it is.
        if (active.IsServer && positionedFurniture != furniture && ShipBuildModeManager.Instance &&
            GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController)
        {
            string save = GameNetworkManager.Instance.currentSaveFileName;
            if (!ES3.Load("LostAndFound.CenteredPlacementV1", save, false) || !Furniture.Item.hasBeenMoved)
            {
                var netObject = furniture.GetComponent<NetworkObject>();
                var position = Furniture.DefaultPosition();
                var euler = StartOfRound.Instance.elevatorTransform.eulerAngles;
                var body = furniture.GetComponent<PlaceableShipObject>();
                ShipBuildModeManager.Instance.PlaceShipObject(position, euler, body, false);
                // Places the bin locally and through the server RPC, so clients get the same
                // position.
                ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(position, euler, new NetworkObjectReference(netObject), (int)GameNetworkManager.Instance.localPlayerController.playerClientId);
                ES3.Save("LostAndFound.CenteredPlacementV1", true, save);
                Logger.LogInfo("Placed Lost and Found bin in the centre of the ship; subsequent furniture moves are preserved.");
            }
            positionedFurniture = furniture;
        }
        // Model state is refreshed on each throttled pass. Clients show the host's contents flag
        // and fee; the host uses its own.
        model.SetReady(CanEmptyBin);
        model.SetContentsReady(active.IsServer ? Recovery.HasContents : hostHasContents);
        model.SetFee(hostFee, terminal.groupCredits);
    }

    internal void ConfigureFurniture() => Furniture.Configure();
    internal void LogInfo(string message) => Logger.LogInfo(message);
    internal void Error(string message, Exception error) => Logger.LogError(message + ": " + error);

    private void Connected(ulong client) { if (network && network.IsServer && client != network.LocalClientId) SendState(client); }
    /// <summary>
    /// Snapshot for one client. When no bin is available, position, rotation and NetworkId are sent
    /// as zero, and the fee is zero when the percent is zero.
    /// </summary>
    private void SendState(ulong client)
    {
        if (!network || !network.IsServer || !network.ConnectedClients.ContainsKey(client)) return;
        var placed = Furniture.Find(null);
        bool available = placed && !Furniture.Item.inStorage;
        var placement = available ? placed.GetComponent<AutoParentToShip>() : null;
        var position = placement ? placement.positionOffset : Vector3.zero;
        var rotation = placement ? placement.rotationOffset : Vector3.zero;
        var bytes = new DispenserSnapshot {
            Enabled = enabledConfig.Value, Available = available, HasContents = Recovery.HasContents,
            Price = priceConfig.Value, FeePercent = (byte)FeePercent,
            Fee = FeePercent > 0 ? Recovery.Fee(FeePercent) : 0,
            NetworkId = available ? placed.GetComponent<NetworkObject>().NetworkObjectId : 0UL,
            X = position.x, Y = position.y, Z = position.z, Pitch = rotation.x, Yaw = rotation.y, Roll = rotation.z
        }.Encode();
        using var writer = new FastBufferWriter(DispenserSnapshot.Size, Unity.Collections.Allocator.Temp);
        writer.WriteBytesSafe(bytes);
        network.CustomMessagingManager.SendNamedMessage(Settings, client, writer);
    }

    /// <summary>
    /// A hello with a different protocol is ignored without a reply, so that client stays in its
    /// "waiting for host handshake" state.
    /// </summary>
    private void ReceiveHello(ulong sender, FastBufferReader reader)
    {
        if (!network || !network.IsServer || !network.ConnectedClients.ContainsKey(sender) || !reader.TryBeginRead(4)) return;
        reader.ReadValueSafe(out int protocol);
        if (protocol == DispenserSnapshot.Protocol)
        {
            bool first = handshakePeers.Add(sender);
            if (first) Logger.LogInfo($"Client {sender} acknowledged Lost and Found protocol {protocol}.");
            SendState(sender);
            if (first) Recovery.SendPending(sender);
        }
    }

    /// <summary>
    /// Accepts only a snapshot from the server whose payload HasPayload and TryDecode accept;
    /// anything else leaves the current settings unchanged.
    /// </summary>
    private void ReceiveSettings(ulong sender, FastBufferReader reader)
    {
        const int bytes = DispenserSnapshot.Size;
        if (!network || network.IsServer || sender != NetworkManager.ServerClientId || !DispenserSnapshot.HasPayload(reader.Length, reader.Position) || !reader.TryBeginRead(bytes)) return;
        int messageLength = reader.Length, offset = reader.Position;
        var data = new byte[bytes];
        reader.ReadBytesSafe(ref data, bytes);
        if (!DispenserSnapshot.TryDecode(data, out DispenserSnapshot snapshot)) return;
        bool available = snapshot.Available;
        ulong netId = snapshot.NetworkId;
        var position = new Vector3(snapshot.X, snapshot.Y, snapshot.Z);
        var rotation = new Vector3(snapshot.Pitch, snapshot.Yaw, snapshot.Roll);
        if (!haveSettings) Logger.LogInfo($"Received Lost and Found host handshake: available={available}, object={netId}, frame={messageLength}, payloadOffset={offset}.");
        // This is computed before the fields are overwritten, so it compares the new snapshot with
        // the previous one. The first snapshot always counts as a change.
        bool placementChanged = !haveSettings || available != hostHasFurniture || netId != hostFurnitureId ||
                                position != hostPositionOffset || rotation != hostRotationOffset;
        activeEnabled = snapshot.Enabled; hostHasFurniture = available; hostHasContents = snapshot.HasContents;
        hostPrice = snapshot.Price; hostFee = snapshot.Fee;
        hostFurnitureId = netId; hostPositionOffset = position; hostRotationOffset = rotation;
        // OR-ing keeps an unapplied placement pending even if the next snapshot matches it.
        applyHostPlacement |= placementChanged;
        haveSettings = true;
    }

    /// <summary>
    /// The request must come from the locally owned player. The host runs it directly with its own
    /// client id, and a client sends only the sequence number.
    /// </summary>
    internal void Interact(PlayerControllerB player)
    {
        if (!network || !attached || !haveSettings || !activeEnabled || !player || !player.IsOwner) return;
        uint sequence = ++localSequence;
        if (network.IsServer) ExecuteDispense(network.LocalClientId, sequence);
        else if (network.IsConnectedClient)
        {
            using var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(in sequence);
            network.CustomMessagingManager.SendNamedMessage(Dispense, NetworkManager.ServerClientId, writer);
        }
    }

    private void ReceiveDispense(ulong sender, FastBufferReader reader)
    {
        if (!network || !network.IsServer || !reader.TryBeginRead(4)) return;
        reader.ReadValueSafe(out uint sequence);
        ExecuteDispense(sender, sequence);
    }

    /// <summary>
    /// The checks run from cheapest to most specific, and each rejection logs why, so a failed
    /// empty can be traced on the host.
    /// </summary>
    private void ExecuteDispense(ulong sender, uint sequence)
    {
        if (network && network.IsServer)
            Logger.LogInfo($"Empty request from client {sender}: enabled={enabledConfig.Value}, modelReady={model != null}, furnitureReady={(bool)furniture}, shipLeaving={(StartOfRound.Instance ? StartOfRound.Instance.shipIsLeaving.ToString() : "no round")}.");
        if (!network || !network.IsServer || !enabledConfig.Value || !network.ConnectedClients.ContainsKey(sender) || !StartOfRound.Instance || model == null || !model.Root || !furniture || Furniture.Item.inStorage || furniture.GetComponent<PlaceableShipObject>().inUse)
        {
            if (network && network.IsServer) Logger.LogInfo("Empty request rejected: disabled, missing furniture/model, stored, moving, or sender disconnected.");
            return;
        }
        PlayerControllerB player = null;
        foreach (var candidate in StartOfRound.Instance.allPlayerScripts)
            if (candidate && candidate.actualClientId == sender && candidate.isPlayerControlled) { player = candidate; break; }
        // 9f is the squared distance limit, 3 m. A player 2.5 m away gives 6.25 and passes; one
        // 3.2 m away gives 10.24 and is rejected.
        if (!player || player.isPlayerDead || !player.isInHangarShipRoom || (player.transform.position - model.Root.transform.position).sqrMagnitude > 9f)
        {
            Logger.LogInfo($"Empty request rejected: invalid player, dead, outside ship, or beyond 3m. playerFound={(bool)player}, dead={(player ? player.isPlayerDead.ToString() : "unknown")}, inShip={(player ? player.isInHangarShipRoom.ToString() : "unknown")}.");
            return;
        }
        if (!CanEmptyBin)
        {
            Logger.LogInfo("Empty request rejected: ship is landing, taking off, or travelling.");
            return;
        }
        // The shared cooldown is checked first, and TryAccept runs only after it passes.
        // Rejections here are silent, and only an accepted request moves nextUse forward.
        if (Time.unscaledTime < nextUse || !requests.TryAccept(sender, sequence, Time.unscaledTime, SecondsBetweenUses)) return;
        nextUse = Time.unscaledTime + SecondsBetweenUses;
        Recovery.Empty(model.OutletPosition, FeePercent);
    }

    /// <summary>
    /// Host only: plays the sound and animation locally, then sends one 13-byte message to each
    /// remote client: a kind byte plus three 4-byte floats.
    /// </summary>
    internal void PlayEmptySound(Vector3 position, bool empty = false)
    {
        if (!network || !network.IsServer) return;
        BinAudio.Play(position, empty);
        if (model != null && model.Root) model.PlayEmptyAnimation(empty);
        foreach (var client in network.ConnectedClientsIds)
        {
            if (client == network.LocalClientId) continue;
            using var writer = new FastBufferWriter(13, Unity.Collections.Allocator.Temp);
            byte kind = empty ? (byte)1 : (byte)0;
            writer.WriteValueSafe(in kind);
            writer.WriteValueSafe(in position.x);
            writer.WriteValueSafe(in position.y);
            writer.WriteValueSafe(in position.z);
            network.CustomMessagingManager.SendNamedMessage(EmptySound, client, writer);
        }
    }

    private void ReceiveEmptySound(ulong sender, FastBufferReader reader)
    {
        // Only an exact 13-byte payload from the server passes. Kinds other than 0 and 1, NaN and
        // infinite coordinates are dropped before anything plays.
        if (!network || network.IsServer || sender != NetworkManager.ServerClientId || reader.Length - reader.Position != 13 || !reader.TryBeginRead(13)) return;
        reader.ReadValueSafe(out byte kind);
        if (kind > 1) return;
        reader.ReadValueSafe(out float x); reader.ReadValueSafe(out float y); reader.ReadValueSafe(out float z);
        if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z)) return;
        BinAudio.Play(new Vector3(x, y, z), kind == 1);
        if (model != null && model.Root) model.PlayEmptyAnimation(kind == 1);
    }

    /// <summary>
    /// Forgets the client's request gate and handshake entries. If the local client itself
    /// disconnected, the whole session is torn down.
    /// </summary>
    private void Disconnected(ulong client) { requests.Remove(client); handshakePeers.Remove(client); if (network && client == network.LocalClientId) Detach(); }
    /// <summary>
    /// Only clients start the landing gate here.
    /// </summary>
    internal void ClientLanding() { if (network && !network.IsServer) shipMotion.BeginLanding(); }

    private void DestroyModel() { model?.Dispose(); model = null; }

    /// <summary>
    /// Handlers are unregistered only while the old manager still exists. Everything else is reset
    /// anyway, so the next Attach starts clean.
    /// </summary>
    private void Detach()
    {
        if (network)
        {
            network.OnClientDisconnectCallback -= Disconnected;
            network.OnClientConnectedCallback -= Connected;
            if (network.CustomMessagingManager != null)
            {
                network.CustomMessagingManager.UnregisterNamedMessageHandler(EmptySound);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Hello);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Settings);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Dispense);
            }
        }
        Recovery?.Detach();
        DestroyModel();
        furniture = positionedFurniture = null;
        collidersEnabled = null;
        network = null; terminal = null;
        activeEnabled = haveSettings = attached = false;
        shipMotion.Reset();
        nextUse = 0f;
        requests.Clear();
        handshakePeers.Clear();
        localSequence = 0;
        StopAllCoroutines();
        hostHasContents = false;
        announcedContents = null;
        announcedPrice = announcedFeePercent = announcedFee = null;
        // With no host snapshot, the price falls back to the local config, and the terminal price
        // is reset.
        hostFee = 0; hostPrice = priceConfig.Value;
        Furniture.ResetPrice();
        applyHostPlacement = hostHasFurniture = false;
        hostFurnitureId = 0;
        hostPositionOffset = hostRotationOffset = Vector3.zero;
        nextDiagnostic = 0f;
        lastWaitReason = "";
    }
}

/// <summary>
/// Empty tag: InteractTrigger objects that carry it are handled by InteractionPatch instead of the
/// game.
/// </summary>
public sealed class BinMarker : MonoBehaviour
{
}

/// <summary>
/// Runs first among prefixes. For a marked trigger it always skips the game's Interact, even when
/// the trigger is not interactable; other triggers are untouched.
/// </summary>
[HarmonyPatch(typeof(InteractTrigger), "Interact")]
internal static class InteractionPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(InteractTrigger __instance, Transform __0)
    {
        if (!__instance.GetComponent<BinMarker>()) return true;
        if (__instance.interactable && __0 && Plugin.Instance != null)
            Plugin.Instance.Interact(__0.GetComponent<PlayerControllerB>());
        return false;
    }
}

/// <summary>
/// After each Terminal Awake, the furniture unlockable is configured again for the new terminal.
/// </summary>
[HarmonyPatch(typeof(Terminal), "Awake")]
internal static class TerminalFurniturePatch
{
    [HarmonyPostfix]
    private static void Postfix(Terminal __instance) => Plugin.Instance.ConfigureFurniture();
}

/// <summary>
/// Maps each item id to the id of the player whose death claimed it.
/// </summary>
internal sealed class DeathClaims
{
    private readonly Dictionary<ulong, ulong> claims = new();
    /// <summary>
    /// A later death overwrites an earlier claim on the same item.
    /// </summary>
    internal void MarkDeath(ulong player, IEnumerable<ulong> items) { foreach (var item in items) claims[item] = player; }
    internal void Recovered(ulong item) => claims.Remove(item);
    /// <summary>
    /// Seeing the item with any living holder removes the claim, whatever the holder id.
    /// </summary>
    internal void ObserveLiving(ulong item, ulong holder) => claims.Remove(item);
    /// <summary>
    /// An item can be collected only if it is claimed, not held, and marked eligible by the caller.
    /// </summary>
    internal bool CanCollect(ulong item, bool held, bool eligible) => claims.ContainsKey(item) && !held && eligible;
    /// <summary>
    /// Copies the claims into an array, so callers can iterate it while they mark items recovered.
    /// </summary>
    internal KeyValuePair<ulong, ulong>[] Snapshot()
    {
        var result = new KeyValuePair<ulong, ulong>[claims.Count]; int index = 0;
        foreach (var claim in claims) result[index++] = claim;
        return result;
    }
    internal void Clear() => claims.Clear();
}
