using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.DataStream;
using Branelor.NeuroTools.Sorting;

namespace Branelor.NeuroTools.Example
{
    /// <summary>
    /// Plays a caller of the library: three seconds of synthetic raw data on eight channels (noise,
    /// and spikes of two shapes in bursts that several channels share) run through every stage.
    /// </summary>
    internal static class Program
    {
        const long Tick = 100;           // 10 kHz sampling, times in microseconds
        const int Samples = 30000;       // 3 s
        const int Channels = 8;
        static readonly long[] burstOnsets = { 500000, 1500000, 2500000 };

        static void Main()
        {
            var random = new Random(1);
            var spikes = new Dictionary<int, List<long>>();
            var cutouts = new Dictionary<int, List<Spike>>();
            var bursts = new Dictionary<int, List<Burst>>();
            var thresholds = new Dictionary<int, long>();

            for (int channel = 0; channel < Channels; channel++)
            {
                int[] raw = Record(channel, random);

                // 1. Spike detection with a threshold estimated from the quiet first 0.2 s; the
                // starting value keeps the baseline itself free of detections.
                var detector = new SpikeDetectorAlgorithm(channel)
                {
                    Tick = Tick, ConversionFactor = 1, FallingThreshold = true, FallingThresholdValue = -1000, FallingStdDevFactor = -5,
                    MeasureTime = 100000, BaselineRepetitions = 2, DeadTime = 1000, PreTrigger = 1000, PostTrigger = 2000,
                };
                spikes[channel] = new List<long>();
                cutouts[channel] = new List<Spike>();
                detector.EvtSpikeTimeStamps += (s, e) => spikes[e.ID].AddRange(e.TimeStamps);
                detector.EvtSpikes += (s, e) => cutouts[e.ID].AddRange(e.Spikes);
                detector.EvtThresholdsEstimated += (s, e) => thresholds[e.ID] = e.FallingThreshold;
                for (int start = 0; start < Samples; start += 1000)
                {
                    detector.AddRawData(new DataChunk<int>(start * Tick, raw.Skip(start).Take(1000).ToArray()));
                }

                // 2. Bursts of this channel.
                var burstDetector = new BurstDetectorAlgorithm(channel)
                {
                    MaxIntervalStart = 25000, MaxIntervalEnd = 25000, MinIntervalBetween = 100000, MinDuration = 20000, MinSpikeCount = 4,
                };
                bursts[channel] = new List<Burst>();
                burstDetector.EvtBurstEnd += (s, e) => bursts[e.ChannelID].Add(e.Burst);
                burstDetector.AddTimestamps(spikes[channel]);
                burstDetector.Flush();
                Console.WriteLine($"channel {channel}: threshold {thresholds[channel]}, {spikes[channel].Count} spikes, {cutouts[channel].Count} cutouts, bursts at " +
                    string.Join(", ", bursts[channel].Select(b => $"{b.Timestamp / 1000} ms ({b.SpikeCount} spikes, {b.Duration / 1000} ms)")));
            }

            // 3. Network bursts, with spike counts answered from the detected spikes.
            var network = new NetworkBurstDetectorAlgorithm(0) { MinChannelsActive = 4, MinSimultaneousChannels = 3 };
            network.EvtRequestSpikeCount += (s, e) =>
                e.SetSpikeCountCallback(spikes.Values.Sum(list => list.Count(t => e.From <= t && t < e.To)), Channels);
            foreach (var nb in network.Detect(bursts))
            {
                var channels = nb.ChannelActivities.SelectMany(a => a.BurstingChannels).Distinct().OrderBy(c => c);
                Console.WriteLine($"network burst at {nb.Timestamp / 1000} ms, {nb.Duration / 1000} ms long, channels {string.Join(" ", channels)}, " +
                    $"{nb.SpikeCount} spikes, {nb.SpikeFrequency:F1} Hz per channel");
            }

            // 4. PSTH of channel 0 around the burst onsets.
            var psth = PSTH.CreateByBinWidth(25000, 100000, 200000);
            foreach (long onset in burstOnsets)
            {
                psth.AddTrigger(onset);
            }
            psth.AddAbsoluteTimeStamps(spikes[0]);
            Console.WriteLine("PSTH of channel 0 (bin, from ms, spikes, Hz): " +
                string.Join("; ", psth.GetBins().Select(b => $"{b.BinIndex} {b.LowerBound / 1000} {b.Count} {b.SpikesPerSecond:F0}")));

            // 5. Spike sorting of channel 0.
            var sorter = new ChannelSpikeSorter();
            sorter.AddSpikes(cutouts[0]);
            sorter.Sort(3);
            foreach (var unit in sorter.Units.OrderBy(u => u.Key))
            {
                var template = sorter.GetSpikeTemplateForUnit(unit.Key);
                Console.WriteLine($"unit {unit.Key}: {unit.Value.Count} spikes, template min {template.Min():F0} max {template.Max():F0}");
            }
        }

        /// <summary>
        /// Noise of spread 10 and, in 150 ms bursts after each onset, spikes of two shapes: a sharp
        /// negative one and a biphasic one. Channel 7 joins only the last burst.
        /// </summary>
        static int[] Record(int channel, Random random)
        {
            var data = Enumerable.Range(0, Samples).Select(_ => 10 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble())).ToArray();
            foreach (long onset in burstOnsets.Where(o => channel < 7 || o == burstOnsets.Last()))
            {
                for (long t = onset + channel * 3000; t < onset + 150000; t += random.Next(8000, 16000))
                {
                    bool sharp = random.Next(2) == 0;
                    for (int i = 0; i < 20; i++)
                    {
                        data[t / Tick + i] += sharp ? -150 * Math.Exp(-Math.Pow(i - 3, 2) / 2) : -90 * Math.Exp(-Math.Pow(i - 3, 2) / 3) + 60 * Math.Exp(-Math.Pow(i - 9, 2) / 8);
                    }
                }
            }
            return data.Select(x => (int)Math.Round(x)).ToArray();
        }
    }
}
