namespace Branelor.DataStream
{
    /// <summary>
    /// A piece of a sampled stream: the time of its first sample and the samples, one per tick.
    /// </summary>
    public class DataChunk<T>
    {
        public long TimeStamp { get; }

        public T[] Data { get; }

        public DataChunk(long timeStamp, T[] data)
        {
            TimeStamp = timeStamp;
            Data = data;
        }
    }
}
