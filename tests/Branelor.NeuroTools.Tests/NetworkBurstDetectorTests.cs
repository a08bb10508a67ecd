/*
 * Drives the network burst detector with per-channel burst lists keyed by channel number, with
 * times in microseconds. Three hand-built scenes are merged by All() for one-shot Detect calls.
 * The same scenes are also fed piece by piece through AddBursts, SetCurrentTimestamp and Flush,
 * and those results must match the one-shot ones. Other tests cover the spike-count request event
 * in each count mode, and a peak finder on a short vector.
 */
using System.Collections.Generic;
using System.Linq;
using Branelor.MathTools.PeakDetection;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class NetworkBurstDetectorTests
    {
        /// <summary>
        /// Takes a start and an end and stores the difference as the duration, with a fixed spike
        /// count of 10.
        /// </summary>
        private static Burst B(long start, long end, bool finished = true) => new Burst(start, end - start, 10, finished);

        // Six channels all bursting near 100 ms.
        private static Dictionary<int, List<Burst>> First() => new Dictionary<int, List<Burst>>
        {
            [0] = new List<Burst> { B(100000, 150000), B(400000, 450000) },
            [1] = new List<Burst> { B(105000, 160000), B(410000, 440000) },
            [2] = new List<Burst> { B(110000, 170000), B(420000, 430000) },
            [3] = new List<Burst> { B(112000, 165000) },
            [4] = new List<Burst> { B(115000, 180000) },
            [5] = new List<Burst> { B(120000, 175000) },
        };

        // Channel 0 bursts from 1.0 s to 1.6 s; channels 1 to 5 join it near 1.1 s and again near 1.5 s.
        private static Dictionary<int, List<Burst>> Second(bool longBurstFinished) => new Dictionary<int, List<Burst>>
        {
            [0] = new List<Burst> { B(1000000, 1600000, longBurstFinished) },
            [1] = new List<Burst> { B(1010000, 1200000) },
            [2] = new List<Burst> { B(1020000, 1200000) },
            [3] = new List<Burst> { B(1030000, 1190000) },
            [4] = new List<Burst> { B(1040000, 1180000) },
            [5] = new List<Burst> { B(1050000, 1170000) },
        };

        /// <summary>
        /// Channel 0's long burst from 1.0 s to 1.6 s, with channels 1 to 5 joining it from 1.4 s.
        /// </summary>
        private static Dictionary<int, List<Burst>> Third() => new Dictionary<int, List<Burst>>
        {
            [0] = new List<Burst> { B(1000000, 1600000) },
            [1] = new List<Burst> { B(1400000, 1590000) },
            [2] = new List<Burst> { B(1410000, 1580000) },
            [3] = new List<Burst> { B(1420000, 1570000) },
            [4] = new List<Burst> { B(1430000, 1560000) },
            [5] = new List<Burst> { B(1440000, 1550000) },
        };

        /// <summary>
        /// Merges the three scenes per channel; channel 0's long burst appears in both Second and
        /// Third, so it is skipped in each and added once at the end.
        /// </summary>
        private static Dictionary<int, List<Burst>> All()
        {
            var all = First();
            foreach (var channel in all.Keys)
            {
                // For channel 0, Skip(1) drops the long burst, which is its only entry here.
                all[channel].AddRange(Second(true)[channel].Skip(channel == 0 ? 1 : 0));
                all[channel].AddRange(Third()[channel].Skip(channel == 0 ? 1 : 0));
            }
            all[0].Add(B(1000000, 1600000));
            return all;
        }

        /// <summary>
        /// Reduces network bursts to (start, duration) pairs so they compare by value.
        /// </summary>
        private static (long, long)[] Spans(IEnumerable<NetworkBurst> bursts) => bursts.Select(b => (b.Timestamp, b.Duration)).ToArray();

        [Fact]
        public void DetectFindsValidNetworkBurstsAndSplitsAtDeepValleys()
        {
            // Under NoSpikesExtracted no spike-count request is raised (see the last test), so no
            // handler is needed here.
            var detector = new NetworkBurstDetectorAlgorithm(1) { SpikeCountMode = NetworkBurstDetectorAlgorithm.enSpikeCountMode.NoSpikesExtracted };
            var signalled = new List<NetworkBurst>();
            detector.EvtNetworkBurstDetected += (s, e) => signalled.Add(e.NetworkBurst);

            var result = detector.Detect(All());

            // The three-channel group near 0.4 s is too small; the long burst splits at its 1-channel valley (void 1 - 1/6).
            Assert.Equal(new[] { (105000L, 75000L), (1010000L, 190000L), (1400000L, 200000L) }, Spans(result));
            // The event must fire once per returned burst, in the same order.
            Assert.Equal(result, signalled);
            var first = result[0].ChannelActivities;
            // Trace of First(): the burst opens at 105000 with channels 0 and 1, rises to 6
            // channels by 120000, then drops by one at each end (150000, 160000, 165000, 170000,
            // 175000) down to 0 at 180000, which gives the duration 75000.
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 5, 4, 3, 2, 1, 0 }, first.Select(a => a.ActiveCount));
            // Entry 6 is at 160000, after channels 0 and 1 have ended.
            Assert.Equal(new[] { 2, 3, 4, 5 }, first[6].BurstingChannels.OrderBy(c => c));

            // A void of 1 - 1/6 ≈ 0.83 is below 0.9, so the long burst stays whole, from 1010000
            // to 1600000.
            detector.MinPeakVoid = 0.9;
            Assert.Equal(new[] { (105000L, 75000L), (1010000L, 590000L) }, Spans(detector.Detect(All())));

            // With only 6 channels, a minimum of 7 can never be met.
            detector.MinChannelsActive = 7;
            Assert.Empty(detector.Detect(All()));
        }

        [Fact]
        public void AddedPiecesGiveTheSameNetworkBurstsAsDetect()
        {
            var expected = Spans(new NetworkBurstDetectorAlgorithm(1).Detect(All()));

            // Results may be held back up to 50000 µs after the last activity before they are
            // decided.
            var delayed = new NetworkBurstDetectorAlgorithm(2) { MaxSpikeBurstDecisionDelay = 50000 };
            var found = new List<NetworkBurst>();
            found.AddRange(delayed.AddBursts(First()));
            // Channel 0's long burst is passed as unfinished here; only the first network burst is
            // settled after these two pieces.
            found.AddRange(delayed.AddBursts(Second(false)));
            Assert.Single(found);
            Assert.Empty(delayed.AddBursts(Third()));
            // At 1640000 only 40000 has passed since the last burst end at 1600000, below the
            // 50000 delay, so activity stays pending; at 1650000 the delay is reached and the rest
            // comes out.
            Assert.Empty(delayed.SetCurrentTimestamp(1640000));
            Assert.NotEmpty(delayed.PendingActivity);
            found.AddRange(delayed.SetCurrentTimestamp(1650000));
            Assert.Equal(expected, Spans(found));

            var flushed = new NetworkBurstDetectorAlgorithm(3) { MaxSpikeBurstDecisionDelay = 50000 };
            found = flushed.AddBursts(First());
            found.AddRange(flushed.AddBursts(Second(false)));
            found.AddRange(flushed.AddBursts(Third()));
            // Flush releases what is pending without advancing time, leaving nothing pending.
            found.AddRange(flushed.Flush());
            Assert.Equal(expected, Spans(found));
            Assert.Empty(flushed.PendingActivity);
        }

        [Fact]
        public void SpikeCountRequestsSetCountAndFrequency()
        {
            var detector = new NetworkBurstDetectorAlgorithm(4);
            var requests = new List<NetworkBurstDetectorAlgorithm.SpikeCountRequestEventArgs>();
            var count = 60;
            detector.EvtRequestSpikeCount += (s, e) =>
            {
                requests.Add(e);
                // Answers each request with a count of `count` spikes and 6 as the channel count
                // used for the frequency.
                e.SetSpikeCountCallback(count, 6);
            };

            var all = detector.Detect(First())[0];
            // Under the default mode the request spans the whole network burst, from 105000 to
            // 180000, with no participating bursts attached.
            Assert.Equal((105000L, 180000L), (requests[0].From, requests[0].To));
            Assert.Null(requests[0].Participating);
            Assert.Equal(60, all.SpikeCount);
            // 60 spikes over 6 channels × 0.075 s ≈ 133.3.
            Assert.Equal(60 / (6 * 0.075), all.SpikeFrequency, 6);

            detector.SpikeCountMode = NetworkBurstDetectorAlgorithm.enSpikeCountMode.SpikesInParticipatingBursts;
            var participating = detector.Detect(First())[0];
            Assert.Equal(11, requests[1].Participating.Count);
            Assert.Equal(NetworkBurstDetectorAlgorithm.enSpikeCountMode.SpikesInParticipatingBursts, participating.SpikeCountMode);
            // 6 first spikes of the channels; 0.333 channel-seconds of activity.
            Assert.Equal((60 - 6) / 0.333, participating.SpikeFrequency, 6);
            // One spike per channel leaves no spikes beyond the first.
            count = 6;
            Assert.Equal(0, detector.Detect(First())[0].SpikeFrequency);

            detector.SpikeCountMode = NetworkBurstDetectorAlgorithm.enSpikeCountMode.NoSpikesExtracted;
            detector.Detect(First());
            // Only the three earlier Detect calls raised requests; NoSpikesExtracted raised none.
            Assert.Equal(3, requests.Count);
        }

        [Fact]
        public void PeaksAreFoundAsScipyFindsThem()
        {
            // Flat tops at 1..3 and 7..8, a sharp peak at 5, a rising last sample.
            var data = Vector<double>.Build.DenseOfArray(new double[] { 0, 2, 2, 2, 1, 5, 0, 3, 3, 0, 4 });

            // Flat tops report their middle sample (index 2 for 1..3, index 7 for 7..8), and the
            // last sample is not reported as a peak.
            Assert.Equal(new long[] { 2, 5, 7 }, new FindPeaksPython { MinPeakDistance = 0.5 }.FindPeaks(data).Select(p => p.TimeStamp));
            // Peaks 2 and 5 are exactly 3 apart and both stay; 7 is only 2 from the taller peak at
            // 5 and is dropped. Tick 10 turns indices into timestamps.
            Assert.Equal(new long[] { 20, 50 }, new FindPeaksPython { MinPeakHeight = 2, MinPeakDistance = 3, Tick = 10 }.FindPeaks(data).Select(p => p.TimeStamp));
        }
    }
}
