/*
 * Plans a sampled Cartesian trajectory and supplies the quaternion arithmetic used for its
 * orientation. PlanTrajectory measures the path length for the requested profile through
 * CircularPathPlanner, builds a time profile and samples it once per cycle. Each sample becomes a
 * position plus a slerped orientation, which ResolveStationTarget and PlanTrajectorySegment turn
 * into targets. A pass whose speed exceeds MaxSpeed raises MaxSpeed and restarts. Quaternion keeps
 * its X, Y and Z mirrored in an array and provides axis-angle, log/exp, lerp, nlerp, slerp and
 * squad interpolation. Squad's control points live in a static list that GetControlPointsForSquad
 * must fill before SquadInterp runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;
using ControlModes;
using Geometry;
using static Garretor.Motion.TrajectoryPlanning;

namespace Garretor.Motion
{
	/// <summary>
	/// TrajectoryPlanning class
	/// </summary>
	public partial class TrajectoryPlanning
	{
		/// <summary>
		/// Trajectory planning function
		/// </summary>
		/// <param name="request">Trajectory planning parameter</param>
		/// <param name="result">Trajectory planning result</param>
		/// <returns>KT_RetCode</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static KT_RetCode PlanTrajectory(PlanRequest request, out PlanResult result)
		{
			// Filled by CountDistinctPositions and the duration functions, then read back by the
			// matching sampling function.
			bool[] distinctFlags;
			double[] profileTimes;
			double[] profileValues;

            // Overwrites the shared Jerk value that later planning reads; a zero or negative jerk
            // leaves the previous value in place.
            if (request.Segment.Jerk > 0.0)
            {
                Jerk = request.Segment.Jerk;
            } 

			result = new PlanResult();
			CircularTrajectory.CircularPathPlanner planner = new CircularTrajectory.CircularPathPlanner(request);
			// pointCount chooses among the pulse branches. A count of zero makes the next array
			// size negative, and the allocation throws.
			int pointCount = TrajectoryPlanning.CountDistinctPositions(request.Waypoints.ToArray(), out distinctFlags);
			int[] segmentHits = new int[pointCount - 1];
			// One-element placeholder; only pulse moves with more than three points replace it
			// with real per-segment lengths.
			double[] segmentLengths = new double[1];

			// Pulse
			if (request.Profile == MotionKind.Pulse && pointCount == 2)
			{
				// Two distinct points: the path length is the chord between them.
				result.Length = planner.GetChordLength();
			} 
			else if (request.Profile == MotionKind.Pulse && pointCount == 3)
            {
                // XY Circular Pulse
                if (request.AuxMode == YKE_CIRCULAR_AUX_MODE.YKP_CIRC_AUX_XY)
                {
                    // Three points: the XY auxiliary mode measures the full circular arc, and any
                    // other mode the short arc.
                    result.Length = planner.GetCircularArcLength();
                } 
				else
                {
                    result.Length = planner.GetShortArcLength();
                }
            } 
			else if (request.Profile == MotionKind.Pulse && pointCount > 3)
			{
				// Returns the total length and fills the per-segment lengths that later map a
				// distance to a segment-local ratio.
				result.Length = planner.ComputeSegmentLengths(out segmentLengths);
			}

			// Linear
			else if (request.Profile == MotionKind.Linear)
			{
				result.Length = planner.GetLength();
			}
			else if (request.Profile == MotionKind.Bezier || request.Profile == MotionKind.Composite)
			{
				result.Length = planner.GetLength();
			}
			else if (request.Profile == MotionKind.Circular)
			{
				result.Length = planner.SmoothWaypoints();
			}

			// Any profile not matched above leaves Length as the new PlanResult holds it, so it
			// fails here along with degenerate geometry.
			if (result.Length <= 0.0)
			{
				return KT_RetCode.CurveParameterInvalid;
			}

			List<SamplePoint> samples = new List<SamplePoint>();
			Position position = default(Position);
			List<Pose6D> poses = new List<Pose6D>();
			List<Pose6D> targets = new List<Pose6D>();
			List<Pose6D> speeds = new List<Pose6D>();
			result.Parameters = new List<double>();
			double previousSpeed = 0.0;
			// Passed unchanged to every PlanTrajectorySegment call.
			double acceleration = request.Segment.Acceleration;
			int segmentIndex = 0;
			int retryCount = 0;
			// Each pass builds the profile from the current MaxSpeed and samples it. A pass that
			// meets a speed above MaxSpeed raises MaxSpeed, discards its output and starts over.
			for (; ;)
			{
				double duration;
				// The TRAPEZIOD curve type uses the Smooth pair of functions, and every other type
				// uses the Trapezoidal pair. The sampling call below must use the same pair,
				// because profileTimes and profileValues are laid out by whichever function filled
				// them.
				if (request.Segment.CurveType == YKE_CURVE_TYPE.YKE_CURVE_TRAPEZIOD)
				{
					duration = TrajectoryPlanning.ComputeSmoothDuration(request.Segment, result.Length, out profileTimes, out profileValues);
				}
				else
				{
					duration = TrajectoryPlanning.ComputeTrapezoidalDuration(request.Segment, result.Length, out profileTimes, out profileValues);
				}
				// Example: a duration of 0.0042 s with CycleTime 1000 gives ceil(4.2) = 5, so
				// samples fall at 0–4 ms and then at 4.2 ms.
				int stepCount = (int)System.Math.Ceiling(duration * 1E+06 / request.CycleTime);
				double distance;
				double speed = 0.0;
				for (int step = 0; step <= stepCount; step++)
				{
					double time = request.CycleTime * (uint)step * 0.000001;
					// The last step is clamped to the exact duration so the profile reaches its
					// full distance.
					if (step == stepCount)
					{
						time = duration;
					}
					if (request.Segment.CurveType == YKE_CURVE_TYPE.YKE_CURVE_TRAPEZIOD)
					{
						TrajectoryPlanning.SampleSmoothProfile(request.Segment, profileTimes, profileValues, time, out distance, out speed);
					}
					else
					{
						TrajectoryPlanning.SampleTrapezoidalProfile(request.Segment, profileTimes, profileValues, time, out distance, out speed);
					}
					double fraction = distance / result.Length;
					// Only samples inside [StartRatio, EndRatio) are kept. The upper bound is
					// exclusive, so with EndRatio 1.0 the final sample at full length is skipped.
					if (fraction >= request.StartRatio && fraction < request.EndRatio)
					{
						if (request.Profile == MotionKind.Pulse)
						{
							if (pointCount == 2)
							{
								// A start and end closer than 0.001 mean an orientation-only move,
								// and PlanBySquad produces the whole result instead.
								if ((request.Waypoints[0].ToXYZ() - request.Waypoints.Last<Pose6D>().ToXYZ()).Norm(2.0) < 0.001)
								{
									return TrajectoryPlanning.PlanBySquad(request, ref result);
								}
							}
							if (pointCount == 2)
							{
								planner.StepAlongLine(distance, out position);
							}
							else if (pointCount == 3)
							{
								planner.InterpolateCircularArc(distance, out position);
							}
							else
							{
								// Returns the segment the distance falls in; segmentHits counts
								// the samples per segment.
								segmentIndex = planner.GetPointByArcLength(distance, out position);
								segmentHits[segmentIndex]++;
							}
						}
						else if (request.Profile == MotionKind.Linear)
						{
							planner.GetPointAtDistance(distance, out position);
						}
                        else if (request.Profile == MotionKind.Bezier || request.Profile == MotionKind.Composite)
                        {
                            planner.GetPointAtDistance(distance, out position);
                        }
                        else if (request.Profile == MotionKind.Circular)
						{
							planner.InterpolateCircularArc(distance, out position);
						}

						Pose6D startPose = request.Waypoints.First<Pose6D>();
						Pose6D endPose = request.Waypoints.Last<Pose6D>();
						double ratio = distance / result.Length;
						// Multi-point pulses interpolate orientation between the current segment's
						// own waypoints. Example: lengths 10 and 20 with distance 15 give
						// segmentIndex 1, offset 10 and ratio (15 − 10)/20 = 0.25.
						if (request.Profile == MotionKind.Pulse && pointCount > 3)
						{
							if (segmentIndex >= 1)
							{
								startPose = request.Waypoints[segmentIndex];
							}
							endPose = request.Waypoints[segmentIndex + 1];
							double offset = 0.0;
							for (int i = 0; i < segmentIndex; i++)
							{
								offset += segmentLengths[i];
							}
							ratio = (distance - offset) / segmentLengths[segmentIndex];
						}
						// Angles go in as C, B, A and come back in that order. After conversion
						// from radians to degrees, euler[2] becomes A and euler[0] becomes C.
						double[] euler = TrajectoryPlanning.QuaternionToEuler(TrajectoryPlanning.Quaternion.Slerp(TrajectoryPlanning.EulerToQuaternion(startPose.C, startPose.B, startPose.A), TrajectoryPlanning.EulerToQuaternion(endPose.C, endPose.B, endPose.A), ratio));
						Pose6D pose = new Pose6D(position.X, position.Y, position.Z,
							euler[2] * 180.0 / Math.PI, euler[1] * 180.0 / Math.PI,
							euler[0] * 180.0 / Math.PI);
						Pose6D previousTarget;
						Pose6D target;
						// The first kept sample is measured from the request's start axes; every
						// later sample is measured from the last target.
						if (step == 0 || targets.Count == 0)
						{
							previousTarget = request.StartAxes;
						}
						else
						{
							previousTarget = targets.Last<Pose6D>();
						}
						TrajectoryPlanning.ResolveStationTarget(request.StationId, previousTarget, pose, out target, step);
						// A zero or negative speed is replaced by 1.0 before it reaches
						// PlanTrajectorySegment and previousSpeed.
						if (speed <= 0.0)
						{
							speed = 1.0;
						}
						// Later samples are appended by PlanTrajectorySegment, which receives the
						// previous and new poses and targets and fills the shared lists by
						// reference. The first sample is recorded directly, with StartSpeed in
						// every speed component except the fourth.
						if (step >= 1 && targets.Count > 0)
						{
							KT_RetCode segmentCode = TrajectoryPlanning.PlanTrajectorySegment(new Pose6D[]
							{
								poses.Last<Pose6D>(),
								pose
							}, new Pose6D[]
							{
								previousTarget,
								target
							}, ref previousSpeed, ref speed, acceleration, request, ref speeds, ref targets, ref poses, ref samples, false);
							if (segmentCode != KT_RetCode.OK)
							{
								return segmentCode;
							}
						}
						else
						{
							speeds.Add(new Pose6D(request.Segment.StartSpeed, request.Segment.StartSpeed, request.Segment.StartSpeed, 0.0, request.Segment.StartSpeed, request.Segment.StartSpeed));
							samples.Add(new SamplePoint(distance, speed, time));
							targets.Add(target);
							poses.Add(pose);
						}
						previousSpeed = speed;
						result.Parameters.Add(distance);
						// Raising MaxSpeed changes request.Segment itself, so the next pass and
						// the caller both see the new value.
						if (speed > request.Segment.MaxSpeed)
						{
							request.Segment.MaxSpeed = speed;
							speeds.Clear();
							samples.Clear();
							targets.Clear();
							poses.Clear();
							result.Parameters.Clear();
							break;
						}
					}
				}

				// An empty target list means either a MaxSpeed reset or no sample inside the ratio
				// window. In the latter case the pass repeats unchanged until the retry limit.
				if (targets.Count<Pose6D>() > 0)
				{
					break;
				}
				// retryCount is checked before it is incremented, so up to 102 passes run before
				// VelocityLoopError is returned.
				if (retryCount > 100)
				{
					return KT_RetCode.VelocityLoopError;
				}
				retryCount++;
			}

			KT_RetCode limitCode = TrajectoryPlanning.CheckPathLimits(request.StationId, targets);
			if (limitCode != KT_RetCode.OK)
			{
				return limitCode;
			}

			// Taken from the last recorded sample, so with an EndRatio below 1 this is the time of
			// the last kept sample.
			result.EndTime = samples.Last<SamplePoint>().Time;
			// Scaled to the kept window; for example 200 × (0.75 − 0.25) = 100.
			result.Length *= request.EndRatio - request.StartRatio;
			result.PathPoints = poses.Select((Pose6D item) => item.ToXYZ()).ToList<Position>();
			// Points is the same list object as targets, so the dwell entries below are appended
			// to targets too.
			result.Points = targets;
			if (request.DwellTime > 0U)
			{
				// Repeats the last target ceil(DwellTime / CycleTime) times; for example 2500 and
				// 1000 give 3 copies.
				for (int i = 0; i < System.Math.Ceiling((double)request.DwellTime / Convert.ToDouble((int)request.CycleTime)); i++)
				{
					result.Points.Add(targets.Last<Pose6D>());
				}
			}
			return KT_RetCode.OK;
		}

		/// <summary>
		/// Quaternion used for orientation interpolation
		/// </summary>
		public partial class Quaternion
		{
			/// <summary>
			/// vectorArray mirrors X, Y and Z, so VectorComponents and the per-component properties
			/// stay in step.
			/// </summary>
			private double xValue;
			private double yValue;
			private double zValue;
			private double wValue;
			private double[] vectorArray;

			/// <summary>
			/// SquadControlPoints is shared static output of GetControlPointsForSquad that both
			/// SquadInterp overloads read. A later call with another array replaces the points for
			/// every user.
			/// </summary>
			private static Quaternion Identity;
			private static List<Quaternion> SquadControlPoints;

			public double W
			{
				get
				{
					return this.wValue;
				}
				set
				{
					// A W within tolerance of 1 is stored as exactly 1, which keeps Math.Acos in
					// EquivalentAngle from returning NaN for values just above 1.
					if (Math.Abs(value - 1.0) < GeometryHelper.GetTolerance())
					{
						this.wValue = 1.0;
						return;
					}
					this.wValue = value;
				}
			}

			public double X
			{
				get
				{
					return this.xValue;
				}
				set
				{
					this.xValue = value;
					// Each component setter also writes into vectorArray, so the array must exist
					// before any setter runs.
					this.vectorArray[0] = value;
				}
			}

			public double Y
			{
				get
				{
					return this.yValue;
				}
				set
				{
					this.yValue = value;
					this.vectorArray[1] = value;
				}
			}

			public double Z
			{
				get
				{
					return this.zValue;
				}
				set
				{
					this.zValue = value;
					this.vectorArray[2] = value;
				}
			}

			public double[] VectorComponents
			{
				get
				{
					return this.vectorArray;
				}
				set
				{
					// Stores the given array itself, not a copy, so later X, Y or Z assignments
					// write into the caller's array. An array shorter than three throws.
					this.vectorArray = value;
					this.xValue = value[0];
					this.yValue = value[1];
					this.zValue = value[2];
				}
			}

			/// <summary>
			/// The axis is the vector part divided by sin(θ/2); below tolerance it divides by θ/2,
			/// the small-angle value of sin. The setter stores nothing, so the axis is always
			/// recomputed from the current components.
			/// </summary>
			public Vector<double> EquivalentAxis
			{
				get
				{
					if (this.EquivalentAngle < GeometryHelper.GetTolerance())
					{
						return vectorBuilder.DenseOfArray(this.vectorArray) / (this.EquivalentAngle / 2.0);
					}
					return vectorBuilder.DenseOfArray(this.vectorArray) / System.Math.Sin(this.EquivalentAngle / 2.0);
				}
				set
				{
				}
			}

			public double EquivalentAngle
			{
				get
				{
					// θ = 2·acos(W); a W outside [−1, 1] gives NaN. The setter stores nothing.
					return Math.Acos(this.W) * 2.0;
				}
				set
				{
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion()
			{
				// Allocated first because the X, Y and Z setters write into it.
				vectorArray = new double[3];
				this.W = 0.0;
				this.X = 0.0;
				this.Y = 0.0;
				this.Z = 0.0;
				this.VectorComponents = new double[3];
				this.EquivalentAngle = 0.0;
				this.EquivalentAxis = vectorBuilder.Dense(3);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion(double w, double x, double y, double z)
			{
				vectorArray = new double[3];
				// The fields are written directly, so W is not snapped to 1 as the W setter would
				// do.
				this.xValue = x;
				this.yValue = y;
				this.zValue = z;
				this.wValue = w;
				vectorArray = new double[]
				{
					x, y, z
				};
				this.EquivalentAngle = Math.Acos(w) * 2.0;
				if (this.EquivalentAngle < GeometryHelper.GetTolerance())
				{
					this.EquivalentAxis = vectorBuilder.DenseOfArray(this.vectorArray) / (this.EquivalentAngle / 2.0);
					return;
				}
				this.EquivalentAxis = vectorBuilder.DenseOfArray(this.vectorArray) / Math.Sin(this.EquivalentAngle / 2.0);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion(double angle, double[] RotationAxis)
			{
				vectorArray = new double[3];
				// The axis is normalized first, so the quaternion has unit norm whatever the axis
				// length.
				RotationAxis = vectorBuilder.DenseOfArray(RotationAxis).Normalize(2.0).ToArray<double>();
				// Degrees to radians. Example: 90° about (0, 0, 2) gives W = cos 45° ≈ 0.7071 and
				// Z ≈ 0.7071.
				angle = angle * Math.PI / 180.0;
				this.wValue = Math.Cos(angle / 2.0);
				this.xValue = RotationAxis[0] * Math.Sin(angle / 2.0);
				this.yValue = RotationAxis[1] * Math.Sin(angle / 2.0);
				this.zValue = RotationAxis[2] * Math.Sin(angle / 2.0);
				this.vectorArray = new double[]
				{
					this.xValue, this.yValue, this.zValue
				};
				this.EquivalentAngle = angle;
				this.EquivalentAxis = vectorBuilder.DenseOfArray(RotationAxis);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public double Norm()
			{
				return Math.Sqrt(Math.Pow(this.W, 2.0) + Math.Pow(this.X, 2.0) + Math.Pow(this.Y, 2.0) + Math.Pow(this.Z, 2.0));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion Normalized()
			{
				// A zero quaternion throws DivideByZeroException through the division operator.
				return this / this.Norm();
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion Conjugate()
			{
				return new Quaternion(this.W, -this.X, -this.Y, -this.Z);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion Inverse()
			{
				// Divides the conjugate by the norm; for a unit quaternion the result is the
				// conjugate itself.
				return this.Conjugate() / this.Norm();
			}

			/// <summary>
			/// For unit input, vector part / norm is sin(θ/2)·n, and scaling by (θ/2)/sin(θ/2)
			/// gives the pure quaternion (θ/2)·n. Below tolerance the scaling is skipped, since the
			/// factor tends to 1.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
            public Quaternion Log()
			{
                var quaternion = new Quaternion(0.0, this.X, this.Y, this.Z);
				quaternion = quaternion / this.Norm();
				var angle = this.EquivalentAngle;

                if (angle < GeometryHelper.GetTolerance())
                    return quaternion;

                quaternion = quaternion * (angle / 2.0) / Math.Sin(angle / 2.0);

                return quaternion;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public Quaternion Exp()
			{
                var quaternion = new Quaternion(this.W, this.X, this.Y, this.Z);

                // Only pure quaternions are exponentiated; any nonzero W returns an unchanged
                // copy. The sums of Log results in GetControlPointsForSquad have W equal to zero
                // (−0.0 compares equal to 0), so they take the exponential path.
                if (this.W != 0)
                    return quaternion;

                // With angle 2|v|, W becomes cos|v| and the vector part becomes unit(v)·sin|v|.
                // Example: v = (0, 0, π/4) gives W ≈ 0.7071 and Z ≈ 0.7071.
                var angle = 2.0 * vectorBuilder.DenseOfArray(this.VectorComponents).Norm(2.0);

                quaternion.W = Math.Cos(angle / 2.0);
                var vector = vectorBuilder.DenseOfArray(this.VectorComponents) / (angle / 2.0);

                // Near zero, the vector part is kept as it is instead of using the division by
                // angle/2 above.
                if (angle < GeometryHelper.GetTolerance())
                {
                    quaternion.VectorComponents = this.VectorComponents.ToArray<double>();
                }
                else
                {
                    quaternion.VectorComponents = (vector * Math.Sin(angle / 2.0)).ToArray<double>();
                }

                return quaternion.Normalized();

            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public Quaternion PureQuaternion(double[] v)
			{
				return new Quaternion(0.0, v[0], v[1], v[2]);
			}

			/// <summary>
			/// Returns numOfInterp items at ratios i/n for i below n, so q2 itself is never
			/// included; n = 4 gives 0, 0.25, 0.5 and 0.75. Results are not normalized, and a zero
			/// or negative count returns an empty list.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static List<Quaternion> Lerp(Quaternion q1, Quaternion q2, int numOfInterp)
			{
				List<Quaternion> list = new List<Quaternion>();
				for (int i = 0; i < numOfInterp; i++)
				{
					double ratio = (double)i / (double)numOfInterp;
					Quaternion item = (1.0 - ratio) * q1 + ratio * q2;
					list.Add(item);
				}
				return list;
			}

			/// <summary>
			/// Same ratios as Lerp, with each result normalized.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static List<Quaternion> Nlerp(Quaternion q1, Quaternion q2, int numOfInterp)
			{
				List<Quaternion> list = new List<Quaternion>();
				for (int i = 0; i < numOfInterp; i++)
				{
					double ratio = (double)i * 1.0 / (double)numOfInterp;
					Quaternion item = (1.0 - ratio) * q1 + ratio * q2;
					list.Add(item.Normalized());
				}
				return list;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public static List<Quaternion> Slerp(Quaternion q1, Quaternion q2, int numOfInterp)
			{
				List<Quaternion> list = new List<Quaternion>();
				double angle = Math.Acos(Quaternion.DotProduct(q1, q2));
                // q and −q are the same rotation; negating q2 when the dot product is negative
                // makes the interpolation take the shorter path.
                if (Quaternion.DotProduct(q1, q2) < 0.0)
                {
                    q2 *= -1;
                    angle = Math.Acos(Quaternion.DotProduct(q1, q2));
                }
                    
                
				// Nearly identical orientations fall back to Nlerp to avoid dividing by sin(angle)
				// ≈ 0. That branch returns numOfInterp items, while the slerp branch appends q2
				// and returns numOfInterp + 1.
				if (angle < 0.00001)
				{
					return Quaternion.Nlerp(q1, q2, numOfInterp);
				}
				for (int i = 0; i < numOfInterp; i++)
				{
					double ratio = (double)i * 1.0 / (double)numOfInterp;
					double weight1 = Math.Sin((1.0 - ratio) * angle);
					double weight2 = Math.Sin(ratio * angle);
					Quaternion item = (weight1 * q1 + weight2 * q2) / Math.Sin(angle);
					list.Add(item);
				}
				list.Add(q2);
				return list;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public static Quaternion Slerp(Quaternion q1, Quaternion q2, double t)
			{
                // Operands within tolerance return q1. This test runs before the sign flip, so q
                // and −q reach the angle check, find acos(1) = 0 and also return q1.
                if ((q1 - q2).Norm() < GeometryHelper.GetTolerance())
                    return q1;

                // check the DotP
                double dot_product = DotProduct(q1, q2);

                // if negative dot, negate q2
                if (dot_product < 0)
                { 
                    q2 *= -1;
                }

                // Because DotProduct snaps to ±1, parallel quaternions give an angle of exactly 0,
                // which the next line catches.
                double angle = Math.Acos(DotProduct(q1, q2));
				if (angle == 0)
                    return q1;

                // Example: with t = 0.5 and angle π/2, both weights are sin(π/4) ≈ 0.7071, divided
                // by sin(π/2) = 1.
                double weight1 = Math.Sin((1.0 - t) * angle);
                double weight2 = Math.Sin(t * angle);
                var result = (weight1 * q1 + weight2 * q2) / Math.Sin(angle);
                return result;
            }

			/// <summary>
			/// GetControlPointsForSquad must first run on the same array, and numOfInterp needs one
			/// count per consecutive pair. Each pair blends two slerps with weight 2t(1−t), which
			/// is 0 at both ends and 0.5 at t = 0.5. The final quaternion is appended as given,
			/// without normalization.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static List<Quaternion> SquadInterp(Quaternion[] quaternions, int[] numOfInterp)
			{
				List<Quaternion> list = new List<Quaternion>();
				for (int i = 0; i < quaternions.Length - 1; i++)
				{
					Quaternion start = quaternions[i].Normalized();
					Quaternion end = quaternions[i + 1].Normalized();
					Quaternion control1 = SquadControlPoints[i];
					Quaternion control2 = SquadControlPoints[i + 1];
					for (int j = 0; j < numOfInterp[i]; j++)
					{
						double ratio = (double)j * 1.0 / (double)numOfInterp[i];
						Quaternion slerpMain = Quaternion.Slerp(start, end, ratio);
						Quaternion slerpControl = Quaternion.Slerp(control1, control2, ratio);
						Quaternion interpolated = Quaternion.Slerp(slerpMain, slerpControl, 2.0 * ratio * (1.0 - ratio));
						list.Add(interpolated.Normalized());
					}
				}
				list.Add(quaternions[quaternions.Length - 1]);
				return list;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public static Quaternion SquadInterp(Quaternion[] quaternions, int index, double t)
			{
				// t equal to 0 returns the stored quaternion before any sign fixing or
				// normalization.
				if (t == 0.0)
				{
					return quaternions[index];
				}
				// Flips signs in the caller's array in place so that consecutive dot products are
				// non-negative. Control points computed earlier from the unflipped array are not
				// updated.
				for (int i = 1; i < quaternions.Length; i++)
				{
					if (Quaternion.DotProduct(quaternions[i - 1], quaternions[i]) < 0.0)
					{
						quaternions[i] *= -1.0;
					}
				}
				Quaternion start = quaternions[index].Normalized();
				Quaternion end = quaternions[index + 1].Normalized();
				Quaternion control1 = SquadControlPoints[index];
				Quaternion control2 = SquadControlPoints[index + 1];
				Quaternion slerpMain = Quaternion.Slerp(start, end, t);
				Quaternion slerpControl = Quaternion.Slerp(control1, control2, t);
				return Quaternion.Slerp(slerpMain, slerpControl, 2.0 * t * (1.0 - t));
			}

			/// <summary>
			/// Each inner quaternion gets the squad control point q_i·exp(−(log(q_i*·q_{i−1}) +
			/// log(q_i*·q_{i+1}))/4). The two endpoints serve as their own control points. The
			/// results go into the shared static list, so this must run before SquadInterp.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static void GetControlPointsForSquad(Quaternion[] quaternions)
			{
				Quaternion[] controlPoints = new Quaternion[quaternions.Length];
				for (int i = 0; i < quaternions.Length; i++)
				{
					if (i == 0)
					{
						controlPoints[0] = quaternions[0];
					}
					else if (i == quaternions.Length - 1)
					{
						controlPoints[i] = quaternions[quaternions.Length - 1];
					}
					else
					{
						Quaternion previous = quaternions[i - 1];
						Quaternion current = quaternions[i];
						Quaternion next = quaternions[i + 1];
						Quaternion left = current.Conjugate();
						// A relative rotation equal to Identity within tolerance takes the
						// previous quaternion as its control point instead of going through Log.
						if (Quaternion.Graßmann(left, previous) == TrajectoryPlanning.Quaternion.Identity || Quaternion.Graßmann(left, next) == TrajectoryPlanning.Quaternion.Identity)
						{
							controlPoints[i] = previous;
						}
						else
						{
							Quaternion logPrevious = Quaternion.Graßmann(left, previous).Log();
							Quaternion logNext = Quaternion.Graßmann(left, next).Log();
							controlPoints[i] = Quaternion.Graßmann(current, ((logPrevious + logNext) / -4.0).Exp()).Normalized();
						}
					}
				}
				// Replaces the shared list that both SquadInterp overloads read.
				TrajectoryPlanning.Quaternion.SquadControlPoints = controlPoints.ToList<Quaternion>();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public static Quaternion operator +(Quaternion left, Quaternion right)
			{
				return new Quaternion(left.W + right.W, left.X + right.X, left.Y + right.Y, left.Z + right.Z);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public static Quaternion operator -(Quaternion left, Quaternion right)
			{
				return new Quaternion(left.W - right.W, left.X - right.X, left.Y - right.Y, left.Z - right.Z);
			}

			/// <summary>
			/// Same formula as Graßmann, so the result also depends on operand order.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static Quaternion operator *(Quaternion left, Quaternion right)
			{
				Quaternion product = new Quaternion();

				Vector<double> leftVector = vectorBuilder.DenseOfArray(left.VectorComponents);
				Vector<double> rightVector = vectorBuilder.DenseOfArray(right.VectorComponents);
				product.W = left.W * right.W - leftVector * rightVector;
				product.VectorComponents = (left.W * rightVector + right.W * leftVector + TrajectoryPlanning.CrossProduct2(leftVector, rightVector, 3)).ToArray<double>();
				return product;
			}
		}
	}
}
