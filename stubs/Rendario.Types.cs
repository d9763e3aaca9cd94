// Stand-in for the vendor library Rendario.Types (not available): linear units, lengths
// and 2D sizes as the pyramid definition files and the Bio-Formats reader use them.
using System;
using System.Globalization;

namespace Rendario.Types
{
	/// <summary>
	/// A unit of length, by its name and its size in metres.
	/// </summary>
	public class LinearUnit
	{
		public static readonly LinearUnit Meters = new LinearUnit("m", 1);
		public static readonly LinearUnit Millimeters = new LinearUnit("mm", 1e-3);
		public static readonly LinearUnit Micrometers = new LinearUnit("µm", 1e-6);
		public static readonly LinearUnit Nanometers = new LinearUnit("nm", 1e-9);
		public static readonly LinearUnit Picometers = new LinearUnit("pm", 1e-12);

		internal static readonly LinearUnit[] All = { Meters, Millimeters, Micrometers, Nanometers, Picometers };

		private LinearUnit(string symbol, double meters)
		{
			Symbol = symbol;
			InMeters = meters;
		}

		public string Symbol { get; }

		public double InMeters { get; }
	}

	/// <summary>
	/// A length, stored in metres.
	/// </summary>
	public struct Length
	{
		public Length(double value, LinearUnit unit)
		{
			RawValue = value * unit.InMeters;
		}

		/// <summary>
		/// The length in metres.
		/// </summary>
		public double RawValue { get; }

		public double GetValue(LinearUnit unit)
		{
			return RawValue / unit.InMeters;
		}

		public static bool operator >(Length a, double b)
		{
			return a.RawValue > b;
		}

		public static bool operator <(Length a, double b)
		{
			return a.RawValue < b;
		}

		/// <summary>
		/// Formats the length in the unit that gives it a value of at least one.
		/// </summary>
		public string ToString(string format)
		{
			var unit = LinearUnit.Picometers;
			foreach (var candidate in LinearUnit.All)
			{
				if (Math.Abs(RawValue) >= candidate.InMeters)
				{
					unit = candidate;
					break;
				}
			}
			return GetValue(unit).ToString(format, CultureInfo.CurrentCulture) + " " + unit.Symbol;
		}
	}

	/// <summary>
	/// A width and a height given as lengths.
	/// </summary>
	public class SizeLength
	{
		public Length Width { get; set; }

		public Length Height { get; set; }
	}
}
