/*
 * Computes recovery fees as a percent of store price capped at 50, sums them, picks which fees fit
 * the credits, and formats a hover line.
 */
using System;
using System.Collections.Generic;

namespace LostAndFound
{
    internal static class RecoveryFee
    {
        internal const int MaxPercent = 50;
        internal static int Clamp(int percent) => Math.Max(0, Math.Min(MaxPercent, percent));

        internal static int ForItem(int storePrice, int percent)
        {
            // Non-positive prices cost nothing, and halves round away from zero, so price 25 at
            // 10% gives 2.5 and charges 3.
            return storePrice <= 0 ? 0 :
                (int)Math.Round(storePrice * Clamp(percent) / 100.0, MidpointRounding.AwayFromZero);
        }

        internal static int Total(IEnumerable<int> storePrices, int percent)
        {
            long total = 0;
            foreach (var price in storePrices) total += ForItem(price, percent);
            // The sum is kept in a long and capped at int.MaxValue, so many large fees cannot
            // wrap.
            return (int)Math.Min(total, int.MaxValue);
        }

        internal static bool[] Affordable(IReadOnlyList<int> fees, int credits, out int charged)
        {
            var affordable = new bool[fees.Count];
            charged = 0;
            for (var i = 0; i < fees.Count; i++)
                if (fees[i] <= credits - charged)
                {
                    affordable[i] = true;
                    charged += fees[i];
                }
            return affordable;
        }

        internal static string HoverLine(int fee, int credits)
        {
            if (fee <= 0) return "";
            // When credits fall short, the credits shown are floored at zero.
            return credits < fee
                ? $"\nRecovery fee: ${fee} (you have ${Math.Max(0, credits)})"
                : $"\nRecovery fee: ${fee}";
        }
    }
}
