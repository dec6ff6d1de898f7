/*
 * Keeps track of which items each fallen player should get back. Thrown items are remembered per
 * item together with the thrower and the time of the throw. A death is first staged with what the
 * player held, then confirmed once per player, which merges the current items with any recent
 * staging. Items that are recovered, or seen in a living player's hands, are struck from pending
 * stagings. Revive wipes a player's state, so a later death counts again.
 */
using System.Collections.Generic;

namespace LostAndFound
{
    internal static class LateDeathRules
    {
        /// <summary>
        /// Collection starts only once, after departure has begun, for a pending late death.
        /// </summary>
        internal static bool CollectNow(bool pending, bool departureStarted, bool collecting) =>
            pending && departureStarted && !collecting;
    }

    internal static class HeldRules
    {
        /// <summary>
        /// An enemy holding the item always counts as held, while a holder who is known to be dead
        /// makes the item count as not held.
        /// </summary>
        internal static bool IsHeld(bool isHeld, bool heldByEnemy, bool hasHolder, bool holderDead) =>
            heldByEnemy || (isHeld && !(hasHolder && holderDead));
    }

    // Recently thrown objects can rest near a body after their throw state is cleared.
    internal sealed class RecentDrops
    {
        internal const double WindowSeconds = 60;
        private readonly Dictionary<ulong, (ulong player, double at)> drops =
            new Dictionary<ulong, (ulong, double)>();

        internal void Dropped(ulong player, IEnumerable<ulong> items, double now)
        {
            // A later throw of the same item overwrites the earlier owner and time.
            foreach (ulong item in items) drops[item] = (player, now);
        }

        internal void Held(ulong item) { drops.Remove(item); }

        internal ulong[] For(ulong player, double now)
        {
            var result = new List<ulong>();
            // A throw at 100 is listed for queries from 100 to 160, and a time stamp later than
            // now is skipped.
            foreach (var drop in drops)
                if (drop.Value.player == player && now - drop.Value.at >= 0 &&
                    now - drop.Value.at <= WindowSeconds)
                    result.Add(drop.Key);
            return result.ToArray();
        }

        internal void Clear() { drops.Clear(); }
    }

    internal sealed class DeathSnapshots
    {
        private readonly Dictionary<ulong, (HashSet<ulong> items, double at)> pending =
            new Dictionary<ulong, (HashSet<ulong>, double)>();
        private readonly HashSet<ulong> confirmed = new HashSet<ulong>();

        internal void Stage(ulong player, IEnumerable<ulong> items, double now)
        {
            // Once a player is confirmed, stagings are ignored until Revive or Clear.
            if (confirmed.Contains(player)) return;
            var set = new HashSet<ulong>(items);
            // A staging at 10 followed by one at 12 keeps both item sets, while one at 14 replaces
            // the set.
            if (pending.TryGetValue(player, out var old) && now - old.at <= 3)
                set.UnionWith(old.items);
            pending[player] = (set, now);
        }

        internal HashSet<ulong> Confirm(ulong player, IEnumerable<ulong> current, double now)
        {
            // Returns null on a repeated confirmation, so a player's items are handed out only
            // once.
            if (!confirmed.Add(player)) return null;
            var set = new HashSet<ulong>(current);
            if (pending.TryGetValue(player, out var old) && now - old.at <= 3)
                set.UnionWith(old.items);
            pending.Remove(player);
            return set;
        }

        internal void Recovered(ulong item)
        {
            foreach (var snapshot in pending.Values) snapshot.items.Remove(item);
        }

        internal void ObserveLiving(ulong item, ulong holder)
        {
            // The holder's own snapshot keeps the item.
            foreach (var snapshot in pending)
                if (snapshot.Key != holder) snapshot.Value.items.Remove(item);
        }

        internal void Revive(ulong player)
        {
            pending.Remove(player);
            confirmed.Remove(player);
        }

        internal void Clear() { pending.Clear(); confirmed.Clear(); }
    }
}
