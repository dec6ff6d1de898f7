/*
 * Serializable record of one recovered item, holding its identity, names, data, battery charge,
 * scrap value and used-up flag.
 */
using System;

namespace LostAndFound
{
    [Serializable]
    public sealed class RecoveredItem
    {
        public int ItemId;
        public string Name = "";
        public string Prefab = "";
        public int Data;
        public bool HasBattery;
        public float Charge;
        public int ScrapValue;
        public bool UsedUp;
    }
}
