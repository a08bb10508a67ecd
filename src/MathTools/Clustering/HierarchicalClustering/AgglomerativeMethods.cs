/*
 * Agglomerative linkage choices; Merge throws for any value but Ward.
 */
namespace Branelor.MathTools.Clustering.HierarchicalClustering
{
    public enum AgglomerativeMethods
    {
        Ward
    }
}
