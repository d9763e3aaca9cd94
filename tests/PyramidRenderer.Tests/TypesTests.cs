/*
 * Checks the value types of PyramidRenderer.Types and Perseus.Base.Types. RangeComparer is tested
 * in ULPs and with an absolute precision. Length and Angle are tested for conversion, parsing,
 * arithmetic, tolerant equality and printing. Position is tested for comparing the components both
 * sides share and for adding, and Decimal for its precision helpers.
 */
using System;
using Perseus.Base.Types;
using PyramidRenderer.Types;
using Xunit;

namespace PyramidRenderer.Tests
{
	public class TypesTests
	{
		[Fact]
		public void RangeComparerComparesInUlpsAndWithAbsolutePrecision()
		{
			double one = 1.0;
			// Adding 3 to the bit pattern gives the double 3 ULPs above 1.0.
			double nextAfterOne = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(one) + 3);
			// The default tolerance treats 3 ULPs as equal; with a tolerance of 2 the result
			// follows the order of the values.
			Assert.Equal(0, RangeComparer.Compare(one, nextAfterOne));
			Assert.Equal(-1, RangeComparer.Compare(one, nextAfterOne, 2));
			Assert.Equal(1, RangeComparer.Compare(nextAfterOne, one, 2));
			// A sign change is measured across zero, not as a huge bit difference.
			Assert.Equal(0, RangeComparer.Compare(double.Epsilon, -double.Epsilon, 2));
			Assert.Equal(1, RangeComparer.Compare(1e-300, -1e-300, 2));
			// Floats are measured in float ULPs.
			float oneF = 1f;
			// The same 3-ULP step, taken on the 32-bit pattern of a float.
			float nextAfterOneF = BitConverter.ToSingle(BitConverter.GetBytes(BitConverter.ToInt32(BitConverter.GetBytes(oneF), 0) + 3), 0);
			Assert.Equal(0, RangeComparer.Compare(oneF, nextAfterOneF));
			Assert.Equal(-1, RangeComparer.Compare(oneF, nextAfterOneF, 2));

			var comparer = new RangeComparer();
			// The third argument is an absolute precision: a difference of 0.05 is within 0.1, and
			// 0.2 is not.
			Assert.Equal(0, comparer.Compare(1.0, 1.05, 0.1));
			Assert.Equal(-1, comparer.Compare(1.0, 1.2, 0.1));
			Assert.Equal(1, comparer.Compare(1.2, 1.0, 0.1));

			// Null sorts before any value. Comparing a double with a float, or with a string,
			// throws ArgumentException.
			Assert.Equal(0, comparer.Compare((object)null, null));
			Assert.Equal(-1, comparer.Compare(null, (object)1.0));
			Assert.Equal(1, comparer.Compare((object)1.0f, null));
			Assert.Throws<ArgumentException>(() => comparer.Compare((object)1.0, (object)1.0f));
			Assert.Throws<ArgumentException>(() => comparer.Compare(null, (object)"x"));
		}

		[Fact]
		public void LengthConvertsParsesComparesAndPrints()
		{
			Assert.Equal(1500, new Length(1.5, Length.LengthUnit.Millimeters).Micrometers, 9);
			// The None unit cannot be converted and throws NotImplementedException.
			Assert.Throws<NotImplementedException>(() => new Length(1, Length.LengthUnit.None));

			Length? parsed;
			// The unit argument is used only when the text has none: "3" with Nanometers is 3 nm,
			// while "2.5 um" keeps its own unit.
			Assert.True(Length.TryParse("2.5 um", Length.LengthUnit.Meters, out parsed));
			Assert.Equal(2.5e-6, parsed.Value.Meters, 15);
			Assert.True(Length.TryParse("3", Length.LengthUnit.Nanometers, out parsed));
			Assert.Equal(3, parsed.Value.Nanometers, 9);
			// An unknown unit or unparsable text fails and leaves parsed null.
			Assert.False(Length.TryParse("3 km", Length.LengthUnit.Meters, out parsed));
			Assert.Null(parsed);
			Assert.False(Length.TryParse("12x34", Length.LengthUnit.Meters, out parsed));
			Assert.True(Length.TryParse("7 pm", Length.LengthUnit.Meters, out parsed));
			Assert.Equal(7, parsed.Value.Picometers, 9);

			Length.LengthUnit unit;
			// Unit names are trimmed and matched without case, and a failed match gives None.
			Assert.True(Length.TryParseUnit(" PM ", out unit));
			Assert.Equal(Length.LengthUnit.Picometers, unit);
			Assert.False(Length.TryParseUnit("inch", out unit));
			Assert.Equal(Length.LengthUnit.None, unit);

			var a = Length.FromMicrometers(1);
			var b = Length.FromNanometers(1000.4);
			Assert.True(a != b);
			// The lengths differ by 0.4 nm: equal within 0.5 nm, while within Epsilon the first is
			// smaller. The != just above is not that tolerant.
			Assert.Equal(0, Length.Compare(a, b, Length.FromNanometers(0.5)));
			Assert.Equal(-1, Length.Compare(a, b, Length.Epsilon));
			Assert.True(a + Length.FromMicrometers(1) == Length.FromMicrometers(2));
			// Rounding in arithmetic doesn't make lengths unequal, a picometer does.
			Assert.True(Length.FromMillimeters(0.1) + Length.FromMillimeters(0.2) == Length.FromMillimeters(0.3));
			// Hashes agree wherever == does, so such lengths can serve as equal dictionary keys.
			Assert.Equal(Length.FromMillimeters(0.3).GetHashCode(), (Length.FromMillimeters(0.1) + Length.FromMillimeters(0.2)).GetHashCode());
			Assert.True(Length.FromPicometers(1) != Length.FromPicometers(2));
			// A number divided by a Length gives a Length of number / metres: 2 / 4 = 0.5 m.
			Assert.Equal(0.5, (2.0 / Length.FromMeters(4)).Meters, 12);
			Assert.Equal(0.25, (1 / Length.FromMeters(4)).Meters, 12);

			// ToString picks the unit in which the value is at least one and drops trailing zeros.
			// Empty prints in picometres.
			Assert.Equal("2 m", Length.FromMeters(2).ToString());
			Assert.Equal("12 µm", Length.FromMicrometers(12).ToString());
			Assert.Equal("-5 nm", Length.FromNanometers(-5).ToString());
			Assert.Equal("0 pm", Length.Empty.ToString());
		}

