/*
 * Spreads deferred damage over a ten-slot ring of one-second buckets. Accept or Schedule adds
 * amounts across every slot starting at the cursor. Each Advance call releases and empties the
 * current slot, then steps the cursor. Outstanding tracks the undelivered total against a
 * caller-supplied cap.
 */
using UnityEngine;

namespace ElriTec
{
    public sealed class ArcaneStrainSchedule
    {
        public const int HorizonSeconds = 10;
        readonly int[] buckets = new int[HorizonSeconds];
        readonly int[] scratch = new int[HorizonSeconds];
        int cursor;
        public int Outstanding { get; private set; }
        public int RemainingHorizon
        {
            get
            {
                int result = 0;
                for (int i = 0; i < HorizonSeconds; ++i)
                    if (buckets[(cursor + i) % HorizonSeconds] > 0) result = i + 1;
                return result;
            }
        }
        public int BucketAt(int offset) { return buckets[(cursor + Mathf.Clamp(offset, 0, HorizonSeconds - 1)) % HorizonSeconds]; }
        public int Accept(int finalHpDamage, int cap)
        {
            if (finalHpDamage <= 0) return 0;
            int requested = WardKeeperRuntime.ComputeRequestedDeferral(finalHpDamage);
            // Only headroom under the cap is accepted: with cap 50, Outstanding 40 and a request
            // of 30, accepted is 10, and a cap already exceeded yields 0.
            int accepted = Mathf.Min(requested, Mathf.Max(0, cap - Outstanding));
            if (accepted > 0) Schedule(accepted);
            return accepted;
        }
        public void Schedule(int amount)
        {
            if (amount <= 0) return;
            WardKeeperRuntime.SplitExact(amount, HorizonSeconds, scratch);
            for (int i = 0; i < HorizonSeconds; ++i) buckets[(cursor + i) % HorizonSeconds] += scratch[i];
            Outstanding += amount;
        }
        public int Advance()
        {
            int released = buckets[cursor];
            buckets[cursor] = 0;
            cursor = (cursor + 1) % HorizonSeconds;
            Outstanding = Mathf.Max(0, Outstanding - released);
            return released;
        }
        public void Clear()
        {
            System.Array.Clear(buckets, 0, buckets.Length);
            System.Array.Clear(scratch, 0, scratch.Length);
            cursor = 0; Outstanding = 0;
        }
    }
}
