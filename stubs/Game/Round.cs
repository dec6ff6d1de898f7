// Stand-in for the game's round flow: the ship's state and its unlockables (StartOfRound), the
// moon (RoundManager) and the game's saves (GameNetworkManager). StartGame, ShipHasLeft,
// ResetShip and the ship save run on the host; the ship's flags, GenerateNewFloor, ShipLeave and
// ReviveDeadPlayers reach every peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Holds the ship's round state on StartOfRound and moves it between peers through RPC methods.
/// Each of them first passes its arguments to SendClientRpc or SendServerRpc and returns when that
/// call gives true; otherwise it applies the change on this peer. The host changes credits and
/// unlockables, then SyncShipState sends the whole picture, which overwrites every peer's credits,
/// flags and bought and stored lists. The save keeps the unlockable ids, the storage flags and the
/// placement offsets keyed by the id as a string, and LoadShip spawns the bought unlockables again
/// from them.
/// </summary>
[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool IsPlaceable, canBeStored, alreadyUnlocked, hasBeenUnlockedByPlayer, inStorage, hasBeenMoved, spawnPrefab, alwaysInStock;
    public int maxNumber;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public const int StartingCredits = 1000;
    public static StartOfRound Instance { get; private set; }
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, travellingToNewLevel;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public UnlockablesList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts;
    float landingStartedAt = -1f;

    void Awake() => Instance = this;

    /// <summary>
    /// A landing ship leaves orbit 1.5 s after the lever is pulled and is down 1.5 s later.
    /// </summary>
    void Update()
    {
        if (landingStartedAt < 0f) return;
        float elapsed = Time.time - landingStartedAt;
        if (elapsed >= 1.5f) inShipPhase = false;
        if (elapsed < 3f) return;
        shipHasLanded = true;
        landingStartedAt = -1f;
    }

    /// <summary>
    /// The host pulls the lever: every peer generates the moon and starts landing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!IsServer || !inShipPhase) return;
        StartGameClientRpc();
    }

    public void StartGameClientRpc()
    {
        if (SendClientRpc(new object[0])) return;
        RoundManager.Instance.GenerateNewFloor();
        landingStartedAt = Time.time;
    }

    public void EndGameClientRpc()
    {
        if (SendClientRpc(new object[0])) return;
        ShipLeave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() => shipIsLeaving = true;

    /// <summary>
    /// Takeoff is done: what stayed outside is despawned, then every peer is back in orbit with
    /// the dead revived, and the host saves the ship.
    /// </summary>
    public void ShipHasLeft()
    {
        if (!IsServer) return;
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        EndOfGameClientRpc();
    }

    public void EndOfGameClientRpc()
    {
        if (SendClientRpc(new object[0])) return;
        shipHasLanded = shipIsLeaving = false;
        inShipPhase = true;
        landingStartedAt = -1f;
        ReviveDeadPlayers();
        if (IsServer) GameNetworkManager.Instance.SaveItemsInShip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers() => Revive();

    void Revive()
    {
        foreach (var player in allPlayerScripts.Where(player => player.isPlayerDead))
        {
            player.isPlayerDead = false;
            player.isInHangarShipRoom = true;
            player.transform.position = shipInnerRoomBounds.bounds.center + new Vector3(-4f, 0f, 0f);
        }
    }

    /// <summary>
    /// Being fired: credits back to the start, bought unlockables and all items gone, and saved.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        if (IsServer) Clear();
    }

    void Clear()
    {
        for (int id = 0; id < unlockablesList.unlockables.Count; id++)
        {
            var unlockable = unlockablesList.unlockables[id];
            if (!unlockable.hasBeenUnlockedByPlayer) continue;
            unlockable.hasBeenUnlockedByPlayer = unlockable.inStorage = unlockable.hasBeenMoved = false;
            if (SpawnedShipUnlockables.Remove(id, out var spawned) && spawned) spawned.GetComponent<NetworkObject>().Despawn();
        }
        RoundManager.Instance.DespawnPropsAtEndOfRound(true);
        FindObjectOfType<Terminal>().groupCredits = StartingCredits;
        SyncShipState();
        GameNetworkManager.Instance.SaveItemsInShip();
    }

    /// <summary>
    /// The host tells every peer who is connected, the credits, the ship's flags and which
    /// unlockables are bought and stored.
    /// </summary>
    internal void SyncShipState() =>
        SyncShipStateClientRpc(NetworkManager.ConnectedClientsIds.ToArray(), FindObjectOfType<Terminal>().groupCredits, inShipPhase, shipHasLanded, shipIsLeaving,
            UnlockableIds(unlockable => unlockable.hasBeenUnlockedByPlayer), UnlockableIds(unlockable => unlockable.inStorage));

    /// <summary>
    /// The ids of the unlockables that are bought, stored or the like.
    /// </summary>
    internal int[] UnlockableIds(Func<UnlockableItem, bool> which) =>
        Enumerable.Range(0, unlockablesList.unlockables.Count).Where(id => which(unlockablesList.unlockables[id])).ToArray();

    public void SyncShipStateClientRpc(ulong[] connected, int credits, bool inOrbit, bool landed, bool leaving, int[] unlocked, int[] stored)
    {
        if (SendClientRpc(new object[] { connected, credits, inOrbit, landed, leaving, unlocked, stored })) return;
        foreach (var player in allPlayerScripts) player.isPlayerControlled = connected.Contains(player.actualClientId);
        FindObjectOfType<Terminal>().groupCredits = credits;
        inShipPhase = inOrbit; shipHasLanded = landed; shipIsLeaving = leaving;
        for (int id = 0; id < unlockablesList.unlockables.Count; id++)
        {
            unlockablesList.unlockables[id].hasBeenUnlockedByPlayer = unlocked.Contains(id);
            unlockablesList.unlockables[id].inStorage = stored.Contains(id);
        }
    }

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        if (SendServerRpc(new object[] { unlockableID, newGroupCreditsAmount })) return;
        var unlockable = unlockablesList.unlockables[unlockableID];
        if (unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked) return;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        SpawnUnlockable(unlockableID);
        SyncShipState();
    }

    internal GameObject SpawnUnlockable(int unlockableID)
    {
        var unlockable = unlockablesList.unlockables[unlockableID];
        unlockable.hasBeenUnlockedByPlayer = true;
        if (!unlockable.spawnPrefab) return null;
        var spawned = Instantiate(unlockable.prefabObject);
        spawned.GetComponent<NetworkObject>().Spawn();
        SpawnedShipUnlockables[unlockableID] = spawned;
        return spawned;
    }

    /// <summary>
    /// The placed object of an unlockable on this peer, stored (inactive) ones included.
    /// </summary>
    public static PlaceableShipObject FindPlaced(int unlockableID) =>
        Resources.FindObjectsOfTypeAll<PlaceableShipObject>().FirstOrDefault(placed => placed.unlockableID == unlockableID && placed.GetComponent<NetworkObject>() is { } spawned && spawned.IsSpawned);

    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        if (SendServerRpc(new object[] { unlockableID })) return;
        ReturnUnlockableFromStorageClientRpc(unlockableID);
    }

    public void ReturnUnlockableFromStorageClientRpc(int unlockableID)
    {
        if (SendClientRpc(new object[] { unlockableID })) return;
        unlockablesList.unlockables[unlockableID].inStorage = false;
        var placed = FindPlaced(unlockableID);
        if (!placed) return;
        placed.gameObject.SetActive(true);
        placed.parentObject.MoveToOffset();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    void Awake() => Instance = this;

    /// <summary>
    /// This stub only logs a line here, while the game's RoundManager.GenerateNewFloor builds the
    /// moon's interior.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor() => Debug.Log("Generating the moon's interior.");

    /// <summary>
    /// Host: despawns every item left outside the ship, or every item at all.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (IsServer) Despawn(despawnAllItems);
    }

    void Despawn(bool despawnAllItems)
    {
        foreach (var spawned in NetworkManager.SpawnManager.SpawnedObjects.Values.ToArray())
            if (spawned && spawned.GetComponent<GrabbableObject>() is { } item && (despawnAllItems || !item.isInShipRoom))
                spawned.Despawn();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "save1";
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    /// <summary>
    /// Host: saves the credits and which unlockables are bought, stored and where they were placed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        if (StartOfRound.Instance.IsServer) Save();
    }

    /// <summary>
    /// Unlike the game's SaveItemsInShip, which also saves the grabbable items in the ship, this
    /// stub writes no items at all.
    /// </summary>
    void Save()
    {
        var round = StartOfRound.Instance;
        var unlockables = round.unlockablesList.unlockables;
        ES3.Save("Ship.Credits", FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
        ES3.Save("Ship.Unlocked", round.UnlockableIds(unlockable => unlockable.hasBeenUnlockedByPlayer), currentSaveFileName);
        ES3.Save("Ship.Stored", round.UnlockableIds(unlockable => unlockable.inStorage), currentSaveFileName);
        var placements = new Dictionary<string, float[]>();
        for (int id = 0; id < unlockables.Count; id++)
            if (unlockables[id].hasBeenMoved && StartOfRound.FindPlaced(id) is { } placed)
            {
                var offset = placed.parentObject;
                placements[id.ToString()] = new[] { offset.positionOffset.x, offset.positionOffset.y, offset.positionOffset.z, offset.rotationOffset.x, offset.rotationOffset.y, offset.rotationOffset.z };
            }
        ES3.Save("Ship.Placements", placements, currentSaveFileName);
        Debug.Log($"Saved the ship to {currentSaveFileName}.");
    }

    /// <summary>
    /// Host: brings back the saved credits and spawns the bought unlockables again.
    /// </summary>
    internal void LoadShip()
    {
        var round = StartOfRound.Instance;
        FindObjectOfType<Terminal>().groupCredits = ES3.Load("Ship.Credits", currentSaveFileName, StartOfRound.StartingCredits);
        var stored = ES3.Load("Ship.Stored", currentSaveFileName, new int[0]);
        var placements = ES3.Load("Ship.Placements", currentSaveFileName, new Dictionary<string, float[]>());
        foreach (int id in ES3.Load("Ship.Unlocked", currentSaveFileName, new int[0]))
        {
            var unlockable = round.unlockablesList.unlockables[id];
            unlockable.inStorage = stored.Contains(id);
            var spawned = round.SpawnUnlockable(id);
            if (!spawned) continue;
            if (placements.TryGetValue(id.ToString(), out var placement))
            {
                var offset = spawned.GetComponent<AutoParentToShip>();
                offset.positionOffset = new Vector3(placement[0], placement[1], placement[2]);
                offset.rotationOffset = new Vector3(placement[3], placement[4], placement[5]);
                offset.MoveToOffset();
                unlockable.hasBeenMoved = true;
            }
            if (unlockable.inStorage) spawned.SetActive(false);
        }
    }
}
