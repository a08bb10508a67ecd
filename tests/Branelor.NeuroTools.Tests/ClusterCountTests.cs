/*
 * Checks the cluster-count estimators and k-means on synthetic data with three well-separated
 * groups. Groups() feeds both tests from a fixed seed, so every run sees the same 60 points. Rows
 * cycle through the centres, so row % 3 names the true group of each row, and the assertions use
 * it as ground truth. A one-group subset checks that the estimators answer 1 when there is no
 * structure to split.
 */
using System;
using System.Linq;
using Branelor.MathTools.Clustering;
using Branelor.MathTools.Clustering.ClusterCountOptimization;
using Branelor.MathTools.Clustering.HierarchicalClustering;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class ClusterCountTests
    {
        /// <summary>
        /// The closest pair of centres, (0,0,0) and (20,0,5), is about 20.6 apart, against a spread
        /// of 1 per coordinate.
        /// </summary>
        private static readonly double[][] centres = { new[] { 0.0, 0.0, 0.0 }, new[] { 20.0, 0.0, 5.0 }, new[] { 10.0, 25.0, -5.0 } };

        // 20 rows around each of the three centres, in turn, with normally distributed spread 1.
        private static Matrix<double> Groups()
        {
            var random = new Random(3);
            // Box–Muller draw: NextDouble lies in [0, 1), so 1 - NextDouble lies in (0, 1] and the
            // logarithm never sees zero.
            double Normal() => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            // Row 0 uses centres[0], row 1 centres[1], row 2 centres[2], row 3 centres[0] again,
            // and so on.
            return Matrix<double>.Build.Dense(60, 3, (row, column) => centres[row % 3][column] + Normal());
        }

        [Fact]
        public void IndicesFindTheNumberOfSeparatedGroups()
        {
            var data = Groups();

            var combined = ClusterCountOptimization.FindOptimalClusteringCombinedIndices(data, BealeDudaIndices.All, AgglomerativeMethods.Ward, 0.1, 3.2);
            // The combined result maps each selected index to its chosen count, and each of the
            // three indices must pick 3.
            Assert.Equal(new[] { 3, 3, 3 }, new[] { BealeDudaIndices.Beale, BealeDudaIndices.DudaHart, BealeDudaIndices.Pseudot2 }.Select(i => combined[i]));
            var clusters = ClusterCountOptimization.FindOptimalClusteringCH(6, data).Clusters;
            Assert.Equal(3, clusters.Count);
            // Every cluster must hold rows of a single row % 3 value, so no cluster mixes groups.
            Assert.All(clusters, rows => Assert.Single(rows.Select(row => row % 3).Distinct()));
            Assert.Equal(3, ClusterCountOptimization.FindOptimalClusteringHartigan(6, data));

            // One of the groups alone holds no structure to split.
            var single = Matrix<double>.Build.DenseOfRows(Enumerable.Range(0, 20).Select(i => data.Row(3 * i)));
            // Rows 0, 3, …, 57 all come from centres[0].
            Assert.Equal(new[] { 1, 1, 1 }, ClusterCountOptimization.FindOptimalClusteringCombinedIndices(single, BealeDudaIndices.All, AgglomerativeMethods.Ward, 0.1, 3.2).Values);
            Assert.Equal(1, ClusterCountOptimization.FindOptimalClusteringHartigan(6, single));

            var onlyBeale = ClusterCountOptimization.FindOptimalClusteringCombinedIndices(data, BealeDudaIndices.Beale, AgglomerativeMethods.Ward, 0.1, 3.2);
            // Selecting a single index yields a result keyed by that index alone.
            Assert.Equal(new[] { BealeDudaIndices.Beale }, onlyBeale.Keys);
        }

        [Fact]
        public void KMeansLabelsEachColumnDeterministically()
        {
            var data = Groups();
            // The transpose makes each of the 60 samples a column, which is why 60 labels come
            // back.
            var labels = new KMeans(3).PerformClustering(data.Transpose());

            Assert.Equal(60, labels.Count);
            Assert.Equal(new[] { 0, 1, 2 }, labels.Distinct().OrderBy(l => l));
            // Every row must share the label of the first row of its group (row % 3).
            Assert.All(Enumerable.Range(0, 60), row => Assert.Equal(labels[row % 3], labels[row]));
            Assert.Equal(labels, new KMeans(3).PerformClustering(data.Transpose()));
            // SubMatrix(0, 2, 0, 2) keeps two rows; asking for 5 clusters over those two points
            // still yields only 2 distinct labels.
            Assert.Equal(2, new KMeans(5).PerformClustering(data.SubMatrix(0, 2, 0, 2).Transpose()).Distinct().Count());
        }
    }
}
