// Stands in for Accord.NET's BrentSearch (Accord.Math.Optimization, not served for this use): finds a
// minimum of a one-variable function between the two bounds by Brent's method (golden section with
// parabolic steps).
using System;

namespace Accord.Math.Optimization
{
    public class BrentSearch
    {
        private readonly Func<double, double> function;
        /// <summary>
        /// In this stub the bounds are fixed at construction. Accord's BrentSearch exposes them as
        /// settable LowerBound and UpperBound properties.
        /// </summary>
        private readonly double lowerBound;
        private readonly double upperBound;
        private readonly int maxIterations;

        public BrentSearch(Func<double, double> function, double lowerBound, double upperBound, double tol = 1e-6, int maxIterations = 500)
        {
            this.function = function;
            this.lowerBound = lowerBound;
            this.upperBound = upperBound;
            Tolerance = tol;
            this.maxIterations = maxIterations;
        }

        public double Tolerance { get; set; }

        public double Solution { get; private set; }

        public double Value { get; private set; }

        /// <summary>
        /// Searches for the minimum; false when the function gives NaN or the bounds are not finite.
        /// </summary>
        public bool Minimize()
        {
            const double golden = 0.3819660112501051;
            double a = System.Math.Min(lowerBound, upperBound), b = System.Math.Max(lowerBound, upperBound);
            if (double.IsNaN(a) || double.IsInfinity(a) || double.IsNaN(b) || double.IsInfinity(b))
            {
                return false;
            }
            double x = a + golden * (b - a), w = x, v = x;
            double fx = function(x), fw = fx, fv = fx;
            double d = 0, e = 0;
            for (int i = 0; i < maxIterations; i++)
            {
                double m = 0.5 * (a + b);
                double tol1 = Tolerance * System.Math.Abs(x) + 1e-10, tol2 = 2 * tol1;
                if (System.Math.Abs(x - m) <= tol2 - 0.5 * (b - a))
                {
                    break;
                }
                bool golden_step = true;
                if (System.Math.Abs(e) > tol1)
                {
                    double r = (x - w) * (fx - fv), q = (x - v) * (fx - fw), p = (x - v) * q - (x - w) * r;
                    q = 2 * (q - r);
                    if (q > 0)
                    {
                        p = -p;
                    }
                    q = System.Math.Abs(q);
                    if (System.Math.Abs(p) < System.Math.Abs(0.5 * q * e) && p > q * (a - x) && p < q * (b - x))
                    {
                        e = d;
                        d = p / q;
                        double u0 = x + d;
                        if (u0 - a < tol2 || b - u0 < tol2)
                        {
                            d = x < m ? tol1 : -tol1;
                        }
                        golden_step = false;
                    }
                }
                if (golden_step)
                {
                    e = (x < m ? b : a) - x;
                    d = golden * e;
                }
                double u = System.Math.Abs(d) >= tol1 ? x + d : x + (d > 0 ? tol1 : -tol1);
                double fu = function(u);
                if (double.IsNaN(fu))
                {
                    return false;
                }
                if (fu <= fx)
                {
                    if (u < x) b = x; else a = x;
                    v = w; fv = fw; w = x; fw = fx; x = u; fx = fu;
                }
                else
                {
                    if (u < x) a = u; else b = u;
                    if (fu <= fw || w == x)
                    {
                        v = w; fv = fw; w = u; fw = fu;
                    }
                    else if (fu <= fv || v == x || v == w)
                    {
                        v = u; fv = fu;
                    }
                }
            }
            Solution = x;
            Value = fx;
            return !double.IsNaN(fx);
        }
    }
}
