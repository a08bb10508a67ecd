using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.Clustering.HierarchicalClustering
{
    /// <summary>
    /// Agglomerative clustering of the rows of a matrix, recording its merges in order.
    /// </summary>
    internal static class AgglomerativeClustering
    {
        /// <summary>
        /// The n - 1 merges, first to last, each as the row indices of the two clusters joined.
        /// </summary>
        internal static List<(List<int> First, List<int> Second)> Merge(Matrix<double> data, AgglomerativeMethods method)
        {
            if (method != AgglomerativeMethods.Ward)
            {
                throw new ArgumentOutOfRangeException(nameof(method));
            }

            var clusters = Enumerable.Range(0, data.RowCount).Select(i => new List<int> { i }).ToList();
            var centroids = clusters.Select(c => data.Row(c[0])).ToList();
            var merges = new List<(List<int> First, List<int> Second)>();

            while (clusters.Count > 1)
            {
                int bestA = 0, bestB = 1;
                double bestCost = double.MaxValue;
                for (int a = 0; a < clusters.Count; a++)
                {
                    for (int b = a + 1; b < clusters.Count; b++)
                    {
                        // Ward: the rise of the within-cluster sum of squares caused by the merge.
                        double sizes = clusters[a].Count * clusters[b].Count / (double)(clusters[a].Count + clusters[b].Count);
                        double cost = sizes * (centroids[a] - centroids[b]).DotProduct(centroids[a] - centroids[b]);
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestA = a;
                            bestB = b;
                        }
                    }
                }

                merges.Add((clusters[bestA], clusters[bestB]));
                int total = clusters[bestA].Count + clusters[bestB].Count;
                centroids[bestA] = (centroids[bestA] * clusters[bestA].Count + centroids[bestB] * clusters[bestB].Count) / total;
                clusters[bestA] = clusters[bestA].Concat(clusters[bestB]).ToList();
                clusters.RemoveAt(bestB);
                centroids.RemoveAt(bestB);
            }

            return merges;
        }
    }
}
