/*
 * Tracks each client's last accepted request sequence and time to reject replays and requests
 * inside a cooldown.
 */
using System.Collections.Generic;


namespace LostAndFound
{
    internal sealed class RequestGate
    {
        readonly Dictionary<ulong, (uint sequence, double time)> accepted =
            new Dictionary<ulong, (uint, double)>();

        internal bool TryAccept(ulong client, uint sequence, double now, double cooldown)
        {
            if (sequence == 0 || double.IsNaN(now) || double.IsInfinity(now)) return false;
            // E.g. after sequence 5 at time 10, cooldown 2: sequence 6 fails at 11.5, passes at
            // 12.
            if (accepted.TryGetValue(client, out var previous) &&
                (sequence <= previous.sequence || now - previous.time < cooldown)) return false;
            accepted[client] = (sequence, now);
            return true;
        }

        internal void Remove(ulong client) => accepted.Remove(client);
        internal void Clear() => accepted.Clear();
    }
}
