/*
 * Bit flags choosing cluster-count indices to compute; All is 1|2|4.
 */
using System;

namespace Branelor.MathTools.Clustering.ClusterCountOptimization
{
    [Flags]
    public enum BealeDudaIndices
    {
        Beale = 1,
        DudaHart = 2,
        Pseudot2 = 4,
        All = 7
    }
}
