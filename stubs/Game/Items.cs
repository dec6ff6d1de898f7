// Stand-in for the game's items: the item definitions, the grabbable item behaviour with its
// battery, scrap value and saved data, and the few item kinds the plug-in tells apart.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int creditsWorth;
    public bool requiresBattery;
    public bool saveItemVariable;
    public Vector3 restingRotation;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isHeldByEnemy, isInShipRoom, isInElevator, isInFactory = true, itemUsedUp;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 startFallingPosition, targetFloorPosition;
    public Battery insertedBattery;
    public int scrapValue;

    void Awake()
    {
        if (itemProperties && itemProperties.requiresBattery && insertedBattery == null) insertedBattery = new Battery(false, 1f);
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    /// <summary>
    /// There is no physics here: the item settles where it was put.
    /// </summary>
    public void FallToGround(bool randomizePosition = false, bool wasThrown = false, Vector3 targetFloorPosition = default) =>
        this.targetFloorPosition = startFallingPosition;

    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    /// <summary>
    /// The host gives a new item its value, charge and saved data on every peer.
    /// </summary>
    public void SyncItemStateClientRpc(int value, float charge, int data)
    {
        if (SendClientRpc(new object[] { value, charge, data })) return;
        SetScrapValue(value);
        if (insertedBattery != null) insertedBattery = new Battery(charge <= 0f, charge);
        if (itemProperties.saveItemVariable) LoadItemSaveData(data);
    }
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();

    /// <summary>
    /// The belt bag the item is in, if any.
    /// </summary>
    public static BeltBagItem Holding(GrabbableObject item) => FindObjectsOfType<BeltBagItem>().FirstOrDefault(bag => bag.objectsInBag.Contains(item));

    public void PutObjectInBagClientRpc(NetworkObjectReference stored)
    {
        if (SendClientRpc(new object[] { stored })) return;
        if (!stored.TryGet(out var found)) return;
        var item = found.GetComponent<GrabbableObject>();
        objectsInBag.Add(item);
        item.transform.SetParent(transform, false);
        item.isInShipRoom = item.isInElevator = isInShipRoom;
    }
}

public class SprayPaintItem : GrabbableObject { }

public class KnifeItem : GrabbableObject { }

public class GunAmmo : GrabbableObject { }

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;

    public override int GetItemDataToSave() => shellsLoaded;
    public override void LoadItemSaveData(int saveData) => shellsLoaded = saveData;
}
