/*
 * Tracks each player's items at death: Stage collects items over time, Confirm returns current
 * plus recently staged items once per death, and Recovered or ObserveLiving strip items seen
 * elsewhere. Revive allows another confirmation, and Clear resets everything.
 */
using System.Collections.Generic;

namespace LostAndFound
{
    // Items staged shortly before a death is confirmed are merged into it
    // when the confirmation arrives within three seconds.
    internal sealed class DeathSnapshots
    {
        private readonly Dictionary<ulong, (HashSet<ulong> Items, double At)> pending = new Dictionary<ulong, (HashSet<ulong>, double)>();
        private readonly HashSet<ulong> confirmed = new HashSet<ulong>();

        internal void Stage(ulong player, IEnumerable<ulong> items, double now)
        {
            // Once a player's death is confirmed, staging is ignored until Revive.
            if (confirmed.Contains(player)) return;
            var merged = new HashSet<ulong>(items);
            // A stage only keeps the previous set if it is at most three seconds old. Staging at
            // 10 and then 12.5 keeps both sets, but at 14 keeps only the new one.
            if (pending.TryGetValue(player, out var old) && now - old.At <= 3) merged.UnionWith(old.Items);
            pending[player] = (merged, now);
        }

        internal HashSet<ulong> Confirm(ulong player, IEnumerable<ulong> current, double now)
        {
            // A second confirm for the same player returns null until Revive or Clear.
            if (!confirmed.Add(player)) return null;
            var live = new HashSet<ulong>(current);
            if (pending.TryGetValue(player, out var staged) && now - staged.At <= 3) live.UnionWith(staged.Items);
            pending.Remove(player);
            return live;
        }

        internal void Recovered(ulong item)
        {
            foreach (var staged in pending.Values)
                staged.Items.Remove(item);
        }

        internal void ObserveLiving(ulong item, ulong holder)
        {
            // Only other players' staged sets lose the item, while the holder's own set keeps it.
            foreach (var staged in pending)
                if (staged.Key != holder) staged.Value.Items.Remove(item);
        }

        internal void Revive(ulong player)
        {
            pending.Remove(player);
            confirmed.Remove(player);
        }

        internal void Clear()
        {
            pending.Clear();
            confirmed.Clear();
        }
    }
}
