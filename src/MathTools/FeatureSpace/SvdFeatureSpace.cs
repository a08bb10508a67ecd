using System;
using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.FeatureSpace
{
    /// <summary>
    /// Principal components through a singular value decomposition: the columns are centred on their
    /// means and the axes are the right singular vectors in order of falling singular value.
    /// </summary>
    public class SvdFeatureSpace : IFeatureSpace
    {
        private Matrix<double> data;
        private Vector<double> means;
        private Matrix<double> centred;
        private Matrix<double> axes;

        public void AddDataMatrix(Matrix<double> data)
        {
            this.data = data;
            means = null;
            centred = null;
            axes = null;
        }

        public void CalcFeatureSpace()
        {
            means = data.ColumnSums() / data.RowCount;
            centred = data.MapIndexed((i, j, value) => value - means[j]);
            axes = centred.Svd(true).VT.Transpose();
        }

        public Matrix<double> GetMostDiscriminantSubspace(int dimension)
        {
            return centred * Axes(dimension);
        }

        public Vector<double> GetMostDiscriminantSubspaceProjection(Vector<double> observation, int dimension)
        {
            return Axes(dimension).TransposeThisAndMultiply(observation - means);
        }

        public void Reset()
        {
            AddDataMatrix(null);
        }

        private Matrix<double> Axes(int dimension)
        {
            return axes.SubMatrix(0, axes.RowCount, 0, Math.Min(dimension, axes.ColumnCount));
        }
    }
}
