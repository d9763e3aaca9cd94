using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Perseus.Base.Types;

namespace PyramidRenderer.Types
{
	/// <summary>
	/// Represents a sample position. Can be empty which
	/// usually means defualt position but it can also be
	/// a component of a bigger type field.
	/// </summary>
	[Serializable,DebuggerDisplay("{X}, {Y}, {Z}, {R}")]
	[KnownType(typeof(Length))]
	[KnownType(typeof(Angle))]
	public struct Position : ISerializable
	{
		/// <summary>
		/// Null means the component is unset, not zero. Every operation below treats the two
		/// differently.
		/// </summary>
		public Length? X { get; private set; }
		public Length? Y { get; private set; }
		public Length? Z { get; private set; }
		public Angle? R { get; private set; }
		public Angle? AT { get; private set;  }
		public Angle? BT { get; private set; }

		public Position(
			Length? x = null,
			Length? y = null,
			Length? z = null,
			Angle? r = null,
			Angle? at = null,
			Angle? bt = null
		) : this()
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
			this.R = r;
			this.AT = at;
			this.BT = bt;
		}

		public override bool Equals(object obj)
		{
			return obj is Position && this == (Position)obj;
		}

		/// <summary>
		/// Z, AT and BT are left out of the hash. Positions that differ only there share a hash,
		/// which stays consistent with ==.
		/// </summary>
		public override int GetHashCode()
		{
			// Depending on whether some components are set or not, let's produce a different hash.
			if (X.HasValue && Y.HasValue && R.HasValue)
			{
				return X.Value.GetHashCode() + Y.Value.GetHashCode() + R.Value.GetHashCode();
			}
			else if (X.HasValue && Y.HasValue)
			{
				return X.Value.GetHashCode() + Y.Value.GetHashCode();
			}

			return 0;
		}

