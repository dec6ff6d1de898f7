/*
 * Marks the bin's interact trigger, sends its interactions to the plugin, hooks terminal startup
 * to configure the furniture, and keeps two ledgers of item ids keyed by player. DeathClaims maps
 * each item to the last player whose death listed it, until recovery or a living sighting removes
 * it. DeathSnapshots stages item sets per player, folding in sets staged within three seconds.
 * Confirm hands a set out once per death, until Revive or Clear.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LostAndFound {
public sealed class BinMarker : MonoBehaviour {}

[HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
static class InteractionPatch {
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    static bool Prefix(InteractTrigger __instance, Transform __0) {
        // Triggers without the marker run the game's normal interaction. Marked ones never do,
        // because the prefix returns false whether or not the plugin was reached.
        if (!__instance.GetComponent<BinMarker>()) return true;
        if (__instance.interactable && __0 && Plugin.Instance)
            Plugin.Instance.Interact(__0.GetComponent<PlayerControllerB>());
        return false;
    }
}

[HarmonyPatch(typeof(Terminal), "Awake")]
static class TerminalFurniturePatch {
    [HarmonyPostfix]
    static void Postfix(Terminal __instance) {
        Plugin.Instance.ConfigureFurniture();
    }
}

sealed class DeathClaims {
    readonly Dictionary<ulong, ulong> claims = new Dictionary<ulong, ulong>();
    internal void MarkDeath(ulong player, IEnumerable<ulong> items) {
        foreach (ulong item in items) claims[item] = player;
    }
    internal void Recovered(ulong item) { claims.Remove(item); }
    internal void ObserveLiving(ulong item, ulong holder) { claims.Remove(item); }
    internal bool CanCollect(ulong item, bool held, bool eligible) {
        return claims.ContainsKey(item) && !held && eligible;
    }
    internal KeyValuePair<ulong, ulong>[] Snapshot() {
        KeyValuePair<ulong, ulong>[] snapshot = new KeyValuePair<ulong, ulong>[claims.Count];
        int count = 0;
        foreach (KeyValuePair<ulong, ulong> claim in claims) snapshot[count++] = claim;
        return snapshot;
    }
    internal void Clear() { claims.Clear(); }
}

sealed class DeathSnapshots {
    readonly Dictionary<ulong, (HashSet<ulong> Items, double Time)> pending =
        new Dictionary<ulong, (HashSet<ulong>, double)>();
    readonly HashSet<ulong> confirmed = new HashSet<ulong>();
    internal void Stage(ulong player, IEnumerable<ulong> items, double now) {
        if (confirmed.Contains(player)) return;
        HashSet<ulong> merged = new HashSet<ulong>(items);
        // Sets merge only when staged within three seconds of the previous one. A stage at 10.0
        // then 12.5 unions both sets, while 10.0 then 13.5 keeps only the newer items.
        if (pending.TryGetValue(player, out (HashSet<ulong> Items, double Time) previous) && now - previous.Time <= 3)
            merged.UnionWith(previous.Items);
        pending[player] = (merged, now);
    }
    internal HashSet<ulong> Confirm(ulong player, IEnumerable<ulong> current, double now) {
        // Add fails for a player who is already confirmed, so a second report returns null until
        // Revive or Clear removes the player.
        if (!confirmed.Add(player)) return null;
        HashSet<ulong> merged = new HashSet<ulong>(current);
        if (pending.TryGetValue(player, out (HashSet<ulong> Items, double Time) previous) && now - previous.Time <= 3)
            merged.UnionWith(previous.Items);
        pending.Remove(player); return merged;
    }
    internal void Recovered(ulong item) {
        foreach (var pair in pending) pair.Value.Items.Remove(item);
    }
    internal void ObserveLiving(ulong item, ulong holder) {
        // An item seen in someone's hands is dropped from every other player's pending set, but
        // the holder's own set keeps it.
        foreach (var pair in pending) if (pair.Key != holder) pair.Value.Items.Remove(item);
    }
    internal void Revive(ulong player) { pending.Remove(player); confirmed.Remove(player); }
    internal void Clear() { pending.Clear(); confirmed.Clear(); }
}
}
