/*
 * Defines geometric value types for trajectory planning. The Quaternion part here adds a static
 * initializer, scalar and equality operators, the Grassmann product and a dot product snapped to
 * ±1 so that Math.Acos in Slerp stays defined. BlendArc either samples a circular arc itself,
 * walking a trapezoidal time profile and placing points from a center and two basis vectors, or
 * sends its three points to the general planner. AxisLimits stores per-axis bounds. Position is a
 * 3-D vector whose normalized flag lets Modulus skip the square root, and XY is its 2-D
 * counterpart. Position's == compares exactly, while its Equals allows a tolerance.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Geometry;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        public partial class Quaternion
        {
            /// <summary>
            /// Runs once before Quaternion is first used. Identity is the value
            /// GetControlPointsForSquad compares relative rotations against. SquadControlPoints
            /// starts empty, so SquadInterp indexes an empty list until control points have been
            /// computed.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            static Quaternion()
            {
                Identity = new Quaternion(1, 0, 0, 0);
                SquadControlPoints = new List<Quaternion>();
            }

            #region operator
            /// <summary>
            /// Scales all four components, which keeps the rotation axis and changes the norm; the
            /// scalar may stand on either side with the same result.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Quaternion operator *(Double left, Quaternion right)
            {
                return new Quaternion(right.W * left, right.X * left, right.Y * left, right.Z * left);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Quaternion operator *(Quaternion left, Double right)
            {
                return new Quaternion(left.W * right, left.X * right, left.Y * right, left.Z * right);
            }
            /// <summary>
            /// A zero divisor throws DivideByZeroException here, unlike Position's division, which
            /// yields NaN. As a result Normalized and Inverse throw for a zero quaternion.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Quaternion operator /(Quaternion left, Double right)
            {
                if (right != 0)
                    return new Quaternion(left.W / right, left.X / right, left.Y / right, left.Z / right);

                throw new DivideByZeroException();
            }
            /// <summary>
            /// Two null operands compare equal, and a null left operand is unequal to anything
            /// else. Otherwise the call goes through Equals(Object), which returns false for a null
            /// right operand instead of dereferencing it.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator ==(Quaternion left, Quaternion right)
            {
                return left is null ? right is null : left.Equals((Object)right);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator !=(Quaternion left, Quaternion right)
            {
                return !(left == right);
            }
            /// <summary>
            /// Overload for comparisons against any object; only an object whose runtime type is
            /// exactly Quaternion can compare equal.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator ==(Quaternion left, Object right)
            {
                return left is null ? right is null : left.Equals(right);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator !=(Quaternion left, Object right)
            {
                return !(left == right);
            }
            #endregion
            #region Methods
            /// <summary>
            /// Grassmann product. The scalar part is w1·w2 minus the dot product of the vector
            /// parts. The vector part is w1·v2 + w2·v1 plus the term returned by CrossProduct2.
            /// Operand order matters, because the cross term changes sign when the operands are
            /// swapped.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Quaternion Graßmann(Quaternion left, Quaternion right)
            {
                Quaternion result = new Quaternion();

                // The vector parts are wrapped as MathNet vectors, so the * between v1 and v2
                // below is their dot product.
                Vector<Double> v1 = vectorBuilder.DenseOfArray(left.VectorComponents);
                Vector<Double> v2 = vectorBuilder.DenseOfArray(right.VectorComponents);

                result.W = (left.W * right.W) - (v1 * v2);
                result.VectorComponents = ((left.W * v2) + (right.W * v1) + CrossProduct2(v1, v2, 3)).ToArray();

                return result;
            }

            /// <summary>
            /// Four-component dot product. A result within tolerance of +1 or −1 is snapped to
            /// exactly that value, so Math.Acos in Slerp never receives something just outside [−1,
            /// 1] and returns NaN.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Double DotProduct(Quaternion left, Quaternion right)
            {
                Double z = left.W * right.W + left.X * right.X + left.Y * right.Y + left.Z * right.Z;
                if (Math.Abs(z - 1.0) < GeometryHelper.GetTolerance())
                    z = 1;
                if (Math.Abs(z + 1.0) < GeometryHelper.GetTolerance())
                    z = -1;

                return z;
            }
            #endregion
            #region override
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string ToString()
            {
                // Joins the components in W, X, Y, Z order with the localized separator resource
                // between them.
                return W.ToString() + Localization.ErrorMessages.GetString(142) + X.ToString() + Localization.ErrorMessages.GetString(142) + Y.ToString() + Localization.ErrorMessages.GetString(142) + Z.ToString();
            }

            /// <summary>
            /// Compares each component within GeometryHelper.Tolerance, so q and −q are not equal
            /// here even though they describe the same rotation. A null argument is dereferenced;
            /// use == or Equals(Object) when null is possible.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Boolean Equals(Quaternion obj)
            {
                if( Math.Abs(W - obj.W) < GeometryHelper.Tolerance
                    && Math.Abs(X - obj.X) < GeometryHelper.Tolerance
                    && Math.Abs(Y - obj.Y) < GeometryHelper.Tolerance
                    && Math.Abs(Z - obj.Z) < GeometryHelper.Tolerance)
                    return true;

                return false;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override Boolean Equals(Object obj)
            {
                // Uses GetType rather than is, so an instance of a derived type never equals a
                // Quaternion.
                if (obj is null || obj.GetType() != typeof(Quaternion))
                    return false;

                return this.Equals((Quaternion)obj);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override int GetHashCode()
            {
                return W.GetHashCode() ^ X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
            }
            #endregion
        }
        /// <summary>
        /// Blend segment in one of two forms. The arc form holds a center, two in-plane basis
        /// vectors, a radius and an angle, and samples itself. The three-point form passes its
        /// start, through and end points to the general planner.
        /// </summary>
        internal class BlendArc
        {
            /// <summary>
            /// Chooses the path in Sample. The arc constructor sets Arc and the list constructor
            /// sets MoveLin; the three-point constructor leaves the enum default.
            /// </summary>
            readonly MotionKind kind;
            Position center2;
            internal Position BasisU;
            internal Position BasisV;
            Position throughPoint;
            Double radius;
            Double angle;
            /// <summary>
            /// Arc length radius·angle; only the arc constructor sets it.
            /// </summary>
            public Double Length;
            /// <summary>
            /// Profile that PlanTrajectory hands to the planner; no constructor sets it, so the
            /// caller must assign it.
            /// </summary>
            public MotionSegment Config;
            List<Position> points;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal BlendArc() { }

            /// <summary>
            /// normal is stored as BasisU and p3 as BasisV, and SampleArc uses them as the
            /// directions at angle 0 and at a quarter turn. circleAngle is in radians, since
            /// SampleArc passes it through Cos and Sin. Example: radius 10 and π/2 give Length ≈
            /// 15.708.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal BlendArc(Position center, Double radius, Double circleAngle, Position normal, Position p3)
            {
                kind = MotionKind.Arc;
                center2 = center;
                this.radius = radius;
                BasisU = normal;
                BasisV = p3;
                this.angle = circleAngle;
                Length = this.angle * this.radius;
            }
            /// <summary>
            /// Three-point form for PlanTrajectory. pStart is kept in BasisU, pEnd in throughPoint
            /// (which becomes the middle waypoint), and cc in BasisV (which becomes the last
            /// waypoint).
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal BlendArc(Position pStart, Position pEnd, Position cc)
            {
                BasisU = pStart;
                throughPoint = pEnd;
                BasisV = cc;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal List<Position> Sample(UInt32 movingPointsDistanceMicroMeter, MotionSegment trajectoryProfile)
            {
                // Only the Arc kind is sampled analytically; any other kind goes to SamplePoints.
                return this.kind == MotionKind.Arc ? this.SampleArc(movingPointsDistanceMicroMeter, trajectoryProfile) : this.SamplePoints(movingPointsDistanceMicroMeter, trajectoryProfile);
            }

            /// <summary>
            /// Plans a three-waypoint move through TrajectoryPlanningProc: BasisU with mid's
            /// orientation, throughPoint with no orientation, and BasisV with pEnd's orientation.
            /// pStart is the starting axis pose, and the sampling step is passed in as the cycle
            /// time. profileT receives the path parameter of each returned point.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal List<Pose6D> PlanTrajectory(UInt32 movingPointsDistanceMicroMeter, MotionSegment[] profileArray, Pose6D pStart, Pose6D mid, Pose6D pEnd, UInt32 lmtVel, out List<Double> profileT)
            {
                PlanResult circular;
                TrajectoryPlanning.TrajectoryPlanningProc(new PlanRequest
                {
                    CycleTime = movingPointsDistanceMicroMeter,
                    StartRatio = 0.0,
                    EndRatio = 1.0,
                    StartAxes = pStart,
                    BufferMode = ControlModes.YKE_BUFFER_MODE.YKE_BUFFER_MODE_BUFFERED,
                    TransitionMode = ControlModes.YKE_TRANSITION_MODE.YKE_TRANSITION_MODE_NONE,
                    Profile = MotionKind.MoveLin,
                    Segment = this.Config,
                    AuxMode = ControlModes.YKE_CIRCULAR_AUX_MODE.YKE_CIRCULAR_AUX_MODE_BORDER,
                    Waypoints = new List<Pose6D>
                    {
                        new Pose6D(this.BasisU.X, this.BasisU.Y, this.BasisU.Z, mid.A, mid.B, mid.C),
                        new Pose6D(this.throughPoint.X, this.throughPoint.Y, this.throughPoint.Z),
                        new Pose6D(this.BasisV.X, this.BasisV.Y, this.BasisV.Z, pEnd.A, pEnd.B, pEnd.C)
                    },
                    Segments = profileArray
                }, out circular);
                profileT = circular.Parameters;
                return circular.Points;
            }

            #region Circular
            /// <summary>
            /// Samples the arc at fixed time steps along a trapezoidal profile of its length. Each
            /// travelled distance becomes an angle, and each point is center + r·cos·BasisU +
            /// r·sin·BasisV.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal List<Position> SampleArc(UInt32 movingPointsDistanceMicroMeter, MotionSegment trajectoryProfile)
            {
                List<Position> result = new List<Position>();

                Double upper = TrajectoryPlanning.ComputeTrapezoidalDuration(trajectoryProfile, this.radius * this.angle, out double[] dis, out double[] time);
                // The duration in microseconds is divided by the step and rounded up, so the
                // argument acts as a time step in microseconds. Example: 0.0105 s with a step of
                // 1000 gives ceil(10.5) = 11.
                Double max = Math.Ceiling(upper * 1e6 / movingPointsDistanceMicroMeter);

                Int32 pointsAmt = (int)max;

                // The inclusive bound gives pointsAmt + 1 samples; in the example above they fall
                // at 0, 1, … 10 ms plus a final one.
                for (Int32 i = 0; i <= pointsAmt; i++)
                {
                    double dtime = (i * movingPointsDistanceMicroMeter * 1e-6);

                    // The final sample is moved to the exact duration, so the arc ends at its full
                    // length rather than at the last whole step.
                    if (i == pointsAmt)
                        dtime = upper;

                    TrajectoryPlanning.SampleTrapezoidalProfile(trajectoryProfile, dis, time, dtime, out double distance, out double timea);

                    // Distance divided by radius is the swept angle in radians; at distance Length
                    // it equals the constructor's circleAngle.
                    Double angle = distance / this.radius;
                    Position result1 = (this.radius * Math.Cos(angle) * this.BasisU) + (this.radius * Math.Sin(angle) * this.BasisV) + center2;
                    result.Add(result1);
                }
                return result;
            }
            #endregion

            /// <summary>
            /// Point-list form. The list is kept by reference, and kind is set so that Sample uses
            /// SamplePoints.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal BlendArc(List<Position> pList)
            {
                kind = MotionKind.MoveLin;
                points = pList;
            }
            #region Linear
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal List<Position> SamplePoints(UInt32 movingPointsDistanceMicroMeter, MotionSegment trajectoryProfile)
            {
                List<Position> result = new List<Position>();
                return result;
            }
            #endregion
        }
        #region Struct
        /// <summary>
        /// Minimum and maximum per axis for X, Y, Z, A, B and C, read and written by axis through
        /// switch statements.
        /// </summary>
        private struct AxisLimits
        {
            Double minX;
            Double maxX;
            Double minY;
            Double minZ;
            Double maxY;
            Double maxZ;
            Double minA;
            Double maxA;
            Double minB;
            Double maxB;
            Double minC;
            Double maxC;
            /// <summary>
            /// Any axis outside the six cases returns 0, which cannot be told apart from a stored
            /// limit of 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Double GetMin(Axis axis)
            {
                switch (axis)
                {
                    case Axis.X:
                        return this.minX;
                    case Axis.Y:
                        return this.minY;
                    case Axis.Z:
                        return this.minZ;
                    case Axis.A:
                        return this.minA;
                    case Axis.B:
                        return this.minB;
                    case Axis.C:
                        return this.minC;
                }

                return 0;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Double GetMax(Axis axis)
            {
                switch (axis)
                {
                    case Axis.X:
                        return this.maxX;
                    case Axis.Y:
                        return this.maxY;
                    case Axis.Z:
                        return this.maxZ;
                    case Axis.A:
                        return this.maxA;
                    case Axis.B:
                        return this.maxB;
                    case Axis.C:
                        return this.maxC;
                }

                return 0;
            }
            /// <summary>
            /// Any axis outside the six cases leaves every field unchanged.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetMin(Axis axis, Double value)
            {
                switch (axis)
                {
                    case Axis.X:
                        minX = value;
                        break;
                    case Axis.Y:
                        minY = value;
                        break;
                    case Axis.Z:
                        minZ = value;
                        break;
                    case Axis.A:
                        minA = value;
                        break;
                    case Axis.B:
                        minB = value;
                        break;
                    case Axis.C:
                        minC = value;
                        break;
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetMax(Axis axis, Double value)
            {
                switch (axis)
                {
                    case Axis.X:
                        maxX = value;
                        break;
                    case Axis.Y:
                        maxY = value;
                        break;
                    case Axis.Z:
                        maxZ = value;
                        break;
                    case Axis.A:
                        maxA = value;
                        break;
                    case Axis.B:
                        maxB = value;
                        break;
                    case Axis.C:
                        maxC = value;
                        break;
                }
            }
        }
        #endregion
        /// <summary>
        /// Three-component point or vector with arithmetic, dot and cross products, and a flag that
        /// lets Modulus return 1 without computing. Every coordinate setter clears that flag.
        /// </summary>
        [Serializable]
        public struct Position
        {
            #region Constructors
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Position(Double x, Double y, Double z)
            {
                coordX = x; coordY = y; coordZ = z;
                normalizedFlag = false;
            }

            /// <summary>
            /// Reads the first three elements. A shorter array throws IndexOutOfRangeException, and
            /// extra elements are ignored.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Position(Double[] xyz)
            {
                coordX = xyz[0]; coordY = xyz[1]; coordZ = xyz[2];
                normalizedFlag = false;
            }
            /// <summary>
            /// A vector with fewer than three entries gives the zero position instead of throwing;
            /// extra entries are ignored.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Position(Vector<Double> coor)
            {
                if (coor.Count < 3)
                    coordX = coordY = coordZ = 0;
                else
                {
                    coordX = coor[0]; coordY = coor[1]; coordZ = coor[2];
                }

                normalizedFlag = false;
            }
            #endregion

            #region readonly value
            public static Position Zero { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Position(0, 0, 0); } }

            /// <summary>
            /// The three unit axes are the only values created with the normalized flag set.
            /// </summary>
            public static Position UnitX { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Position(1, 0, 0) { normalizedFlag = true }; } }

            public static Position UnitY { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Position(0, 1, 0) { normalizedFlag = true }; } }

            public static Position UnitZ { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Position(0, 0, 1) { normalizedFlag = true }; } }

            /// <summary>
            /// Same value the division operator returns for a zero divisor.
            /// </summary>
            public static Position NaN { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Position(Double.NaN, Double.NaN, Double.NaN); } }
            #endregion

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static  Double DotProduct(Position u, Position v)
            {
                return u.X * v.X + u.Y * v.Y + u.Z * v.Z;
            }
            /// <summary>
            /// Right-handed cross product. Despite the local names, the results reach the
            /// constructor in x, y, z order; for example UnitX × UnitY = (0, 0, 1).
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position CrossProduct(Position u, Position v)
            {
                Double m_x = u.Y * v.Z - u.Z * v.Y;
                Double m_z = u.Z * v.X - u.X * v.Z;
                Double m_y = u.X * v.Y - u.Y * v.X;

                return new Position(m_x, m_z, m_y);
            }
            #region operators
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position operator +(Position left, Position right)
            {
                return new Position(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position operator -(Position u)
            {
                // Computed as Zero minus u, so the result never carries the normalized flag.
                return Position.Zero - u;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position operator -(Position left, Position right)
            {
                return new Position(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
            }

            /// <summary>
            /// A zero divisor gives NaN in every component instead of throwing, and the NaN then
            /// propagates through later arithmetic.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position operator /(Position left, Double right)
            {
                if (right == 0)
                    return new Position(Double.NaN, Double.NaN, Double.NaN);
                else
                    return new Position(left.X / right, left.Y / right, left.Z / right);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position operator *(Position left, Double right)
            {
                return new Position(left.X * right, left.Y * right, left.Z * right);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Position operator *(Double left, Position right)
            {
                return right * left;
            }
            /// <summary>
            /// Position * Position is the dot product, not a component-wise product.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Double operator *(Position left, Position right)
            {
                return DotProduct(left, right);
            }
            /// <summary>
            /// Exact comparison of the doubles, unlike Equals, which accepts differences within the
            /// geometry tolerance; a NaN position is never == to another.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Boolean operator ==(Position left, Position right)
            {
                if (left.X == right.X && left.Y == right.Y && left.Z == right.Z)
                    return true;
                else
                    return false;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Boolean operator !=(Position left, Position right)
            {
                if(left.X != right.X || left.Y != right.Y || left.Z != right.Z)
                    return true;
                else
                    return false;
            }
            #endregion
            #region GeometricException
            /// <summary>
            /// Returns 1 without computing when the normalized flag is set; otherwise returns the
            /// Euclidean length.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Double Modulus()
            {
                return IsNormalized ? 1 : Math.Sqrt(Position.DotProduct(this, this));
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Double Distance(Position point)
            {
                // The difference vector never carries the normalized flag, so the distance is
                // always computed.
                return (this - point).Modulus();
            }
            #endregion
            #region Property
            public Double X
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return coordX; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { coordX = value; normalizedFlag = false; }
            }

            public Double Y
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return coordY; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { coordY = value; normalizedFlag = false; }
            }

            public Double Z
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return coordZ; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { coordZ = value; normalizedFlag = false; }
            }

            /// <summary>
            /// Only UnitX, UnitY and UnitZ set this; constructors and setters leave it false or
            /// reset it to false.
            /// </summary>
            public Boolean IsNormalized
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return normalizedFlag; }
            }
            #endregion
            #region Convert
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Double[] ToArray()
            {
                return new Double[] { X, Y, Z };
            }
            /// <summary>
            /// Orientation angles A, B and C are set to zero.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Pose6D ToXYZABC()
            {
                return new Pose6D(coordX, coordY, coordZ, 0, 0, 0);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Vector<Double> ToVector()
            {
                return vectorBuilder.DenseOfArray(this.ToArray());
            }
            #endregion
            /// <summary>
            /// p-norm computed through MathNet; the default of 2 is the Euclidean length. Unlike
            /// Modulus, it ignores the normalized flag.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Double Norm(Double p = 2)
            {
                return vectorBuilder.DenseOfArray(this.ToArray()).Norm(p);
            }
            /// <summary>
            /// Replaces this value with its p-normalized form and returns an equal copy. Both are
            /// built through the vector constructor, so IsNormalized stays false.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Position Normalize(Double p = 2)
            {
                Vector<Double> normalized = vectorBuilder.DenseOfArray(this.ToArray()).Normalize(p);
                this = new Position(normalized);
                return new Position(normalized);
            }
            /// <summary>
            /// Each coordinate must lie within GeometryHelper.GetTolerance() of the other's.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Boolean Equals(Position other)
            {
                return
                    GeometryHelper.IsDifferenceWithin(other.X, coordX, GeometryHelper.GetTolerance()) &&
                    GeometryHelper.IsDifferenceWithin(other.Y, coordY, GeometryHelper.GetTolerance()) &&
                    GeometryHelper.IsDifferenceWithin(other.Z, coordZ, GeometryHelper.GetTolerance());
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override String ToString()
            {
                // Format resource 148 receives the three coordinates plus the current culture's
                // list separator as its fourth argument.
                return String.Format(Localization.ErrorMessages.GetString(148), coordX, coordY, coordZ, Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override Boolean Equals(Object obj)
            {
                // Anything that is not a boxed Position, including null, is unequal.
                if (obj is Position)
                {
                    Position xyz = (Position)obj;
                    return this.Equals(xyz);
                }
                else
                    return false;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override Int32 GetHashCode()
            {
                return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
            }

            #region Hidden
            private Double coordX;
            private Double coordY;
            private Double coordZ;
            private Boolean normalizedFlag;
            #endregion
        }
        #region XY
        public partial struct XY
        {
            #region Property
            /// <summary>
            /// 2-D counterpart of Position: setting X or Y clears the unit flag exposed by
            /// IsNormalized.
            /// </summary>
            public Double X
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return xCoord; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { xCoord = value; isUnit = false; }
            }

            public Double Y
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return yCoord; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { yCoord = value; isUnit = false; }
            }

            public Boolean IsNormalized
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return isUnit; }
            }
            #endregion
            #region Hidden
            private Double xCoord;
            private Double yCoord;
            private Boolean isUnit;
            #endregion
        }
        #endregion
    }
}
