namespace Branelor.MathTools.Statistics
{
    /// <summary>
    /// One histogram bucket: it holds the values v with LowerBound &lt;= v &lt; UpperBound.
    /// </summary>
    public class Bucket
    {
        public long LowerBound { get; set; }

        public long UpperBound { get; set; }

        public long Count { get; set; }

        public long Width => UpperBound - LowerBound;

        public Bucket(long lowerBound, long upperBound, long count = 0)
        {
            LowerBound = lowerBound;
            UpperBound = upperBound;
            Count = count;
        }

        internal bool Contains(long value)
        {
            return LowerBound <= value && value < UpperBound;
        }
    }
}
