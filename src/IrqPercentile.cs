using System;

namespace PaviseApp {
internal static class IrqPercentile {
    // Upper bound of the histogram bucket that holds the requested rank.  Values in the overflow
    // bucket are bounded by the observed maximum.  Empty data falls back to the observed maximum.
    internal static double ApproxUs(long[] buckets, double maxUs, double q) {
        if (buckets == null || buckets.Length == 0) return maxUs;
        long total = 0;
        foreach (long value in buckets) total += value;
        if (total <= 0) return maxUs;
        // Rank is the count of samples at or below the quantile, rounded up, e.g. 200 samples and
        // q 0.99 give rank 198.
        long rank = (long)Math.Ceiling(total * q);
        long seen = 0;
        for (int i = 0; i < buckets.Length; i++) {
            seen += buckets[i];
            if (seen < rank) continue;
            double upper = i < InterruptAttribution.BucketUpperUs.Length
                ? InterruptAttribution.BucketUpperUs[i]
                : double.MaxValue;
            // Buckets past the bound table or with an unbounded edge report the observed maximum;
            // other edges are capped at it.
            return Double.IsInfinity(upper) || upper == double.MaxValue
                ? maxUs
                : Math.Min(upper, maxUs);
        }
        // Reached only when the rank exceeds the total, as with q above 1.
        return maxUs;
    }
}
}
