namespace Branelor.MathTools.PeakDetection
{
    public class Peak
    {
        /// <summary>
        /// Position of the peak: its sample index times the finder's Tick.
        /// </summary>
        public long TimeStamp { get; set; }
    }
}
