namespace Branelor.NeuroTools.Sorting
{
    #region usings

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Interface defining general memebers of channel based template spike sorters. Spike templates are also protoypes
    /// or representatives of a sorted spike group.
    /// </summary>
    public interface ITemplateSpikeSorter
    {
        #region properties

        /// <summary>
        /// True when at least one template is available, so GetUnit can return a real unit.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Number of units currently held after sorting.
        /// </summary>
        int NumberOfUnits { get; }
        #endregion

        #region methods

        /// <summary>
        /// Returns the spike template for the requested unit.
        /// </summary>
        /// <returns>The spike template for unit.</returns>
        /// <param name="unit">Unit.</param>
        double[] GetSpikeTemplateForUnit(int unit);

        /// <summary>
        /// Returns the correspondant unit (for multiple spikes see
        /// <see cref="Branelor.NeuroTools.Sorting.ITemplateSpikeSorter.GetUnits"/>)
        /// </summary>
        /// <param name="spike">spike</param>
        /// <returns>unit</returns>
        int GetUnit(Spike spike);

        /// <summary>
        /// Returns the correspondant units for a list of spikes. Internally iterates over the spikes.
        /// </summary>
        /// <param name="spikes">list of spikes</param>
        /// <returns>list of units</returns>
        List<int> GetUnits(List<Spike> spikes);
        #endregion
    }
}
