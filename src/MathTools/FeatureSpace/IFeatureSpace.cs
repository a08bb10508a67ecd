using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.FeatureSpace
{
    /// <summary>
    /// A space of features built from observations (one row each), ordered from the most
    /// discriminant axis down.
    /// </summary>
    public interface IFeatureSpace
    {
        /// <summary>
        /// Replaces the held observations, one row each.
        /// </summary>
        void AddDataMatrix(Matrix<double> data);

        void CalcFeatureSpace();

        /// <summary>
        /// The held observations in the first dimension axes, one row each.
        /// </summary>
        Matrix<double> GetMostDiscriminantSubspace(int dimension);

        Vector<double> GetMostDiscriminantSubspaceProjection(Vector<double> observation, int dimension);

        void Reset();
    }
}
