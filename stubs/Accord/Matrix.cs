// Stands in for the few Accord.NET matrix helpers the curve and super-unit code call (Accord.Math):
// creating, filling and multiplying small dense matrices, and element-wise vector operations.
namespace Accord.Math
{
    public static class Matrix
    {
        public static T[,] Create<T>(int rows, int columns)
        {
            return new T[rows, columns];
        }

        public static void SetRow(this double[,] m, int index, double[] row)
        {
            for (int j = 0; j < row.Length; j++)
            {
                m[index, j] = row[j];
            }
        }

        public static void SetColumn(this double[,] m, int index, double[] column)
        {
            for (int i = 0; i < column.Length; i++)
            {
                m[i, index] = column[i];
            }
        }

        /// <summary>
        /// Matrix product a·b.
        /// </summary>
        public static double[,] Dot(this double[,] a, double[,] b)
        {
            var result = new double[a.GetLength(0), b.GetLength(1)];
            for (int i = 0; i < a.GetLength(0); i++)
            {
                for (int j = 0; j < b.GetLength(1); j++)
                {
                    for (int k = 0; k < a.GetLength(1); k++)
                    {
                        result[i, j] += a[i, k] * b[k, j];
                    }
                }
            }
            return result;
        }

        public static double[] Subtract(this double[] a, double b)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = a[i] - b;
            }
            return result;
        }
    }

    public static class Elementwise
    {
        public static double[] Abs(double[] a)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = System.Math.Abs(a[i]);
            }
            return result;
        }
    }
}
