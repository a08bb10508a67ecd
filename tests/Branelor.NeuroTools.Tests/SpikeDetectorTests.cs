/*
 * Feeds raw integer chunks to the spike detector and checks what it reports in each mode. The
 * modes covered are fixed thresholds, thresholds estimated from baseline windows, and two kinds of
 * slope detection. Each chunk carries its start time and samples spaced Tick apart. Events report
 * timestamps per chunk, and cutouts that can arrive with a later chunk when their post-trigger
 * samples are not yet in.
 */
using System.Collections.Generic;
using System.Linq;
using Branelor.DataStream;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class SpikeDetectorTests
    {
        /// <summary>
        /// Builds a flat baseline of `length` samples and overrides the listed indices.
        /// </summary>
        private static int[] Samples(int length, int baseline, params (int Index, int Value)[] changes)
        {
            var data = Enumerable.Repeat(baseline, length).ToArray();
            foreach (var (index, value) in changes)
            {
                data[index] = value;
            }
            return data;
        }

        [Fact]
        public void ThresholdDetectionReportsCrossingsAcrossChunksAndCutouts()
        {
            // At tick 100 a dead time of 300 spans 3 samples, and a cutout takes 2 samples before
            // the crossing and 3 after it.
            var detector = new SpikeDetectorAlgorithm(7)
            {
                Tick = 100,
                ConversionFactor = 1,
                RisingThreshold = true,
                FallingThreshold = true,
                RisingThresholdValue = 50,
                FallingThresholdValue = -50,
                DeadTime = 300,
                PreTrigger = 200,
                PostTrigger = 300,
            };
            // Estimation is turned off so the fixed values above apply from the first chunk.
            detector.SetThresholdEstimationEnabled(false);
            var timeStamps = new List<List<long>>();
            var spikes = new List<List<Spike>>();
            detector.EvtSpikeTimeStamps += (s, e) => timeStamps.Add(e.TimeStamps);
            detector.EvtSpikes += (s, e) => spikes.Add(e.Spikes);
            SpikeDetectorAlgorithm.SpikeTimeStampsEventArgs first = null;
            // Keeps only the first timestamp event, so its ID and range can be checked.
            detector.EvtSpikeTimeStamps += (s, e) => first ??= e;

            // A rising crossing at 1400 and a falling one at 1600 inside its dead time.
            detector.AddRawData(new DataChunk<int>(1000, Samples(10, 0, (4, 80), (5, 80), (6, -80))));
            // A crossing on the chunk's first sample, a falling one, and one whose cutout needs the next chunk.
            detector.AddRawData(new DataChunk<int>(2000, Samples(10, 0, (0, 70), (4, -60), (8, 90), (9, 90))));
            // The 90 at 3000 is only 200 after 2800, inside the dead time, so this chunk reports
            // no timestamps.
            detector.AddRawData(new DataChunk<int>(3000, Samples(10, 0, (0, 90))));

            Assert.Equal(7, first.ID);
            Assert.Equal((1000L, 2000L), (first.From, first.To));
            Assert.Equal(new[] { new long[] { 1400 }, new long[] { 2000, 2400, 2800 }, new long[0] }, timeStamps.Select(t => t.ToArray()));
            // The spike at 2800 is reported in the third chunk's event, once its cutout is
            // complete.
            Assert.Equal(new[] { new long[] { 1400 }, new long[] { 2000, 2400 }, new long[] { 2800 } }, spikes.Select(l => l.Select(s => s.Timestamp).ToArray()));
            var all = spikes.SelectMany(l => l).ToList();
            // 200 / 100 + 300 / 100 + 1 = 6 samples: 2 before, the crossing sample and 3 after.
            Assert.All(all, s => Assert.Equal(200 / 100 + 300 / 100 + 1, s.Cutout.Length));
            // Samples 1200..1700 of the first chunk, with the -80 at 1600 inside the cutout.
            Assert.Equal(new[] { 0, 0, 80, 80, -80, 0 }, all[0].Cutout);
            // The two leading zeros at 1800 and 1900 come from the first chunk, across the chunk
            // boundary.
            Assert.Equal(new[] { 0, 0, 70, 0, 0, 0 }, all[1].Cutout);
            // The last two samples, the 90 at 3000 and the 0 at 3100, come from the third chunk.
            Assert.Equal(new[] { 0, 0, 90, 90, 90, 0 }, all[3].Cutout);
            Assert.All(all, s => Assert.Equal((200L, 300L), (s.PreInterval, s.PostInterval)));
        }

        [Fact]
        public void CutoutStartsAtFirstSampleInsidePreTriggerWhenTickDoesNotDivideIt()
        {
            // A tick of 33 divides neither 1000 nor 2000: 1000 / 33 keeps 30 samples before, and
            // 2000 / 33 keeps 60 after.
            var detector = new SpikeDetectorAlgorithm(1)
            {
                Tick = 33,
                ConversionFactor = 1,
                RisingThreshold = true,
                RisingThresholdValue = 500,
                PreTrigger = 1000,
                PostTrigger = 2000,
            };
            detector.SetThresholdEstimationEnabled(false);
            var spikes = new List<Spike>();
            detector.EvtSpikes += (s, e) => spikes.AddRange(e.Spikes);

            // Each sample holds its own index, so the cutout shows which samples were taken.
            var data = Enumerable.Range(0, 400).ToArray();
            data[200] = 1000;
            detector.AddRawData(new DataChunk<int>(0, data.Take(200).ToArray()));
            // The spike is the first sample of the second chunk, so its pre-trigger samples must
            // come from the first chunk.
            detector.AddRawData(new DataChunk<int>(200 * 33, data.Skip(200).ToArray()));

            var spike = Assert.Single(spikes);
            Assert.Equal(200L * 33, spike.Timestamp);
            // Indices 170 through 260 are 200 - 30 through 200 + 60, which is 91 samples.
            Assert.Equal(Enumerable.Range(170, 91).Select(i => i == 200 ? 1000 : i), spike.Cutout);
            // The spike sits at integer position 1000 / 33 = 30 in the cutout.
            Assert.Equal(1000 / 33, System.Array.IndexOf(spike.Cutout, 1000));
        }

        [Fact]
        public void NewDetectorEstimatesThresholdsFromQuietestBaselineWindow()
        {
            // MeasureTime 5000 at tick 100 is 50 samples, or five 10-sample chunks per window, and
            // two windows are measured.
            var detector = new SpikeDetectorAlgorithm(1)
            {
                Tick = 100,
                ConversionFactor = 1,
                RisingThreshold = true,
                FallingThreshold = true,
                MeasureTime = 5000,
                BaselineRepetitions = 2,
                RisingStdDevFactor = 5,
                FallingStdDevFactor = -5,
            };
            var estimated = new List<(long Rising, long Falling)>();
            var timeStamps = new List<long>();
            detector.EvtThresholdsEstimated += (s, e) => estimated.Add((e.RisingThreshold, e.FallingThreshold));
            detector.EvtSpikeTimeStamps += (s, e) => timeStamps.AddRange(e.TimeStamps);

            long t = 100000;
            // First window: mean 21, std dev 20.2; second window: mean 10, std dev 5.05.
            for (int chunk = 0; chunk < 10; chunk++, t += 1000)
            {
                // Chunks 0–4 alternate 1 and 41, and chunks 5–9 alternate 5 and 15.
                int low = chunk < 5 ? 1 : 5, high = chunk < 5 ? 41 : 15;
                detector.AddRawData(new DataChunk<int>(t, Enumerable.Range(0, 10).Select(i => i % 2 == 0 ? low : high).ToArray()));
            }
            // Ten chunks fill both windows, yet the test expects neither an estimate nor a
            // detection until the next chunk.
            Assert.Empty(estimated);
            Assert.Empty(timeStamps);

            var data = Enumerable.Range(0, 10).Select(i => i % 2 == 0 ? 5 : 15).ToArray();
            data[5] = 60;
            data[7] = -30;
            // This chunk starts at 110000. The quieter second window (5.05 against 20.2) sets the
            // thresholds, so 60 at +500 and -30 at +700 cross them.
            detector.AddRawData(new DataChunk<int>(t, data));

            // 10 + 5 * 5.05 and 10 - 5 * 5.05, truncated.
            Assert.Equal(new[] { (35L, -15L) }, estimated);
            Assert.Equal((35L, -15L), (detector.RisingThresholdValue, detector.FallingThresholdValue));
            Assert.Equal(new[] { t + 500, t + 700 }, timeStamps);
        }

        [Fact]
        public void SlopeDetectionFindsFastRiseAndIgnoresSlowRise()
        {
            // At tick 100 the rise times allow rises lasting 1 to 3 samples, and the rise must
            // reach at least 50.
            var detector = new SpikeDetectorAlgorithm(1)
            {
                Tick = 100,
                ConversionFactor = 1,
                DetectionType = SpikeDetectorAlgorithm.enDetectionType.Slope,
                SlopeDetection = SpikeDetectorAlgorithm.enSlopeDetectionType.SlopeAmplitude,
                MinSlopeAmplitude = 50,
                MinSlopeRiseTime = 100,
                MaxSlopeRiseTime = 300,
            };
            detector.SetThresholdEstimationEnabled(false);
            var timeStamps = new List<long>();
            detector.EvtSpikeTimeStamps += (s, e) => timeStamps.AddRange(e.TimeStamps);

            // A rise of 100 within one tick at index 6, back down at once.
            detector.AddRawData(new DataChunk<int>(0, Samples(20, 0, (6, 100))));
            // A rise of 120 spread over four ticks, falling back slowly.
            detector.AddRawData(new DataChunk<int>(2000, Samples(20, 0, (4, 30), (5, 60), (6, 90), (7, 120), (8, 80), (9, 40))));

            // Reported once the sample maxSlopeRiseSamples after the rise start is back below it + amplitude.
            Assert.Equal(new long[] { 800 }, timeStamps);
        }

        [Fact]
        public void SlopeStdDevThresholdIgnoresBaselineOffset()
        {
            // One 10-sample window (1000 at tick 100) sets the slope threshold at 5 deviations.
            var detector = new SpikeDetectorAlgorithm(1)
            {
                Tick = 100,
                ConversionFactor = 1,
                DetectionType = SpikeDetectorAlgorithm.enDetectionType.Slope,
                SlopeDetection = SpikeDetectorAlgorithm.enSlopeDetectionType.SlopeStdDev,
                MinSlopeStdDev = 5,
                MinSlopeRiseTime = 100,
                MaxSlopeRiseTime = 300,
                MeasureTime = 1000,
                BaselineRepetitions = 1,
            };
            var timeStamps = new List<long>();
            detector.EvtSpikeTimeStamps += (s, e) => timeStamps.AddRange(e.TimeStamps);

            // A baseline of 1000 ± 5, then a rise of about 100 in one tick at index 6.
            var baseline = Enumerable.Range(0, 10).Select(i => i % 2 == 0 ? 995 : 1005).ToArray();
            detector.AddRawData(new DataChunk<int>(0, baseline));
            // The same array is sent again with index 6 raised to 1100, a jump of 95 from the 1005
            // before it.
            baseline[6] = 1100;
            detector.AddRawData(new DataChunk<int>(1000, baseline));

            // The threshold is 5 deviations of a rise, about 26, whatever the baseline's level.
            Assert.Equal(new long[] { 1800 }, timeStamps);
        }
    }
}
