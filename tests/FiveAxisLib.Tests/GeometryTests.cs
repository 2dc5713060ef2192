/*
 * Checks the Quaternion, Position, Pose6D and XY value types against results worked by hand. It
 * covers rotations built from an angle in degrees and an axis, their interpolation, algebra, log
 * and exp, and the products, norms and arithmetic of the vector types. AssertSame compares
 * quaternions component by component to 9 decimal places, so signs count: q and -q would not
 * match.
 */
using System;
using Xunit;
using static Garretor.Motion.TrajectoryPlanning;

namespace FiveAxisLib.Tests
{
    public class GeometryTests
    {
        private static readonly double[] AxisZ = { 0, 0, 1 };

        private static void AssertSame(Quaternion expected, Quaternion actual)
        {
            Assert.Equal(expected.W, actual.W, 9);
            Assert.Equal(expected.X, actual.X, 9);
            Assert.Equal(expected.Y, actual.Y, 9);
            Assert.Equal(expected.Z, actual.Z, 9);
        }

        [Fact]
        public void Slerp_MidpointIsTheHalfRotation()
        {
            // Halfway from 0° to 90° about Z, Slerp is expected to give the 45° rotation.
            Quaternion mid = Quaternion.Slerp(new Quaternion(0, AxisZ), new Quaternion(90, AxisZ), 0.5);
            AssertSame(new Quaternion(45, AxisZ), mid);
        }

        [Fact]
        public void SquadInterp_JoinsSegmentsAtTheKeyOrientations()
        {
            var keys = new[] { new Quaternion(0, AxisZ), new Quaternion(60, new double[] { 1, 0, 0 }), new Quaternion(90, AxisZ) };
            // Runs before SquadInterp; the asserts then check that segment 0 ends on keys[1], and
            // that segment 1 starts on keys[1] and ends on keys[2].
            Quaternion.GetControlPointsForSquad(keys);
            AssertSame(keys[1], Quaternion.SquadInterp(keys, 0, 1.0));
            AssertSame(keys[1], Quaternion.SquadInterp(keys, 1, 0.0));
            AssertSame(keys[2], Quaternion.SquadInterp(keys, 1, 1.0));
        }

        [Fact]
        public void Quaternion_TimesItsInverseIsIdentity()
        {
            var q = new Quaternion(70, new double[] { 1, 2, 3 });
            AssertSame(new Quaternion(1, 0, 0, 0), q * q.Inverse());
            // The Graßmann product with the conjugate is |q|², so expecting identity means the
            // angle-axis constructor yields a unit quaternion even for the unnormalised axis (1,
            // 2, 3).
            AssertSame(new Quaternion(1, 0, 0, 0), Quaternion.Graßmann(q, q.Conjugate()));
            Assert.Equal(1, q.Normalized().Norm(), 12);

            var quarter = new Quaternion(90, AxisZ);
            // 90° about Z is (cos 45°, 0, 0, sin 45°), and its log is (0, θ/2 · axis) = (0, 0, 0,
            // π/4); Exp undoes it, and the identity logs to zero.
            AssertSame(new Quaternion(0, 0, 0, Math.PI / 4), quarter.Log());
            AssertSame(quarter, new Quaternion(0, 0, 0, Math.PI / 4).Exp());
            AssertSame(new Quaternion(0, 0, 0, 0), new Quaternion(1, 0, 0, 0).Log());
        }

        [Fact]
        public void GeometryValues_ProductsAndNorms()
        {
            var u = new Position(1, 2, 3);
            var v = new Position(4, 5, 6);
            // The * operator on two Positions is the dot product: 4 + 10 + 18 = 32. The cross
            // product is (2·6 − 3·5, 3·4 − 1·6, 1·5 − 2·4) = (−3, 6, −3).
            Assert.Equal(32, u * v);
            Assert.Equal(new Position(-3, 6, -3), Position.CrossProduct(u, v));
            Assert.Equal(Math.Sqrt(14), u.Norm(), 12);
            Assert.Equal(new Position(5, 7, 9), u + v);

            var p = new Pose6D(1, 2, 3, 0, 4, 5);
            Assert.Equal(new Pose6D(2, 4, 6, 0, 8, 10), 2 * p);
            Assert.Equal(Pose6D.Zero, p - p);
            // ToArrayXYZBC drops A, which is 0 here, so rebuilding from those five values with
            // length 5 gives the pose back.
            Assert.Equal(p, new Pose6D(p.ToArrayXYZBC(), 5));
            Assert.Equal(u, p.ToXYZ());

            var xy = new XY(3, 4);
            Assert.Equal(5, xy.Modulus());
            Assert.Equal(11, XY.DotProduct(xy, new XY(1, 2)));
            // XY prints with a trailing homogeneous 1 and the culture's list separator, so the
            // expected text is built from the current culture.
            string separator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            Assert.Equal($"(3{separator} 4{separator} 1)", xy.ToString());
        }
    }
}
