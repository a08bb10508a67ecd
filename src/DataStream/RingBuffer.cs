using System;
using System.Collections.Generic;

namespace Branelor.DataStream
{
    /// <summary>
    /// Holds the newest Size chunks of a stream; sample i of a chunk has the time TimeStamp + i * tick.
    /// </summary>
    public class RingBuffer<T>
    {
        public event EventHandler<NewDataEventArgs> EvtNewData;

        // Oldest chunk first.
        private readonly List<DataChunk<T>> chunks = new List<DataChunk<T>>();

        private long tick;

        public int Size { get; private set; }

        public RingBuffer(int size, long tick)
        {
            Size = size;
            this.tick = tick;
        }

        public void Reset()
        {
            chunks.Clear();
        }

        public void Reset(int size, long tick)
        {
            chunks.Clear();
            Size = size;
            this.tick = tick;
        }

        public void Write(DataChunk<T> chunk)
        {
            chunks.Add(chunk);
            while (chunks.Count > Size)
            {
                chunks.RemoveAt(0);
            }

            EvtNewData?.Invoke(this, new NewDataEventArgs(chunk.TimeStamp + (chunk.Data.Length - 1) * tick));
        }

        public DataChunk<T> GetCurrentChunk()
        {
            return chunks.Count > 0 ? chunks[chunks.Count - 1] : null;
        }

        public DataChunk<T> GetPreviousChunk()
        {
            return chunks.Count > 1 ? chunks[chunks.Count - 2] : null;
        }

        /// <summary>
        /// The samples from 'from' up to but not including 'to'; throws IndexOutOfRangeException when
        /// one of them is no longer or not yet held.
        /// </summary>
        public T[] Read(long from, long to)
        {
            var result = new T[(to - from) / tick];
            // The first sample at or after 'from' on the sample grid of the held chunks.
            long start = chunks.Count == 0 ? from : from + ((chunks[0].TimeStamp - from) % tick + tick) % tick;
            for (int i = 0; i < result.Length; i++)
            {
                long time = start + i * tick;
                var chunk = chunks.FindLast(c => c.TimeStamp <= time && time < c.TimeStamp + c.Data.Length * tick);
                if (chunk == null)
                {
                    throw new IndexOutOfRangeException($"The sample at {time} is not held in the buffer.");
                }
                result[i] = chunk.Data[(time - chunk.TimeStamp) / tick];
            }
            return result;
        }

        public class NewDataEventArgs : EventArgs
        {
            /// <summary>
            /// The time of the last sample of the written chunk.
            /// </summary>
            public long To { get; }

            public NewDataEventArgs(long to)
            {
                To = to;
            }
        }
    }
}
