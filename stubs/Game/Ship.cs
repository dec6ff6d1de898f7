// Stand-in for the game's ship furniture and terminal: the store and group credits, placeable
// furniture that follows the ship, build mode (placing and storing furniture) and the
// interaction triggers a player presses E on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public int shipUnlockableID = -1;
    public int itemCost;
}

public class TerminalNodesList : ScriptableObject
{
    public List<TerminalNode> terminalNodes = new List<TerminalNode>();
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits, numberOfItemsInDropship;
    public Item[] buyableItemsList;
    public TerminalNodesList terminalNodes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        if (SendClientRpc(new object[] { newGroupCredits, numItemsInShip })) return;
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    /// <summary>
    /// Buys a ship unlockable at its node's price, if the crew can pay and does not own it yet.
    /// </summary>
    public string LoadNewNodeIfAffordable(TerminalNode node)
    {
        var unlockable = StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID];
        if (unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked) return "You already have this unlockable.";
        if (groupCredits < node.itemCost) return $"You could not afford these items! (${node.itemCost}, you have ${groupCredits})";
        groupCredits -= node.itemCost;
        StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
        return $"Ordered {unlockable.unlockableName} for ${node.itemCost}. Your new balance is ${groupCredits}.";
    }
}

public class AutoParentToShip : MonoBehaviour
{
    public bool overrideOffset, disableObject;
    public Vector3 positionOffset, rotationOffset;
    public int unlockableID = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        var round = StartOfRound.Instance;
        if (!round) return;
        if (!overrideOffset)
        {
            positionOffset = round.elevatorTransform.InverseTransformPoint(transform.position);
            rotationOffset = transform.eulerAngles;
        }
        MoveToOffset();
    }

    /// <summary>
    /// Puts the object at its offset from the ship.
    /// </summary>
    public void MoveToOffset()
    {
        var round = StartOfRound.Instance;
        if (!round) return;
        transform.position = round.elevatorTransform.TransformPoint(positionOffset);
        transform.eulerAngles = rotationOffset;
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public float yOffset, wallOffset;
    public bool AllowPlacementOnCounters, AllowPlacementOnWalls, overrideWallOffset, inUse;
    public int unlockableID = -1;
    public AudioClip placeObjectSFX;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }
    public bool InBuildMode;
    PlaceableShipObject placingObject;

    void Awake() => Instance = this;

    /// <summary>
    /// In this stub, placementSFX is ignored and no sound plays, unlike the game, which plays the
    /// object's placement sound when it is true. Only the offset and the moved flag are set.
    /// </summary>
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        var round = StartOfRound.Instance;
        var parent = placeableObject.parentObject;
        parent.positionOffset = round.elevatorTransform.InverseTransformPoint(placementPosition);
        parent.rotationOffset = placementRotation;
        parent.MoveToOffset();
        round.unlockablesList.unlockables[placeableObject.unlockableID].hasBeenMoved = true;
    }

    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (SendServerRpc(new object[] { newPosition, newRotation, objectRef, playerWhoMoved })) return;
        PlaceShipObjectClientRpc(newPosition, newRotation, objectRef, playerWhoMoved);
    }

    public void PlaceShipObjectClientRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (SendClientRpc(new object[] { newPosition, newRotation, objectRef, playerWhoMoved })) return;
        if (objectRef.TryGet(out var placed)) PlaceShipObject(newPosition, newRotation, placed.GetComponent<PlaceableShipObject>(), false);
    }

    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (SendServerRpc(new object[] { objectRef, playerWhoStored })) return;
        StoreObjectClientRpc(objectRef);
    }

    /// <summary>
    /// A stored object stays spawned but inactive until it is returned from storage.
    /// </summary>
    public void StoreObjectClientRpc(NetworkObjectReference objectRef)
    {
        if (SendClientRpc(new object[] { objectRef })) return;
        if (!objectRef.TryGet(out var stored)) return;
        StartOfRound.Instance.unlockablesList.unlockables[stored.GetComponent<PlaceableShipObject>().unlockableID].inStorage = true;
        stored.gameObject.SetActive(false);
    }
}

/// <summary>
/// The game's own interactions are not played here, so nothing listens.
/// </summary>
public class InteractEvent
{
    public void Invoke(Transform player) { }
}

public class InteractEventFloat { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true, oneHandedItemAllowed, twoHandedItemAllowed, holdInteraction, interactCooldown;
    public float cooldownTime;
    public string hoverTip, disabledHoverTip;
    public Sprite hoverIcon, disabledHoverIcon;
    public InteractEvent onInteract, onInteractEarly, onInteractEarlyOtherClients, onStopInteract, onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;

    /// <summary>
    /// A player pressed E on this trigger.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform)
    {
        if (interactable) onInteract?.Invoke(playerTransform);
    }
}
