using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.MathTools.Clustering.HierarchicalClustering;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.Clustering.ClusterCountOptimization
{
    /// <summary>
    /// Estimates of the number of clusters in data with one observation per row.
    /// </summary>
    public static class ClusterCountOptimization
    {
        public class ClusteringResult
        {
            /// <summary>
            /// The row indices of each cluster.
            /// </summary>
            public List<List<int>> Clusters { get; }

            internal ClusteringResult(List<List<int>> clusters)
            {
                Clusters = clusters;
            }
        }

        /// <summary>
        /// Beale, Duda-Hart and pseudo-t² over the hierarchy from method: each answers the first
        /// number of clusters q at which it rules that the cluster split on going to q + 1 clusters
        /// should stay whole, or n when it never does.
        /// </summary>
        public static Dictionary<BealeDudaIndices, int> FindOptimalClusteringCombinedIndices(Matrix<double> data, BealeDudaIndices indices, AgglomerativeMethods method, double alpha, double z)
        {
            int n = data.RowCount;
            double p = data.ColumnCount;
            var merges = AgglomerativeClustering.Merge(data, method);
            var answers = new Dictionary<BealeDudaIndices, int>();

            for (int q = 1; q < n && answers.Count < 3; q++)
            {
                var (first, second) = merges[n - q - 1];
                double nm = first.Count + second.Count;
                if (nm <= 2)
                {
                    continue;
                }
                double je1 = WithinSumOfSquares(data, first.Concat(second));
                double je2 = WithinSumOfSquares(data, first) + WithinSumOfSquares(data, second);

                double critical = 1 - 2 / (Math.PI * p) - z * Math.Sqrt(2 * (1 - 8 / (Math.PI * Math.PI * p)) / (nm * p));
                double f = ((je1 - je2) / je2) / ((nm - 1) / (nm - 2) * Math.Pow(2, 2 / p) - 1);

                StopAt(answers, BealeDudaIndices.DudaHart, q, je2 / je1 >= critical);
                StopAt(answers, BealeDudaIndices.Pseudot2, q, (je1 - je2) / (je2 / (nm - 2)) <= (1 - critical) / critical * (nm - 2));
                StopAt(answers, BealeDudaIndices.Beale, q, 1 - FisherSnedecor.CDF(p, (nm - 2) * p, f) >= alpha);
            }

            return new[] { BealeDudaIndices.Beale, BealeDudaIndices.DudaHart, BealeDudaIndices.Pseudot2 }
                .Where(index => indices.HasFlag(index))
                .ToDictionary(index => index, index => answers.TryGetValue(index, out int q) ? q : n);
        }

        /// <summary>
        /// The k-means clustering with k from 2 to maximalClusterNumber whose Calinski-Harabasz value
        /// (B / (k - 1)) / (W / (n - k)) is highest.
        /// </summary>
        public static ClusteringResult FindOptimalClusteringCH(int maximalClusterNumber, Matrix<double> data)
        {
            int n = data.RowCount;
            double total = WithinSumOfSquares(data, Enumerable.Range(0, n));
            var best = new List<List<int>> { Enumerable.Range(0, n).ToList() };
            double bestValue = double.MinValue;

            for (int k = 2; k <= Math.Min(maximalClusterNumber, n - 1); k++)
            {
                var clusters = KMeansClusters(data, k);
                double within = clusters.Sum(c => WithinSumOfSquares(data, c));
                double value = ((total - within) / (k - 1)) / (within / (n - k));
                if (value > bestValue)
                {
                    bestValue = value;
                    best = clusters;
                }
            }

            return new ClusteringResult(best);
        }

        /// <summary>
        /// Hartigan's rule: the first k whose (W_k / W_(k+1) - 1)(n - k - 1) is at most 10.
        /// </summary>
        public static int FindOptimalClusteringHartigan(int maximalClusterNumber, Matrix<double> data)
        {
            int n = data.RowCount;
            int last = Math.Max(1, Math.Min(maximalClusterNumber, n - 1));
            double within = KMeansWithinSumOfSquares(data, 1);

            for (int k = 1; k < last; k++)
            {
                double next = KMeansWithinSumOfSquares(data, k + 1);
                if ((within / next - 1) * (n - k - 1) <= 10)
                {
                    return k;
                }
                within = next;
            }

            return last;
        }

        /// <summary>
        /// The k whose k-means clustering has the smallest description length
        /// (n p / 2) ln(W_k / (n p)) + (k p / 2) ln(n).
        /// </summary>
        public static int FindOptimalClusteringMDLforKMeans(int maximalClusterNumber, Matrix<double> data)
        {
            double n = data.RowCount, p = data.ColumnCount;
            return Enumerable.Range(1, Math.Min(maximalClusterNumber, data.RowCount))
                .OrderBy(k => n * p / 2 * Math.Log(KMeansWithinSumOfSquares(data, k) / (n * p)) + k * p / 2 * Math.Log(n))
                .First();
        }

        private static void StopAt(Dictionary<BealeDudaIndices, int> answers, BealeDudaIndices index, int q, bool doNotSplit)
        {
            if (doNotSplit && !answers.ContainsKey(index))
            {
                answers[index] = q;
            }
        }

        private static List<List<int>> KMeansClusters(Matrix<double> data, int k)
        {
            var labels = new KMeans(k).PerformClustering(data.Transpose());
            return labels.Select((label, row) => (label, row)).GroupBy(x => x.label).Select(g => g.Select(x => x.row).ToList()).ToList();
        }

        private static double KMeansWithinSumOfSquares(Matrix<double> data, int k)
        {
            return KMeansClusters(data, k).Sum(c => WithinSumOfSquares(data, c));
        }

        private static double WithinSumOfSquares(Matrix<double> data, IEnumerable<int> rows)
        {
            var members = rows.Select(data.Row).ToList();
            var centroid = members.Aggregate((a, b) => a + b) / members.Count;
            return members.Sum(x => (x - centroid).DotProduct(x - centroid));
        }
    }
}
