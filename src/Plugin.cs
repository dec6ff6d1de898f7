/*
 * Runs the Lost and Found plugin: Awake binds config, registers the furniture prefab and applies
 * the Harmony patches, and Update polls NetworkManager.Singleton each frame. When a listening
 * manager appears, Update registers four named-message handlers and the connection callbacks, and
 * Detach undoes them and resets session state. The host pushes a DispenserSnapshot on connect, on
 * each hello and when its contents flag changes, and clients store it in the host fields. Bin
 * interactions reach Interact, travel to the host as a sequence number, and must pass
 * ExecuteDispense before Recovery.Empty runs.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LostAndFound {
[BepInPlugin(Id, "Lost and Found", "0.2.0")]
[BepInDependency("evaisa.lethallib", "1.2.0")]
public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "fenvalio.lostandfound";
    public const string Version = "0.2.0";
    /// <summary>
    /// Named-message channels. A message is delivered only when host and client register the same
    /// string.
    /// </summary>
    private const string Hello = Id + ".hello.v4", Settings = Id + ".settings.v4",
        Dispense = Id + ".dispense.v1", EmptySound = Id + ".empty-sound.v2";
    /// <summary>
    /// Set in Awake. The Harmony patches reach the plugin through this field.
    /// </summary>
    internal static Plugin Instance;
    ConfigEntry<bool> enabledConfig;
    /// <summary>
    /// Host-wide cooldown: the unscaled time before which any empty request is ignored. Detach
    /// resets it to zero.
    /// </summary>
    float nextUse;
    internal const float SecondsBetweenUses = 2f;
    readonly ShipMotionGate shipMotion = new ShipMotionGate();
    readonly RequestGate requests = new RequestGate();
    readonly HashSet<ulong> handshakePeers = new HashSet<ulong>();
    NetworkManager network; Terminal terminal; BinModel model;
    FurnitureMarker furniture, positionedFurniture;
    Harmony harmony;
    bool attached, haveSettings, activeEnabled;
    float nextUpdate, nextHello;
    /// <summary>
    /// Null means the collider state is unknown, which makes the next pass write every collider.
    /// </summary>
    bool? collidersEnabled;
    bool hostHasFurniture, hostHasContents;
    /// <summary>
    /// Last contents flag the host broadcast. Null after Detach, so a host's next throttled pass
    /// broadcasts.
    /// </summary>
    bool? announcedContents;
    ulong hostFurnitureId;
    Vector3 hostPositionOffset, hostRotationOffset;
    /// <summary>
    /// Set when a snapshot changes placement, and cleared once the offsets are applied outside
    /// build mode.
    /// </summary>
    bool applyHostPlacement;
    float nextDiagnostic;
    string lastWaitReason = "";
    /// <summary>
    /// Incremented for each local interaction and sent with every dispense request, which
    /// RequestGate.TryAccept receives with the sender.
    /// </summary>
    uint localSequence;
    float nextModelAttempt;
    internal RecoveryService Recovery;
    /// <summary>
    /// Reading this can clear the gate's landing or departing flag, because CanEmpty updates those
    /// flags as it checks.
    /// </summary>
    internal bool CanEmptyBin {
        get {
            StartOfRound round = StartOfRound.Instance;
            return round && shipMotion.CanEmpty(round.inShipPhase, round.shipHasLanded,
                round.shipIsLeaving, round.travellingToNewLevel);
        }
    }
    internal void BeginLanding() {
        shipMotion.BeginLanding();
    }
    internal void BeginTakeoff() {
        shipMotion.BeginTakeoff();
    }

    internal bool RecoveryEnabled {
        get { return enabledConfig.Value && Furniture.IsOwned; }
    }

    void Awake() {
        Instance = this;
        BinAudio.Load();
        enabledConfig = Config.Bind("Recovery", "Enabled", true, "Host: enable the Lost and Found bin.");
        // Binding the retired key and then removing it keeps it out of the file that Save writes.
        // The cooldown now comes from the constant.
        ConfigDefinition obsolete = new ConfigDefinition("Recovery", "SecondsBetweenUses");
        Config.Bind(obsolete, 2f);
        Config.Remove(obsolete);
        Config.Save();
        Recovery = new RecoveryService(this);
        Furniture.Register();
        Logger.LogInfo("Registered Lost and Found network prefab hash=" + Furniture.PrefabHash + ".");
        harmony = new Harmony(Id);
        harmony.PatchAll();
        Logger.LogInfo("Lost and Found " + Version + " loaded. Install on host AND all clients, with LethalLib.");
    }

    void Update() {
        NetworkManager active = NetworkManager.Singleton;
        // Detaches when the singleton is replaced, or when an attached manager is gone or no
        // longer listening. Handlers are registered again on the next pass that sees a listening
        // manager.
        if (active != network || attached && (!active || !active.IsListening)) Detach();
        if (!active || !active.IsListening || active.CustomMessagingManager == null) return;
        if (!attached) {
            network = active;
            active.CustomMessagingManager.RegisterNamedMessageHandler(EmptySound, ReceiveEmptySound);
            active.CustomMessagingManager.RegisterNamedMessageHandler(Hello, ReceiveHello);
            active.CustomMessagingManager.RegisterNamedMessageHandler(Settings, ReceiveSettings);
            active.CustomMessagingManager.RegisterNamedMessageHandler(Dispense, ReceiveDispense);
            Recovery.Attach(active);
            active.OnClientDisconnectCallback += Disconnected;
            active.OnClientConnectedCallback += Connected;
            // Zeroing both timers lets the throttled block run this same frame and sends a
            // client's first hello at once.
            attached = true; nextHello = nextUpdate = 0f;
        }
        Recovery.Observe();
        Recovery.ApplyPending();
        // Observe and ApplyPending run every frame, but the rest runs at most every 0.25 s: after
        // a pass at 10.0, a frame at 10.1 returns here.
        if (Time.unscaledTime < nextUpdate) return; nextUpdate = Time.unscaledTime + .25f;
        if (active.IsServer) {
            // The host is its own authority: it reads its own config and counts its settings as
            // present without a handshake.
            activeEnabled = enabledConfig.Value; haveSettings = true;
            Recovery.EnsureLoaded();
            // Only a change in the contents flag triggers a broadcast to remote clients. New
            // clients get their state through Connected and hello.
            if (announcedContents != Recovery.HasContents) {
                announcedContents = Recovery.HasContents;
                foreach (ulong id in active.ConnectedClientsIds) if (id != active.LocalClientId) SendState(id);
            }
        }
        else if (active.IsConnectedClient && Time.unscaledTime >= nextHello) {
            nextHello = Time.unscaledTime + 2f;
            // A hello carries only protocol number 4 as a 4-byte int and goes to id 0, the server,
            // which answers in ReceiveHello.
            using (FastBufferWriter write = new FastBufferWriter(4, Allocator.Temp)) {
                int version = 4; write.WriteValueSafe(in version);
                active.CustomMessagingManager.SendNamedMessage(Hello, 0UL, write);
            }
        }
        if (!terminal) terminal = FindObjectOfType<Terminal>();
        // The host finds its own furniture. A client looks up only the id the host reported, and
        // only after a snapshot arrives with furniture deployed.
        FurnitureMarker located = active.IsServer ? Furniture.Find() : haveSettings && hostHasFurniture ? Furniture.Find(hostFurnitureId) : null;
        // Different furniture makes the model built on the old transform invalid and forces the
        // colliders to be rewritten.
        if (located != furniture) { DestroyModel(); furniture = located; collidersEnabled = null; }
        if (!active.IsServer && furniture && applyHostPlacement && Furniture.BindReplica(furniture, true)) {
            PlaceableShipObject placeable = furniture.GetComponent<PlaceableShipObject>();
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            // Host offsets wait while this client is itself placing this object in build mode.
            // applyHostPlacement stays set, so the offsets apply once the move ends.
            if (!manager || !manager.InBuildMode ||
                AccessTools.Field(typeof(ShipBuildModeManager), "placingObject").GetValue(manager) != placeable) {
                AutoParentToShip parent = furniture.GetComponent<AutoParentToShip>();
                parent.overrideOffset = true; parent.disableObject = false;
                parent.positionOffset = hostPositionOffset; parent.rotationOffset = hostRotationOffset;
                parent.MoveToOffset();
                if (!furniture.gameObject.activeSelf) furniture.gameObject.SetActive(true);
                Furniture.Item.inStorage = false; applyHostPlacement = false;
            }
        }
        if (!active.IsServer) {
            if (!haveSettings || !hostHasFurniture || !furniture) {
                string reason = !haveSettings ? "waiting for host handshake (confirm every player uses 0.2.0)"
                    : !hostHasFurniture ? "host reports no deployed Lost and Found"
                    : "waiting for network object " + hostFurnitureId + "; check matching mods/dependencies and prefab registration";
                // Waiting reasons are logged at most every 20 seconds, or at once when the reason
                // changes.
                if (Time.unscaledTime >= nextDiagnostic || reason != lastWaitReason) {
                    Logger.LogWarning("Lost and Found client: " + reason);
                    nextDiagnostic = Time.unscaledTime + 20f; lastWaitReason = reason;
                }
            }
        }
        if (!active.IsServer && furniture && hostHasFurniture)
            Furniture.Item.inStorage = false;
        // On the host, availability follows its own storage state. On a client it follows the
        // host's snapshot.
        bool available = haveSettings && activeEnabled &&
            (active.IsServer ? !Furniture.Item.inStorage : hostHasFurniture);
        // Colliders, including those on inactive children, are written only when availability
        // changes.
        if (furniture && collidersEnabled != available) {
            Collider[] colliders = furniture.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
                colliders[index].enabled = available;
            collidersEnabled = available;
        }
        if (!available || !terminal || !furniture) { DestroyModel(); return; }
        if (model == null || !model.Root) {
            // After a failed build, attempts back off for ten seconds through nextModelAttempt
            // instead of retrying on every throttled pass.
            if (Time.unscaledTime < nextModelAttempt) return;
            try {
                model = new BinModel(terminal, furniture.transform);
                Logger.LogInfo("Created movable ship Lost and Found bin on " + (active.IsServer ? "host" : "client") +
                    ", object=" + furniture.GetComponent<NetworkObject>().NetworkObjectId + ", unlockable=" +
                    Furniture.ResolveItem() + ".");
            }
            catch (Exception error) {
                nextModelAttempt = Time.unscaledTime + 10f;
                Logger.LogError("Could not build Lost and Found; will retry in 10 seconds: " + error);
                return;
            }
        }
        // Runs once per furniture object on the host, and only after the build manager and local
        // player exist, because the RPC takes the local player's id.
        if (active.IsServer && positionedFurniture != furniture &&
            ShipBuildModeManager.Instance && GameNetworkManager.Instance &&
            GameNetworkManager.Instance.localPlayerController) {
            string savePath = GameNetworkManager.Instance.currentSaveFileName;
            // The bin moves to the default spot when this save lacks the placement flag or the
            // item was never moved. Once the flag is saved, a moved bin keeps its position.
            if (!ES3.Load("LostAndFound.CenteredPlacementV1", savePath, false) ||
                !Furniture.Item.hasBeenMoved) {
                NetworkObject networkObject = furniture.GetComponent<NetworkObject>();
                Vector3 position = Furniture.DefaultPosition(),
                    rotation = StartOfRound.Instance.elevatorTransform.eulerAngles;
                PlaceableShipObject placeable = furniture.GetComponent<PlaceableShipObject>();
                // Places the bin locally, then sends the same position and rotation through the
                // game's server RPC.
                ShipBuildModeManager.Instance.PlaceShipObject(position, rotation, placeable, false);
                ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(position, rotation,
                    new NetworkObjectReference(networkObject),
                    (int)GameNetworkManager.Instance.localPlayerController.playerClientId);
                ES3.Save("LostAndFound.CenteredPlacementV1", true, savePath);
                Logger.LogInfo("Placed Lost and Found bin in the centre of the ship; subsequent furniture moves are preserved.");
            }
            positionedFurniture = furniture;
        }
        model.SetReady(CanEmptyBin);
        // Clients use the contents flag from the last host snapshot.
        model.SetContentsReady(active.IsServer ? Recovery.HasContents : hostHasContents);
    }

    internal void ConfigureFurniture() { Furniture.Configure(); }

    internal void LogInfo(string message) { Logger.LogInfo(message); }
    internal void Error(string message, Exception error) { Logger.LogError(message + ": " + error); }

    void Connected(ulong client) {
        // The host skips its own client id, since it needs no state message.
        if (network && network.IsServer && client != network.LocalClientId) SendState(client);
    }

    void SendState(ulong client) {
        // Drops sends to clients that are no longer connected.
        if (!network || !network.IsServer || !network.ConnectedClients.ContainsKey(client)) return;
        FurnitureMarker located = Furniture.Find();
        // Furniture counts only when it is found and not stored. Otherwise the id and offsets go
        // out as zeros.
        bool available = located && !Furniture.Item.inStorage;
        AutoParentToShip placement = available
            ? located.GetComponent<AutoParentToShip>() : null;
        Vector3 placementPosition = placement ? placement.positionOffset : Vector3.zero;
        Vector3 placementRotation = placement ? placement.rotationOffset : Vector3.zero;
        byte[] payload = new DispenserSnapshot {
            Enabled = enabledConfig.Value, Available = available, HasContents = Recovery.HasContents,
            NetworkId = available ? located.GetComponent<NetworkObject>().NetworkObjectId : 0UL,
            X = placementPosition.x, Y = placementPosition.y, Z = placementPosition.z,
            Pitch = placementRotation.x, Yaw = placementRotation.y, Roll = placementRotation.z
        }.Encode();
        // The writer is sized for the 39-byte snapshot and is disposed in finally, even if sending
        // throws.
        FastBufferWriter write = new FastBufferWriter(39, Allocator.Temp);
        try { write.WriteBytesSafe(payload, payload.Length); network.CustomMessagingManager.SendNamedMessage(Settings, client, write); } finally { write.Dispose(); }
    }

    void ReceiveHello(ulong sender, FastBufferReader reader) {
        // Only a connected client's hello with at least four bytes is read. Other versions get no
        // reply.
        if (!network || !network.IsServer || !network.ConnectedClients.ContainsKey(sender) ||
            !reader.TryBeginRead(4)) return;
        int version; reader.ReadValueSafe(out version);
        if (version == 4) {
            // The peer is logged once, but every hello gets fresh state and the pending recovery
            // data, so the two-second hellos keep re-sending both.
            if (handshakePeers.Add(sender)) Logger.LogInfo("Client " + sender + " acknowledged Lost and Found protocol " + version + ".");
            SendState(sender); Recovery.SendPending(sender);
        }
    }

    void ReceiveSettings(ulong sender, FastBufferReader reader) {
        // Accepts the message only on a client, only from id 0, and only when HasPayload accepts
        // the length and position. Exactly 39 bytes are read.
        if (!network || network.IsServer || sender != 0UL || !DispenserSnapshot.HasPayload(reader.Length, reader.Position) ||
            !reader.TryBeginRead(39)) return;
        int rawLength = reader.Length, rawOffset = reader.Position;
        byte[] payload = new byte[39]; reader.ReadBytesSafe(ref payload, payload.Length);
        DispenserSnapshot update;
        if (!DispenserSnapshot.TryDecode(payload, out update)) return;
        bool enabled = update.Enabled, available = update.Available;
        ulong id = update.NetworkId;
        Vector3 position = new Vector3(update.X, update.Y, update.Z),
            rotation = new Vector3(update.Pitch, update.Yaw, update.Roll);
        if (!haveSettings) Logger.LogInfo("Received Lost and Found host handshake: available=" + available + ", object=" + id + ", frame=" + rawLength + ", payloadOffset=" + rawOffset + ".");
        // Placement counts as changed on the first snapshot or when availability, id or an offset
        // differs, so repeated identical snapshots trigger nothing.
        bool changedPlacement = !haveSettings || available != hostHasFurniture || id != hostFurnitureId ||
            position != hostPositionOffset || rotation != hostRotationOffset;
        activeEnabled = enabled; hostHasFurniture = available; hostHasContents = update.HasContents;
        hostFurnitureId = id; hostPositionOffset = position; hostRotationOffset = rotation;
        // The OR keeps an unapplied change pending even when a later identical snapshot arrives.
        applyHostPlacement |= changedPlacement; haveSettings = true;
    }

    internal void Interact(PlayerControllerB player) {
        // Counts only the owning local player's interaction, and only after settings arrive with
        // the bin enabled.
        if (!network || !attached || !haveSettings || !activeEnabled || !player || !player.IsOwner) return;
        uint sequence = ++localSequence;
        // The host runs the request directly under its own id, while a client sends the four-byte
        // sequence to the server.
        if (network.IsServer) ExecuteDispense(network.LocalClientId, sequence);
        else if (network.IsConnectedClient) {
            using (FastBufferWriter write = new FastBufferWriter(4, Allocator.Temp)) {
                write.WriteValueSafe(in sequence);
                network.CustomMessagingManager.SendNamedMessage(Dispense, 0UL, write);
            }
        }
    }

    void ReceiveDispense(ulong sender, FastBufferReader reader) {
        // The sender id comes from the transport, not the payload.
        if (!network || !network.IsServer || !reader.TryBeginRead(4)) return;
        uint sequence; reader.ReadValueSafe(out sequence);
        ExecuteDispense(sender, sequence);
    }

    void ExecuteDispense(ulong sender, uint sequence) {
        if (network && network.IsServer)
            Logger.LogInfo("Empty request from client " + sender + ": enabled=" +
                enabledConfig.Value + ", modelReady=" + (model != null) + ", furnitureReady=" + (furniture != null) +
                ", shipLeaving=" + (StartOfRound.Instance ? StartOfRound.Instance.shipIsLeaving.ToString() : "no round") + ".");
        // Rejects the request if the bin is disabled, the sender has left, there is no round, the
        // model or furniture is missing, the bin is stored, or the placeable is in use.
        if (!network || !network.IsServer || !enabledConfig.Value || !network.ConnectedClients.ContainsKey(sender) ||
            !StartOfRound.Instance || model == null || !model.Root || !furniture || Furniture.Item.inStorage ||
            furniture.GetComponent<PlaceableShipObject>().inUse) {
            if (network && network.IsServer) Logger.LogInfo("Empty request rejected: disabled, missing furniture/model, stored, moving, or sender disconnected.");
            return;
        }
        PlayerControllerB sender_player = null;
        // Takes the first controlled player whose actualClientId matches the sender.
        foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
            if (candidate && candidate.actualClientId == sender && candidate.isPlayerControlled) { sender_player = candidate; break; }
        // Distance is compared squared against 9: a player 3.2 units away gives 10.24 and is
        // rejected.
        if (!sender_player || sender_player.isPlayerDead || !sender_player.isInHangarShipRoom ||
            (sender_player.transform.position - model.Root.transform.position).sqrMagnitude > 9f) {
            Logger.LogInfo("Empty request rejected: invalid player, dead, outside ship, or beyond 3m. playerFound=" +
                (bool)sender_player + ", dead=" + (sender_player ? sender_player.isPlayerDead.ToString() : "unknown") +
                ", inShip=" + (sender_player ? sender_player.isInHangarShipRoom.ToString() : "unknown") + ".");
            return;
        }
        if (!CanEmptyBin) {
            Logger.LogInfo("Empty request rejected: ship is landing, taking off, or travelling.");
            return;
        }
        // The shared cooldown is checked before the per-sender RequestGate, and either refusal
        // drops the request without a log. nextUse advances only after both pass.
        if (Time.unscaledTime < nextUse || !requests.TryAccept(sender, sequence, Time.unscaledTime, SecondsBetweenUses)) return;
        nextUse = Time.unscaledTime + SecondsBetweenUses;
        Recovery.Empty(model.OutletPosition);
    }

    internal void PlayEmptySound(Vector3 position, bool empty = false) {
        // Only the host plays the sound. It plays locally, then sends each remote client 13 bytes:
        // a style byte (1 means empty) and three position floats.
        if (!network || !network.IsServer) return;
        BinAudio.Play(position, empty);
        foreach (ulong client in network.ConnectedClientsIds) {
            if (client == network.LocalClientId) continue;
            using (FastBufferWriter write = new FastBufferWriter(13, Allocator.Temp)) {
                byte style = (byte)(empty ? 1 : 0);
                write.WriteValueSafe(in style);
                write.WriteValueSafe(in position.x);
                write.WriteValueSafe(in position.y);
                write.WriteValueSafe(in position.z);
                network.CustomMessagingManager.SendNamedMessage(EmptySound, client, write);
            }
        }
    }

    void ReceiveEmptySound(ulong sender, FastBufferReader reader) {
        // The frame must hold exactly 13 bytes from id 0. Style values above 1 and non-finite
        // coordinates are discarded.
        if (!network || network.IsServer || sender != 0UL || reader.Length - reader.Position != 13 || !reader.TryBeginRead(13)) return;
        byte style; reader.ReadValueSafe(out style);
        if (style > 1) return;
        float x, y, z; reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z);
        if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z)) return;
        BinAudio.Play(new Vector3(x, y, z), style == 1);
    }

    void Disconnected(ulong client) {
        requests.Remove(client);
        handshakePeers.Remove(client);
        // Losing this machine's own connection detaches everything.
        if (network && client == network.LocalClientId) Detach();
    }

    void DestroyModel() { if (model != null) model.Dispose(); model = null; }
    void Detach() {
        if (network) {
            network.OnClientDisconnectCallback -= Disconnected;
            network.OnClientConnectedCallback -= Connected;
            if (network.CustomMessagingManager != null) {
                network.CustomMessagingManager.UnregisterNamedMessageHandler(EmptySound);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Hello);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Settings);
                network.CustomMessagingManager.UnregisterNamedMessageHandler(Dispense);
            }
        }
        if (Recovery != null) Recovery.Detach();
        // Resets the model, timers, sequence, cached host snapshot and gate flags, so the next
        // attach starts fresh.
        DestroyModel(); furniture = positionedFurniture = null; collidersEnabled = null; network = null; terminal = null;
        attached = haveSettings = activeEnabled = false; shipMotion.Reset();
        nextUse = 0f; requests.Clear(); handshakePeers.Clear(); localSequence = 0;
        StopAllCoroutines(); hostHasContents = false; announcedContents = null;
        hostHasFurniture = applyHostPlacement = false; hostFurnitureId = 0; hostPositionOffset = hostRotationOffset = Vector3.zero;
        nextDiagnostic = 0f; lastWaitReason = "";
    }
}
}