		/// <summary>
		/// Returns true if X, Y, Z and R of the position are null.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				// AT and BT are not checked, so a position with only AT or BT set still counts as
				// empty.
				return X == null && Y == null && Z == null && R == null;
			}
		}

		#region Operators and comparison methods

		public static bool operator ==(Position a, Position b)
		{
			// Lifted nullable equality: null equals null, and null against a value is false. Set
			// lengths compare through Length ==, which includes its Epsilon tolerance.
			return a.X == b.X
				&& a.Y == b.Y
				&& a.Z == b.Z
				&& a.R == b.R
				&& a.AT == b.AT
				&& a.BT == b.BT;
		}

		public static bool operator !=(Position a, Position b)
		{
			// == is left-associative, so this is the negation of a == b.
			return a == b == false;
		}

		/// <summary>
		/// Static comparison method that shows if position is equal to another (if only their
		/// common values are compared) with a precision paramero.
		/// </summary>
		/// <param name="position">Left operand.</param>
		/// <param name="other">Right operand.</param>
		/// <param name="precision">Length precision operands.</param>
		/// <param name="angularPrecision">Angle precision operands.</param>
		/// <returns>True if positions are equal within given precision.</returns>
		public static bool Compare(Position position, Position other, Length precision, Angle angularPrecision)
		{
			// Only components set on position are checked, and components set only on other are
			// ignored. So Compare(a, b) can be true while Compare(b, a) is false. Example:
			// position has only X, and other has X and Y; only X is compared.
			var comparer = new RangeComparer();

			if (position.X.HasValue)
			{
				if (!other.X.HasValue) return false;
				if (comparer.Compare(other.X.Value.Meters, position.X.Value.Meters, precision.Meters) != 0) return false;
			}

			if (position.Y.HasValue)
			{
				if (!other.Y.HasValue) return false;
				if (comparer.Compare(other.Y.Value.Meters, position.Y.Value.Meters, precision.Meters) != 0) return false;
			}

			if (position.Z.HasValue)
			{
				if (!other.Z.HasValue) return false;
				if (comparer.Compare(other.Z.Value.Meters, position.Z.Value.Meters, precision.Meters) != 0) return false;
			}

			if (position.R.HasValue)
			{
				if (!other.R.HasValue) return false;
				if (comparer.Compare(other.R.Value.Radians, position.R.Value.Radians, angularPrecision.Radians) != 0) return false;
			}

			if (position.AT.HasValue)
			{
				if (!other.AT.HasValue) return false;
				if (comparer.Compare(other.AT.Value.Radians, position.AT.Value.Radians, angularPrecision.Radians) != 0) return false;
			}

			if (position.BT.HasValue)
			{
				if (!other.BT.HasValue) return false;
				if (comparer.Compare(other.BT.Value.Radians, position.BT.Value.Radians, angularPrecision.Radians) != 0) return false;
			}

			return true;
		}

		/// <summary>
		/// Static comparison method that shows if position is equal to another (if only their
		/// common values are compared) with a precision paramero.
		/// </summary>
		/// <param name="position">Left operand.</param>
		/// <param name="other">Right operand.</param>
		/// <param name="precision">Length precision operand.</param>
		/// <returns>True if positions are equal within given precision.</returns>
		public static bool Compare(Position position, Position other, Length precision)
		{
			// Default angular precision is 1/1000th rad = 0.06°
			return Position.Compare(position, other, precision, Angle.FromRadians(0.001));
		}

		/// <summary>
		/// Static comparison method that shows if angular position is equal to another (if only their
		/// common values are compared) with a precision paramero.
		/// </summary>
		/// <param name="position">Left operand.</param>
		/// <param name="other">Right operand.</param>
		/// <param name="angularPrecision">Angular precision operands.</param>
		/// <returns>True if positions are equal within given precision.</returns>
		public static bool Compare(Position position, Position other, Angle angularPrecision)
		{
			// Default spatial precision is 1 pm.
			return Position.Compare(position, other, Length.FromMeters(1e-12), angularPrecision);
		}

		/// <summary>
		/// Adds a position to this. Returns a resulting position. Self is not modified.
		/// </summary>
		public Position Add(Position other)
		{
			// A component stays null only when both sides are null. Otherwise a missing side
			// counts as zero. Example: X of 1 mm plus a null X gives 1 mm.
			return new Position(
				AddNullableLengths(this.X, other.X),
				AddNullableLengths(this.Y, other.Y),
				AddNullableLengths(this.Z, other.Z),
				AddNullableAngles(this.R, other.R),
				AddNullableAngles(this.AT, other.AT),
				AddNullableAngles(this.BT, other.BT)
				);
		}

		/// <summary>
		/// Z, R, AT and BT are taken from this position, and other's values for them are ignored.
		/// </summary>
		public Position AddXY(Position other)
		{
			return new Position(
				AddNullableLengths(this.X, other.X),
				AddNullableLengths(this.Y, other.Y),
				this.Z,
				this.R,
				this.AT,
				this.BT
				);
		}

		private Length? AddNullableLengths(Length? a, Length? b)
		{
			// Both null gives null, so an unset axis is not turned into an explicit zero.
			return a == null && b == null ? (Length?) null : (a ?? Length.Empty) + (b ?? Length.Empty);
		}

		private Angle? AddNullableAngles(Angle? a, Angle? b)
		{
			return a == null && b == null ? (Angle?) null : (a ?? Angle.Empty) + (b ?? Angle.Empty);
		}

		#endregion

		#region Custom serialization

		/// <summary>
		/// Populates the specified <see cref="T:System.Runtime.Serialization.SerializationInfo" />
		/// with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" />
		/// to populate with data.</param>
		/// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext" />)
		/// for this serialization.</param>
		/// <exception cref="T:System.Security.SecurityException">The caller does not have
		/// the required permission.</exception>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The key names must match the ones read in the deserialization constructor; renaming
			// one side breaks reading previously stored data.
			info.AddValue("X", X, typeof(Length?));
			info.AddValue("Y", Y, typeof(Length?));
			info.AddValue("Z", Z, typeof(Length?));
			info.AddValue("R", R, typeof(Angle?));
			info.AddValue("AT", AT, typeof(Angle?));
			info.AddValue("BT", BT, typeof(Angle?));
}

		/// <summary>
		/// Deserialization constructor required by the ISerializable pattern. It reads back every
		/// key written by GetObjectData.
		/// </summary>
		public Position(SerializationInfo info, StreamingContext context)
			: this()
		{
			this.X = (Length?)info.GetValue("X", typeof(Length?));
			this.Y = (Length?)info.GetValue("Y", typeof(Length?));
			this.Z = (Length?)info.GetValue("Z", typeof(Length?));
			this.R = (Angle?)info.GetValue("R", typeof(Angle?));
			this.AT = (Angle?)info.GetValue("AT", typeof(Angle?));
			this.BT = (Angle?)info.GetValue("BT", typeof(Angle?));
		}

		#endregion

		#region Conversion from and to string

		public override string ToString()
		{
			// Only set components are listed, so an empty position prints "[]".
			List<string> items = new List<string>();

			if (X != null) items.Add("X:" + X.ToString());
			if (Y != null) items.Add("Y:" + Y.ToString());
			if (Z != null) items.Add("Z:" + Z.ToString());
			if (R != null) items.Add("R:" + R.ToString());
			if (AT != null) items.Add("AT:" + AT.ToString());
			if (BT != null) items.Add("BT:" + BT.ToString());

			return string.Format("[{0}]", string.Join("; ", items));
		}

		#endregion
	}
}
