/*
 * Works out recovery fees as a percentage of store price and decides which returns the shared
 * credits can pay for, and makes the fee line shown on hover.
 */
using System;
using System.Collections.Generic;

namespace LostAndFound
{
    internal static class RecoveryFee
    {
        internal const int MaxPercent = 50;

        /// <summary>
        /// Percentages are held to 0 through 50.
        /// </summary>
        internal static int Clamp(int percent) { return Math.Max(0, Math.Min(MaxPercent, percent)); }

        internal static int ForItem(int storePrice, int percent)
        {
            // A price of 25 at 10% is 2.5, which rounds up to 3, and a price of zero or less costs
            // nothing.
            return storePrice > 0 ? (int)Math.Round(storePrice * (double)Clamp(percent) / 100.0,
                                                    MidpointRounding.AwayFromZero) : 0;
        }

        internal static int Total(IEnumerable<int> storePrices, int percent)
        {
            // The sum is taken as a long so that many fees cannot overflow, and it is then capped
            // at int.MaxValue.
            long total = 0;
            foreach (int price in storePrices) total += ForItem(price, percent);
            return (int)Math.Min(total, int.MaxValue);
        }

        internal static bool[] Affordable(IReadOnlyList<int> fees, int credits, out int charged)
        {
            var paid = new bool[fees.Count];
            charged = 0;
            for (int i = 0; i < fees.Count; i++)
                if (fees[i] <= credits - charged) { paid[i] = true; charged += fees[i]; }
            return paid;
        }

        internal static string HoverLine(int fee, int credits)
        {
            if (fee <= 0) return "";
            // Negative credits are shown as zero when the player is short.
            return credits < fee
                ? "\n" + string.Format("Recovery fee: ${0} (you have ${1})", fee, Math.Max(0, credits))
                : "\n" + string.Format("Recovery fee: ${0}", fee);
        }
    }
}
