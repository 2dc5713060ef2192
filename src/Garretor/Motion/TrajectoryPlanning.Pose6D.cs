/*
 * Defines the value types and containers used for trajectory planning: a 2-D point XY, a
 * MotionSegment of speed, acceleration and jerk limits, a six-component Pose6D, a SamplePoint of
 * distance, speed and time, and the PlanRequest and PlanResult classes. Constructors clamp or zero
 * out-of-range input rather than throw, except where array indexing fails. XY converts into
 * Position and Pose6D by filling Z and the angle components with zero. Equality differs by type:
 * XY and Pose6D Equals allow a tolerance, while the XY and SamplePoint == operators and
 * Pose6D.IsZero compare exactly. The four structs are copied by value; the two plan classes are
 * shared by reference and have their fields set directly.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Vector = MathNet.Numerics.LinearAlgebra.Vector<double>;

namespace Garretor.Motion
{
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,IDE0044
    public partial class TrajectoryPlanning
    {

        public partial struct XY
        {

            /// <summary>
            /// Every constructor clears isUnit, so only the UnitX and UnitY properties produce a
            /// point whose Modulus is taken as exactly 1.
            /// </summary>
            public XY(double x, double y)
            {
                this.xCoord = x;
                this.yCoord = y;
                this.isUnit = false;
            }
            /// <summary>
            /// Reads only the first two elements; a shorter array throws IndexOutOfRangeException
            /// and extra elements are ignored.
            /// </summary>
            public XY(double[] xy)
            {
                this.xCoord = xy[0];
                this.yCoord = xy[1];
                this.isUnit = false;
            }
            /// <summary>
            /// A vector with fewer than two entries yields (0, 0) instead of throwing, and entries
            /// past the second are ignored.
            /// </summary>
            public XY(Vector coor)
            {
                if (coor.Count < 2)
                {
                    this.xCoord = 0;
                    this.yCoord = 0;
                    this.isUnit = false;
                    return;
                }
                this.xCoord = coor[0];
                this.yCoord = coor[1];
                this.isUnit = false;
            }
            public static XY Zero
            {
                get
                {
                    return new XY(0, 0);
                }
            }
            /// <summary>
            /// The object initializer sets isUnit after construction, which lets Modulus skip the
            /// square root for this value.
            /// </summary>
            public static XY UnitX
            {
                get
                {
                    return new XY(1, 0) { isUnit = true };
                }
            }
            public static XY UnitY
            {
                get
                {
                    return new XY(0, 1) { isUnit = true };
                }
            }
            /// <summary>
            /// Same value that the division operator returns when the divisor is zero.
            /// </summary>
            public static XY NaN
            {
                get
                {
                    return new XY(double.NaN, double.NaN);
                }
            }
            public static double DotProduct(XY u, XY v)
            {
                return u.X * v.X + u.Y * v.Y;
            }
            /// <summary>
            /// Results of all arithmetic operators go through the public constructor, so isUnit is
            /// lost: UnitX * 2 gives (2, 0) with Modulus 2 computed normally.
            /// </summary>
            public static XY operator +(in XY left, in XY right)
            {
                XY result = new XY(left.X + right.X, left.Y + right.Y);

                return result;
            }
            /// <summary>
            /// Built as Zero minus u, so negating (3, -4) gives (-3, 4).
            /// </summary>
            public static XY operator -(in XY u)
            {
                return Zero - u;
            }
            public static XY operator -(in XY left, in XY right)
            {
                XY result = new XY(left.X - right.X, left.Y - right.Y);
                return result;
            }
            /// <summary>
            /// Division by exactly zero returns a NaN point instead of infinities or an exception;
            /// Pose6D division throws in the same case.
            /// </summary>
            public static XY operator /(in XY left, in double right)
            {
                if (right == 0)
                {
                    return new XY(double.NaN, double.NaN);
                }
                XY result = new XY(left.X / right, left.Y / right);
                return result;
            }
            public static XY operator *(in XY left, in double right)
            {
                XY result = new XY(left.X * right, left.Y * right);
                return result;
            }
            public static XY operator *(in double left, in XY right)
            {
                XY result = right * left;
                return result;
            }
            /// <summary>
            /// Component-wise product, not a dot product: (2, 3) * (4, 5) gives (8, 15). Use
            /// DotProduct for the scalar product.
            /// </summary>
            public static XY operator *(in XY left, in XY right)
            {
                XY result = new XY(left.X * right.X, left.Y * right.Y);
                return result;
            }
            /// <summary>
            /// Exact floating-point comparison, unlike Equals(XY), which allows the GeometryHelper
            /// tolerance; two points differing by a rounding error can be Equals but not ==.
            /// </summary>
            public static bool operator ==(in XY left, in XY right)
            {
                if (left.X == right.X && left.Y == right.Y)
                {
                    return true;
                }
                return false;
            }
            public static bool operator !=(in XY left, in XY right)
            {
                if (left.X != right.X || left.Y != right.Y)
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Returns the Euclidean length: for (3, 4) the dot product with itself is 25 and the
            /// result is 5.
            /// </summary>
            public double Modulus()
            {
                if (isUnit)
                {
                    return 1;
                }
                return Math.Sqrt(DotProduct(this, this));
            }
            /// <summary>
            /// Computed as the length of the difference vector; the difference never carries
            /// isUnit, so the full square root is always taken.
            /// </summary>
            public double Distance(XY point)
            {
                return (this - point).Modulus();
            }
            public double[] ToArray()
            {
                double[] result = new double[] { X, Y };
                return result;
            }

            public double[] ToArrayXYZ()
            {
                double[] result = new double[] { X, Y, 0 };
                return result;
            }
            public Position ToXYZ()
            {
                double[] result = new double[] { X, Y, 0 };
                return new Position(result);
            }
            /// <summary>
            /// Places X and Y into a pose with Z and the three angle components set to zero.
            /// </summary>
            public Pose6D ToXYZABC()
            {
                double[] result = new[] { X, Y, 0, 0, 0, 0 };
                return new Pose6D(result);
            }
            public Vector ToVector()
            {

                return DenseVector.OfArray(ToArray());
            }
            /// <summary>
            /// Delegates to MathNet's p-norm: p = 1 gives |x| + |y|, p = 2 the Euclidean length,
            /// and positive infinity the larger absolute component.
            /// </summary>
            public double Norm(double p)
            {
                Vector vector = DenseVector.OfArray(ToArray());
                return vector.Norm(p);
            }
            /// <summary>
            /// The result is built through the Vector constructor, so it does not carry isUnit even
            /// when its length is 1.
            /// </summary>
            public XY Normalize(double p)
            {
                Vector vector = DenseVector.OfArray(ToArray());
                Vector tmp = vector.Normalize(p);
                return new XY(tmp);
            }
            /// <summary>
            /// Each coordinate is compared separately against the tolerance from GeometryHelper, so
            /// the allowed region is a square around the point, not a circle.
            /// </summary>
            public bool Equals(XY other)
            {
                return Geometry.GeometryHelper.IsDifferenceWithin(other.X, xCoord, Geometry.GeometryHelper.GetTolerance()) && Geometry.GeometryHelper.IsDifferenceWithin(other.Y, yCoord, Geometry.GeometryHelper.GetTolerance());
            }
            /// <summary>
            /// The current culture's list separator follows each coordinate; with a comma separator
            /// (1.5, 2) prints as "(1.5, 2, 1)". Argument index 2 is not referenced by the format
            /// string.
            /// </summary>
            public override string ToString()
            {
                return String.Format("({0}{3} {1}{3} 1)", xCoord, yCoord, 0, Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator);
            }
            /// <summary>
            /// Only a boxed XY can match; any other type, including null, returns false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is XY xY)
                {
                    return Equals(xY);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return X.GetHashCode() ^ Y.GetHashCode();
            }
        }

        /// <summary>
        /// Holds the speed and acceleration limits for one motion segment. The constructors force
        /// speeds into range and store accelerations as magnitudes; a default-initialised instance
        /// skips them and has every limit at zero.
        /// </summary>
        internal struct MotionSegment
        {
            /// <summary>
            /// Negative start or end speeds become 0, a non-positive maxSpeed becomes 10, and
            /// accelerations lose their sign. Jerk is kept only for YK_CURVE_SCARA_ACCEL and set to
            /// 0 for every other curve type; for example, jerk 20 with another curve type stores 0.
            /// </summary>
            public MotionSegment(double startSpeed, double maxSpeed, double endSpeed, double acceleration, double deceleration, ControlModes.YKE_CURVE_TYPE curveType = ControlModes.YKE_CURVE_TYPE.YK_CURVE_SCARA_ACCEL, TrajectoryPlanning.Axis axis = TrajectoryPlanning.Axis.X, double jerk = 20)
            {
                if (startSpeed < 0)
                {
                    startSpeed = 0;
                }
                this.StartSpeed = startSpeed;
                if (maxSpeed <= 0)
                {
                    maxSpeed = 10;
                }
                this.MaxSpeed = maxSpeed;
                if (endSpeed < 0)
                {
                    endSpeed = 0;
                }
                this.EndSpeed = endSpeed;
                this.Acceleration = Math.Abs(acceleration);
                this.Deceleration = Math.Abs(deceleration);
                this.CurveType = curveType;
                this.Axis = axis;
                this.Jerk = 0;
                if (curveType == ControlModes.YKE_CURVE_TYPE.YK_CURVE_SCARA_ACCEL)
                {
                    this.Jerk = jerk;
                }
            }
            /// <summary>
            /// Always uses YK_CURVE_SCARA_ACCEL and axis X; unlike the speeds, jerk is stored as
            /// given without a sign check.
            /// </summary>
            public MotionSegment(double startSpeed, double maxSpeed, double endSpeed, double acceleration, double deceleration, double jerk)
            {
                if (startSpeed < 0)
                {
                    startSpeed = 0;
                }
                this.StartSpeed = startSpeed;
                if (maxSpeed <= 0)
                {
                    maxSpeed = 10;
                }
                this.MaxSpeed = maxSpeed;
                if (endSpeed < 0)
                {
                    endSpeed = 0;
                }
                this.EndSpeed = endSpeed;
                this.Acceleration = Math.Abs(acceleration);
                this.Deceleration = Math.Abs(deceleration);
                this.CurveType = ControlModes.YKE_CURVE_TYPE.YK_CURVE_SCARA_ACCEL;
                this.Axis = TrajectoryPlanning.Axis.X;
                this.Jerk = jerk;
            }

            /// <summary>
            /// A non-positive speed becomes 1, and the segment starts at 0 and ends at max speed
            /// with equal acceleration and deceleration: speed -5 with accel -2 gives limits (0, 1,
            /// 1, 2, 2).
            /// </summary>
            public static MotionSegment CreateConstantSpeed(Axis _axis, double _speed, double _accel)
            {
                if (_speed <= 0)
                {
                    _speed = 1;
                }
                return new MotionSegment(0, _speed, _speed, _accel, _accel, ControlModes.YKE_CURVE_TYPE.YK_CURVE_SCARA_ACCEL, _axis);
            }
            /// <summary>
            /// Jerk is not checked. The constructors already clamp these five fields, so false can
            /// only come from values written directly to the public fields or from the field order.
            /// </summary>
            public bool IsValid()
            {
                if (StartSpeed < 0 || MaxSpeed < 0 || EndSpeed < 0 || Acceleration < 0 || Deceleration < 0)
                {
                    return false;  // 不正
                }
                return true;       // 正しい
            }
            /// <summary>
            /// Order is start, max, end speed, then acceleration and deceleration; Jerk, CurveType
            /// and Axis are not included.
            /// </summary>
            public double[] ToLimitArray()
            {
                return new double[] { StartSpeed, MaxSpeed, EndSpeed, Acceleration, Deceleration };
            }
            public double StartSpeed;
            public double MaxSpeed;
            public double EndSpeed;
            public double Acceleration;
            public double Deceleration;
            public double Jerk;
            public ControlModes.YKE_CURVE_TYPE CurveType;
            public TrajectoryPlanning.Axis Axis;

        }

        /// <summary>
        /// Six components, X, Y and Z followed by A, B and C, with component-wise arithmetic and
        /// equality that allows a Euclidean tolerance.
        /// </summary>
        public struct Pose6D
        {
            /// <summary>
            /// An array that is not exactly six long produces an all-zero pose instead of an
            /// exception.
            /// </summary>
            public Pose6D(double[] array)
            {
                if (array.Length != 6) { this = new(0, 0, 0); return; }
                this.X = array[0];
                this.Y = array[1];
                this.Z = array[2];
                this.A = array[3];
                this.B = array[4];
                this.C = array[5];
            }
            /// <summary>
            /// With axisNum 5 the array is read as X, Y, Z, B, C and A is set to 0, so it needs at
            /// least five elements or indexing throws. Any other axisNum uses the six-element rule
            /// above.
            /// </summary>
            public Pose6D(double[] array, int axisNum)
            {
                if (axisNum != 5) { this = new(array); return; }
                this = new(array[0], array[1], array[2], 0, array[3], array[4]);
            }
            public Pose6D(double x, double y, double z, double a, double b, double c)
            {
                this.X = x;
                this.Y = y;
                this.Z = z;
                this.A = a;
                this.B = b;
                this.C = c;
            }
            public Pose6D(double x, double y, double z)
            {
                this.X = x;
                this.Y = y;
                this.Z = z;
                this.A = 0;
                this.B = 0;
                this.C = 0;
            }
            /// <summary>
            /// Three entries fill X, Y and Z with zero angles, six fill every component, and any
            /// other count yields Zero.
            /// </summary>
            public Pose6D(Vector v)
            {
                if (v.Count == 3) { this = new(v[0], v[1], v[2]); return; }
                if (v.Count == 6) { this = new(v.ToArray()); return; }
                this = Zero;
            }
            public static Pose6D Zero
            {
                get
                {
                    return new Pose6D(0, 0, 0, 0, 0, 0);
                }
            }
            public Position ToXYZ()
            {
                return new Position(this.X, this.Y, this.Z);
            }
            public double[] ToArray()
            {
                return new double[] { X, Y, Z, A, B, C };
            }

            public double[] ToArrayXYZBC()
            {
                return new double[] { X, Y, Z, B, C };
            }
            public double[] ToArrayXYZ()
            {
                return new double[] { X, Y, Z };
            }

            /// <summary>
            /// Changes this instance in place; called on a copy, such as a value read from a
            /// property, it changes only that copy.
            /// </summary>
            public void Abs()
            {
                this.X = Math.Abs(X);
                this.Y = Math.Abs(Y);
                this.Z = Math.Abs(Z);
                this.A = Math.Abs(A);
                this.B = Math.Abs(B);
                this.C = Math.Abs(C);
            }
            /// <summary>
            /// All six components enter one norm together, so position and angle values are summed
            /// into the same result.
            /// </summary>
            public double Norm(double p = 2)
            {
                Vector vector = DenseVector.OfArray(ToArray());
                return vector.Norm(p);
            }

            /// <summary>
            /// Exact comparison with zero, stricter than ==: a pose with X = 1e-9 and all other
            /// components 0 is == Zero but IsZero returns false.
            /// </summary>
            public bool IsZero()
            {
                if (this.X == 0 && this.Y == 0 && this.Z == 0 && this.A == 0 && this.B == 0 && this.C == 0)
                {
                    return true;
                }
                return false;
            }
            public static Pose6D operator +(in Pose6D left, in Pose6D right)
            {
                Pose6D result = new Pose6D(
                    left.X + right.X,
                    left.Y + right.Y,
                    left.Z + right.Z,
                    left.A + right.A,
                    left.B + right.B,
                    left.C + right.C
                );
                return result;
            }
            /// <summary>
            /// Adds the scalar to all six components, angles included: Zero + 1 gives (1, 1, 1, 1,
            /// 1, 1).
            /// </summary>
            public static Pose6D operator +(in Pose6D left, in double right)
            {
                Pose6D result = new Pose6D(
                    left.X + right,
                    left.Y + right,
                    left.Z + right,
                    left.A + right,
                    left.B + right,
                    left.C + right
                );
                return result;
            }
            /// <summary>
            /// Implemented as adding the right pose scaled by -1.
            /// </summary>
            public static Pose6D operator -(in Pose6D left, in Pose6D right)
            {
                return left + right * (-1d);
            }
            public static Pose6D operator -(in Pose6D left, in double right)
            {
                return left + right * (-1d);
            }
            public static Pose6D operator *(in double left, in Pose6D right)
            {
                Pose6D result = new Pose6D(
                    left * right.X,
                    left * right.Y,
                    left * right.Z,
                    left * right.A,
                    left * right.B,
                    left * right.C
                );
                return result;
            }
            public static Pose6D operator *(in Pose6D left, in double right)
            {
                Pose6D result = new Pose6D(
                    left.X * right,
                    left.Y * right,
                    left.Z * right,
                    left.A * right,
                    left.B * right,
                    left.C * right
                );
                return result;

            }
            /// <summary>
            /// Component-wise product of the six pairs, not a rotation or pose composition.
            /// </summary>
            public static Pose6D operator *(in Pose6D left, in Pose6D right)
            {
                Pose6D result = new Pose6D(
                    left.X * right.X,
                    left.Y * right.Y,
                    left.Z * right.Z,
                    left.A * right.A,
                    left.B * right.B,
                    left.C * right.C
                );
                return result;

            }
            /// <summary>
            /// Zero throws DivideByZeroException, unlike XY division, which returns NaN; other
            /// divisors multiply by the reciprocal.
            /// </summary>
            public static Pose6D operator /(in Pose6D left, in double right)
            {
                if (right == 0)
                {
                    throw new DivideByZeroException();
                }
                return left * (1 / right);
            }
            /// <summary>
            /// Uses the tolerance-based Equals, so poses within 1e-8 Euclidean distance over all
            /// six components compare equal.
            /// </summary>
            public static bool operator ==(in Pose6D left, in Pose6D right)
            {
                return left.Equals(right);
            }
            public static bool operator !=(in Pose6D left, in Pose6D right)
            {
                return !left.Equals(right);
            }
            /// <summary>
            /// Each pair of values is joined by the same string from Localization.ErrorMessages,
            /// and the numbers use the current culture's formatting.
            /// </summary>
            public override string ToString()
            {
                return X.ToString() + Localization.ErrorMessages.GetString(142) + Y.ToString() + Localization.ErrorMessages.GetString(142) + Z.ToString() + Localization.ErrorMessages.GetString(142) + A.ToString() + Localization.ErrorMessages.GetString(142) + B.ToString() + Localization.ErrorMessages.GetString(142) + C.ToString();

            }
            /// <summary>
            /// Equal when the 2-norm of the difference is at most 1e-8: poses differing by 1e-9 in
            /// X and 1e-9 in C are equal, and poses differing by 1e-7 in one component are not.
            /// </summary>
            public bool Equals(Pose6D obj)
            {
                if ((this - obj).Norm(2d) <= 1e-8)
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Requires the runtime type to be exactly Pose6D before unboxing, so null and other
            /// types return false.
            /// </summary>
            public override bool Equals(object? obj)
            {
                return obj != null && obj.GetType() == typeof(TrajectoryPlanning.Pose6D) && Equals((Pose6D)obj);
            }
            public override int GetHashCode()
            {
                return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ A.GetHashCode() ^ B.GetHashCode() ^ C.GetHashCode();
            }
            public double X;
            public double Y;
            public double Z;
            public double A;
            public double B;
            public double C;
        }

        /// <summary>
        /// One point on a sampled motion profile: distance covered, speed and elapsed time.
        /// </summary>
        internal struct SamplePoint
        {
            /// <summary>
            /// If any value is negative, all three are zeroed, so (5, -1, 2) becomes (0, 0, 0)
            /// rather than keeping the valid ones.
            /// </summary>
            public SamplePoint(double distance, double speed, double time)
            {
                if (distance < 0 || speed < 0 || time < 0)
                {
                    distance = 0; speed = 0; time = 0;
                }
                this.Distance = distance;
                this.Speed = speed;
                this.Time = time;
            }

            /// <summary>
            /// Exact comparison of all three fields with no tolerance.
            /// </summary>
            public static bool operator ==(SamplePoint a, SamplePoint b)
            {
                if (a.Distance == b.Distance && a.Speed == b.Speed && a.Time == b.Time)
                {
                    return true;
                }
                return false;
            }
            public static bool operator !=(SamplePoint a, SamplePoint b)
            {
                if (a.Distance != b.Distance || a.Speed != b.Speed || a.Time != b.Time)
                {
                    return true;
                }
                return false;
            }
            public double Distance;
            public double Speed;
            public double Time;
        }
        /// <summary>
        /// Gathers the inputs for a planning call; callers set most fields directly after
        /// construction.
        /// </summary>
        internal class PlanRequest
        {
            /// <summary>
            /// Center starts at XY.Zero and Normal at Position.UnitZ. The five Segments entries are
            /// default structs, not constructor-built, so each has MaxSpeed 0 rather than the
            /// constructor's fallback of 10.
            /// </summary>
            public PlanRequest()
            {
                this.Waypoints = new List<Pose6D>();
                this.Center = TrajectoryPlanning.XY.Zero;
                this.Normal = TrajectoryPlanning.Position.UnitZ;
                this.Segments = new MotionSegment[5];
                this.Waypoints = new System.Collections.Generic.List<Pose6D>();
            }
            internal uint StationId;
            internal System.Collections.Generic.List<Pose6D> Waypoints;
            internal ControlModes.YKE_CIRCULAR_PATH_CHOICE CircularPathChoice;
            internal TrajectoryPlanning.MotionKind Profile;
            internal MotionSegment Segment;
            internal int Turns;
            internal TrajectoryPlanning.XY Center;
            internal TrajectoryPlanning.Position Normal;
            internal double CycleTime;
            internal TrajectoryPlanning.Pose6D StartAxes;
            internal TrajectoryPlanning.MotionSegment[] Segments;
            internal ControlModes.YKE_BUFFER_MODE BufferMode;
            internal ControlModes.YKE_TRANSITION_MODE TransitionMode;
            internal double BlendRadius;
            internal uint DwellTime;
            internal bool IsEnabled;
            internal ControlModes.YKS_GroupDigitalInputConfig DigitalInputConfig;
            internal uint[] Indices;
            internal ControlModes.YKE_CIRCULAR_AUX_MODE AuxMode;
            internal uint Flags;
            internal double StartRatio;
            internal double EndRatio;
        }

        /// <summary>
        /// Holds the output of a planning call. The empty constructor leaves every list null, so
        /// the code that fills a result must assign them before anything reads them.
        /// </summary>
        internal class PlanResult
        {
            public PlanResult()
            {
            }
            public System.Collections.Generic.List<Pose6D> Points;
            public System.Collections.Generic.List<double> Parameters;
            public System.Collections.Generic.List<Position> Tangents;
            public double Length;
            public double EndTime;
            public System.Collections.Generic.List<TrajectoryPlanning.Position> PathPoints;
            internal uint SampleCount;
        }
    }
}
#pragma warning restore CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,IDE0044
