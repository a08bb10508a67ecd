/*
 * Holds the spike cutouts of one channel with the sorting result: a map from unit id to its
 * spikes, plus one template per unit. The sorting itself is left to subclasses through Sort.
 * Spikes are collected with AddSpike or AddSpikes, a subclass fills units and unitTemplates, and
 * GetUnit then assigns any spike to the nearest template. Replacing the feature space or the
 * cluster algorithm, or changing the subspace dimension, discards units and templates, so sorting
 * has to be run again.
 */
namespace Branelor.NeuroTools.Sorting
{
    #region usings

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Branelor.MathTools.Clustering;
    using Branelor.MathTools.FeatureSpace;
    using Branelor.MathTools.MathNetHelpers;
    using MathNet.Numerics;
    using MathNet.Numerics.LinearAlgebra;
    using MathNet.Numerics.LinearAlgebra.Double;

    #endregion

    public abstract class ChannelSpikeSorterBase : IChannelSpikeSorter, ITemplateSpikeSorter
    {
        #region fields

        /// <summary>
        /// Upper bound for the projection dimension returned by GetFeatureCoordinates; it starts at
        /// 3.
        /// </summary>
        int mostDiscriminantSubspaceDimension;

        IFeatureSpace featureSpace;

        IMultiDimClustering clusterAlgorithm;

        /// <summary>
        /// Spikes added for sorting; all of them must share the cutout length of the first stored
        /// spike.
        /// </summary>
        protected List<Spike> spikeCutouts;

        /// <summary>
        /// Sorting result filled by subclasses: unit id to the spikes assigned to it.
        /// </summary>
        protected Dictionary<int, List<Spike>> units;

        /// <summary>
        /// Per-unit templates that GetUnit compares cutouts against; having any of them makes
        /// IsActive true.
        /// </summary>
        protected Dictionary<int, double[]> unitTemplates;

        #endregion

        #region constructors
        public ChannelSpikeSorterBase(IFeatureSpace featureSpace, IMultiDimClustering clusterAlgorithm)
        {
            this.featureSpace = featureSpace;
            this.clusterAlgorithm = clusterAlgorithm;

            spikeCutouts = new List<Spike>();
            units = new Dictionary<int, List<Spike>>();
            unitTemplates = new Dictionary<int, double[]>();

            mostDiscriminantSubspaceDimension = 3;
        }
        #endregion

        #region properties
        public string ShortName { get; private set; }

        public int NumberOfSpikes => spikeCutouts.Count;

        public int MaximalNumberOfUnits { get; set; }

        public int NumberOfUnits => units.Count;

        /// <summary>
        /// False both when no template exists and when the dictionary is null, since a lifted
        /// comparison with null is false.
        /// </summary>
        public bool IsActive => 0 < unitTemplates?.Count;

        public Dictionary<int, List<Spike>> Units => units;

        public int MostDiscriminantSubspaceDimension
        {
            get { return mostDiscriminantSubspaceDimension; }
            set
            {
                // Results are discarded only on an actual change, whereas FeatureSpace and
                // ClusterAlgorithm below discard them on every assignment, even of the same
                // instance.
                if (mostDiscriminantSubspaceDimension != value)
                {
                    mostDiscriminantSubspaceDimension = value;
                    units.Clear();
                    unitTemplates.Clear();
                }
            }
        }

        public IFeatureSpace FeatureSpace
        {
            get { return featureSpace; }
            set
            {
                featureSpace = value;
                units.Clear();
                unitTemplates.Clear();
            }
        }

        public IMultiDimClustering ClusterAlgorithm
        {
            get { return clusterAlgorithm; }
            set
            {
                clusterAlgorithm = value;
                units.Clear();
                unitTemplates.Clear();
            }
        }
        #endregion

        #region public methods

        public void AddSpike(Spike spike)
        {
            // The first stored spike fixes the cutout length; later spikes of a different length
            // are rejected.
            if (0 < spikeCutouts.Count && spike.Cutout.Length != spikeCutouts[0].Cutout.Length)
            {
                throw new ArgumentException("Added Spike is not compatible with contained spikes!!!");
            }
            spikeCutouts.Add(spike);
        }

        public void AddSpikes(List<Spike> spikes)
        {
            if (0 < spikeCutouts.Count)
            {
                if (0 < spikes.Count && spikes[0].Cutout.Length != spikeCutouts[0].Cutout.Length)
                {
                    throw new ArgumentException("Added Spikes are not compatible with contained spikes!!!");
                }
                spikeCutouts.AddRange(spikes);
            }
            else
            {
                // With nothing stored yet, the caller's list itself becomes the storage, so later
                // changes to either list, including Reset clearing it, are shared.
                spikeCutouts = spikes;
            }
        }

        public abstract List<Spike> Sort(int maximalNumberOfUnits = int.MaxValue);

        public double[][] GetFeatureCoordinates(int dimension)
        {
            // Clamps the request to between 1 and MostDiscriminantSubspaceDimension, e.g. 0
            // becomes 1 and 5 becomes 3 with the default of 3.
            var dim = dimension < 1 ? 1 : dimension;
            dim = MostDiscriminantSubspaceDimension < dim ? MostDiscriminantSubspaceDimension : dim;
            return FeatureSpace.GetMostDiscriminantSubspace(dim).ToRowArrays();
        }

        public double[] GetFeatureCoordinates(Spike spike, int dimension)
        {
            dimension = dimension < 1 ? 1 : dimension;
            dimension = MostDiscriminantSubspaceDimension < dimension ? MostDiscriminantSubspaceDimension : dimension;
            // Cutout samples are widened to double before the single spike is projected into the
            // same subspace.
            var cutoutAsVector = spike.Cutout.Select(x => (double)x).ToArray().ToVector(false);
            return FeatureSpace.GetMostDiscriminantSubspaceProjection(cutoutAsVector, dimension).AsArray();
        }

        public double[] GetSpikeTemplateForUnit(int unit)
        {
            if (!unitTemplates.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException($"Unit {unit} is not known!");
            }

            return unitTemplates[unit];
        }

        /// <summary>
        /// Returns the correspondant unit, i.e. the unit whose template is nearest to the spike cutout
        /// (-1 if no template is known)
        /// </summary>
        /// <param name="spike">spike</param>
        /// <returns>unit</returns>
        public int GetUnit(Spike spike)
        {
            int minInd = -1;
            double minDistance = double.MaxValue;
            double distance;
            // Linear scan over all templates; the strict comparison keeps the first of equally
            // near units, and -1 remains when there are no templates.
            foreach (var unit in unitTemplates)
            {
                distance = Distance.Euclidean(spike.Cutout.Select(x => (double)x).ToArray(), unit.Value);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    minInd = unit.Key;
                }
            }
            return minInd;
        }

        /// <summary>
        /// Returns the correspondant units in the order of the spikes
        /// </summary>
        /// <param name="spikes">list of spikes</param>
        /// <returns>list of units</returns>
        public List<int> GetUnits(List<Spike> spikes)
        {
            // Results keep the order of the input list.
            return spikes.Select(GetUnit).ToList();
        }

        public void Reset()
        {
            spikeCutouts.Clear();
            units.Clear();
            unitTemplates.Clear();
            // The feature space is reset as well, when one is set.
            FeatureSpace?.Reset();
        }
        #endregion
    }
}
