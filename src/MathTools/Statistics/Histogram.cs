using System;
using System.Collections.Generic;

namespace Branelor.MathTools.Statistics
{
    /// <summary>
    /// Counts values in an ordered list of buckets.
    /// </summary>
    public class Histogram
    {
        private readonly List<Bucket> buckets = new List<Bucket>();

        public int BucketCount => buckets.Count;

        public Bucket this[int index] => buckets[index];

        public Histogram()
        {
        }

        /// <summary>
        /// nBuckets buckets of width (upper - lower) / nBuckets, the first starting at lower; a
        /// remainder of the division is left uncovered at the upper end.
        /// </summary>
        public Histogram(int nBuckets, long lower, long upper)
        {
            long width = (upper - lower) / nBuckets;
            for (int i = 0; i < nBuckets; i++)
            {
                buckets.Add(new Bucket(lower + i * width, lower + (i + 1) * width));
            }
        }

        public void AddBucket(Bucket bucket)
        {
            buckets.Add(bucket);
        }

        public void AddData(long value)
        {
            var bucket = buckets.Find(b => b.Contains(value));
            if (bucket == null)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "No bucket holds this value.");
            }
            bucket.Count++;
        }

        public void AddData(IEnumerable<long> values)
        {
            foreach (long value in values)
            {
                AddData(value);
            }
        }
    }
}
