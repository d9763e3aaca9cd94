using System;
using Perseus.Base.Types;

namespace PyramidRenderer.Types
{
	/// <summary>
	/// An angle type that represents an immutable angle. Internally
	/// it stores the angle always in radians.
	///
	/// Note that equality comparison is done within a few units in the
	/// last place to handle floating-point rounding errors of unit conversions.
	/// </summary>
	[Serializable]
	public struct Angle
	{
		#region Static methods and properties

		/// <summary>
		/// Empty (zero) angle constant.
		/// </summary>
		public static Angle Empty = FromRadians(0.0);

		public static Angle FromRadians(double value)
		{
			return new Angle(value, AngleUnit.Radians);
		}

		#endregion

		#region Enums and properties

		/// <summary>
		/// Units of angle.
		/// </summary>
		public enum AngleUnit
		{
			Radians,
			Degrees
		}

		/// <summary>
		/// Angle in radians.
		/// </summary>
		public double Radians { get; private set; }

		/// <summary>
		/// Calling this() zero-initialises the struct, which lets the auto-property Radians be
		/// assigned in the constructor.
		/// </summary>
		public Angle(double value, AngleUnit unit) : this()
		{
			switch (unit)
			{
				case AngleUnit.Radians:
					Radians = value;
					return;
				case AngleUnit.Degrees:
					// Example: 90 degrees gives 90 * π / 180 ≈ 1.5708 radians.
					Radians = value * Math.PI / 180.0;
					return;
				default:
					throw new NotImplementedException("This angle unit is not implemented.");
			}
		}

		#endregion

		#region Operators and comparison methods

		/// <summary>
		/// Goes through the tolerant ==, so Equals agrees with the operator. A boxed value of any
		/// other type gives false.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is Angle && ((Angle)obj) == this;
		}

		public override int GetHashCode()
		{
			// Equal angles may differ in their last bits, so all of them share one hash.
			return 0;
		}

		public static bool operator ==(Angle a, Angle b)
		{
			return RangeComparer.Compare(a.Radians, b.Radians) == 0;
		}

		public static bool operator !=(Angle a, Angle b)
		{
			return !(a == b);
		}

		/// <summary>
		/// The sum is not wrapped into one turn: 350° + 20° gives 370°.
		/// </summary>
		public static Angle operator +(Angle a, Angle b)
		{
			return Angle.FromRadians(a.Radians + b.Radians);
		}

		/// <summary>
		/// Displays the angle in degrees.
		/// </summary>
		public override string ToString()
		{
			// Prints up to four decimals without trailing zeros, so π/2 radians prints as 90°.
			return string.Format("{0:0.####}°", this.Radians * 180.0 / Math.PI);
		}

		#endregion
	}
}
