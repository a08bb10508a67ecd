/*
 * Lets the caller assign spikes to units directly instead of clustering them, then builds each
 * unit's template as the sample-wise mean of its cutouts. AddSpikeListForUnit fills units, and
 * Sort stamps each assigned spike with its unit id and recomputes the templates that GetUnit
 * compares against. Sort then returns the spikes added through AddSpike or AddSpikes.
 */
namespace Branelor.NeuroTools.Sorting
{
    #region using

    using System.Collections.Generic;
    using System.Linq;
    using Branelor.MathTools.Clustering;
    using Branelor.MathTools.FeatureSpace;
    using MathNet.Numerics.Statistics;

    #endregion

    public class ManualChannelSpikeSorter : ChannelSpikeSorterBase
    {
        #region constructors
        public ManualChannelSpikeSorter(IFeatureSpace featureSpace, IMultiDimClustering clusterAlgorithm)
            : base(featureSpace, clusterAlgorithm)
        {
        }
        #endregion

        #region public methods
        /// <summary>
        /// Add/Append a List of spike for the denoted unit.
        /// </summary>
        /// <param name="unit">The unit id.</param>
        /// <param name="spikes">The list of spikes</param>
        /// <param name="replace">True for the case that the spikes replace the
        /// specified unit or add/append.</param>
        public void AddSpikeListForUnit(int unit, List<Spike> spikes, bool replace = false)
        {
            if (!units.ContainsKey(unit))
            {
                // A new unit or a replacement stores the given list itself, whereas appending
                // copies its elements into the existing list.
                units[unit] = spikes;
            }
            else
            {
                if (replace)
                {
                    units[unit] = spikes;
                }
                else
                {
                    units[unit].AddRange(spikes);
                }
            }
        }

        public override List<Spike> Sort(int maximalNumberOfUnits = int.MaxValue)
        {
            // One accumulator per unit and cutout sample.
            var runningStatistics = new Dictionary<int, RunningStatistics[]>();
            foreach (var k in Units.Keys.Where(k => Units[k].Count > 0))
            {
                // The template length comes from each unit's first spike; a unit with no spikes
                // gets no template.
                runningStatistics[k] = new RunningStatistics[Units[k].First().Cutout.Length];
                for (var l = 0; l < runningStatistics[k].Length; l++)
                {
                    runningStatistics[k][l] = new RunningStatistics();
                }
                unitTemplates[k] = new double[runningStatistics[k].Length];
            }

            // Each spike must be no longer than its unit's first spike, since the accumulators
            // were sized from that one.
            foreach (var kv in Units)
            {
                foreach (var spike in kv.Value)
                {
                    // The dictionary key becomes the spike's unit id, overwriting any earlier
                    // value.
                    spike.UnitID = kv.Key;
                    for (int i = 0; i < spike.Cutout.Length; i++)
                    {
                        runningStatistics[kv.Key][i].Push(spike.Cutout[i]);
                    }
                }
            }

            foreach (var k in runningStatistics.Keys)
            {
                for (int i = 0; i < unitTemplates[k].Length; i++)
                {
                    // E.g. cutouts [1, 3] and [3, 5] in one unit give the template [2, 4].
                    unitTemplates[k][i] = runningStatistics[k][i].Mean;
                }
            }
            // The added spikes are returned, not the unit lists, which may hold other spike
            // objects.
            return spikeCutouts;
        }
        #endregion
    }
}
