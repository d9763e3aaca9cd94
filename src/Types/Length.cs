using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Perseus.Base.Types;

namespace PyramidRenderer.Types
{
	/// <summary>
	/// A length type that represents an immutable length. Internally
	/// it stores the length always in meters, allows conversions from
	/// and to various length units and basic
	/// mathematical operations.
	///
	/// Note that equality comparison has a hardcoded precision to handle
	/// floating-point rounding errors. Use the Compare static method to compare
	/// with a specified precision.
	/// </summary>
	[Serializable]
	public struct Length
	{
		#region Static methods and properties

		/// <summary>
		/// Group 1 is the number and group 3 the optional unit. There is no sign, so negative input
		/// never matches. The fraction needs at least one digit after "." or ",". "um" is accepted
		/// as a spelling of µm. Example: "12,5 um" matches.
		/// </summary>
		private static Regex lengthRegex = new Regex(@"^(\d+([.,]\d+)?)\s*(m|mm|µm|um|nm|pm)?$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Empty length constant. Beware, using Length.Empty explicitly
		/// will fail for equality check because of rounding errors. You can use
		/// Length.Empty as default parameter value without problems.
		/// </summary>
		public static Length Empty = FromMeters(0.0);

		/// <summary>
		/// Epsilon constant is a very small length to avoid rounding errors
		/// </summary>
		public static Length Epsilon = new Length(1e-15, LengthUnit.Meters);

		#endregion

		#region Enums and properties

		/// <summary>
		/// Units of length.
		/// </summary>
		public enum LengthUnit
		{
			Meters,
			Millimeters,
			Micrometers,
			Nanometers,
			Picometers,
			None
		}

		/// <summary>
		/// Length in meters.
		/// </summary>
		public double Meters { get; private set; }

		public Length(double value, LengthUnit unit) : this()
		{
			Meters = value;

			// None, or any value outside the enum, throws. Example: FromMillimeters(2.5) stores
			// 0.0025 m.
			switch (unit)
			{
				case LengthUnit.Meters:
					Meters = value;
					return;
				case LengthUnit.Micrometers:
					Meters = value * 0.000001;
					return;
				case LengthUnit.Millimeters:
					Meters = value * 0.001;
					return;
				case LengthUnit.Nanometers:
					Meters = value * 0.000000001;
					return;
				case LengthUnit.Picometers:
					Meters = value * 0.000000000001;
					return;
				default:
					throw new NotImplementedException("This length unit is not implemented.");
			}
		}

		/// <summary>
		/// Length in picometers.
		/// </summary>
		public double Picometers { get { return Meters * 1e12; } }

		/// <summary>
		/// Length in nanometers.
		/// </summary>
		public double Nanometers { get { return Meters * 1e9; } }

		/// <summary>
		/// Length in micrometers.
		/// </summary>
		public double Micrometers { get { return Meters * 1e6; } }

		/// <summary>
		/// Length in millimeters.
		/// </summary>
		public double Millimeters { get { return Meters * 1e3; } }

		#endregion

		#region Static methods

		public static Length FromMeters(double value)
		{
			return new Length(value, LengthUnit.Meters);
		}

		public static Length FromMillimeters(double value)
		{
			return new Length(value, LengthUnit.Millimeters);
		}

		public static Length FromMicrometers(double value)
		{
			return new Length(value, LengthUnit.Micrometers);
		}

		public static Length FromNanometers(double value)
		{
			return new Length(value, LengthUnit.Nanometers);
		}

		public static Length FromPicometers(double value)
		{
			return new Length(value, LengthUnit.Picometers);
		}

		#endregion

		#region Operators and comparison methods

		public override bool Equals(object obj)
		{
			return obj is Length && ((Length)obj) == this;
		}

		public override int GetHashCode()
		{
			// Equal lengths may differ by up to Epsilon, so all of them share one hash.
			return 0;
		}

		/// <summary>
		/// Equal within Epsilon (1e-15 m). The tolerance makes equality non-transitive, and Equals
		/// relies on this operator.
		/// </summary>
		public static bool operator ==(Length a, Length b)
		{
			return Compare(a, b, Epsilon) == 0;
		}

		public static bool operator !=(Length a, Length b)
		{
			return Length.Compare(a, b, Epsilon) != 0;
		}

		public static Length operator +(Length a, Length b)
		{
			return Length.FromMeters(a.Meters + b.Meters);
		}

		public static Length operator -(Length a, Length b)
		{
			return Length.FromMeters(a.Meters - b.Meters);
		}

		public static Length operator -(Length a)
		{
			return Length.FromMeters(-a.Meters);
		}

		/// <summary>
		/// The ordering operators compare raw meters with no tolerance, so a == b and a &lt; b can
		/// both be true for values closer than Epsilon.
		/// </summary>
		public static bool operator >(Length a, Length b)
		{
			return a.Meters > b.Meters;
		}

		public static bool operator <(Length a, Length b)
		{
			return a.Meters < b.Meters;
		}

		public static bool operator >=(Length a, Length b)
		{
			return a.Meters >= b.Meters;
		}

		public static bool operator <=(Length a, Length b)
		{
			return a.Meters <= b.Meters;
		}

		public static Length operator *(Length a, int b)
		{
			return Length.FromMeters(a.Meters * b);
		}

		public static Length operator *(int a, Length b)
		{
			return Length.FromMeters(b.Meters * a);
		}

		public static Length operator /(Length a, int b)
		{
			return Length.FromMeters(a.Meters / b);
		}

		public static Length operator /(int a, Length b)
		{
			return Length.FromMeters(a / b.Meters);
		}

		public static Length operator *(Length a, double b)
		{
			return Length.FromMeters(a.Meters * b);
		}

		public static Length operator *(double a, Length b)
		{
			return Length.FromMeters(b.Meters * a);
		}

		public static Length operator /(Length a, double b)
		{
			return Length.FromMeters(a.Meters / b);
		}

		public static Length operator /(double a, Length b)
		{
			return Length.FromMeters(a / b.Meters);
		}

		/// <summary>
		/// Length divided by Length is a plain ratio. A zero divisor follows double rules and gives
		/// infinity or NaN, not an exception.
		/// </summary>
		public static double operator /(Length a, Length b)
		{
			return a.Meters / b.Meters;
		}

		/// <summary>
		/// Displays the length as a string with the most suitable unit scale.
		/// </summary>
		public override string ToString()
		{
			// Each later check overrides the earlier one, so the last unit whose value reaches 1
			// wins. Example: 5e-7 m passes the m, mm and µm checks and prints "500 nm". Zero
			// passes every check and prints "0 pm". Numbers are formatted in the current culture.
			string result = string.Format("{0:0.####} m", this.Meters);
			if (Math.Abs(this.Meters) < 1)
			{
				result = string.Format("{0:0.####} mm", this.Millimeters);
			}
			if (Math.Abs(this.Millimeters) < 1)
			{
				result = string.Format("{0:0.####} µm", this.Micrometers);
			}
			if (Math.Abs(this.Micrometers) < 1)
			{
				result = string.Format("{0:0.####} nm", this.Nanometers);
			}
			if (Math.Abs(this.Nanometers) < 1)
			{
				result = string.Format("{0:0.####} pm", this.Picometers);
			}
			return result;
		}

		/// <summary>
		/// Static length comparison method that shows possible equality with a precision parameter.
		/// </summary>
		/// <param name="length">Left length operand.</param>
		/// <param name="other">Right length operand.</param>
		/// <param name="precision">Precision length operand.</param>
		/// <returns>-1 if left length is shorter than right, 1 if left length is longer than right, 0 if they are equal within precision range.</returns>
		public static int Compare(Length length, Length other, Length precision)
		{
			var comparer = new RangeComparer();
			return comparer.Compare(length.Meters, other.Meters, precision.Meters);
		}

		public static bool TryParse(string stringValue, LengthUnit defaultUnit, out Length? parsedLength)
		{
			// parsedLength stays null on every false return. A null string throws at the Replace
			// call before any parsing.
			parsedLength = null;

			// Standardize decimal separator.
			stringValue = stringValue.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
			// Lowercasing lets the unit switch use lowercase literals only.
			stringValue = stringValue.Trim().ToLower();

			Match valueMatch = lengthRegex.Match(stringValue);
			if (lengthRegex.IsMatch(stringValue))
			{
				double value = 0.0;
				LengthUnit unit = defaultUnit;

				if (valueMatch.Groups.Count > 1)
				{
					if (valueMatch.Groups[1].Success)
					{
						// Parsed in the current culture after the group separator has been swapped
						// for the decimal one. For example, with en-US, "1,5" becomes "1.5" and
						// parses as 1.5.
						value = double.Parse(valueMatch.Groups[1].Value);
					}
				}

				if (valueMatch.Groups.Count > 3)
				{
					if (valueMatch.Groups[3].Success)
					{
						// When no unit is given, defaultUnit is used.
						switch (valueMatch.Groups[3].Value)
						{
							case "m": unit = LengthUnit.Meters; break;
							case "mm": unit = LengthUnit.Millimeters; break;
							case "um":
							case "µm": unit = LengthUnit.Micrometers; break;
							case "nm": unit = LengthUnit.Nanometers; break;
							case "pm": unit = LengthUnit.Picometers; break;
							default: return false;
						}
					}
				}
				
				// If defaultUnit is None and the string has no unit, the constructor throws
				// instead of returning false.
				parsedLength = new Length(value, unit);
				return true;
			}

			return false;
		}

		public static bool TryParseUnit(string unitString, out LengthUnit parsedUnit)
		{
			// Null input returns false with None. Unlike TryParse, "um" is not accepted here and
			// only "µm" maps to micrometers.
			switch (unitString?.Trim().ToLowerInvariant())
			{
				case "m": parsedUnit = LengthUnit.Meters; return true;
				case "mm": parsedUnit = LengthUnit.Millimeters; return true;
				case "µm": parsedUnit = LengthUnit.Micrometers; return true;
				case "nm": parsedUnit = LengthUnit.Nanometers; return true;
				case "pm": parsedUnit = LengthUnit.Picometers; return true;
			}

			parsedUnit = LengthUnit.None;
			return false;
		}

		#endregion
	}
}
