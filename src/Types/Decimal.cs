using System;

namespace PyramidRenderer.Types
{
	/// <summary>
	/// Helpers to compare floating-point values that went through rounding.
	/// </summary>
	public static class Decimal
	{
		/// <summary>
		/// The absolute difference under which <see cref="DoubleEqualsWithDelta"/> takes two values as equal.
		/// </summary>
		public const double Delta = 1e-10;

		/// <summary>
		/// Returns true if the two values agree to the given number of decimal places,
		/// i.e. they differ by less than 10^-precision.
		/// </summary>
		public static bool DoubleEqualsWithPrecision(double a, double b, int precision)
		{
			return Math.Abs(a - b) < Math.Pow(10, -precision);
		}

		/// <summary>
		/// Returns true if the two values differ by less than <see cref="Delta"/>.
		/// </summary>
		public static bool DoubleEqualsWithDelta(double a, double b)
		{
			return Math.Abs(a - b) < Delta;
		}
	}
}
