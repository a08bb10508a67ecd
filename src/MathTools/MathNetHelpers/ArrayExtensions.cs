using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.MathNetHelpers
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// A dense vector over the values: copy false wraps the array itself, true copies it.
        /// </summary>
        public static Vector<double> ToVector(this double[] values, bool copy)
        {
            return copy ? Vector<double>.Build.DenseOfArray(values) : Vector<double>.Build.Dense(values);
        }
    }
}
