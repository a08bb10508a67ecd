/*
 * Sorts one channel's spike cutouts into units. Sort stacks the cutouts into a spike-by-sample
 * matrix and projects it through the feature space onto a low-dimensional subspace. It then
 * clusters the projected spikes. When the clustering algorithm doesn't pick its own cluster count,
 * EstimateNumberOfUnits computes five cluster-count indices, and a combining function reduces them
 * to one count bounded by the caller's maximum. Labels are written back onto the spikes, and each
 * unit's template is rebuilt as the sample-wise mean of its cutouts.
 */
using MathNet.Numerics.LinearAlgebra;
using Branelor.MathTools.Clustering;
using Branelor.MathTools.Clustering.ClusterCountOptimization;
using Branelor.MathTools.FeatureSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.MathTools.Clustering.HierarchicalClustering;
using MathNet.Numerics.Statistics;

namespace Branelor.NeuroTools.Sorting
{
    public class ChannelSpikeSorter : ChannelSpikeSorterBase
    {
        /// <summary>
        /// The default k-means is built with 3 clusters; Sort overrides that count through
        /// SetClusterNumber whenever the algorithm reports EstimatesClusterNumber as false.
        /// </summary>
        public ChannelSpikeSorter() : this(new SvdFeatureSpace(), new KMeans(3))
        {
        }

        public ChannelSpikeSorter(IFeatureSpace featureSpace, IMultiDimClustering clusterAlgorithm) : base(featureSpace, clusterAlgorithm) { }

        /// <summary>
        /// Beale, Duda-Hart and pseudo-t² counts come from one Ward agglomerative run.
        /// Calinski-Harabasz is the cluster count of its best clustering, searched up to
        /// maximalNumberOfUnits, as is Hartigan. The combiner receives all five with the same
        /// maximum as its upper bound.
        /// </summary>
        int EstimateNumberOfUnits(Matrix<double> data, int maximalNumberOfUnits, Func<ClusterIndices, int, int> combineIndices)
        {
            var bealeDudaPseudot2ClusterCounts = ClusterCountOptimization.FindOptimalClusteringCombinedIndices(data, BealeDudaIndices.All, AgglomerativeMethods.Ward, 0.1, 3.2);
            ClusterIndices indices = new ClusterIndices()
            {
                Beale = bealeDudaPseudot2ClusterCounts[BealeDudaIndices.Beale],
                DudaHart = bealeDudaPseudot2ClusterCounts[BealeDudaIndices.DudaHart],
                Pseudot2 = bealeDudaPseudot2ClusterCounts[BealeDudaIndices.Pseudot2],
                CalinskiHarabasz = ClusterCountOptimization.FindOptimalClusteringCH(maximalNumberOfUnits, data).Clusters.Count,
                Hartigan = ClusterCountOptimization.FindOptimalClusteringHartigan(maximalNumberOfUnits, data)
            };

            return combineIndices(indices, maximalNumberOfUnits);
        }

        /// <summary>
        /// Estimate number of cluster by finding center tendency. Outlying indices with value greater than upperBound are unprocessable.
        /// </summary>
        /// <param name="indices">cluster count indices</param>
        /// <param name="upperBound">limit of unprocessable indices</param>
        /// <returns>number of clusters</returns>
        private static int MedianWithCuttedUpperBound(ClusterIndices indices, int upperBound)
        {
            // Keeps only values at or below upperBound and rounds their median; e.g. 2, 3 and 9
            // with bound 5 give median 2.5, which Math.Round's default midpoint-to-even rounding
            // turns into 2.
            return (int)Math.Round(Statistics.Median(indices.CurrentIndexValues.Where(ind => ind <= upperBound).Select(ind => (double)ind)));
        }
        /// <summary>
        /// Estimate number of cluster clustering indices. Outlying indices are unprocessable.
        /// </summary>
        /// <param name="indices">cluster count indices</param>
        /// <param name="upperBound">limit of unprocessable indices</param>
        /// <returns>number of clusters</returns>
        private static int MedianOfWeightedIndices(ClusterIndices indices, int upperBound)
        {
            var clusterIndices = new List<double>();
            // The weights always sum to 1, because each discard below moves the dropped index's
            // weight onto another index. A comparison with a null index is false, so a missing
            // index is never discarded.
            var weights = (Beale: .4, DudaHart: .3, Pseudot2: .3);

            // redistribute weights
            if (upperBound < indices.Beale) // discard Beale
            {
                indices.Beale = null;
                // Example: upperBound 5 with Beale 8, Duda-Hart 3 and pseudo-t² 4 drops Beale,
                // leaving weights 0/.5/.5 and a weighted count of 3.5.
                weights.DudaHart += weights.Beale / 2; weights.Pseudot2 += weights.Beale / 2; weights.Beale = 0;
            }
            if (upperBound < indices.DudaHart) // discard Duda-Hart
            {
                indices.DudaHart = null;
                // The weight goes to Beale while Beale is still in use, otherwise to pseudo-t². If
                // all three are discarded, the whole weight ends on a nulled index, so the
                // weighted sum is 0 and is left out.
                if (0 < weights.Beale) weights.Beale += weights.DudaHart; else weights.Pseudot2 += weights.DudaHart; weights.DudaHart = 0;
            }
            if (upperBound < indices.Pseudot2) // discard Pseudot2
            {
                indices.Pseudot2 = null;
                if (0 < weights.Beale) weights.Beale += weights.Pseudot2; else weights.DudaHart += weights.Pseudot2; weights.Pseudot2 = 0;
            }

            // weigthed sum of the indices Beale, DudaHart, Pseudot2
            var beale_duda_pseudot2 = weights.Beale * (indices.Beale ?? 0) + weights.DudaHart * (indices.DudaHart ?? 0) + weights.Pseudot2 * (indices.Pseudot2 ?? 0);
            // add only processable indices
            if (0 < beale_duda_pseudot2 && beale_duda_pseudot2 <= upperBound) clusterIndices.Add(beale_duda_pseudot2);
            // Calinski-Harabasz and Hartigan enter unweighted; continuing the example, CH 4 and
            // Hartigan 6 leave {3.5, 4}, median 3.75, rounded to 4.
            if (indices.CalinskiHarabasz != null && indices.CalinskiHarabasz.Value <= upperBound) clusterIndices.Add(indices.CalinskiHarabasz.Value);
            if (indices.Hartigan != null && indices.Hartigan.Value <= upperBound) clusterIndices.Add(indices.Hartigan.Value);

            return (int)Math.Round(Statistics.Median(clusterIndices)); // estimate number of clusters
        }
        private static int RoundMedian(ClusterIndices indices, int upperBound)
        {
            return (int)Math.Round(Statistics.Median(indices.CurrentIndexValues.Select(ind => (double)ind)));
        }

