using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.Clustering
{
    /// <summary>
    /// Lloyd's k-means on the columns of a matrix. The initial centres are chosen deterministically:
    /// the first observation, then each time the observation farthest from the centres chosen so far.
    /// </summary>
    public class KMeans : IMultiDimClustering
    {
        private const int maxIterations = 100;

        private int clusterNumber;

        public bool EstimatesClusterNumber => false;

        public KMeans(int clusterNumber)
        {
            this.clusterNumber = clusterNumber;
        }

        public void SetClusterNumber(int clusterNumber)
        {
            this.clusterNumber = clusterNumber;
        }

        public List<int> PerformClustering(Matrix<double> data)
        {
            int n = data.ColumnCount;
            // At most one cluster per observation, and at least one cluster.
            int k = Math.Max(1, Math.Min(clusterNumber, n));
            var observations = data.EnumerateColumns().ToList();

            var centres = new List<Vector<double>> { observations[0] };
            while (centres.Count < k)
            {
                int farthest = Enumerable.Range(0, n).OrderByDescending(i => centres.Min(c => (observations[i] - c).L2Norm())).First();
                centres.Add(observations[farthest]);
            }

            var labels = new List<int>(new int[n]);
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    int nearest = Enumerable.Range(0, k).OrderBy(c => (observations[i] - centres[c]).L2Norm()).First();
                    changed |= nearest != labels[i];
                    labels[i] = nearest;
                }
                if (!changed)
                {
                    break;
                }
                for (int c = 0; c < k; c++)
                {
                    var members = Enumerable.Range(0, n).Where(i => labels[i] == c).ToList();
                    // An emptied cluster keeps its centre.
                    if (members.Count > 0)
                    {
                        centres[c] = members.Select(i => observations[i]).Aggregate((a, b) => a + b) / members.Count;
                    }
                }
            }

            return labels;
        }
    }
}
