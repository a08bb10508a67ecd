/*
 * Checks the burst detector's start, update and end events on one spike train, fed whole or in
 * pieces, and how an open burst is closed by time or by Flush.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class BurstDetectorTests
    {
        /// <summary>
        /// Two bursts sit between isolated spikes: five spikes 5000 apart from 300000 (20000 long)
        /// and six spikes 8000 apart from 700000 (40000 long), gaps within MaxIntervalStart and
        /// both meeting MinDuration and MinSpikeCount.
        /// </summary>
        private static readonly long[] train =
        {
            100000,
            300000, 305000, 310000, 315000, 320000,
            500000,
            700000, 708000, 716000, 724000, 732000, 740000,
            1000000,
        };

        private static (BurstDetectorAlgorithm Detector, List<(string Kind, long Timestamp, long Duration, int SpikeCount)> Events) CreateDetector()
        {
            var detector = new BurstDetectorAlgorithm(3)
            {
                MaxIntervalStart = 10000,
                MaxIntervalEnd = 10000,
                MinIntervalBetween = 50000,
                MinDuration = 20000,
                MinSpikeCount = 4,
            };
            // Each event is recorded with the burst's values when it fires, so later growth of the
            // same burst shows as a separate entry.
            var events = new List<(string, long, long, int)>();
            detector.EvtBurstStart += (s, e) => events.Add(("start", e.Burst.Timestamp, e.Burst.Duration, e.Burst.SpikeCount));
            detector.EvtBurstUpdate += (s, e) => events.Add(("update", e.Burst.Timestamp, e.Burst.Duration, e.Burst.SpikeCount));
            detector.EvtBurstEnd += (s, e) => events.Add(("end", e.Burst.Timestamp, e.Burst.Duration, e.Burst.SpikeCount));
            return (detector, events);
        }

        [Fact]
        public void FindsBurstsInOneCallAndSpreadOverCalls()
        {
            var (whole, wholeEvents) = CreateDetector();
            whole.AddTimestamps(train.ToList());
            Assert.Equal(new[]
            {
                ("start", 300000L, 20000L, 5), ("end", 300000L, 20000L, 5),
                ("start", 700000L, 40000L, 6), ("end", 700000L, 40000L, 6),
            }, wholeEvents);

            var (spread, spreadEvents) = CreateDetector();
            // The chunk (8, 4) ends at 732000, so the second burst starts with 32000 and five
            // spikes; 740000 then sends an update and 1000000 closes it.
            foreach (var (skip, take) in new[] { (0, 3), (3, 5), (8, 4), (12, 1), (13, 1) })
            {
                spread.AddTimestamps(train.Skip(skip).Take(take).ToList());
            }
            Assert.Equal(new[]
            {
                ("start", 300000L, 20000L, 5), ("end", 300000L, 20000L, 5),
                ("start", 700000L, 32000L, 5), ("update", 700000L, 40000L, 6), ("end", 700000L, 40000L, 6),
            }, spreadEvents);
        }

        [Fact]
        public void OpenBurstEndsByTimeOrFlush()
        {
            var (timed, timedEvents) = CreateDetector();
            timed.AddTimestamps(train.Take(13).ToList());
            // 790000 lies exactly MinIntervalBetween (50000) after the last spike at 740000; the
            // burst ends only at a later time.
            timed.SetCurrentTimestamp(790000);
            Assert.DoesNotContain(timedEvents, e => e.Kind == "end" && e.Timestamp == 700000);
            timed.SetCurrentTimestamp(790001);
            Assert.Equal(("end", 700000L, 40000L, 6), timedEvents.Last());

            var (flushed, flushedEvents) = CreateDetector();
            flushed.AddTimestamps(train.Take(13).ToList());
            flushed.Flush();
            Assert.Equal(("end", 700000L, 40000L, 6), flushedEvents.Last());
            // After Flush, a lone later spike adds no event, leaving just the two start and end
            // pairs.
            flushed.AddTimestamps(new List<long> { 2000000 });
            Assert.Equal(4, flushedEvents.Count);
        }
    }
}
