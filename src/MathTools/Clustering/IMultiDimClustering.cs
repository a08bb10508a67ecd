using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.Clustering
{
    /// <summary>
    /// Clusters multi-dimensional observations, one column each.
    /// </summary>
    public interface IMultiDimClustering
    {
        /// <summary>
        /// True when the algorithm finds the number of clusters itself.
        /// </summary>
        bool EstimatesClusterNumber { get; }

        void SetClusterNumber(int clusterNumber);

        /// <summary>
        /// One cluster label for each column of data.
        /// </summary>
        List<int> PerformClustering(Matrix<double> data);
    }
}
