// Stand-in for the game's player controller: deaths, held items, grabbing, dropping and the
// player's place, each shared with every peer through the game's RPCs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId;
        public string playerUsername;
        public bool isPlayerDead, isPlayerControlled, isInHangarShipRoom;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;

        IEnumerable<GrabbableObject> Held() => ItemSlots.Append(ItemOnlySlot).Where(item => item);

        /// <summary>
        /// Every item the player carries, belt bag contents included.
        /// </summary>
        internal IEnumerable<GrabbableObject> Carried()
        {
            foreach (var item in Held())
            {
                yield return item;
                if (item is BeltBagItem bag) foreach (var inside in bag.objectsInBag.Where(inside => inside)) yield return inside;
            }
        }

        /// <summary>
        /// Runs on the owner; the others learn of the death through KillPlayerClientRpc.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            if (!IsOwner || isPlayerDead) return;
            isPlayerDead = true;
            DropAllHeldItems();
            KillPlayerServerRpc((int)playerClientId, spawnBody);
        }

        public void KillPlayerServerRpc(int playerId, bool spawnBody)
        {
            if (SendServerRpc(new object[] { playerId, spawnBody })) return;
            KillPlayerClientRpc(playerId, spawnBody);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody)
        {
            if (SendClientRpc(new object[] { playerId, spawnBody })) return;
            if (IsOwner) return;
            isPlayerDead = true;
            DropAllHeldItems();
        }

        /// <summary>
        /// Everything held falls where the player stands; a belt bag keeps its contents.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false) => DropAll();

        /// <summary>
        /// The itemsFall and disconnecting arguments of DropAllHeldItems are ignored in this stub.
        /// Each held item is only unparented where it is, keeping its world position, and the slots
        /// are cleared. In the game, dropped items fall to the ground.
        /// </summary>
        void DropAll()
        {
            var ship = StartOfRound.Instance.elevatorTransform;
            foreach (var item in Held())
            {
                item.isHeld = false; item.playerHeldBy = null; item.parentObject = null;
                item.transform.SetParent(isInHangarShipRoom ? ship : null, true);
            }
            for (int slot = 0; slot < ItemSlots.Length; slot++) ItemSlots[slot] = null;
            ItemOnlySlot = null;
        }

        public void DropAllHeldItemsServerRpc()
        {
            if (SendServerRpc(new object[0])) return;
            DropAllHeldItemsClientRpc();
        }

        public void DropAllHeldItemsClientRpc()
        {
            if (SendClientRpc(new object[0])) return;
            DropAllHeldItems();
        }

        int FreeSlot() => System.Array.FindIndex(ItemSlots, slot => !slot);

        /// <summary>
        /// The host checks the grab and hands the item to the grabbing player.
        /// </summary>
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (SendServerRpc(new object[] { grabbedObject })) return;
            grabbedObject.TryGet(out var found);
            var item = found ? found.GetComponent<GrabbableObject>() : null;
            bool valid = !isPlayerDead && item && !item.isHeld && !BeltBagItem.Holding(item)
                && (item is BeltBagItem && !ItemOnlySlot || FreeSlot() >= 0);
            if (valid) found.ChangeOwnership(OwnerClientId);
            GrabObjectClientRpc(valid, grabbedObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (SendClientRpc(new object[] { grabValidated, grabbedObject })) return;
            Grab(grabValidated, grabbedObject);
        }

        void Grab(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out var found)) return;
            var item = found.GetComponent<GrabbableObject>();
            if (item is BeltBagItem && !ItemOnlySlot) ItemOnlySlot = item;
            else ItemSlots[FreeSlot()] = item;
            item.isHeld = true; item.playerHeldBy = this; item.parentObject = transform;
            item.transform.SetParent(transform, false);
            item.transform.localPosition = Vector3.zero;
            foreach (var carried in Carried()) carried.isInShipRoom = carried.isInElevator = isInHangarShipRoom;
        }

        public void UpdatePlayerPositionServerRpc(Vector3 newPos, bool inShip)
        {
            if (SendServerRpc(new object[] { newPos, inShip })) return;
            UpdatePlayerPositionClientRpc(newPos, inShip);
        }

        public void UpdatePlayerPositionClientRpc(Vector3 newPos, bool inShip)
        {
            if (SendClientRpc(new object[] { newPos, inShip })) return;
            transform.position = newPos;
            isInHangarShipRoom = inShip;
            foreach (var carried in Carried()) carried.isInShipRoom = carried.isInElevator = inShip;
        }
    }
}
