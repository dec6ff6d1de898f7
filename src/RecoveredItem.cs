/*
 * Serializable record of one returned item: its id, data, battery charge, scrap value, used state,
 * name and prefab.
 */
using System;

namespace LostAndFound
{
    [Serializable]
    public sealed class RecoveredItem
    {
        public int ItemId;
        public int Data;
        public bool HasBattery;
        public float Charge;
        public int ScrapValue;
        public bool UsedUp;
        public string Name = "";
        public string Prefab = "";
    }
}
