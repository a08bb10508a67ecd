using System.Collections.Generic;
using System.Linq;

namespace Branelor.MathTools.Clustering.ClusterCountOptimization
{
    /// <summary>
    /// The numbers of clusters proposed by several indices; null where an index gave none.
    /// </summary>
    public class ClusterIndices
    {
        public int? Beale { get; set; }

        public int? DudaHart { get; set; }

        public int? Pseudot2 { get; set; }

        public int? CalinskiHarabasz { get; set; }

        public int? Hartigan { get; set; }

        public IEnumerable<int> CurrentIndexValues
        {
            get
            {
                return new[] { Beale, DudaHart, Pseudot2, CalinskiHarabasz, Hartigan }.Where(x => x.HasValue).Select(x => x.Value);
            }
        }
    }
}
