/*
 * Tolerance-based comparison, rounding and small vector helpers for geometry code. All approximate
 * tests go through IsWithin, which checks a closed band around zero. The variants with no
 * tolerance argument read the shared static Tolerance through GetTolerance, so a SetTolerance call
 * changes every later result that uses the default. The vector routines work on Position values or
 * plain three-element arrays.
 */
using System;

namespace Geometry
{
	internal class GeometryHelper
	{
		/// <summary>
		/// Shared default band used by every tolerance check that takes no explicit tolerance; it
		/// is process-wide state.
		/// </summary>
		internal static double Tolerance = 1e-07;

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[global::System.Runtime.CompilerServices.SpecialName]
		internal static double GetTolerance()
		{
			return Tolerance;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[global::System.Runtime.CompilerServices.SpecialName]
		internal static void SetTolerance(double value)
		{
			// Zero and negative tolerances are rejected, so the band used through the default
			// always has some width.
			if (value <= 0)
				throw new ArgumentOutOfRangeException(global::Localization.ErrorMessages.RiXx595NiF(0), (object) value, global::Localization.ErrorMessages.RiXx595NiF(14));
			Tolerance = value;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double Sum(global::MathNet.Numerics.LinearAlgebra.Vector<double> values)
		{
			double sum = 0;
			for (int i = 0; i < values.Count; i++)
				sum += values[i];
			return sum * 1;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double Mean(global::MathNet.Numerics.LinearAlgebra.Vector<double> values)
		{
			// An empty vector makes the sum 0 and the count 0, so the result is NaN rather than an
			// exception.
			return Sum(values) * 1 /values.Count;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void RoundElements(ref global::MathNet.Numerics.LinearAlgebra.Matrix<double> matrix)
		{
			// Rounds each element in place; Math.Round uses banker's rounding, so 2.5 becomes 2
			// and 3.5 becomes 4.
			for (int i = 0; i < matrix.RowCount; i++)
			{
				for (int j = 0; j < matrix.ColumnCount; j++)
					matrix[i, j] = global::System.Math.Round(matrix[i, j]);
			}
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int SignWithTolerance(double value)
		{
			// Values inside the default band count as exactly zero, so 5e-8 gives 0 rather than 1.
			return IsApproximatelyZero(value) ? 0 : global::System.Math.Sign(value);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int CompareWithTolerance(double value, double tolerance)
		{
			return IsWithin(value, tolerance) ? 0 : global::System.Math.Sign(value);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsApproximatelyOne(double value)
		{
			return IsOneWithin(value, GetTolerance());
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsOneWithin(double value, double tolerance)
		{
			return IsWithin((value - 1), tolerance);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsApproximatelyZero(double value)
		{
			return IsWithin(value, GetTolerance());
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsWithin(double value, double tolerance)
		{
			// Both bounds are inclusive, so a value exactly equal to ±tolerance passes; NaN fails
			// both comparisons and is never within.
			return (value >= -tolerance && value <= tolerance);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool AreApproximatelyEqual(double first, double second)
		{
			return IsDifferenceWithin(first, second, GetTolerance());
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool IsDifferenceWithin(double first, double second, double tolerance)
		{
			return IsWithin((first - second), tolerance);
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int ClassifyPointOnSegment(global::Garretor.Motion.TrajectoryPlanning.Position point, global::Garretor.Motion.TrajectoryPlanning.Position start, global::Garretor.Motion.TrajectoryPlanning.Position end)
		{
			global::Garretor.Motion.TrajectoryPlanning.Position direction;
			direction = default(global::Garretor.Motion.TrajectoryPlanning.Position);
			// Builds the segment direction and the point's offset from start, so the dot product
			// measures how far along the segment the point projects.
			direction.X = end.X - start.X;
			direction.Y = end.Y - start.Y;
			direction.Z = end.Z - start.Z;
			global::Garretor.Motion.TrajectoryPlanning.Position offset;
			offset = default(global::Garretor.Motion.TrajectoryPlanning.Position);
			offset.X = point.X - start.X;
			offset.Y = point.Y - start.Y;
			offset.Z = point.Z - start.Z;
			double projection = global::Garretor.Motion.TrajectoryPlanning.Position.DotProduct(direction, offset);
			// A negative projection means the point lies behind start and gives -1; a projection
			// above the squared length lies past end and gives 1. For start (0,0,0), end (2,0,0)
			// and point (3,1,0), projection is 6 and the squared length is 4, so the result is 1.
			// A zero-length segment returns 0 only when the projection is exactly 0.
			if (projection < 0)
				return -1;
			double lengthSquared = global::Garretor.Motion.TrajectoryPlanning.Position.DotProduct(direction, direction);
			if (projection > lengthSquared)
				return 1;
			return 0;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double NormalizeAngleDegrees(double angle)
		{
			// The C# remainder keeps the sign of the dividend, so -90 gives -90, which the next
			// step turns into 270, and 725 gives 5. Results lie in [0, 360).
			double remainder = angle % 360;
			// Remainders within tolerance of 0 or ±360 snap to 0, so 359.99999999 returns 0
			// instead of a value just under 360.
			if (IsApproximatelyZero(remainder) || AreApproximatelyEqual(global::System.Math.Abs(remainder), 360.0))
				return 0;
			if (remainder < 0)
				return 360 + remainder;
			return remainder;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double RoundToMultiple(double value, double multiple)
		{
			// Rounds the count of multiples, so 7.3 with multiple 0.5 gives 14.6, then 15, then
			// 7.5; exact halves round to even.
			return global::System.Math.Round(value / multiple, 0) * multiple;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double[] RotateAroundAxis(global::Garretor.Motion.TrajectoryPlanning.Position vector, global::Garretor.Motion.TrajectoryPlanning.Position axis, double angle)
		{
			global::Garretor.Motion.TrajectoryPlanning.Position result;
			result = default(global::Garretor.Motion.TrajectoryPlanning.Position);
			// Math.Cos and Math.Sin take radians. The nine terms are the axis-angle rotation
			// matrix multiplied by the vector, which is a true rotation only when the axis has
			// unit length.
			double cos = global::System.Math.Cos(angle);
			double sin = global::System.Math.Sin(angle);
			result.X += (cos + (1 - cos) * axis.X * axis.X) * vector.X;
			result.X += ((1 - cos) * axis.X * axis.Y - axis.Z * sin) * vector.Y;
			result.X += ((1 - cos) * axis.X * axis.Z + axis.Y * sin) * vector.Z;
			result.Y += ((1 - cos) * axis.X * axis.Y + axis.Z * sin) * vector.X;
			result.Y += (cos + (1 - cos) * axis.Y * axis.Y) * vector.Y;
			result.Y += ((1 - cos) * axis.Y * axis.Z - axis.X * sin) * vector.Z;
			result.Z += ((1 - cos) * axis.X * axis.Z - axis.Y * sin) * vector.X;
			result.Z += ((1 - cos) * axis.Y * axis.Z + axis.X * sin) * vector.Y;
			result.Z += (cos + (1 - cos) * axis.Z * axis.Z) * vector.Z;
			return result.ToArray();
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void Swap<T>(ref T first, ref T second)
		{
			T temp = first;
			first = second;
			second = temp;
		}

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double[] CrossProduct(double[] left, double[] right)
		{
			// Standard right-handed cross product that reads only indices 0 to 2; the middle term
			// equals left[2]*right[0] - left[0]*right[2].
			double[] result = new double[3]
			{
				left[1] * right[2] - left[2] * right[1],
				right[0] * left[2] - right[2] * left[0],
				left[0] * right[1] - left[1] * right[0]
			};
			return result;
		}
	}
}
