/*
 * Serializable record of a recovered item with its id, ticket and world position.
 */
using System;
using UnityEngine;


namespace LostAndFound
{
    [Serializable]
    public sealed class RestoredItem
    {
        public ulong Id;
        public string Ticket = "";
        public RecoveredItem Item;
        public Vector3 Position;
    }
}
