/*
 * Maps Cartesian tool targets to five-axis machine values for each station and builds per-cycle
 * axis velocity lists that stay within per-axis speed and acceleration limits. Each station's
 * matrices live in the static `stations` dictionary. In this file only `SetStructData` adds
 * entries: it loads the parameter file into the shared `ParameterMatrix` and `CorrectedMatrix`,
 * then copies them into the entry. `ResolveStationTarget` and `SolveAxisAngles` read that entry to
 * choose among equivalent rotary solutions. The path builders feed the chosen axis values into the
 * limit checks, supported by helpers for rotation matrices, Hermite curve blending, arc-length
 * integration and root finding. Group position and compare records go into fixed-size rings in a
 * mapped memory block, under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;
using Geometry;
using FiveAxisLib;

namespace Garretor.Motion
{
	public partial class TrajectoryPlanning
	{
		private static readonly VectorBuilder<double> vectorBuilder;

		private static readonly MatrixBuilder<double> matrixBuilder;

		/// <summary>
		/// Shared 12x12 scratch matrix. `SetStructData` writes it to the parameter file and copies
		/// it into each station, so it holds only the most recently loaded station's values.
		/// </summary>
		private static Matrix<double> ParameterMatrix;

		/// <summary>
		/// Also shared scratch. It is copied twice per station, once as `CorrectedMatrix` and once
		/// as `TransformMatrix`, so the two station fields never alias each other or this field.
		/// </summary>
		private static Matrix<double> CorrectedMatrix;

		/// <summary>
		/// Keyed by station id. `StationData` is a struct, so a lookup yields a copy, and changes
		/// only take effect when the copy is stored back.
		/// </summary>
		private static Dictionary<uint, StationData> stations;

		/// <summary>
		/// Collects every acceleration computed by `AppendAcceleratedPoint`; nothing in this file
		/// clears it.
		/// </summary>
		private static List<Pose6D> PathBuffer;

		/// <summary>
		/// Single shared instance; its monitor is the lock that serialises the ring inserts below.
		/// </summary>
		internal static readonly TrajectoryPlanning Instance = new TrajectoryPlanning();

		[MethodImpl(MethodImplOptions.NoInlining)]
		static TrajectoryPlanning()
		{
			vectorBuilder = Vector<double>.Build;
			matrixBuilder = Matrix<double>.Build;
			ParameterMatrix = matrixBuilder.Dense(12, 12);
			CorrectedMatrix = matrixBuilder.Dense(12, 12);
			stations = new Dictionary<uint, StationData>();
			PathBuffer = new List<Pose6D>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal unsafe KT_RetCode InsertGroupPosition(uint groupIndex, ref PositionStruct point)
		{
			// Null means the mapped block is absent or the index is past its count. Either way the
			// caller gets `BufferNotExist` and nothing is written.
			ProConEx.GroupEx_Base* group = MappedGroup(groupIndex);
			if (group == null)
			{
				return KT_RetCode.BufferNotExist;
			}
			// The slot write, the position advance and the write count must change together. The
			// lock stops two concurrent inserts from claiming the same slot.
			lock (this)
			{
				return InsertIntoRing(group->PositionList, ref group->PositionWriteCount, group->PositionReadCount, ref group->PositionWritePosition, ProConEx.MaxPositionCount, ref point);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal unsafe KT_RetCode InsertGroupCompare(uint groupIndex, ref CompareStruct point)
		{
			ProConEx.GroupEx_Base* group = MappedGroup(groupIndex);
			if (group == null)
			{
				return KT_RetCode.BufferNotExist;
			}
			lock (this)
			{
				return InsertIntoRing(group->CompareList, ref group->CompareWriteCount, group->CompareReadCount, ref group->CompareWritePosition, ProConEx.MaxCompareCount, ref point);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static unsafe ProConEx.GroupEx_Base* MappedGroup(uint groupIndex)
		{
			PlcBase<ProConEx.GroupEx_Base> block = ProConEx.GroupExBase;
			// With `Count` = 4, indices 0 to 3 are accepted and 4 returns null, so the pointer
			// arithmetic below never leaves the block.
			if (block == null || block.Bit_Base == null || groupIndex >= block.Count)
			{
				return null;
			}
			// Pointer addition advances by whole `GroupEx_Base` records, not bytes.
			return block.Bit_Base + groupIndex;
		}

		/// <summary>
		/// Stores the point in the ring's slot at the write position (the ring's 102400 bytes split
		/// into equal slots), then advances and wraps that position and counts the write.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static unsafe KT_RetCode InsertIntoRing<T>(byte* ring, ref ulong writeCount, ulong readCount, ref ushort writePosition, int slots, ref T point) where T : unmanaged
		{
			// The ring is full when unread entries reach the slot count. For example, slots = 100,
			// writeCount = 250 and readCount = 150 give 100, so the insert is refused. The
			// subtraction is unsigned, so readCount must never exceed writeCount.
			if (writeCount - readCount >= (ulong)slots)
			{
				return KT_RetCode.BufferOverflow;
			}
			*(T*)(ring + writePosition * (102400 / slots)) = point;
			// The slot size comes from integer division, e.g. 1024 slots give 100-byte slots, and
			// T must fit inside one slot. The position wraps, so with 1024 slots position 1023
			// goes to 0, while writeCount keeps growing.
			writePosition = (ushort)((writePosition + 1) % slots);
			writeCount++;
			return KT_RetCode.OK;
		}

		/// <summary>
		/// Compares each point's XYZ with the last point kept, not with the previous input. A run
		/// of tiny steps therefore collapses until the total drift passes the tolerance.
		/// `duplicates[0]` is always false, and empty input returns 0 with an empty flag array.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountDistinctPositions(Pose6D[] poses, out bool[] duplicates)
		{
			List<Position> list = new List<Position>();
			duplicates = new bool[poses.Length];
			for (int i = 0; i < poses.Length; i++)
			{
				if (i == 0)
				{
					list.Add(poses[i].ToXYZ());
					continue;
				}
				Vector<double> current = vectorBuilder.DenseOfArray(poses[i].ToXYZ().ToArray());
				Vector<double> previous = vectorBuilder.DenseOfArray(list[list.Count - 1].ToArray());
				if ((current - previous).Norm(2.0) <= GeometryHelper.Tolerance)
				{
					duplicates[i] = true;
				}
				if (!duplicates[i])
				{
					list.Add(poses[i].ToXYZ());
				}
			}
			return list.Count;
		}

		/// <summary>
		/// Same keep-last-distinct scan as `CountDistinctPositions`, but the norm covers the whole
		/// `Pose6D` difference. A pure orientation change therefore counts as a new pose, and no
		/// flags are returned.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountDistinctPoses(Pose6D[] poses)
		{
			List<Pose6D> list = new List<Pose6D>();
			bool duplicate = false;
			for (int i = 0; i < poses.Length; i++)
			{
				if (i == 0)
				{
					list.Add(poses[i]);
					continue;
				}
				Pose6D right = poses[i];
				Pose6D left = list[list.Count - 1];
				duplicate = false;
				if ((right - left).Norm(2.0) <= GeometryHelper.Tolerance)
				{
					duplicate = true;
				}
				if (!duplicate)
				{
					list.Add(poses[i]);
				}
			}
			return list.Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Matrix<double> TranslationMatrix(Position position)
		{
			// Homogeneous 4x4: identity rotation with the position in the last column.
			Matrix<double> matrix = matrixBuilder.DenseIdentity(4, 4);
			matrix[0, 3] = position.X;
			matrix[1, 3] = position.Y;
			matrix[2, 3] = position.Z;
			return matrix;
		}

		/// <summary>
		/// Builds a 4x4 homogeneous rotation about X, Y or Z, with the angle in radians as taken by
		/// `Math.Cos`. Any other `Axis` value, such as A, B or C, falls through the switch and
		/// yields the identity.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Matrix<double> AxisRotationMatrix(Axis axis, double angle)
		{
			// NaN or infinite angles return null rather than a matrix, so callers must check
			// before multiplying.
			if (double.IsNaN(angle) || angle == double.PositiveInfinity || angle == double.NegativeInfinity)
			{
				return null;
			}
			Matrix<double> matrix = matrixBuilder.DenseIdentity(4, 4);
			switch (axis)
			{
			case Axis.X:
				matrix[1, 1] = Math.Cos(angle);
				matrix[1, 2] = 0.0 - Math.Sin(angle);
				matrix[2, 1] = Math.Sin(angle);
				matrix[2, 2] = Math.Cos(angle);
				break;
			case Axis.Y:
				matrix[0, 0] = Math.Cos(angle);
				matrix[0, 2] = Math.Sin(angle);
				matrix[2, 0] = 0.0 - Math.Sin(angle);
				matrix[2, 2] = Math.Cos(angle);
				break;
			case Axis.Z:
				matrix[0, 0] = Math.Cos(angle);
				matrix[0, 1] = 0.0 - Math.Sin(angle);
				matrix[1, 0] = Math.Sin(angle);
				matrix[1, 1] = Math.Cos(angle);
				break;
			}
			return matrix;
		}

		/// <summary>
		/// Returns the row-major 3x3 rotation Rz(C)·Ry(B)·Rx(A) as nine values, with the angles
		/// given in degrees. For example, A = B = C = 0 gives 1,0,0,0,1,0,0,0,1.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Vector<double> EulerToRotationArray(double A, double B, double C)
		{
			Vector<double> vector = vectorBuilder.Dense(9);
			A *= MathHelper.DegToRad;
			B *= MathHelper.DegToRad;
			C *= MathHelper.DegToRad;
			vector[0] = Math.Cos(C) * Math.Cos(B);
			vector[1] = Math.Cos(C) * Math.Sin(B) * Math.Sin(A) - Math.Sin(C) * Math.Cos(A);
			vector[2] = Math.Cos(C) * Math.Sin(B) * Math.Cos(A) + Math.Sin(C) * Math.Sin(A);
			vector[3] = Math.Sin(C) * Math.Cos(B);
			vector[4] = Math.Sin(C) * Math.Sin(B) * Math.Sin(A) + Math.Cos(C) * Math.Cos(A);
			vector[5] = Math.Sin(C) * Math.Sin(B) * Math.Cos(A) - Math.Cos(C) * Math.Sin(A);
			vector[6] = 0.0 - Math.Sin(B);
			vector[7] = Math.Cos(B) * Math.Sin(A);
			vector[8] = Math.Cos(B) * Math.Cos(A);
			return vector;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Matrix<double> CopyMatrix(Matrix<double> source)
		{
			// A null source yields a 1x1 zero matrix rather than null, so station fields are never
			// null after `SetStructData`.
			if (source == null)
			{
				return matrixBuilder.Dense(1, 1);
			}
			Matrix<double> matrix = matrixBuilder.Dense(source.RowCount, source.ColumnCount);
			// Element-wise copy into a new dense matrix, so later changes to the shared static
			// matrices do not reach the stored station.
			for (int i = 0; i < source.RowCount; i++)
			{
				for (int j = 0; j < source.ColumnCount; j++)
				{
					matrix[i, j] = source[i, j];
				}
			}
			return matrix;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Matrix<double> RoundMatrix(Matrix<double> source)
		{
			if (source == null)
			{
				return null;
			}
			Matrix<double> matrix = matrixBuilder.Dense(source.RowCount, source.ColumnCount);
			for (int i = 0; i < source.RowCount; i++)
			{
				for (int j = 0; j < source.ColumnCount; j++)
				{
					// `Math.Round` defaults to round-half-to-even, so 2.5 becomes 2 and 3.5
					// becomes 4.
					matrix[i, j] = Math.Round(source[i, j]);
				}
			}
			return matrix;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double ArcLengthIntegral(double alpha, double beta, double vt)
		{
			// `alpha` is a divisor inside the log term, so it must be nonzero. The result is the
			// closed-form expression evaluated at vt and then scaled by a constant factor.
			double integral = vt / 2.0 * Math.Sqrt(alpha * alpha + beta * beta + alpha * alpha * vt * vt) + (alpha * alpha + beta * beta) / (2.0 * alpha) * Math.Log(vt + Math.Sqrt(alpha * alpha + beta * beta + alpha * alpha * vt * vt) / alpha);
			return 0.15915494309189535 * integral;
		}

		/// <summary>
		/// Bisection for `func(coefficient, beta, x) = start` on [low, high]. It keeps whichever
		/// half shows a sign change from low. With `func(c, b, x) = x`, start 0.3 and [0, 1], the
		/// middle is 0.5 and the residual product is (−0.3)(0.2) &lt; 0, so high becomes 0.5. After
		/// 10000 steps without meeting eps it returns `int.MinValue` as a failure value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double BisectSolve(double low, double high, double start, double eps, double coefficient, double beta, Func<double, double, double, double> func)
		{
			for (int i = 0; i < 10000; i++)
			{
				double middle = (low + high) / 2.0;
				// Stops either when the interval is narrower than eps or when the residual at the
				// middle is within eps, whichever comes first.
				if (Math.Abs(low - high) < eps)
				{
					return middle;
				}
				if (Math.Abs(func(coefficient, beta, middle) - start) <= eps)
				{
					return middle;
				}
				if ((func(coefficient, beta, low) - start) * (func(coefficient, beta, middle) - start) <= 0.0)
				{
					high = middle;
				}
				else
				{
					low = middle;
				}
			}
			return int.MinValue;
		}

		/// <summary>
		/// Cubic blend of four values with tension `Bn`. At vt = 0 every term but `te` vanishes,
		/// giving `te`. At vt = 1 the weights on `ts`, `te` and `tm` sum to zero and `tn`'s weight
		/// is 1, giving `tn`. The curve therefore runs from `te` to `tn`, shaped by `ts` and `tm`.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double HermiteBlend(double ts, double te, double tn, double tm, double Bn, double vt)
		{
			return ts * (2.0 * Bn * vt * vt - Bn * vt * vt * vt - Bn * vt) + te * ((2.0 - Bn) * vt * vt * vt + (Bn - 3.0) * vt * vt + 1.0) + tn * ((Bn - 2.0) * vt * vt * vt + (3.0 - 2.0 * Bn) * vt * vt + Bn * vt) + tm * (Bn * vt * vt * vt - Bn * vt * vt);
		}

		/// <summary>
		/// Term-by-term derivative of `HermiteBlend` with respect to vt. For example, the `ts`
		/// weight 2Bn·vt² − Bn·vt³ − Bn·vt becomes 4Bn·vt − 3Bn·vt² − Bn.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double HermiteBlendDerivative(double ts, double te, double tn, double tm, double Bn, double vt)
		{
			return ts * (2.0 * Bn * vt * 2.0 - Bn * vt * vt * 3.0 - Bn) + te * ((2.0 - Bn) * vt * vt * 3.0 + (Bn - 3.0) * vt * 2.0) + tn * ((Bn - 2.0) * vt * vt * 3.0 + (3.0 - 2.0 * Bn) * vt * 2.0 + Bn) + tm * (Bn * vt * vt * 3.0 - Bn * vt * 2.0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double ComputeSpeedMagnitude(double vt, double[,] controlPoints, double tension)
		{
			double magnitude = 0.0;
			// Only arrays of 12 elements are used, read as four control rows by three coordinates.
			// Any other size returns speed 0.
			if (controlPoints.Length != 12)
			{
				return 0.0;
			}
			for (int i = 0; i < 3; i++)
			{
				// Rows 0 to 3 take the roles of ts, te, tn and tm in `HermiteBlendDerivative`. The
				// result is the Euclidean length of the curve's tangent over the three
				// coordinates.
				double derivative = controlPoints[0, i] * (4.0 * tension * vt - 3.0 * tension * vt * vt - tension) + controlPoints[1, i] * (3.0 * (2.0 - tension) * vt * vt + 2.0 * (tension - 3.0) * vt) + controlPoints[2, i] * (3.0 * (tension - 2.0) * vt * vt + 2.0 * (3.0 - 2.0 * tension) * vt + tension) + controlPoints[3, i] * (3.0 * tension * vt * vt - 2.0 * tension * vt);
				magnitude += Math.Pow(derivative, 2.0);
			}
			magnitude = Math.Sqrt(magnitude);
			return magnitude;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double GaussLegendreIntegral(double vt0, double vt1, double[,] controlPoints, double tension)
		{
			double[] weights = new double[5] { 0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.236926885061891, 0.236926885061891 };
			// Five weighted nodes on [−1, 1]. Each node is mapped onto [vt0, vt1] as 0.5·(vt1 −
			// vt0)·node plus the midpoint, and the weighted sum is scaled by half the interval
			// width. The result is the curve length between the two parameters.
			double[] nodes = new double[5] { 0.0, -0.5384693101056831, 0.5384693101056831, -0.906179845938664, 0.906179845938664 };
			double integral = 0.0;
			for (int i = 0; i < 5; i++)
			{
				integral += 0.5 * (vt1 - vt0) * weights[i] * ComputeSpeedMagnitude(0.5 * (vt1 - vt0) * nodes[i] + (vt1 + vt0) / 2.0, controlPoints, tension);
			}
			return integral;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double NewtonSolve(double vtStart, double vt1, double I, double eps, double[,] controlPoints, double tension)
		{
			// The first guess assumes length grows linearly in vt: the target length `I` divided
			// by the length from `vtStart` to `vt1`.
			double vt = I / GaussLegendreIntegral(vtStart, vt1, controlPoints, tension);
			for (int i = 0; i < 100; i++)
			{
				double previous = vt;
				// Newton step on f(vt) = length(vtStart, vt) − I, whose derivative is the tangent
				// speed at vt. It divides by that speed, so a zero-speed point has no usable step.
				// After 100 steps without converging it returns `int.MinValue`.
				vt -= (GaussLegendreIntegral(vtStart, vt, controlPoints, tension) - I) / ComputeSpeedMagnitude(vt, controlPoints, tension);
				if (Math.Abs(vt - previous) < eps)
				{
					return vt;
				}
			}
			return int.MinValue;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double BisectRoot(double vtStart, double vtEnd, double I, double eps, double[,] controlPoints, double tension)
		{
			double low = vtStart;
			double high = vtEnd;
			for (int i = 0; i < 100; i++)
			{
				double middle = (low + high) / 2.0;
				// Each iteration runs up to three quadrature integrals, all measured from
				// `vtStart`.
				if (Math.Abs(GaussLegendreIntegral(vtStart, middle, controlPoints, tension) - I) <= eps)
				{
					return middle;
				}
				// The two failure paths return different values: a collapsed interval returns
				// `int.MinValue`, while running out of iterations returns 0.0.
				if (low >= high)
				{
					return int.MinValue;
				}
				if ((GaussLegendreIntegral(vtStart, low, controlPoints, tension) - I) * (GaussLegendreIntegral(vtStart, middle, controlPoints, tension) - I) <= 0.0)
				{
					high = middle;
				}
				else
				{
					low = middle;
				}
			}
			return 0.0;
		}

		/// <summary>
		/// Chooses axis values for a target on a station. An unknown station id returns
		/// `StationIDNotExist` with a default result. Mode 0 solves the target directly. Any other
		/// mode weighs equivalent rotary solutions against the current axes and keeps the closest.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static KT_RetCode ResolveStationTarget(uint stationId, Pose6D current, Pose6D target, out Pose6D result, int mode)
		{
			result = default(Pose6D);
			if (!stations.TryGetValue(stationId, out var value))
			{
				return KT_RetCode.StationIDNotExist;
			}
			Matrix<double> transform = value.TransformMatrix;
			if (mode == 0)
			{
				SolveAxisAngles(target, transform, ref result);
				// Unwraps C to within 300° of the current C. For example, current C = 10 and
				// solved C = 350 differ by 340, so C becomes −10.
				while (result.C - current.C > 300.0)
				{
					result.C -= 360.0;
				}
				while (result.C - current.C < -300.0)
				{
					result.C += 360.0;
				}
				return KT_RetCode.OK;
			}
			double x = target.X;
			double y = target.Y;
			double z = target.Z;
			double angleB = target.B;
			double angleC = target.C;
			result = default(Pose6D);
			if (angleC != 0.0)
			{
				Pose6D direct = default(Pose6D);
				SolveAxisAngles(target, transform, ref direct);
				while (direct.C - current.C > 300.0)
				{
					direct.C -= 360.0;
				}
				while (direct.C - current.C < -300.0)
				{
					direct.C += 360.0;
				}
				// The alternative orientation negates B and moves C 180° toward zero. For example,
				// B = 20, C = 30 becomes B = −20, C = −150.
				if (angleC > 0.0)
				{
					angleC -= 180.0;
				}
				else if (angleC < 0.0)
				{
					angleC += 180.0;
				}
				Pose6D flippedTarget = new Pose6D(x, y, z, 0.0, 0.0 - angleB, angleC);
				Pose6D flipped = default(Pose6D);
				SolveAxisAngles(flippedTarget, transform, ref flipped);
				while (flipped.C - current.C > 300.0)
				{
					flipped.C -= 360.0;
				}
				while (flipped.C - current.C < -300.0)
				{
					flipped.C += 360.0;
				}
				// Cost is the L1 distance over X, Y, Z, A and C; B is not included. On a tie the
				// flipped solution wins.
				double directCost = Math.Abs(direct.X - current.X) + Math.Abs(direct.Y - current.Y) + Math.Abs(direct.Z - current.Z) + Math.Abs(direct.A - current.A) + Math.Abs(direct.C - current.C);
				double flippedCost = Math.Abs(flipped.X - current.X) + Math.Abs(flipped.Y - current.Y) + Math.Abs(flipped.Z - current.Z) + Math.Abs(flipped.A - current.A) + Math.Abs(flipped.C - current.C);
				if (directCost < flippedCost)
				{
					result = direct;
				}
				else
				{
					result = flipped;
				}
			}
			else if (angleC == 0.0 && angleB != 0.0)
			{
				// With C = 0 the flip has two spellings, +180 and −180. All three candidates are
				// solved so that the C unwrap can favour either.
				double[][] candidates = new double[3][]
				{
					new double[6] { x, y, z, 0.0, angleB, angleC },
					new double[6] { x, y, z, 0.0, 0.0 - angleB, 180.0 },
					new double[6] { x, y, z, 0.0, 0.0 - angleB, -180.0 }
				};
				Pose6D[] solutions = new Pose6D[3];
				double[] costs = new double[3];
				for (int i = 0; i < 3; i++)
				{
					SolveAxisAngles(new Pose6D(candidates[i]), transform, ref solutions[i]);
					while (solutions[i].C - current.C > 300.0)
					{
						solutions[i].C -= 360.0;
					}
					while (solutions[i].C - current.C < -300.0)
					{
						solutions[i].C += 360.0;
					}
					costs[i] = Math.Abs(solutions[i].X - current.X) + Math.Abs(solutions[i].Y - current.Y) + Math.Abs(solutions[i].Z - current.Z) + Math.Abs(solutions[i].A - current.A) + Math.Abs(solutions[i].C - current.C);
				}
				// If candidates 0 and 1 tie, index 1 wins. Candidate 2 replaces the best only if
				// strictly cheaper.
				int best = ((costs[0] < costs[1]) ? 0 : 1);
				if (costs[2] < costs[best])
				{
					best = 2;
				}
				result = solutions[best];
			}
			else if (angleC == 0.0 && angleB == 0.0)
			{
				Pose6D solution = default(Pose6D);
				SolveAxisAngles(target, transform, ref solution);
				while (solution.C - current.C > 300.0)
				{
					solution.C -= 360.0;
				}
				while (solution.C - current.C < -300.0)
				{
					solution.C += 360.0;
				}
				result = solution;
			}
			return KT_RetCode.OK;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void SolveAxisAngles(Pose6D pose, Matrix<double> transform, ref Pose6D result)
		{
			// Builds a rotation-only transform from B and C and inverts it. It then writes the
			// target XYZ into the translation column and inverts again to get the target frame
			// passed to the solvers.
			Matrix<double> matrix = BuildTransform(new Pose6D(0.0, 0.0, 0.0, 0.0, pose.B, pose.C), transform).Inverse();
			matrix[0, 3] = pose.X;
			matrix[1, 3] = pose.Y;
			matrix[2, 3] = pose.Z;
			Matrix<double> target = matrix.Inverse();
			double[] angles = SolveJointAngles(target, transform, pose.B, pose.C);
			double[] linear = SolveLinearAxes(target, angles[0], angles[1], transform);
			// The solvers' two angles become B and C, and A is always set to 0.
			result = new Pose6D(linear[0], linear[1], linear[2], 0.0, angles[0], angles[1]);
		}

		/// <summary>
		/// Derives per-axis velocities for the step axes[0] to axes[1] and checks them against the
		/// limits. On success it appends the velocity and returns 1; on any breach it returns −2
		/// and leaves the list unchanged. The list must already hold at least one velocity, because
		/// `Last()` throws on an empty list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int TryAppendWaypoint(Pose6D[] positions, Pose6D[] axes, MotionSegment[] segments, double speed, double ts, ref List<Pose6D> list, bool rotationOnly = false)
		{
			if (rotationOnly)
			{
				Pose6D delta = axes[1] - axes[0];
				// In rotary mode the speed is spread over the B/C length. For example, dB = 3 and
				// dC = 4 give length 5, so at speed 10 B moves at 6 and C at 8.
				double rotaryLength = Math.Sqrt(Math.Pow(delta.B, 2.0) + Math.Pow(delta.C, 2.0));
				double speedB = Math.Abs(delta.B) / rotaryLength * speed;
				double speedC = Math.Abs(delta.C) / rotaryLength * speed;
				double speedX = speed / rotaryLength * Math.Abs(delta.X);
				double speedY = speed / rotaryLength * Math.Abs(delta.Y);
				double speedZ = speed / rotaryLength * Math.Abs(delta.Z);
				Pose6D previous = list.Last();
				Pose6D velocity = new Pose6D(speedX, speedY, speedZ, 0.0, speedB, speedC);
				Pose6D acceleration = (velocity - previous) / ts;
				acceleration.Abs();
				// Limits are read from segments 0, 1, 2, 4 and 5 (X, Y, Z, B, C); segment 3 (A) is
				// never checked.
				if (speedX > segments[0].MaxSpeed || speedY > segments[1].MaxSpeed || speedZ > segments[2].MaxSpeed || speedB > segments[4].MaxSpeed || speedC > segments[5].MaxSpeed)
				{
					return -2;
				}
				if (acceleration.X > segments[0].Acceleration || acceleration.Y > segments[1].Acceleration || acceleration.Z > segments[2].Acceleration || acceleration.B > segments[4].Acceleration || acceleration.C > segments[5].Acceleration)
				{
					return -2;
				}
				list.Add(velocity);
			}
			else
			{
				Pose6D delta = axes[1] - axes[0];
				double linearLength = delta.ToXYZ().Norm(2.0);
				// Scales the Cartesian speed by the ratio of axis travel to tool travel. If the
				// axes move 20 while the tool moves 10 at speed 5, the axis speed is 10.
				double axisSpeed = linearLength / (positions[1] - positions[0]).ToXYZ().Norm(2.0) * speed;
				double speedX = Math.Abs(delta.X) * axisSpeed / linearLength;
				double speedY = Math.Abs(delta.Y) * axisSpeed / linearLength;
				double speedZ = Math.Abs(delta.Z) * axisSpeed / linearLength;
				double speedB = Math.Abs(delta.B) * axisSpeed / linearLength;
				double speedC = Math.Abs(delta.C) * axisSpeed / linearLength;
				Pose6D velocity = new Pose6D(speedX, speedY, speedZ, 0.0, speedB, speedC);
				Pose6D previous = list.Last();
				Pose6D acceleration = (velocity - previous) / ts;
				acceleration.Abs();
				if (speedX > segments[0].MaxSpeed || speedY > segments[1].MaxSpeed || speedZ > segments[2].MaxSpeed || speedB > segments[4].MaxSpeed || speedC > segments[5].MaxSpeed)
				{
					return -2;
				}
				if (acceleration.X > segments[0].Acceleration || acceleration.Y > segments[1].Acceleration || acceleration.Z > segments[2].Acceleration || acceleration.B > segments[4].Acceleration || acceleration.C > segments[5].Acceleration)
				{
					return -2;
				}
				list.Add(velocity);
			}
			return 1;
		}

		/// <summary>
		/// Builds velocities exactly as `TryAppendWaypoint` does. In the non-rotary branch it also
		/// checks each axis's acceleration against `Deceleration`, so the tighter of the two limits
		/// decides.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int TryAppendLinearWaypoint(Pose6D[] positions, Pose6D[] axes, MotionSegment[] segments, double speed, double endSpeed, double ts, ref List<Pose6D> list, bool rotationOnly = false)
		{
			if (rotationOnly)
			{
				Pose6D delta = axes[1] - axes[0];
				double rotaryLength = Math.Sqrt(Math.Pow(delta.B, 2.0) + Math.Pow(delta.C, 2.0));
				double speedB = Math.Abs(delta.B) / rotaryLength * speed;
				double speedC = Math.Abs(delta.C) / rotaryLength * speed;
				double speedX = speed / rotaryLength * Math.Abs(delta.X);
				double speedY = speed / rotaryLength * Math.Abs(delta.Y);
				double speedZ = speed / rotaryLength * Math.Abs(delta.Z);
				Pose6D previous = list.Last();
				Pose6D velocity = new Pose6D(speedX, speedY, speedZ, 0.0, speedB, speedC);
				Pose6D acceleration = (velocity - previous) / ts;
				acceleration.Abs();
				if (speedX > segments[0].MaxSpeed || speedY > segments[1].MaxSpeed || speedZ > segments[2].MaxSpeed || speedB > segments[4].MaxSpeed || speedC > segments[5].MaxSpeed)
				{
					return -2;
				}
				if (acceleration.X > segments[0].Acceleration || acceleration.Y > segments[1].Acceleration || acceleration.Z > segments[2].Acceleration || acceleration.B > segments[4].Acceleration || acceleration.C > segments[5].Acceleration)
				{
					return -2;
				}
				list.Add(velocity);
			}
			else
			{
				Pose6D delta = axes[1] - axes[0];
				double linearLength = delta.ToXYZ().Norm(2.0);
				double axisSpeed = linearLength / (positions[1] - positions[0]).ToXYZ().Norm(2.0) * speed;
				double speedX = Math.Abs(delta.X) * axisSpeed / linearLength;
				double speedY = Math.Abs(delta.Y) * axisSpeed / linearLength;
				double speedZ = Math.Abs(delta.Z) * axisSpeed / linearLength;
				double speedB = Math.Abs(delta.B) * axisSpeed / linearLength;
				double speedC = Math.Abs(delta.C) * axisSpeed / linearLength;
				Pose6D previous = list.Last();
				Pose6D velocity = new Pose6D(speedX, speedY, speedZ, 0.0, speedB, speedC);
				Pose6D acceleration = (velocity - previous) / ts;
				acceleration.Abs();
				if (speedX > segments[0].MaxSpeed || speedY > segments[1].MaxSpeed || speedZ > segments[2].MaxSpeed || speedB > segments[4].MaxSpeed || speedC > segments[5].MaxSpeed)
				{
					return -2;
				}
				if (acceleration.X > segments[0].Acceleration || acceleration.Y > segments[1].Acceleration || acceleration.Z > segments[2].Acceleration || acceleration.B > segments[4].Acceleration || acceleration.C > segments[5].Acceleration)
				{
					return -2;
				}
				if (acceleration.X > segments[0].Deceleration || acceleration.Y > segments[1].Deceleration || acceleration.Z > segments[2].Deceleration || acceleration.B > segments[4].Deceleration || acceleration.C > segments[5].Deceleration)
				{
					return -2;
				}
				list.Add(velocity);
			}
			return 1;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int AppendAcceleratedPoint(Pose6D[] positions, Pose6D[] axes, MotionSegment[] segments, Pose6D velocity, double period, ref List<Pose6D> list)
		{
			// The period arrives in microseconds and is converted to seconds.
			period /= 1000000.0;
			// Constant-acceleration fit from Δ = v·t + ½·a·t². For example, Δ = 1, v = 0 and t = 1
			// s give a = 2 and a next velocity of 2.
			Pose6D acceleration = (axes[1] - axes[0] - velocity * period) / (0.5 * period * period);
			PathBuffer.Add(acceleration);
			Pose6D nextVelocity = velocity + acceleration * period;
			list.Add(nextVelocity);
			return 1;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static KT_RetCode PlanTrajectorySegment(Pose6D[] positions, Pose6D[] axes, ref double previousSpeed, ref double speed, double acceleration, PlanRequest request, ref List<Pose6D> speeds, ref List<Pose6D> axisTargets, ref List<Pose6D> poses, ref List<SamplePoint> samples, bool rotationOnly = false)
		{
			// `speed` is passed by reference, so the caller sees any reduction made here.
			int result = TryAppendWaypoint(positions, axes, request.Segments, speed, request.CycleTime, ref speeds, rotationOnly);
			int retries = 0;
			while (result != 1)
			{
				// On failure the speed first drops to `previousSpeed` if it was higher, then
				// shrinks by 4% per retry, e.g. 100 → 80 → 76.8 → 73.728.
				if (speed > previousSpeed)
				{
					speed = previousSpeed;
				}
				else
				{
					speed *= 0.96;
				}
				double segmentLength = (positions[1] - positions[0]).ToXYZ().Norm(2.0);
				// Distance needed to change from `previousSpeed` to `speed` at the given
				// acceleration, (v² − v₀²)/2a. It sets the fraction of the segment at which the
				// intermediate point is placed.
				double distance = (Math.Pow(speed, 2.0) - Math.Pow(previousSpeed, 2.0)) / 2.0 / acceleration;
				Pose6D intermediate = positions[0] + distance / segmentLength * (positions[1] - positions[0]);
				// The intermediate point is mapped to axis values, seeded with the start's C, so
				// the retry checks a shorter step.
				PosAngToAxis5Dot(request.StationId, intermediate.ToArray(), out var axisValues, axes[0].C);
				result = TryAppendWaypoint(new Pose6D[2] { positions[0], intermediate }, new Pose6D[2]
				{
					axes[0],
					new Pose6D(axisValues)
				}, request.Segments, speed, request.CycleTime, ref speeds, rotationOnly);
				retries++;
				// After the eleventh failed retry the segment is abandoned with `OutOfAxisVel`.
				if (retries > 10)
				{
					return KT_RetCode.OutOfAxisVel;
				}
			}
			if (result == 1)
			{
				axisTargets.Add(axes[1]);
				poses.Add(positions[1]);
				double lastTime = samples.Last().Time;
				double lastDistance = samples.Last().Distance;
				// Records the full segment end. Distance grows by the Cartesian length and time by
				// one `CycleTime`. `samples` must be non-empty because `Last()` is read.
				samples.Add(new SamplePoint((positions[1] - positions[0]).ToXYZ().Norm(2.0) + lastDistance, speed, request.CycleTime + lastTime));
			}
			return KT_RetCode.OK;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static KT_RetCode SetStructData(uint stationID, string structParamFile, Pose6D[] motorData, Pose6D Axis5_Camera, Pose6D Axis5_Tool, Pose6D Axis5_Altimeter)
		{
			if (motorData == null)
			{
				return KT_RetCode.StructuralParamIsNull;
			}
			// Order matters: the file is loaded into the shared matrices first, then written back
			// with the motor and sensor poses, and only then is the calibration updated and copied
			// into the station.
			if (LoadMatrixFile(structParamFile) != 1)
			{
				return KT_RetCode.ParameterFileReadError;
			}
			if (SaveMatrixFile(structParamFile, ParameterMatrix, CorrectedMatrix, motorData, Axis5_Camera, Axis5_Tool, Axis5_Altimeter) != 1)
			{
				return KT_RetCode.ParameterFileWriteError;
			}
			UpdateCalibrationTransform(motorData, Axis5_Camera, Axis5_Tool, Axis5_Altimeter);
			// The offsets are not set here, so replacing a station resets `ToolOffset` and
			// `WorkPieceOffset` to their defaults.
			StationData value = new StationData
			{
				StationId = stationID,
				ParameterMatrix = CopyMatrix(ParameterMatrix),
				CorrectedMatrix = CopyMatrix(CorrectedMatrix),
				TransformMatrix = CopyMatrix(CorrectedMatrix)
			};
			if (stations.TryGetValue(stationID, out var value2))
			{
				// Limits are the only values carried over from the earlier entry.
				value.Limits = value2.Limits;
				stations[stationID] = value;
			}
			else
			{
				stations.Add(stationID, value);
			}
			return KT_RetCode.OK;
		}
	}
}
