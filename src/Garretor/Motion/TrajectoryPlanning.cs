/*
 * Plans one-dimensional moves along a path and handles the orientation and point math around them.
 * ComputeTrapezoidalDuration and ComputeSmoothDuration turn a MotionSegment and a distance into
 * per-phase durations Ts and per-phase distances. The matching Sample method reads those same
 * arrays back to give distance travelled and speed at a time t, so each Sample call needs the
 * arrays from its own Compute call. All S-curve methods share the static Jerk,
 * which SetJerkLimit sets before planning. The remaining methods convert between Euler angles,
 * quaternions and matrices, fit a plane frame and a sphere by least squares, and count points
 * after dropping consecutive repeats.
 */
using Geometry;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        /// <summary>
        /// Jerk J for every S-curve method, set through SetJerkLimit; the duration routine divides
        /// by it, so it must be positive before ComputeSmoothDuration runs.
        /// </summary>
        internal static double Jerk;

        #region 1 基本矩阵、向量函数
        /// <summary>
        /// Builds the rotation as Rz(a)·Ry(b)·Rx(c), so a vector is turned about X by c first, then
        /// about Y by b, then about Z by a; QuaternionToEuler returns angles in this same a, b, c
        /// order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Matrix<double> EulerToMatrix(double a, double b, double c)
        {
            Matrix<double> matZ = AxisRotationMatrix(Axis.Z, a);
            Matrix<double> matY = AxisRotationMatrix(Axis.Y, b);
            Matrix<double> matX = AxisRotationMatrix(Axis.X, c);
            return matZ * matY * matX;
        }
        /// <summary>
        /// Composes three single-axis quaternions, each made from an angle and a unit axis, in the
        /// same Z·Y·X order as EulerToMatrix. The product is normalized so rounding in the
        /// multiplications does not leave it off unit length.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Quaternion EulerToQuaternion(double a, double b, double c)
        {
            Quaternion rx = new Quaternion(c, new double[] { 1, 0, 0 });
            Quaternion ry = new Quaternion(b, new double[] { 0, 1, 0 });
            Quaternion rz = new Quaternion(a, new double[] { 0, 0, 1 });
            Quaternion q = rz * ry * rx;
            q = q.Normalized();
            return q;
        }
        /// <summary>
        /// Inverts EulerToQuaternion: rpy[0] is the angle about Z (a), rpy[1] the angle about Y (b)
        /// and rpy[2] the angle about X (c).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double[] QuaternionToEuler(Quaternion q)
        {
            double[] rpy = new double[3];
            // d is half the sine of the Y angle, so d close to ±0.5 means b is near ±90°, where
            // the Z and X angles can no longer be told apart.
            double d = q.W * q.Y - q.X * q.Z;
            // In that gimbal-lock band the X angle is fixed at zero and the whole twist goes to
            // the Z angle, taken from atan2(x, w) with the sign of d.
            if (d < -0.5 + GeometryHelper.GetTolerance() || d > 0.5 - GeometryHelper.GetTolerance())
            {
                int sign = Math.Sign(d);
                rpy[0] = -2 * sign * Math.Atan2(q.X, q.W);
                rpy[1] = sign * Math.PI / 2d;
                rpy[2] = 0;
            }
            else
            {
                // cos(b) is never negative here because Asin returns values in [-π/2, π/2], so
                // dividing both Atan2 arguments by it leaves the angle unchanged; it is only zero
                // inside the lock band handled above.
                rpy[1] = Math.Asin(2 * q.W * q.Y - 2 * q.X * q.Z);
                rpy[0] = Math.Atan2((2 * q.X * q.Y + 2 * q.W * q.Z) / Math.Cos(rpy[1]), (1 - 2 * Math.Pow(q.Y, 2) - 2 * Math.Pow(q.Z, 2)) / Math.Cos(rpy[1]));
                rpy[2] = Math.Atan2((2 * q.W * q.X + 2 * q.Y * q.Z) / Math.Cos(rpy[1]), (1 - 2 * Math.Pow(q.X, 2) - 2 * Math.Pow(q.Y, 2)) / Math.Cos(rpy[1]));
            }
            // Wraps the Z angle into [0, 2π], for example -π/2 becomes 3π/2. Atan2 gives values
            // down to -π and the lock branch gives up to ±2π. The other two angles are not
            // wrapped.
            if (rpy[0] < 0)
            {
                rpy[0] += 2 * Math.PI;
            }
            else if (rpy[0] > 2 * Math.PI)
            {
                rpy[0] -= 2 * Math.PI;
            }
            return rpy;
        }
        /// <summary>
        /// Fills the 3×3 matrix entry by entry from the quaternion components; the diagonal terms
        /// of the form 1 - 2(...) assume a unit quaternion, such as the normalized ones returned by
        /// EulerToQuaternion and MatrixToQuaternion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Matrix<double> QuaternionToMatrix(Quaternion q)
        {
            Matrix<double> mat = matrixBuilder.Dense(3, 3);
            mat[0, 0] = 1 - 2 * Math.Pow(q.Y, 2) - 2 * Math.Pow(q.Z, 2);
            mat[0, 1] = 2 * q.X * q.Y - 2 * q.W * q.Z;
            mat[0, 2] = 2 * q.W * q.Y + 2 * q.X * q.Z;
            mat[1, 0] = 2 * q.X * q.Y + 2 * q.W * q.Z;
            mat[1, 1] = 1 - 2 * Math.Pow(q.X, 2) - 2 * Math.Pow(q.Z, 2);
            mat[1, 2] = 2 * q.Y * q.Z - 2 * q.W * q.X;
            mat[2, 0] = 2 * q.X * q.Z - 2 * q.W * q.Y;
            mat[2, 1] = 2 * q.W * q.X + 2 * q.Y * q.Z;
            mat[2, 2] = 1 - 2 * Math.Pow(q.X, 2) - 2 * Math.Pow(q.Y, 2);
            return mat;
        }
        /// <summary>
        /// Takes w as half the square root of 1 plus the trace, and takes x, y, z from the
        /// differences of opposite off-diagonal entries divided by 4w; the identity matrix gives w
        /// = 1 and a zero vector part. It needs 1 + trace &gt; 0: a half-turn has trace -1, d0
        /// becomes zero and the divisions give non-finite values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Quaternion MatrixToQuaternion(Matrix<double> m)
        {
            double d0 = 0.5 * Math.Sqrt(1 + m[0, 0] + m[1, 1] + m[2, 2]);
            double d1 = (m[2, 1] - m[1, 2]) / 4 / d0;
            double d2 = (m[0, 2] - m[2, 0]) / 4 / d0;
            double d3 = (m[1, 0] - m[0, 1]) / 4 / d0;
            return new Quaternion(d0, d1, d2, d3).Normalized();
        }
        #endregion

        #region 2.1 梯形速度规划（无地址）
        /// <summary>
        /// Evaluates the three-phase profile planned by ComputeTrapezoidalDuration. Ts holds the
        /// accelerate, cruise and decelerate times, P the distances covered in them, and position
        /// is the distance from the segment start at time t. With the numbers used for
        /// ComputeTrapezoidalDuration below (Ts = {2, 3, 2}, P = {4, 12, 4}, a = d = 2, v0 = 0), t
        /// = 6 is 1 s into deceleration: position 4 + 12 + 4 - 1 = 19 and speed 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SampleTrapezoidalProfile(MotionSegment s0, double[] Ts, double[] P, double t, out double position, out double speed)
        {
            //计算速度、位置
            // ComputeTrapezoidalDuration folds a negative phase time into the sign of that phase's
            // rate, so each rate takes the sign that its phase shows: P[0] against the distance at
            // StartSpeed, and the cruise speed against EndSpeed.
            double v0 = s0.StartSpeed, a1 = s0.Acceleration * Math.Sign(P[0] - s0.StartSpeed * Ts[0]), a2 = s0.Deceleration;
            // p[1] is the speed at the end of acceleration, which is also the cruise speed and the
            // speed at which deceleration begins; p[2] is the target end speed.
            double[] p = new double[3];
            p[0] = s0.StartSpeed + a1 * Ts[0];
            p[1] = p[0];
            p[2] = s0.EndSpeed;
            a2 *= Math.Sign(p[1] - p[2]);
            if (t <= Ts[0])
            {
                position = v0 * t + 0.5 * a1 * Math.Pow(t, 2);
                speed = v0 + a1 * t;
                return;
            }
            // The cruise branch is skipped when Ts[1] is zero, so a triangular profile goes
            // straight from acceleration into deceleration.
            if (t <= Ts[0] + Ts[1] && Ts[1] != 0)
            {
                t = t - Ts[0];
                position = P[0] + p[1] * t;
                speed = p[1];
                return;
            }
            // Times past the end of the move also land here: position keeps following the
            // deceleration parabola, while speed is held at EndSpeed once p[1] - a2·t would go
            // below zero.
            t = t - Ts[0] - Ts[1];
            position = P[0] + P[1] + p[1] * t - 0.5 * a2 * Math.Pow(t, 2);
            speed = p[1] - a2 * t < 0 ? p[2] : p[1] - a2 * t;
        }

        /// <summary>
        /// Finds the peak speed v1 reached by accelerating from StartSpeed and decelerating
        /// straight to EndSpeed within S, from (v1² - v0²)/(2a) + (v1² - ve²)/(2d) = S. If that
        /// peak reaches MaxSpeed, the move is capped there and cruises over the leftover distance;
        /// otherwise it is triangular. Example: v0 = ve = 0, a = d = 2, MaxSpeed = 4, S = 20 gives
        /// v1 ≈ 6.32, t1 = t3 = 2, ramps of 4 each and cruise 12 over 3 s, for 7 s in total. With S
        /// = 4, v1 ≈ 2.83 and the total is about 2.83 s.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double ComputeTrapezoidalDuration(MotionSegment s0, double S, out double[] Ts, out double[] p)
        {
            double t1 = 0, t2 = 0, t3 = 0, p1, p2, dz = 0;
            double v1 = Math.Sqrt((2 * s0.Acceleration * s0.Deceleration * S + s0.Acceleration * Math.Pow(s0.EndSpeed, 2) + s0.Deceleration * Math.Pow(s0.StartSpeed, 2)) / (s0.Acceleration + s0.Deceleration));
            if (v1 >= s0.MaxSpeed)
            {
                t1 = (s0.MaxSpeed - s0.StartSpeed) / s0.Acceleration;
                t3 = (s0.MaxSpeed - s0.EndSpeed) / s0.Deceleration;
                // When MaxSpeed is below StartSpeed or EndSpeed, the phase time comes out
                // negative. Its sign is folded into the rate r or q and the time is made positive,
                // so that phase runs the other way.
                double r = s0.Acceleration * Math.Sign(t1), q = s0.Deceleration * Math.Sign(t3);
                t1 = Math.Abs(t1);
                t3 = Math.Abs(t3);
                p1 = s0.StartSpeed * t1 + 0.5 * r * Math.Pow(t1, 2);
                p2 = s0.MaxSpeed * t3 - 0.5 * q * Math.Pow(t3, 2);
                // dz is the cruise distance left after both ramps, and t2 is the time to cover it
                // at MaxSpeed.
                dz = S - p2 - p1;
                t2 = dz / s0.MaxSpeed;
            }
            else
            {
                t1 = (v1 - s0.StartSpeed) / s0.Acceleration;
                t3 = (v1 - s0.EndSpeed) / s0.Deceleration;
                double r = s0.Acceleration * Math.Sign(t1), q = s0.Deceleration * Math.Sign(t3);
                t1 = Math.Abs(t1);
                t3 = Math.Abs(t3);
                // With no cruise, dz and t2 stay zero and each ramp's distance follows from v² -
                // u² = 2·rate·distance, using the signed rate r or q.
                p1 = (Math.Pow(v1, 2) - Math.Pow(s0.StartSpeed, 2)) / 2 / r;
                p2 = (Math.Pow(v1, 2) - Math.Pow(s0.EndSpeed, 2)) / 2 / q;
            }
            // Both arrays are ordered by phase: times {accelerate, cruise, decelerate} and
            // distances {accelerate, cruise, decelerate}. This is the layout
            // SampleTrapezoidalProfile reads.
            Ts = new double[] { t1, t2, t3 };
            p = new double[] { p1, dz, p2 };
            return t1 + t2 + t3;
        }
        #endregion

        #region 2.2 S曲线 速度规划
        /// <summary>
        /// Negative values are ignored and leave the current jerk in place; zero is accepted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetJerkLimit(double value)
        {
            if (value < 0)
            {
                return;
            }
            Jerk = value;
        }

        /// <summary>
        /// Evaluates the seven-phase S-curve from ComputeSmoothDuration at time t, giving distance
        /// travelled tt and speed. The phases are jerk up, constant acceleration, jerk down,
        /// cruise, then the mirror three for deceleration, with times Ts[0..6] and distances
        /// P[0..6]. The constant-acceleration, cruise and constant-deceleration phases are skipped
        /// when their time is zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SampleSmoothProfile(MotionSegment s0, double[] Ts, double[] P, double t, out double tt, out double speed)
        {
            //计算速度、位置
            double J = Jerk;
            // a_max is the acceleration reached after jerk J acts for Ts[0], and a1 is the
            // deceleration reached over Ts[6].
            double a_max = J * Ts[0], a1 = J * Ts[6];
            double v0 = s0.StartSpeed;

            // p[k] is the speed at the end of phase k. The third-phase gain reuses Ts[0] and the
            // deceleration side reuses Ts[4], which relies on ComputeSmoothDuration setting Ts[2]
            // = Ts[0] and Ts[6] = Ts[4]. Example: v0 = 0, J = 4, Ts = {0.5, 1.5, 0.5, ...} gives
            // p[0] = 0.5, p[1] = 3.5, p[2] = 4.
            double[] p = new double[6];
            p[0] = v0 + 0.5 * J * Ts[0] * Ts[0];
            p[1] = p[0] + J * Ts[0] * Ts[1];
            p[2] = p[1] + 0.5 * J * Ts[0] * Ts[0];
            p[3] = p[2];
            p[4] = p[3] - 0.5 * J * Ts[4] * Ts[4];
            p[5] = p[4] - J * Ts[4] * Ts[5];

            if (t <= Ts[0])
            {
                tt = v0 * t + 1.0 / 6 * J * Math.Pow(t, 3);
                speed = v0 + 0.5 * J * Math.Pow(t, 2);
                return;
            }
            if (t <= Ts[0] + Ts[1] && Ts[1] != 0)
            {
                t = t - Ts[0];
                tt = P[0] + p[0] * t + 0.5 * J * Ts[0] * Math.Pow(t, 2);
                speed = p[0] + a_max * t;
                return;
            }
            // In phase three, acceleration falls from a_max at rate J, so speed rises by a_max·t -
            // J·t²/2 until it levels off.
            if (t <= Ts[0] + Ts[1] + Ts[2])
            {
                t = t - Ts[0] - Ts[1];
                tt = P[0] + P[1] + p[1] * t + 0.5 * J * Ts[0] * t * t - 1.0 / 6 * J * t * t * t;
                speed = p[1] + a_max * t - 0.5 * J * t * t;
                return;
            }
            // Cruise holds p[2]; the later phases start from p[3], which equals it.
            if (t <= Ts[0] + Ts[1] + Ts[2] + Ts[3] && Ts[3] != 0)
            {
                t = t - Ts[0] - Ts[1] - Ts[2];
                tt = P[0] + P[1] + P[2] + p[2] * t;
                speed = p[2];
                return;
            }
            if (t <= Ts[0] + Ts[1] + Ts[2] + Ts[3] + Ts[4])
            {
                t = t - Ts[0] - Ts[1] - Ts[2] - Ts[3];
                tt = P[0] + P[1] + P[2] + P[3] + p[3] * t - 1.0 / 6 * J * t * t * t;
                speed = p[3] - 0.5 * J * t * t;
                return;
            }
            if (t <= Ts[0] + Ts[1] + Ts[2] + Ts[3] + Ts[4] + Ts[5] && Ts[5] != 0)
            {
                t = t - Ts[0] - Ts[1] - Ts[2] - Ts[3] - Ts[4];
                tt = P[0] + P[1] + P[2] + P[3] + P[4] + p[4] * t - 0.5 * J * Ts[4] * t * t;
                speed = p[4] - a1 * t;
            }
            else
            {
                // Anything past the constant-deceleration phase, including times beyond the end of
                // the move, is evaluated on the final jerk-out polynomial, which is not clamped.
                t = t - Ts[0] - Ts[1] - Ts[2] - Ts[3] - Ts[4] - Ts[5];
                tt = P[0] + P[1] + P[2] + P[3] + P[4] + P[5] + p[5] * t - 0.5 * J * Ts[4] * t * t + 1.0 / 6 * J * t * t * t;
                speed = p[5] - a1 * t + 0.5 * J * t * t;
            }
        }

        /// <summary>
        /// Plans an S-curve move of length S and returns its total time, or -1 when the bisection
        /// below does not settle. Ramping acceleration up to its limit and back down at jerk J adds
        /// a²/J of speed; with a = 2 and J = 4, a speed gap of at least 1 is needed. If both gaps
        /// allow this, phases with constant acceleration are used; otherwise the ramps are pure
        /// jerk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double ComputeSmoothDuration(MotionSegment s0, double S, out double[] Ts, out double[] p)
        {
            double t1 = 0, t3 = 0, t12 = 0, t32 = 0, t2 = 0, t22 = 0, tc = 0;
            p = new double[7];
            double p2, p4, p5, p6, p7, p8, dz, v1 = s0.MaxSpeed;
            if (v1 - s0.StartSpeed >= Math.Pow(s0.Acceleration, 2) / Jerk && v1 - s0.EndSpeed >= Math.Pow(s0.Deceleration, 2) / Jerk)
            {
                // In the full-acceleration case each jerk ramp lasts a/J, and the
                // constant-acceleration time fills the rest of the speed change. Example: v0 = 0,
                // MaxSpeed = 4, a = 2, J = 4 gives t1 = 0.5 and t2 = 4/2 - 0.5 = 1.5, so the speed
                // gained is a·(t1 + t2) = 4.
                t1 = s0.Acceleration / Jerk;
                t2 = Math.Max((s0.MaxSpeed - s0.StartSpeed) / s0.Acceleration - t1, 0);
                t12 = t1;
                t3 = s0.Deceleration / Jerk;
                t22 = Math.Max((s0.MaxSpeed - s0.EndSpeed) / s0.Deceleration - t3, 0);
                t32 = t3;
                Ts = new double[] { t1, t2, t12, 0, t3, t22, t32 };
                //求解p值
                ComputeSegmentDistances(s0, Ts, ref p);
                p2 = p[0];
                p4 = p[1];
                p5 = p[2];
                p6 = p[4];
                p7 = p[5];
                p8 = p[6];
                // If the ramps to and from MaxSpeed fit inside S, the remainder is cruised at
                // MaxSpeed.
                if (p2 + p4 + p5 + p6 + p7 + p8 <= S)
                {
                    dz = S - (p2 + p4 + p5 + p6 + p7 + p8);
                    //梯形
                    tc = dz / v1;
                }
                else
                {
                    tc = 0;
                    // Otherwise the peak is lowered. It starts from the larger of the two smallest
                    // peaks that still allow full acceleration on each side, and the distances are
                    // recomputed and compared with S again.
                    v1 = Math.Max(s0.StartSpeed + s0.Acceleration * s0.Acceleration / Jerk, s0.EndSpeed + s0.Deceleration * s0.Deceleration / Jerk);
                    s0.MaxSpeed = v1;
                    Ts = new double[] { t1, t2, t12, tc, t3, t22, t32 };
                    Ts[1] = Math.Max((v1 - s0.StartSpeed) / s0.Acceleration - t1, 0);
                    Ts[5] = Math.Max((v1 - s0.EndSpeed) / s0.Deceleration - t3, 0);
                    ComputeSegmentDistances(s0, Ts, ref p);
                    // If the move is still short of S, solve for the peak v with
                    // constant-acceleration phases. The ramp distance (v² - v0²)/(2a) + (v +
                    // v0)·t1/2 plus the matching deceleration term equals S. Multiplied by 2ad,
                    // this is (a + d)v² + ad(t1 + t3)v + t34 = 0, and the positive root is taken.
                    if (p[0] + p[1] + p[2] + p[4] + p[5] + p[6] < S)
                    {
                        double t31 = s0.Acceleration + s0.Deceleration;
                        double t33 = (t1 + t3) * s0.Acceleration * s0.Deceleration;
                        double t34 = s0.Acceleration * s0.Deceleration * (s0.StartSpeed * t1 + s0.EndSpeed * t3) - s0.Deceleration * s0.StartSpeed * s0.StartSpeed - s0.Acceleration * s0.EndSpeed * s0.EndSpeed - 2 * s0.Acceleration * s0.Deceleration * S;
                        v1 = (-t33 + Math.Sqrt(t33 * t33 - 4 * t31 * t34)) / 2.0 / t31;
                        Ts[1] = Math.Max((v1 - s0.StartSpeed) / s0.Acceleration - t1, 0);
                        Ts[5] = Math.Max((v1 - s0.EndSpeed) / s0.Deceleration - t3, 0);
                        // The lowered peak is written into s0.MaxSpeed so that the following
                        // ComputeSegmentDistances call starts its deceleration phases from it.
                        s0.MaxSpeed = v1;
                        ComputeSegmentDistances(s0, Ts, ref p);
                    }
                    else if (p[0] + p[1] + p[2] + p[4] + p[5] + p[6] > S)
                    {
                        // If the move is too long even at that peak, the constant-acceleration
                        // phases are dropped and the lower candidate peak is used with pure-jerk
                        // ramps of sqrt(Δv/J). Any leftover distance, floored at zero, becomes
                        // cruise at that peak. When the sum equals S exactly, neither branch runs
                        // and the arrays from above stand.
                        v1 = Math.Min(s0.StartSpeed + s0.Acceleration * s0.Acceleration / Jerk, s0.EndSpeed + s0.Deceleration * s0.Deceleration / Jerk);
                        s0.MaxSpeed = v1;
                        Ts[0] = Math.Sqrt((v1 - s0.StartSpeed) / Jerk);
                        Ts[2] = Ts[0];
                        Ts[4] = Math.Sqrt((v1 - s0.EndSpeed) / Jerk);
                        Ts[6] = Ts[4];
                        Ts[1] = 0;
                        Ts[5] = 0;
                        ComputeSegmentDistances(s0, Ts, ref p);
                        p[3] = Math.Max(S - (p[0] + p[1] + p[2] + p[4] + p[5] + p[6]), 0);
                        Ts[3] = p[3] / v1;
                    }

                    // Copies the adjusted arrays into locals so the common return below rebuilds
                    // them in one layout.
                    t1 = Ts[0];
                    t2 = Ts[1];
                    t12 = Ts[2];
                    tc = Ts[3];
                    t3 = Ts[4];
                    t22 = Ts[5];
                    t32 = Ts[6];

                    p2 = p[0];
                    p4 = p[1];
                    p5 = p[2];
                    dz = p[3];
                    p6 = p[4];
                    p7 = p[5];
                    p8 = p[6];

                }

                // This is the layout SampleSmoothProfile reads: times and distances for jerk up,
                // constant acceleration, jerk down, cruise, jerk in, constant deceleration and
                // jerk out. The total time is their sum.
                Ts = new double[] { t1, t2, t12, tc, t3, t22, t32 };
                p = new double[] { p2, p4, p5, dz, p6, p7, p8 };
                return t1 + t2 + t12 + tc + t3 + t22 + t32;
            }
            else
            {
                // In the pure-jerk case, reaching MaxSpeed takes two ramps of sqrt((MaxSpeed -
                // v0)/J) each, gaining J·t²/2 per ramp; v0 = 0, MaxSpeed = 1, J = 4 gives t1 =
                // 0.5. The two ramps cover (v0 + MaxSpeed)·t1, and deceleration works the same
                // way.
                t1 = Math.Sqrt((v1 - s0.StartSpeed) / Jerk);
                t12 = t1;
                t3 = Math.Sqrt((v1 - s0.EndSpeed) / Jerk);
                t32 = t3;
                p2 = s0.StartSpeed * t1 + 1.0 / 6 * Jerk * Math.Pow(t1, 3);
                p5 = s0.MaxSpeed * t12 - 1.0 / 6 * Jerk * Math.Pow(t12, 3);
                p6 = s0.EndSpeed * t3 + 1.0 / 6 * Jerk * Math.Pow(t3, 3);
                p8 = s0.MaxSpeed * t32 - 1.0 / 6 * Jerk * Math.Pow(t32, 3);
                // When those ramps fit inside S, the rest is cruised at MaxSpeed and the per-phase
                // distances are recomputed to match.
                if (p2 + p5 + p6 + p8 < S)
                {
                    dz = S - (p2 + p5 + p6 + p8);
                    tc = dz / s0.MaxSpeed;
                    Ts = new double[] { t1, t2, t12, tc, t3, t22, t32 };
                    ComputeSegmentDistances(s0, Ts, ref p);
                    p2 = p[0];
                    p4 = p[1];
                    p5 = p[2];
                    dz = p[3];
                    p6 = p[4];
                    p7 = p[5];
                    p8 = p[6];
                }
                else
                {
                    // Otherwise the peak is bisected between MaxSpeed and the larger end speed. dw
                    // is the distance of pure-jerk ramps up to v1 and back down, so a dw below S
                    // raises the lower bound b and a dw above S lowers the upper bound a. The loop
                    // stops once dw is within tolerance of S.
                    double a = v1, b = Math.Max(s0.StartSpeed, s0.EndSpeed);
                    //二分法
                    int max = 0;
                    do
                    {
                        v1 = (a + b) / 2;
                        double dw = (v1 + s0.StartSpeed) * Math.Sqrt((v1 - s0.StartSpeed) / Jerk) + (v1 + s0.EndSpeed) * Math.Sqrt((v1 - s0.EndSpeed) / Jerk);
                        if (dw < S)
                        {
                            b = v1;
                        }
                        else if (dw > S)
                        {
                            a = v1;
                        }
                        if (Math.Abs(S - dw) < GeometryHelper.GetTolerance())
                        {
                            break;
                        }
                        max++;
                    } while (max < 20);
                    // Twenty halvings without meeting the tolerance return -1 with one-element
                    // arrays, so a negative result must be checked before sampling.
                    if (max >= 20)
                    {
                        Ts = new double[1];
                        p = new double[1];
                        return -1;
                    }

                    t1 = Math.Sqrt((v1 - s0.StartSpeed) / Jerk);
                    t12 = t1;
                    t3 = Math.Sqrt((v1 - s0.EndSpeed) / Jerk);
                    t32 = t3;
                    Ts = new double[] { t1, t2, t12, tc, t3, t22, t32 };
                    // The found peak goes into s0.MaxSpeed so that ComputeSegmentDistances starts
                    // its deceleration phases from it.
                    s0.MaxSpeed = v1;
                    ComputeSegmentDistances(s0, Ts, ref p);
                    p2 = p[0];
                    p4 = p[1];
                    p5 = p[2];
                    dz = p[3];
                    p6 = p[4];
                    p7 = p[5];
                    p8 = p[6];
                }
                Ts = new double[] { t1, t2, t12, tc, t3, t22, t32 };
                p = new double[] { p2, p4, p5, dz, p6, p7, p8 };
                return t1 + t2 + t12 + tc + t3 + t22 + t32;
            }
        }
        /// <summary>
        /// Recomputes all seven phase distances from the times Ts and replaces p with a new array,
        /// hence the ref. t[k] tracks the speed at the end of each acceleration-side phase, while
        /// the deceleration side starts from s0.MaxSpeed. The jerk-down and jerk-out phases use v·T
        /// + J·T³/3 and v·T - J·T³/3, which hold when each is as long as its jerk-up or jerk-in
        /// phase.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ComputeSegmentDistances(MotionSegment s0, double[] Ts, ref double[] p)
        {
            p = new double[7];
            double[] t = new double[7];
            p[0] = s0.StartSpeed * Ts[0] + 1.0 / 6 * Jerk * Math.Pow(Ts[0], 3);
            t[0] = s0.StartSpeed + 0.5 * Jerk * Ts[0] * Ts[0];
            p[1] = t[0] * Ts[1] + 0.5 * Jerk * Ts[0] * Ts[1] * Ts[1];
            t[1] = t[0] + Jerk * Ts[0] * Ts[1];
            p[2] = t[1] * Ts[0] + 1.0 / 3 * Jerk * Ts[0] * Ts[0] * Ts[0];
            t[2] = t[1] + 0.5 * Jerk * Ts[0] * Ts[0];
            // Cruise distance uses the speed reached at the end of acceleration.
            p[3] = t[2] * Ts[3];
            t[3] = s0.MaxSpeed;
            p[4] = t[3] * Ts[4] - 1.0 / 6 * Jerk * Math.Pow(Ts[4], 3);
            t[4] = t[3] - 0.5 * Jerk * Ts[4] * Ts[4];
            p[5] = t[4] * Ts[5] - 0.5 * Jerk * Ts[4] * Ts[5] * Ts[5];
            t[5] = t[4] - Jerk * Ts[4] * Ts[5];
            p[6] = t[5] * Ts[6] - 1.0 / 3 * Jerk * Math.Pow(Ts[6], 3);
        }
        #endregion

        #region 3 Numerical
        /// <summary>
        /// Fits a plane to the n rows of XYZ, finds the centre of the points on it, and builds an
        /// in-plane frame. The normal Sol is a coordinate axis when one coordinate is zero for
        /// every point; otherwise it is the least-squares solution of Sol·x = 1, and the method
        /// returns null when XᵀX is singular. It returns {centre x, y, z, V1, V2, mean distance of
        /// the points from the centre} and writes the unit normal into v_Normalized.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double[] FitPlaneFrame(Matrix<double> XYZ, int n, ref double[] v_Normalized)
        {
            Vector<double> z = vectorBuilder.Dense(n, (int i) => 1);
            Vector<double> Sol;
            bool xy_Plane = true;
            bool yz_Plane = true;
            bool zx_Plane = true;        //# 以下判断是否为平行坐标系，否则无法用斜平面表示

            // A column of exact zeros means all points lie in a coordinate plane through the
            // origin, which Sol·x = 1 cannot represent. The first matching check wins, so points
            // all at the origin get (0, 0, 1).
            for (int i = 0; i < n; i++)
            {
                if (XYZ[i, 2] != 0)
                {
                    xy_Plane = false;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (XYZ[i, 1] != 0)
                {
                    yz_Plane = false;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (XYZ[i, 0] != 0)
                {
                    zx_Plane = false;
                }
            }
            if (xy_Plane)
            {
                Sol = vectorBuilder.DenseOfArray(new double[] { 0, 0, 1 });
            }
            else if (yz_Plane)
            {
                Sol = vectorBuilder.DenseOfArray(new double[] { 0, 1, 0 });
            }
            else if (zx_Plane)
            {
                Sol = vectorBuilder.DenseOfArray(new double[] { 1, 0, 0 });
            }
            else
            {
                // The normal equations give Sol = (XᵀX)⁻¹Xᵀ·1, scaled so that Sol·x ≈ 1 on the
                // plane.
                Matrix<double> A = (XYZ.Transpose()) * XYZ;
                if (A.Determinant() == 0)
                {
                    return null;
                }
                A = A.Inverse();
                Sol = A * XYZ.Transpose() * z;
            }
            // Each pair i < j gives one row: a centre c equidistant from both points satisfies (pj
            // - pi)·c = (|pj|² - |pi|²)/2. There are n(n-1)/2 pairs, so 4 points give 6 rows.
            Matrix<double> P = DenseMatrix.Create(((n - 1) * n / 2), 3, 0);
            Vector<double> Ddh = vectorBuilder.Dense((n - 1) * n / 2);
            int nn = 0;

            for (int i = 0; i < n - 1; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        P[nn, k] = (XYZ[j, k] - XYZ[i, k]);
                        Ddh[nn] = Ddh[nn] + (Math.Pow(XYZ[j, k], 2) - Math.Pow(XYZ[i, k], 2));
                    }
                    Ddh[nn] = Ddh[nn] / 2;
                    nn = nn + 1;
                }
            }
            // The bordered system [PᵀP Sol; Solᵀ 0] with right side [PᵀDdh; d] is the Lagrange
            // form of the least-squares fit of those rows under the constraint Sol·c = d, the
            // plane of the points: d = 0 for a coordinate plane and 1 for Sol·x = 1. Its first
            // three unknowns are the centre SS.
            Matrix<double> matA = DenseMatrix.Create(4, 4, 0);
            Matrix<double> temp = P.Transpose() * P;
            for (int k = 0; k < 3; k++)
            {
                for (int j = 0; j < 3; j++)
                {
                    matA[k, j] = temp[k, j];
                }
                matA[3, k] = Sol[k];
                matA[k, 3] = Sol[k];
            }
            matA[3, 3] = 0;
            Vector<double> Ssb = vectorBuilder.Dense(4, 0);
            if (!xy_Plane && !yz_Plane && !zx_Plane)
            {
                Ssb[3] = 1;
            }
            Vector<double> Ssb1 = P.Transpose() * Ddh;          //dot
            for (int k = 0; k < 3; k++)
            {
                Ssb[k] = Ssb1[k];
            }
            Ssb1 = matA.Inverse() * Ssb;
            Vector<double> SS = vectorBuilder.Dense(3);
            for (int i = 0; i < 3; i++)
            {
                SS[i] = (Ssb1[i]);
            }
            // Error is the mean distance from each point to SS.
            double Error = 0.0;
            for (int k = 0; k < n; k++)
            {
                double Erro = 0.0;
                for (int p = 0; p < 3; p++)
                {
                    Erro = Erro + Math.Pow(XYZ[k, p] - SS[p], 2);
                }
                Error = Error + Math.Sqrt(Erro);
            }
            Error = Error / n;
            // V1 = Sol × (1, 0, 0) and V2 = Sol × V1 give two unit directions perpendicular to the
            // normal and to each other. When Sol is parallel to (1, 0, 0), (0, 1, 0) takes its
            // place, since the first cross product would be zero.
            Vector<double> V1 = vectorBuilder.DenseOfArray(new double[] { 1, 0, 0 });
            Sol = Sol.Normalize(2);
            if (Math.Abs(Sol[0]) == 1)
            {
                V1 = vectorBuilder.DenseOfArray(new double[] { 0, 1, 0 });
            }
            V1 = CrossProduct2(Sol, V1, 3).Normalize(2);
            Vector<double> V2 = CrossProduct2(Sol, V1, 3).Normalize(2);
            v_Normalized = new double[] { Sol[0], Sol[1], Sol[2] };
            return (new double[] { SS[0], SS[1], SS[2], V1[0], V1[1], V1[2], V2[0], V2[1], V2[2], Error });
        }
        /// <summary>
        /// Fits a least-squares sphere through n points from x² + y² + z² = 2ax + 2by + 2cz - d,
        /// which is linear in a, b, c and d; the centre is (a, b, c) and r = sqrt(a² + b² + c² -
        /// d). For points on the unit sphere about the origin, a = b = c = 0 and d = -1, giving r =
        /// 1. It needs at least four points not all on one plane for PᵀP to be invertible.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double[] FitSphere(Position[] XYZ, int n)
        {
            Matrix<double> P = DenseMatrix.Create(n, 4, 0);
            Vector<double> Ddh = vectorBuilder.Dense(n, 0);
            Vector<double> Ssb;
            double a, b, c, r;
            for (int i = 0; i < n; i++)
            {
                P[i, 0] = 2 * XYZ[i].X;
                P[i, 1] = 2 * XYZ[i].Y;
                P[i, 2] = 2 * XYZ[i].Z;
                P[i, 3] = -1;
                Ddh[i] = Math.Pow(XYZ[i].X, 2) + Math.Pow(XYZ[i].Y, 2) + Math.Pow(XYZ[i].Z, 2);
            }
            Ssb = (P.Transpose() * P).Inverse() * P.Transpose() * Ddh;
            a = Ssb[0];
            b = Ssb[1];
            c = Ssb[2];
            r = Math.Sqrt(Math.Pow(a, 2) + Math.Pow(b, 2) + Math.Pow(c, 2) - Ssb[3]);
            return new double[] { a, b, c, r };
        }

        /// <summary>
        /// Computes the 3D cross product Y × Z. n only sizes the result, so only its first three
        /// entries are set, and an n below 3 fails on indexing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Vector<double> CrossProduct2(Vector<double> Y, Vector<double> Z, int n = 3)
        {
            Vector<double> T = vectorBuilder.Dense(n);
            T[0] = Y[1] * Z[2] - Y[2] * Z[1];
            T[1] = Z[0] * Y[2] - Z[2] * Y[0];
            T[2] = Y[0] * Z[1] - Y[1] * Z[0];
            return T;
        }
        /// <summary>
        /// Computes the same cross product Y × Z for plain arrays, which need at least three
        /// entries each.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Vector<double> CrossProductOfArrays(double[] Y, double[] Z, int n = 3)
        {
            Vector<double> T = vectorBuilder.Dense(n);
            T[0] = Y[1] * Z[2] - Y[2] * Z[1];
            T[1] = Z[0] * Y[2] - Z[2] * Y[0];
            T[2] = Y[0] * Z[1] - Y[1] * Z[0];
            return T;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Vector<double> CrossProductXyz(Position Y, Position Z)
        {
            Vector<double> v = vectorBuilder.Dense(3);
            v[0] = Y.Y * Z.Z - Y.Z * Z.Y;
            v[1] = Z.X * Y.Z - Z.Z * Y.X;
            v[2] = Y.X * Z.Y - Y.Y * Z.X;
            return v;
        }
        /// <summary>
        /// Computes the same cross product Y × Z, returned as a Position instead of a vector.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Position CrossProductPoints(Position Y, Position Z, int n = 3)
        {
            Position v = new Position();
            v.X = Y.Y * Z.Z - Y.Z * Z.Y;
            v.Y = Z.X * Y.Z - Z.Z * Y.X;
            v.Z = Y.X * Z.Y - Y.Y * Z.X;
            return v;
        }
        /// <summary>
        /// Counts points after dropping near repeats. Each point is compared only with the last
        /// kept point, and it is flagged and dropped when within 1e-7 of it, so repeats that are
        /// not consecutive survive: A, A, B, A gives flags false, true, false, false and a count of
        /// 3. The first point is always kept, and an empty array returns 0 with an empty flag
        /// array.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int CountDistinctPoints(Position[] p, out bool[] flag)
        {
            List<Position> q = new List<Position>();
            flag = new bool[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                if (i == 0)
                {
                    q.Add(p[i]);
                }
                else
                {
                    Vector<double> v0 = vectorBuilder.DenseOfArray(p[i].ToArray());
                    Vector<double> v1 = vectorBuilder.DenseOfArray(q.Last().ToArray());
                    if ((v0 - v1).Norm(2) <= 1e-7)
                    {
                        flag[i] = true;
                    }
                    if (!flag[i])
                    {
                        q.Add(p[i]);
                    }
                }
            }
            return q.Count;
        }
        #endregion
        
    }
}
