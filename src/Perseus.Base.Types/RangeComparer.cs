using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Perseus.Base.Types
{
    /// <summary>
    /// RangeComparer class
    /// <para>Compares floating point values within a tolerance.</para>
    /// </summary>
    public class RangeComparer : IComparer
    {
        /// <summary>
        /// The tolerance used in units in last place (number of representable values between two floats).
        /// </summary>
        public const int DefaultTolerance = 5;

        /// <summary>
        /// Compare(double, double, double)
        /// <para>Compare method.</para>
        /// </summary>
        /// <param name="double1"></param>
        /// <param name="double2"></param>
        /// <param name="precision">The absolute tolerance within which the two values are considered equal.</param>
        public int Compare(double double1, double double2, double precision)
        {
            // Absolute tolerance, independent of magnitude. For example, 1.0 against 1.05 with
            // precision 0.1 gives 0, and against 1.2 gives -1.
            double diff = double1 - double2;

            if (System.Math.Abs(diff) <= precision)
            {
                return 0; // Definition of "equal" is abs(v1 - v2) <= epsilon
            }

            // Past the equality test, a positive difference larger than precision means double1 is
            // the larger value.
            if (diff > precision)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Compare(double, double)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the DefaultTolerance.</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        public static int Compare(double value, double compareToValue)
        {
            long difference;
            return Compare(value, compareToValue, RangeComparer.DefaultTolerance, out difference);
        }

        /// <summary>
        /// Compare(double, double, int)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the tolerance in ULPs (units in last place).</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        /// <param name="tolerance"></param>
        public static int Compare(double value, double compareToValue, int tolerance)
        {
            long difference;
            return Compare(value, compareToValue, tolerance, out difference);
        }

        /// <summary>
        /// Compare(double, double, int, out long)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the tolerance in ULPs (units in last place) and also outputs the difference in ULPs.</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        /// <param name="tolerance"></param>
        /// <param name="difference"></param>
        public static int Compare(double value, double compareToValue, int tolerance, out long difference)
        {
            long value1Bits = BitConverter.DoubleToInt64Bits(value);
            long value2Bits = BitConverter.DoubleToInt64Bits(compareToValue);

            if (value1Bits < 0)
            {
                // Maps the sign-magnitude bit pattern of a negative double onto a two's-complement
                // scale so that adjacent doubles differ by exactly 1 across zero. Negative zero
                // (Int64.MinValue bits) becomes 0, the same as positive zero. The smallest
                // negative subnormal becomes -1.
                value1Bits = Int64.MinValue - value1Bits;
            }

            if (value2Bits < 0)
            {
                value2Bits = Int64.MinValue - value2Bits;
            }

            // The distance in representable doubles. For example, 1.0 and the next double up give
            // 1, and the smallest positive and negative subnormals give 2.
            difference = System.Math.Abs(value1Bits - value2Bits);

            if (difference <= tolerance)
            {
                return 0; // Passes if |d1 - d2| <= tolerance
            }

            // The sign of the result comes from the actual values rather than the mapped bits.
            if (value > compareToValue)
            {
                return 1;
            }
            else if (value < compareToValue)
            {
                return -1;
            }
            // Reached only when neither value is greater or less, for example when a NaN is
            // involved. CompareTo orders NaN below every number and equal to NaN.
            return value.CompareTo(compareToValue);
        }

        /// <summary>
        /// Compare(float, float)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the DefaultTolerance.</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        public static int Compare(float value, float compareToValue)
        {
            int difference;
            return Compare(value, compareToValue, RangeComparer.DefaultTolerance, out difference);
        }

        /// <summary>
        /// Compare(float, float, int)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the tolerance in ULPs (units in last place).</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        /// <param name="tolerance"></param>
        public static int Compare(float value, float compareToValue, int tolerance)
        {
            int difference;
            return Compare(value, compareToValue, tolerance, out difference);
        }

        /// <summary>
        /// Compare(float, float, int, out int)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the tolerance in ULPs (units in last place) and also outputs the difference in ULPs.</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        /// <param name="tolerance"></param>
        /// <param name="difference"></param>
        public static int Compare(float value, float compareToValue, int tolerance, out int difference)
        {
            int value1Bits = FloatBitReinterpreter.Convert(value);
            int value2Bits = FloatBitReinterpreter.Convert(compareToValue);

            if (value1Bits < 0)
            {
                // Same mapping as the double overload, on 32 bits. Negative zero (Int32.MinValue
                // bits) becomes 0.
                value1Bits = Int32.MinValue - value1Bits;
            }

            if (value2Bits < 0)
            {
                value2Bits = Int32.MinValue - value2Bits;
            }

            difference = System.Math.Abs(value1Bits - value2Bits);

            if (difference <= tolerance)
            {
                return 0; // Passes if |f1 - f2| <= tolerance
            }

            if (value > compareToValue)
            {
                return 1;
            }
            else if (value < compareToValue)
            {
                return -1;
            }
            return value.CompareTo(compareToValue);
        }

        /// <summary>
        /// Compare(object,object)
        /// <para>Returns 0 for equals, -1 for less than, +1 for greater than based on the DefaultTolerance. Assumes Single or Double are boxed.</para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="compareToValue"></param>
        public int Compare(object value, object compareToValue)
        {
            // test if these objects are null (i.e. test for a null reference)...
            // If neither are objects return 0, if x is null return -1, if y is null return 1
            if (value == null)
            {
                // A null sorts before any Single or Double. Null against any other type throws
                // instead of ordering.
                if (compareToValue == null)
                {
                    return 0; // Both null, consider them equal.
                }
                else if (compareToValue is Single || compareToValue is Double)
                {
                    return -1;
                }
                else
                {
                    throw new System.ArgumentException("Object must be of type Single or Double.", "y");
                }
            }

            if (compareToValue == null)
            {
                if (value is Single || value is Double)
                {
                    return 1;
                }
                else
                {
                    throw new System.ArgumentException("Object must be of type Single or Double.", "x");
                }
            }

            // Both values must be boxed as the same type. A Single compared to a Double is not
            // converted and falls through to the exception.
            if (value is Double
                && compareToValue is Double)
            {
                return Compare((double)value, (double)compareToValue, RangeComparer.DefaultTolerance);
            }

            if (value is Single && compareToValue is Single)
            {
                return Compare((float)value, (float)compareToValue, RangeComparer.DefaultTolerance);
            }

            throw new System.ArgumentException("X and Y must be of the same type.");
        }

        /// <summary>
        /// Overlays a float and an int at the same offset, so reading one field yields the raw bits
        /// of the other. This gives floats the same bit access that BitConverter.DoubleToInt64Bits
        /// gives doubles.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBitReinterpreter
        {
            [FieldOffset(0)]
            private float f;
            [FieldOffset(0)]
            private int i;

            public static int Convert(float f)
            {
                return new FloatBitReinterpreter(f).i;
            }

            public static float Convert(int i)
            {
                return new FloatBitReinterpreter(i).f;
            }

            private FloatBitReinterpreter(float f)
            {
                // Both overlapping fields must be definitely assigned in a struct constructor. The
                // zero is written first so that the real value written next overwrites it, and
                // swapping the two lines would return 0 bits.
                i = 0;
                this.f = f;
            }

            private FloatBitReinterpreter(int i)
            {
                // Same ordering rule as the float constructor: the zero goes first so the int
                // value survives.
                f = 0;
                this.i = i;
            }
        }
    }
}
