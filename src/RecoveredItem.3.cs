/*
 * Serializable record of one recovered item's identity, value and battery state.
 */
using System;
using System.IO.Compression;

namespace LostAndFound {
[Serializable]
public sealed class RecoveredItem {
    public string Name = "", Prefab = "";
    public int ItemId, Data, ScrapValue;
    public bool HasBattery, UsedUp;
    public float Charge;
}
}
