/*
 * Gives the planner small numeric helpers: angle-unit constants, tolerance-based comparisons
 * against a shared Epsilon, sums and means over MathNet vectors, in-place rounding of a matrix,
 * and 3D geometry on the planner's Position type. Sign, IsOne and IsEqual all reduce to IsZero, so a
 * change to Epsilon moves every overload that takes no threshold at once.
 */
using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Garretor.Motion
{
    internal class MathHelper
    {
        internal const double DegToRad = Math.PI / 180.0;
        internal const double RadToDeg = 180.0 / Math.PI;
        internal const double DegToGrad = 90.0 / 81.0;
        internal const double GradToDeg = 81.0 / 90.0;
        internal const double HalfPI = Math.PI / 2.0;
        internal const double PI = Math.PI;
        internal const double ThreeHalfPI = Math.PI + (Math.PI / 2.0);
        internal const double TwoPI = Math.PI * 2.0;

        internal static double epsilon = 1E-07;
        internal static double Epsilon
        {
            get => epsilon;
            // Zero or a negative value is rejected because IsZero would then match only exactly 0,
            // or nothing at all.
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value", value, "The epsilon value must be a positive number greater than zero.");
                }

                epsilon = value;
            }
        }

        internal static double Sum(Vector<double> data)
        {
            var sum = 0.0;
            for (var i = 0; i < data.Count; i++)
                sum += data[i];

            return sum * 1.0;
        }

        internal static double Mean(Vector<double> data)
        {
            // An empty vector gives 0.0 / 0.0, which yields NaN rather than an exception.
            return (Sum(data) * 1.0) / (data.Count * 1.0);
        }

        internal static void Round(ref Matrix<double> data)
        {
            for (var r = 0; r < data.RowCount; r++)
            {
                for (var c = 0; c < data.ColumnCount; c++)
                {
                    // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5
                    // becomes 4; the matrix is changed in place.
                    data[r, c] = Math.Round(data[r, c]);
                }
            }
        }

        internal static int Sign(double number)
        {
            // Values within Epsilon of zero give 0, so 5E-08 returns 0 instead of 1.
            return IsZero(number) ? 0 : Math.Sign(number);
        }

        internal static int Sign(double number, double threshold)
        {
            return IsZero(number, threshold) ? 0 : Math.Sign(number);
        }

        internal static bool IsOne(double number)
        {
            return IsOne(number, Epsilon);
        }

        internal static bool IsOne(double number, double threshold)
        {
            return IsZero(number - 1.0, threshold);
        }

        internal static bool IsZero(double number)
        {
            return IsZero(number, Epsilon);
        }

        internal static bool IsZero(double number, double threshold)
        {
            // Both bounds are inclusive: with threshold 1E-07, a value of exactly 1E-07 still
            // counts as zero.
            return (number >= -threshold) && (number <= threshold);
        }

        internal static bool IsEqual(double a, double b)
        {
            return IsEqual(a, b, Epsilon);
        }

        internal static bool IsEqual(double a, double b, double threshold)
        {
            return IsZero(a - b, threshold);
        }

        internal static int PointInSegment(TrajectoryPlanning.Position p, TrajectoryPlanning.Position start, TrajectoryPlanning.Position end)
        {
            // Classifies p by its projection onto the line from start to end using dot products
            // only. c = d·v is negative when p lies before start and exceeds d·d when it lies past
            // end; between the two the result is 0. Example: start (0,0,0), end (2,0,0) and p
            // (3,1,0) give c 6 > 4, so the result is 1.
            var d = end - start;
            var v = p - start;
            var c = TrajectoryPlanning.Position.DotProduct(d, v);
            if (c < 0)
            {
                return -1;
            }

            var c1 = TrajectoryPlanning.Position.DotProduct(d, d);
            if (c > c1)
            {
                return 1;
            }

            return 0;
        }

        internal static double NormalizeAngle(double angle)
        {
            // % keeps the sign of angle, so -90 stays -90 and is then shifted to 270. Results
            // within Epsilon of 0 or ±360 snap to 0, so both 720 and 359.99999999 return 0, and
            // every result lies in [0, 360).
            var a = angle % 360.0;
            if (IsZero(a) || IsEqual(Math.Abs(a), 360.0))
            {
                return 0.0;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (a < 0)
            {
                return 360.0 + a;
            }
            else
                return a;
        }

        internal static double RoundToNearest(double number, double roundTo)
        {
            // Example: 7.3 to the nearest 0.5 gives 14.6, which rounds to 15 and returns 7.5;
            // halves round to even, so 1.25 to the nearest 0.5 gives 2.5, then 2, then 1.0.
            var n = Math.Round(number / roundTo, 0);
            return n * roundTo;
        }

        internal static double[] RotateWithAxis(TrajectoryPlanning.Position v, TrajectoryPlanning.Position axis, double angle)
        {
            TrajectoryPlanning.Position RotationMatrix;

            RotationMatrix = new TrajectoryPlanning.Position();

            // Applies the axis-angle rotation matrix to v term by term. angle is in radians, as
            // Math.Cos and Math.Sin expect, and the formula assumes axis has unit length. Example:
            // v (1,0,0) about axis (0,0,1) by HalfPI gives about (0,1,0).
            var c = Math.Cos(angle);
            var s = Math.Sin(angle);

            RotationMatrix.X += (c + ((1.0 - c) * axis.X * axis.X)) * v.X;
            RotationMatrix.X += (((1.0 - c) * axis.X * axis.Y) - (axis.Z * s)) * v.Y;
            RotationMatrix.X += (((1.0 - c) * axis.X * axis.Z) + (axis.Y * s)) * v.Z;

            RotationMatrix.Y += (((1.0 - c) * axis.X * axis.Y) + (axis.Z * s)) * v.X;
            RotationMatrix.Y += (c + ((1.0 - c) * axis.Y * axis.Y)) * v.Y;
            RotationMatrix.Y += (((1.0 - c) * axis.Y * axis.Z) - (axis.X * s)) * v.Z;

            RotationMatrix.Z += (((1.0 - c) * axis.X * axis.Z) - (axis.Y * s)) * v.X;
            RotationMatrix.Z += (((1.0 - c) * axis.Y * axis.Z) + (axis.X * s)) * v.Y;
            RotationMatrix.Z += (c + ((1.0 - c) * axis.Z * axis.Z)) * v.Z;

            return RotationMatrix.ToArray();
        }

        internal static void Swap<T>(ref T obj1, ref T obj2)
        {
            var temp = obj1;
            obj1 = obj2;
            obj2 = temp;
        }

        internal static double[] VectorCross(double[] v1, double[] v2)
        {
            var cross_P = new double[3];
            // Computes the cross product v1 × v2 and reads only the first three entries of each
            // array; for example, (1,0,0) × (0,1,0) gives (0,0,1).
            cross_P[0] = (v1[1] * v2[2]) - (v1[2] * v2[1]);
            cross_P[1] = (v2[0] * v1[2]) - (v2[2] * v1[0]);
            cross_P[2] = (v1[0] * v2[1]) - (v1[1] * v2[0]);
            return cross_P;
        }

    }
}
