/*
 * Defines the curve point model and the math that evaluates a curve between its points. A point's
 * Function decides how the segment ending at that point is filled: None holds the previous output,
 * Linear draws a straight line, and Spline fits a Catmull-Rom curve over the nearby run of spline
 * points. CurvePointHelpers sorts points by Input, evaluates the output at a given input, and
 * inverts that with a Brent search. Points also convert to and from tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Accord.Math;
using Accord.Math.Optimization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Utils;

namespace Mint.OpticalSystem
{
	public class CurvePoint : INotifyPropertyChanged
	{
		private double _Offset;
		private double _Output;
		private double _Input;
		private bool _IsSelected;
		private CurveFunction _Function = CurveFunction.Linear;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public double Offset
		{
			get => _Offset;
			set
			{
				if (_Offset == value) return;
				_Offset = value;
				OnPropertyChanged("Offset");
			}
		}

		public double Output
		{
			get => _Output;
			set
			{
				if (_Output == value) return;
				_Output = value;
				OnPropertyChanged("Output");
			}
		}

		public double Input
		{
			get => _Input;
			set
			{
				if (_Input == value) return;
				_Input = value;
				OnPropertyChanged("Input");
			}
		}

		[JsonIgnore]
		public bool IsSelected
		{
			get => _IsSelected;
			set
			{
				if (_IsSelected == value) return;
				_IsSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		[JsonConverter(typeof(StringEnumConverter))]
		public CurveFunction Function
		{
			get => _Function;
			set
			{
				if (_Function == value) return;
				_Function = value;
				OnPropertyChanged("Function");
			}
		}

		public CurvePoint()
		{
		}

		/// <summary>
		/// Rounds to three decimals using Math.Round's default midpoint-to-even rule, so 1.23456
		/// becomes 1.235. The setters raise change events only when the value actually changes.
		/// </summary>
		public void Round(bool input, bool output)
		{
			const double pow = 1000;
			if (input)
				Input = Math.Round(Input * pow) / pow;
			if (output)
				Output = Math.Round(Output * pow) / pow;
		}

		/// <summary>
		/// The expected field count comes from a default point's ToString: Input, Output, Offset,
		/// Function. A line with one field fewer is accepted and given Linear. Any other count
		/// returns null, and a parse failure is logged and also returns null.
		/// </summary>
		public static CurvePoint FromTabulatedString(string tabulatedString)
		{
			var sep = '\t';
			var curvePointNumOfRows = new CurvePoint().ToString().Split(sep).Count();
			var split = tabulatedString.Split(sep).ToList();
			if (split.Count != curvePointNumOfRows && split.Count + 1 != curvePointNumOfRows)
			{
				return null;
			}

			var func = split.Count == curvePointNumOfRows;
			try
			{
				var curvePoint = new CurvePoint
				{
					Input = double.Parse(split[0]),
					Output = double.Parse(split[1]),
					Offset = double.Parse(split[2])
				};
				if (func)
				{
					curvePoint.Function = (CurveFunction) Enum.Parse(typeof(CurveFunction), split[3]);
				}
				else
					curvePoint.Function = CurveFunction.Linear;
				return curvePoint;
			}
			catch (Exception e)
			{
				exceptionLogger.logException(e);
				return null; // Lets be tolerant
			}
		}

		/// <summary>
		/// Note the argument order: output comes before input. Offset stays zero.
		/// </summary>
		public CurvePoint(double output, double input, CurveFunction function)
		{
			Output = output;
			Input = input;
			Function = function;
		}

		public CurvePoint Clone()
		{
			return new CurvePoint
			{
				IsSelected = IsSelected, Output = Output, Input = Input, Function = Function, Offset = Offset
			};
		}

		/// <summary>
		/// Gives the field order that FromTabulatedString reads back. Numbers are written and
		/// parsed with the current culture.
		/// </summary>
		public override string ToString()
		{
			return Input + "\t"
				   + Output + "\t"
				   + Offset + "\t"
				   + Function;
		}
	}

	public class SanityCheckResultClass : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Refills the existing collection instead of replacing it, so holders of Items keep a live
		/// reference. The derived flags are computed on read, so each one is announced here.
		/// </summary>
		public void SetItems(IEnumerable<SanityCheckItem> items)
		{
			_Items.Clear();
			foreach (var item in items)
			{
				_Items.Add(item);
			}
			OnPropertyChanged(nameof(Items));
			OnPropertyChanged(nameof(HasError));
			OnPropertyChanged(nameof(HasWarning));
			OnPropertyChanged(nameof(HasOnlyWarning));
		}

		private System.Collections.ObjectModel.ObservableCollection<SanityCheckItem> _Items = new System.Collections.ObjectModel.ObservableCollection<SanityCheckItem>();
		public System.Collections.ObjectModel.ObservableCollection<SanityCheckItem> Items => _Items;

		public bool HasError => Items.Any(x => x.IsCritical);
		/// <summary>
		/// Any item counts as a warning, so HasOnlyWarning means items exist and none of them is
		/// critical.
		/// </summary>
		public bool HasWarning => Items.Count > 0;
		public bool HasOnlyWarning => HasWarning && !HasError;
	}

	public static class CurvePointExtensions
	{
		public static void SelectAll(this IEnumerable<CurvePoint> points)
		{
			foreach (var point in points)
			{
				point.IsSelected = true;
			}
		}

		public static void UnSelectAll(this IEnumerable<CurvePoint> points)
		{
			foreach (var point in points)
			{
				point.IsSelected = false;
			}
		}

		public static IEnumerable<CurvePoint> GetSelected(this IEnumerable<CurvePoint> points)
		{
			return points.Where(x => x.IsSelected);
		}
	}

	public static class CurvePointHelpers
	{
		/// <summary>
		/// From before, takes the last point plus the unbroken run of Spline points just ahead of
		/// it. From after, always takes the first point, then more points while they stay Spline; a
		/// non-Spline point past the first is left out.
		/// </summary>
		public static double InterpolateUsingCatmullRom(
			double x,
			IList<CurvePoint> before, 
			IList<CurvePoint> after)
		{
			var interpolator = new CatmullRomInterpolator();
			int startIndex = 0;
			for (int i = before.Count - 1; i >= 0; i--)
			{
				if (before[i].Function != CurveFunction.Spline && i != before.Count - 1)
				{
					startIndex = i + 1;
					break;
				}
			}

			for (int i = startIndex; i < before.Count; i++)
			{
				interpolator.Add(before[i].Input, before[i].Output);
			}
			for (var index = 0; index < after.Count; index++)
			{
				var curvePoint = after[index];
				if (curvePoint.Function == CurveFunction.Spline || index == 0)
				{
					interpolator.Add(curvePoint.Input, curvePoint.Output);
				}

				if (curvePoint.Function != CurveFunction.Spline)
					break;
			}
			return interpolator.InterpolateX(x);
		}

		/// <summary>
		/// A NaN output, such as one outside the input range, counts as a miss.
		/// </summary>
		private static bool CalculateError(double solution, IEnumerable<CurvePoint> points, double target, double targetError)
		{
			var res = Math.Abs(CalculateOutputAtSpecificWavelength(solution, points) - target);
			if (!double.IsNaN(res) && res <= targetError)
			{
				return true;
			}
			return false;
		}
		public static double CalculateOutputAtSpecificWavelength(double outputWaveLength, IEnumerable<CurvePoint> curvePoints)
		{
			return CalculateOutputAtSpecificWavelengthOrderedPoints(outputWaveLength, curvePoints.OrderBy(p => p.Input).ToArray());
		}

		/// <summary>
		/// Uses Brent's method to find the input x, between the lowest and highest point input,
		/// where mapper(x, output(x)) comes closest to mappedValue. It then snaps to the fewest
		/// decimals, from 0 to 5, whose error is no worse than the raw result's, trying the floor
		/// before the ceiling. For example, 512.3456 is tried as 512, 513, 512.3, 512.4 and so on.
		/// A failed minimisation returns NaN.
		/// </summary>
		public static double CalculateInputAtSpecificValueWithCustomInputOutputMapper(double mappedValue, Func<double, double, double> inputOutputMapper, IEnumerable<CurvePoint> curvePoints)
		{
			if (curvePoints == null)
				throw new ArgumentNullException(nameof(curvePoints));
			if (curvePoints.Count() == 0)
				return double.NaN;
			var ordered = curvePoints.OrderBy(p => p.Input).ToArray();
			var minWl = curvePoints.Min(x => x.Input);
			var maxWl = curvePoints.Max(x => x.Input);
			var brentSearch = new BrentSearch(
				x => Math.Abs(inputOutputMapper(x, CalculateOutputAtSpecificWavelength(x, ordered)) - mappedValue),
				minWl,
				maxWl,
				1e-6,
				500)
			{
				Tolerance = 1e-2
			};

			if (!brentSearch.Minimize())
			{
				return double.NaN;
			}
			var sol = brentSearch.Solution;
			var increase = 6;
			var error = Math.Abs(inputOutputMapper(sol, CalculateOutputAtSpecificWavelength(sol, ordered)) - mappedValue);
			for (int i = 0; i < increase; i++)
			{
				var precision = (Math.Pow(10, i));
				var downLevel = Math.Floor(sol * precision) / precision;
				var upLevel = Math.Ceiling(sol * precision) / precision;
				if (CalculateError(downLevel, ordered, mappedValue, error))
				{
					return downLevel;
				}

				if (CalculateError(upLevel, ordered, mappedValue, error))
				{
					return upLevel;
				}
			}

			return brentSearch.Solution;
		}

		/// <summary>
		/// If every point has the same output-to-input ratio (a single point included), the curve
		/// is inverted directly as a line through the origin. Points (400, 800) and (500, 1000)
		/// give ratio 2, so output 900 returns 450.
		/// </summary>
		public static double CalculateWavelengthAtSpecificOutput(double output, IEnumerable<CurvePoint> curvePoints)
		{
			if (curvePoints == null)
				throw new ArgumentNullException(nameof(curvePoints));
			if (curvePoints.Count() == 0)
				return double.NaN;
			if (double.IsNaN(output))
				return double.NaN;
			var minWl = curvePoints.Min(x => x.Input);
			var maxWl = curvePoints.Max(x => x.Input);

			if (curvePoints.Select(x => x.Output / x.Input).Distinct().Count() < 2)
			{
				var curvePoint = curvePoints.First();
				var func = curvePoint.Output / curvePoint.Input;
				return output / func;
			}
			return CalculateInputAtSpecificValueWithCustomInputOutputMapper(output, (inp, outp) => outp, curvePoints);
		}

		/// <summary>
		/// Inputs outside the first and last point give NaN, and a hit on a point returns that
		/// point's output. Otherwise the array is split after the last point with a smaller input.
		/// For inputs 400, 500, 600 at wavelength 450, before is [400] and after is [500, 600], and
		/// the Function of 500 picks the method.
		/// </summary>
		private static double CalculateOutputAtSpecificWavelengthOrderedPoints(double wavelength, CurvePoint[] curvePoints)
		{
			if (curvePoints == null)
				throw new ArgumentNullException(nameof(curvePoints));
			if (curvePoints.Length == 0)
				return double.NaN;
			var lastOrDefault = curvePoints.First();
			if (wavelength < lastOrDefault.Input)
				return double.NaN;
			lastOrDefault = curvePoints.Last();
			if (wavelength > lastOrDefault.Input)
				return double.NaN;

			var startIndex = 0;
			for (var index = 0; index < curvePoints.Length; index++)
			{
				var curvePoint = curvePoints[index];
				var diff = Math.Abs(curvePoint.Input - wavelength);
				if (diff < double.Epsilon)
				{
					return curvePoint.Output;
				}
				if (curvePoint.Input < wavelength)
				{
					startIndex = index;
				}
				else
					break;
			}

			var before = curvePoints.Take(startIndex + 1).ToList();
			var after = curvePoints.Skip(startIndex + 1).ToList();
			var result = 0d;
			switch (after.First().Function)
			{
				case CurveFunction.None:
					result = before.Last().Output;
					break;
				case CurveFunction.Linear:
					result = InterpolateLinearly(wavelength, before, after);
					break;
				case CurveFunction.Spline:
					result = InterpolateUsingCatmullRom(wavelength, before, after);
					break;
			}

			return result;
		}

		/// <summary>
		/// For example, (400, 10) and (500, 20) at x = 450 give 10 + 50 × 10 / 100 = 15.
		/// </summary>
		public static double InterpolateLinearly(double x, IEnumerable<CurvePoint> before, IEnumerable<CurvePoint> after)
		{
			var x1 = before.Last().Input;
			var y1 = before.Last().Output;
			var x2 = after.First().Input;
			var y2 = after.First().Output;
			return y1 + (x - x1) * (y2 - y1) / (x2 - x1);
		}
	}

	public class CatmullRomInterpolator
	{
		private readonly List<double> _xValues = new List<double>();
		private readonly List<double> _yValues = new List<double>();

		public void Add(double x, double y)
		{
			_xValues.Add(x);
			_yValues.Add(y);
		}

		private class Point
		{
			public double X { get; set; }
			public double Y { get; set; }

			public Point(double x, double y)
			{
				X = x;
				Y = y;
			}

			public Point() { }
		}

		/// <summary>
		/// Assumes x values were added in increasing order. The first x at or above the query
		/// becomes p2, the point before it p1, and their outer neighbours p0 and p3. At either end
		/// the missing neighbour is replaced by repeating the end point.
		/// </summary>
		public double InterpolateX(double x)
		{
			var first = _xValues.FirstOrDefault(p => p >= x);
			var found = _xValues.IndexOf(first);
			var interpolationIndex = new List<int>();
			if (found == 1)
			{
				interpolationIndex.Add(0);
				interpolationIndex.Add(0);
			}
			else
			{
				interpolationIndex.Add(found - 2);
				interpolationIndex.Add(found - 1);
			}
			if (found + 1 == _xValues.Count)
			{
				interpolationIndex.Add(found);
				interpolationIndex.Add(found);
			}
			else
			{
				interpolationIndex.Add(found);
				interpolationIndex.Add(found + 1);
			}

			var points = new List<Point>();
			foreach (var idx in interpolationIndex)
			{
				points.Add(new Point((float)_xValues[idx], (float)_yValues[idx]));
			}
			return Calc(points[0], points[1], points[2], points[3], x);
		}

		private static double Tension => 0.4;

		/// <summary>
		/// t runs from 0 at p1 to 1 at p2. The result is [1 t t² t³] times the basis with tension
		/// 0.4, times the four outputs. This gives exactly p1.Y at t = 0 and p2.Y at t = 1, and the
		/// inputs of p0 and p3 are not used.
		/// </summary>
		private double Calc(Point p0,
			Point p1,
			Point p2,
			Point p3,
			double x)
		{
			var segmentWidth = p2.X - p1.X;
			var t = (x - p1.X) / segmentWidth;

			var T2 = Accord.Math.Matrix.Create<double>(1, 4);
			var Cr = Accord.Math.Matrix.Create<double>(4, 4);
			var restOfP = Accord.Math.Matrix.Create<double>(4, 1);

			T2.SetRow(0, new double[] { 1, t, t * t, t * t * t });
			Cr.SetRow(0, new double[] { 0, 1, 0, 0 });
			Cr.SetRow(1, new double[] { -Tension, 0, Tension, 0 });
			Cr.SetRow(2, new double[] { 2 * Tension, Tension - 3, 3 - 2 * Tension, -Tension });
			Cr.SetRow(3, new double[] { -Tension, 2 - Tension, Tension - 2, Tension });
			restOfP.SetColumn(0, new double[] { p0.Y, p1.Y, p2.Y, p3.Y });

			return (T2.Dot(Cr)).Dot(restOfP)[0, 0];
		}
	}
	
}
