namespace Branelor.NeuroTools.Sorting
{
    #region usings

    using System.Collections.Generic;
    using Branelor.MathTools.Clustering;
    using Branelor.MathTools.FeatureSpace;

    #endregion

    /// <summary>
    /// Interface defining general memebers of channel based spike sorters
    /// </summary>
    public interface IChannelSpikeSorter
    {
        #region properties
        /// <summary>
        /// Gets the spike sorter name.
        /// </summary>
        /// <value>The spike sorter name.</value>
        string ShortName { get; }

        /// <summary>
        /// Gets the number of added spike cutouts (before sorting)
        /// </summary>
        /// <value>The number of spikes.</value>
        int NumberOfSpikes { get; }

        /// <summary>
        /// Gets or sets the maximal number of units to reduce spikes into
        /// </summary>
        /// <value>The maximal number of units.</value>
        int MaximalNumberOfUnits { get; set; }

        /// <summary>
        /// Gets the number of units after sorting.
        /// </summary>
        /// <value>The number of units.</value>
        int NumberOfUnits { get; }

        /// <summary>
        /// Gets the units, i.e. a mapping of (unit,spikes)
        /// </summary>
        /// <value>The units.</value>
        Dictionary<int, List<Spike>> Units { get; }

        /// <summary>
        /// The requested output feature subspace dimension i.e. 2D or 3D for two-, respectively three, dimensional projections
        /// </summary>
        /// <value>The most discriminant subspace dimension.</value>
        int MostDiscriminantSubspaceDimension { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="T:Branelor.MathTools.FeatureSpace.IFeatureSpace"/> instance to be used for spike sorting, e.g. PCA
        /// </summary>
        /// <value>The feature space.</value>
        IFeatureSpace FeatureSpace { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="T:Branelor.MathTools.Clustering.IMultiDimClustering">clustering instance</see> to be used for spike sorting,
        /// e.g. KMeans.
        /// </summary>
        /// <value>The cluster algorithm.</value>
        IMultiDimClustering ClusterAlgorithm { get; set; }
        #endregion

        #region methods
        /// <summary>
        /// Adds one cutout; implementations may require a length matching the stored cutouts.
        /// </summary>
        void AddSpike(Spike spike);

        /// <summary>
        /// Adds several cutouts at once under the same length rule as AddSpike.
        /// </summary>
        void AddSpikes(List<Spike> spikes);

        /// <summary>
        /// Assigns units and builds templates; returns the sorted spike list.
        /// </summary>
        List<Spike> Sort(int maximalNumberOfUnits);

        /// <summary>
        /// Generates an array containing dimensional rows for each sorted unit spike cutout. The columns denote the
        /// feature coordinates.
        /// </summary>
        /// <param name="dimension">dimension</param>
        /// <returns>
        /// an array containing dimensional rows for each sorted unit spike cutout <code>
        /// { { x00, x01, x02, ... }, { x10, x11, ...}, ...}
        /// </code>
        /// </returns>
        double[][] GetFeatureCoordinates(int dimension);

        /// <summary>
        /// Projects one spike's cutout into the feature subspace, with the same dimension limits as
        /// the overload above.
        /// </summary>
        double[] GetFeatureCoordinates(Spike spike, int dimension);

        /// <summary>
        /// Resets this instance and everything is in a clean state as newly constructed.
        /// </summary>
        void Reset();
        #endregion
    }
}