        /// <summary>
        /// For K-Means clustering algorithm. Comparing models with various numbers of parameters by estimating the expected minimum description length
        /// </summary>
        /// <param name="data">matrix of observations (columns) and variables (rows)</param>
        private static int EstimateNumberOfUnitsPerKMeansMDL(Matrix<double> data, int maximalNumberOfUnits)
        {
            return ClusterCountOptimization.FindOptimalClusteringMDLforKMeans(maximalNumberOfUnits, data);
        }

        public override List<Spike> Sort(int maximalNumberOfUnits)
        {
            Dictionary<int, RunningStatistics[]> rSpikeAvg = new Dictionary<int, RunningStatistics[]>();
            // A new sort starts from no units, so that every label gets its running means below.
            units.Clear();
            unitTemplates.Clear();

            // Row x is spike x and column y its sample y. The width comes from the first cutout,
            // so the list must be non-empty and no cutout may be shorter than the first.
            Matrix<double> sortMatrix = Matrix<double>.Build.Dense(spikeCutouts.Count, spikeCutouts[0].Cutout.Length, (x, y) => spikeCutouts[x].Cutout[y]);

            base.FeatureSpace.AddDataMatrix(sortMatrix);

            base.FeatureSpace.CalcFeatureSpace();

            Matrix<double> componentedMatrix = base.FeatureSpace.GetMostDiscriminantSubspace(MostDiscriminantSubspaceDimension);

            if (!base.ClusterAlgorithm.EstimatesClusterNumber)
            {
                int clusterNumber = EstimateNumberOfUnits(componentedMatrix, maximalNumberOfUnits, MedianOfWeightedIndices);

                base.ClusterAlgorithm.SetClusterNumber(clusterNumber);
            }          

            // The returned list holds one label per spike in row order, which the loop relies on
            // to pair clusterIndices[i] with spikeCutouts[i].
            List<int> clusterIndices = base.ClusterAlgorithm.PerformClustering(componentedMatrix.Transpose());

            for (int i = 0; i < clusterIndices.Count; i++)
            {
                if (!units.ContainsKey(clusterIndices[i]))
                {
                    units[clusterIndices[i]] = new List<Spike>();
                    rSpikeAvg[clusterIndices[i]] = new RunningStatistics[spikeCutouts[i].Cutout.Length];
                    for (int j = 0; j < rSpikeAvg[clusterIndices[i]].Length; j++)
                    {
                        rSpikeAvg[clusterIndices[i]][j] = new RunningStatistics();
                    }
                    unitTemplates[clusterIndices[i]] = new double[spikeCutouts[i].Cutout.Length];
                }

                units[clusterIndices[i]].Add(spikeCutouts[i]);

                // The spike object itself is labelled, so the returned list is the same
                // spikeCutouts instance with UnitID set.
                spikeCutouts[i].UnitID = clusterIndices[i];

                for (int j = 0; j < spikeCutouts[i].Cutout.Length; j++)
                {
                    rSpikeAvg[clusterIndices[i]][j].Push(spikeCutouts[i].Cutout[j]);
                }
            }

            // Templates are filled only after every spike is pushed; e.g. a unit with values 10
            // and 14 at one position gets 12 there.
            foreach (int unit in unitTemplates.Keys)
            {
                for (int i = 0; i < unitTemplates[unit].Length; i++)
                {
                    unitTemplates[unit][i] = rSpikeAvg[unit][i].Mean;
                }                
            }

            return spikeCutouts;
        }
    }
}