		[Fact]
		public void AngleConvertsAddsAndCompares()
		{
			var right = new Angle(90, Angle.AngleUnit.Degrees);
			// 90 degrees is π / 2 radians.
			Assert.Equal(Math.PI / 2, right.Radians, 12);
			Assert.True(right + right == Angle.FromRadians(Math.PI));
			Assert.True(right != Angle.Empty);
			Assert.True(right.Equals(Angle.FromRadians(Math.PI / 2)));
			Assert.True(Angle.FromRadians(0.1) + Angle.FromRadians(0.2) == Angle.FromRadians(0.3));
			Assert.Equal(Angle.FromRadians(0.3).GetHashCode(), (Angle.FromRadians(0.1) + Angle.FromRadians(0.2)).GetHashCode());
			Assert.Equal("90°", right.ToString());
		}

		[Fact]
		public void PositionComparesCommonComponentsWithPrecisionAndAdds()
		{
			// a has X, Y and R only; near adds Z = 5 µm, X is 0.4 µm larger, and R is 0.0005 rad
			// larger.
			var a = new Position(Length.FromMicrometers(10), Length.FromMicrometers(20), r: Angle.FromRadians(1));
			var near = new Position(Length.FromMicrometers(10.4), Length.FromMicrometers(20), Length.FromMicrometers(5), Angle.FromRadians(1.0005));

			// X is within 0.5 µm but not within 0.1 µm. Without an angle precision, the R
			// difference of 0.0005 rad still passes.
			Assert.True(Position.Compare(a, near, Length.FromMicrometers(0.5)));
			Assert.False(Position.Compare(a, near, Length.FromMicrometers(0.1)));
			Assert.False(Position.Compare(a, near, Length.FromMicrometers(0.5), Angle.FromRadians(0.0001)));
			// Z is only on one side: compared only when the left operand has it.
			Assert.False(Position.Compare(near, a, Length.FromMicrometers(0.5)));
			// a has R and the other side has none, so a comparison with an angle precision fails.
			Assert.False(Position.Compare(a, new Position(Length.FromMicrometers(10), Length.FromMicrometers(20)), Angle.FromRadians(1)));

			// Components set on only one side are taken from that side, and AT, set on neither,
			// stays null.
			var sum = a.Add(new Position(Length.FromMicrometers(1), z: Length.FromMicrometers(2)));
			Assert.True(sum.X == Length.FromMicrometers(11));
			Assert.True(sum.Y == Length.FromMicrometers(20));
			Assert.True(sum.Z == Length.FromMicrometers(2));
			Assert.True(sum.R == Angle.FromRadians(1));
			Assert.Null(sum.AT);

			// AddXY adds only X and Y (10 + 10.4 = 20.4 µm), drops Z and keeps a's R.
			var xy = a.AddXY(near);
			Assert.Equal(20.4, xy.X.Value.Micrometers, 9);
			Assert.Null(xy.Z);
			Assert.True(xy.R == a.R);
			// 1 rad prints as 57.2958°.
			Assert.Equal("[X:10 µm; Y:20 µm; R:57.2958°]", a.ToString());
		}

		[Fact]
		public void DecimalComparesToDecimalPlacesAndWithinDelta()
		{
			// Expected equal to 5 places, although rounding each to 5 places would give 0.12345
			// and 0.12346.
			Assert.True(PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(0.123451, 0.123459, 5));
			Assert.False(PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(0.12345, 0.12347, 5));

			// The default delta absorbs the rounding error of 0.1 + 0.2 but not a difference of
			// 1e-9.
			Assert.True(PyramidRenderer.Types.Decimal.DoubleEqualsWithDelta(0.1 + 0.2, 0.3));
			Assert.False(PyramidRenderer.Types.Decimal.DoubleEqualsWithDelta(0.5, 0.5 + 1e-9));
		}
	}
}
