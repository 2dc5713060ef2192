/*
 * Exercises station setup and five-axis kinematics on the ideal machine that IdealStation writes.
 * It covers parameter-file rewriting, refitting the C rotation centre from measured circles, and
 * inverse and forward round trips. It also covers axis limits, workpiece and tool offsets, rotary
 * locks, and moves along Z. Many checks go from pose to axes with PosAngToAxis5Dot, through
 * IdealStation.Inverse, and back with Axis5ToPosAngDot, so getting the same pose back shows the
 * two agree. Each test takes fresh station IDs from NextId, but all tests share the library's
 * static station table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garretor.Motion;
using Xunit;
using static FiveAxisLib.Tests.IdealStation;
using static Garretor.Motion.TrajectoryPlanning;

namespace FiveAxisLib.Tests
{
    public class StationTests
    {
        private static readonly Pose6D PoseA = new Pose6D(10, 20, 30, 0, 45, 90);
        private static readonly Pose6D PoseB = new Pose6D(-5, 8, 12, 0, 30, 200);

        /// <summary>
        /// Reads the file as a flat array of 8-byte doubles, so the test can index the layout that
        /// SetStructData leaves behind.
        /// </summary>
        private static double[] ReadDoubles(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            var values = new double[bytes.Length / 8];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        [Fact]
        public void SetStructData_RewritesFileAndRegistersStation()
        {
            uint id = SetUp(out string file);

            double[] values = ReadDoubles(file);
            // After the call the file holds 354 doubles: the 12 × 12 matrix, 8 motor poses of 6
            // values, 18 values with the altimeter's X at offset 12 (the third of three 6-value
            // poses), and 144 more values not checked here.
            Assert.Equal(144 + 48 + 18 + 144, values.Length);
            var m = Matrix();
            // The matrix is stored column by column, as WriteFile wrote it: value i is row i % 12
            // of column i / 12.
            for (int i = 0; i < 144; i++)
                Assert.Equal(m[i % 12, i / 12], values[i]);
            var motorData = MotorData();
            // Each motor pose takes 6 doubles, starting with X and Y.
            for (int i = 0; i < 8; i++)
            {
                Assert.Equal(motorData[i].X, values[144 + 6 * i]);
                Assert.Equal(motorData[i].Y, values[144 + 6 * i + 1]);
            }
            Assert.Equal(Altimeter.X, values[144 + 48 + 12]);

            // With B and C at zero the forward kinematics returns the same XYZ, which also shows
            // the station was registered.
            Assert.Equal(KT_RetCode.OK, Axis5ToPosAngDot(id, new Pose6D(1, 2, 3, 0, 0, 0), out Pose6D pose));
            AssertClose(new Pose6D(1, 2, 3, 0, 0, 0), pose);
        }

        [Fact]
        public void SetStructData_RejectsMissingFileAndNullMotorData()
        {
            string missing = Path.Combine(Path.GetTempPath(), "no-such-" + Guid.NewGuid().ToString("N"));
            // A missing file and null motor data get distinct codes; the null check is reached
            // even with a valid file.
            Assert.Equal(KT_RetCode.ParameterFileReadError, SetStructData(NextId(), missing, MotorData(), Pose6D.Zero, Pose6D.Zero, Altimeter));
            Assert.Equal(KT_RetCode.StructuralParamIsNull, SetStructData(NextId(), WriteFile(), null, Pose6D.Zero, Pose6D.Zero, Altimeter));
        }

        /// <summary>
        /// Six poses at 60° steps on a radius-5 circle around (cx, cy), each with C equal to its
        /// angle.
        /// </summary>
        private static List<Pose6D> CirclePoses(double cx, double cy)
        {
            var poses = new List<Pose6D>();
            for (int deg = 0; deg < 360; deg += 60)
                poses.Add(new Pose6D(cx + 5 * Math.Cos(deg * Math.PI / 180), cy + 5 * Math.Sin(deg * Math.PI / 180), 0, 0, 0, deg));
            return poses;
        }

        [Fact]
        public void SetStructDataAfterCameraChanged_MovesRotationCentre()
        {
            uint id = SetUp(out string file);
            // C turns about the fitted centre: a half turn takes the origin to twice the centre.
            var halfTurn = new Pose6D(0, 0, 0, 0, 0, 180);
            // Before refitting, the centre sits at the origin, so the half turn maps to itself.
            AssertClose(halfTurn, Inverse(id, halfTurn));

            Assert.Equal(KT_RetCode.OK, SetStructDataAfterCameraChanged(id, file, CirclePoses(2, 3), out double error));
            // A value of -1 in error would mean failure, just as the array overload below returns
            // -1 itself.
            Assert.NotEqual(-1, error);
            AssertClose(new Pose6D(4, 6, 0, 0, 0, 180), Inverse(id, halfTurn));
            Assert.Equal(KT_RetCode.OK, Axis5ToPosAngDot(id, Inverse(id, PoseA), out Pose6D back));
            AssertClose(PoseA, back);

            // The overload taking rows of X, Y, Z, B, C returns a double instead of a code; centre
            // (-1, 4) moves the half-turn image to (-2, 8).
            var rows = CirclePoses(-1, 4).Select(p => p.ToArrayXYZBC()).ToList();
            Assert.NotEqual(-1, SetStructDataAfterCameraChanged(id, file, rows));
            AssertClose(new Pose6D(-2, 8, 0, 0, 0, 180), Inverse(id, halfTurn));

            // A circle in a plane whose normal leans towards -X: the fitted centre is still its centre.
            var lean = Position.Zero;
            // Each term is Rz(C)·Rx(30°) applied to the unit Z vector, (sin30° sin C, −sin30° cos
            // C, cos30°), for one of the four turns; their normalised sum is the plane normal n.
            double[] turns = { 200, 240, 280, 320 };
            foreach (double c in turns)
                lean += new Position(Math.Sin(Math.PI / 6) * Math.Sin(c * Math.PI / 180), -Math.Sin(Math.PI / 6) * Math.Cos(c * Math.PI / 180), Math.Cos(Math.PI / 6));
            Position n = lean.Normalize();
            // Z is chosen so that n · centre = 0, that is n.X·1 + n.Y·2 + n.Z·z = 0, putting the
            // centre in the plane through the origin with normal n.
            var centre = new Position(1, 2, -(n.X + 2 * n.Y) / n.Z);
            // u and w are orthonormal directions in that plane, u also being perpendicular to Z.
            Position u = Position.CrossProduct(n, Position.UnitZ).Normalize();
            Position w = Position.CrossProduct(n, u);
            var tilted = new List<Pose6D> { new Pose6D(0, 0, 0, 0, 30, 0) };
            for (int k = 0; k < 4; k++)
            {
                // Four points 90° apart on a radius-5 circle about the centre, stored with X and Y
                // negated and Z dropped, each paired with its C turn.
                Position p = centre + 5 * Math.Cos(k * Math.PI / 2) * u + 5 * Math.Sin(k * Math.PI / 2) * w;
                tilted.Add(new Pose6D(-p.X, -p.Y, 0, 0, 30, turns[k]));
            }
            Assert.Equal(KT_RetCode.OK, SetStructDataAfterCameraChanged(id, file, tilted, out _));
            // The fitted centre's XY is (-1, -2), the negated centre, so the half turn lands on
            // (-2, -4).
            AssertClose(new Pose6D(-2, -4, 0, 0, 0, 180), Inverse(id, halfTurn));

            string missing = file + ".missing";
            Assert.Equal(KT_RetCode.ParameterFileReadError, SetStructDataAfterCameraChanged(id, missing, CirclePoses(2, 3), out _));
            // On a missing file the code overload reports ParameterFileReadError, while the array
            // overload returns -1.
            Assert.Equal(-1, SetStructDataAfterCameraChanged(id, missing, rows));
        }

        [Fact]
        public void InverseThenForward_GivesBackThePose()
        {
            uint id = SetUp();
            foreach (var pose in new[] { PoseA, PoseB })
            {
                // Both the Pose6D and the double[] overloads must round-trip each pose.
                Assert.Equal(KT_RetCode.OK, Axis5ToPosAngDot(id, Inverse(id, pose), out Pose6D back));
                AssertClose(pose, back);

                Assert.Equal(KT_RetCode.OK, PosAngToAxis5Dot(id, pose.ToArray(), out double[] axes, 0));
                Assert.Equal(KT_RetCode.OK, Axis5ToPosAngDot(id, axes, out double[] backArray));
                AssertClose(pose, new Pose6D(backArray));

                // Passing 6 gives the same axes as the call without a length; passing 5 takes and
                // returns X, Y, Z, B, C without A.
                Assert.Equal(KT_RetCode.OK, PosAngToAxis5Dot(id, pose.ToArray(), out double[] axes6, 0, 6));
                Assert.Equal(axes, axes6);
                Assert.Equal(KT_RetCode.OK, PosAngToAxis5Dot(id, pose.ToArrayXYZBC(), out double[] axes5, 0, 5));
                Assert.Equal(new Pose6D(axes).ToArrayXYZBC(), axes5);
            }
        }

        [Fact]
        public void Kinematics_RejectUnknownStationAndMissingBLimits()
        {
            uint unknown = NextId();
            Assert.Equal(KT_RetCode.StationIDNotExist, PosAngToAxis5Dot(unknown, PoseA, out Pose6D _, 0));
            Assert.Equal(KT_RetCode.StationIDNotExist, PosAngToAxis5Dot(unknown, PoseA.ToArray(), out double[] _, 0));
            Assert.Equal(KT_RetCode.StationIDNotExist, Axis5ToPosAngDot(unknown, PoseA, out Pose6D _));
            Assert.Equal(KT_RetCode.StationIDNotExist, Axis5ToPosAngDot(unknown, PoseA.ToArray(), out double[] _));

            uint noLimits = NextId();
            Assert.Equal(KT_RetCode.OK, SetStructData(noLimits, WriteFile(), MotorData(), Pose6D.Zero, Pose6D.Zero, Altimeter));
            // A registered station with no Set_Axis_Limit fails the inverse with AxisLimitNotSet
            // in every overload; the forward direction is not checked here.
            Assert.Equal(KT_RetCode.AxisLimitNotSet, PosAngToAxis5Dot(noLimits, PoseA, out Pose6D _, 0));
            Assert.Equal(KT_RetCode.AxisLimitNotSet, PosAngToAxis5Dot(noLimits, PoseA.ToArray(), out double[] _, 0));
            Assert.Equal(KT_RetCode.AxisLimitNotSet, PosAngToAxis5Dot(noLimits, PoseA.ToArray(), out double[] _, 0, 6));
        }

        [Fact]
        public void Inverse_FlipsBToTheSideWithTheLargerLimit()
        {
            uint id = SetUp();
            // Set_Axis_Limit takes the upper bound, then the lower, as the read-back test shows.
            // Here B may go 120° below zero but only 30° above, so the 45° tilt is reached as B =
            // −45, with C turned by 180° to 270.
            Set_Axis_Limit(id, Axis.B, 30, -120);
            Pose6D axes = Inverse(id, PoseA);
            Assert.Equal(-45, axes.B, 6);
            Assert.Equal(270, axes.C, 6);
            Assert.Equal(KT_RetCode.OK, Axis5ToPosAngDot(id, axes, out Pose6D back));
            // B and C differ from PoseA, so only the XYZ parts are compared.
            Assert.Equal(PoseA.ToArrayXYZ(), back.ToArrayXYZ(), new PrecisionComparer(6));
        }

        [Fact]
        public void AxisLimits_ReadBackWhatWasStored()
        {
            // No SetStructData is needed: after Set_Axis_Limit on a fresh ID, Get_Axis_Limit
            // succeeds and returns [lower, upper].
            uint id = NextId();
            Assert.Equal(KT_RetCode.StationIDNotExist, Get_Axis_Limit(id, Axis.X, out _));
            Assert.Equal(KT_RetCode.OK, Set_Axis_Limit(id, Axis.X, 100, -50));
            Assert.Equal(KT_RetCode.OK, Get_Axis_Limit(id, Axis.X, out double[] limits));
            Assert.Equal(new double[] { -50, 100 }, limits);
            // Equal upper and lower bounds count as not set.
            Set_Axis_Limit(id, Axis.Y, 7, 7);
            Assert.Equal(KT_RetCode.AxisLimitNotSet, Get_Axis_Limit(id, Axis.Y, out _));
        }

        [Fact]
        public void Offsets_ShiftTheInverseKinematics()
        {
            uint id = SetUp();
            var straight = new Pose6D(10, 20, 30, 0, 0, 0);
            // With no tilt and no turn, the axes equal the pose.
            AssertClose(straight, Inverse(id, straight));
            Pose6D tilted = Inverse(id, PoseA);

            // The workpiece offset adds (1, 2, 3) to the axes of the upright pose.
            Assert.Equal(KT_RetCode.OK, WorkPiece_Offset(id, new double[] { 1, 2, 3 }));
            AssertClose(new Pose6D(11, 22, 33, 0, 0, 0), Inverse(id, straight));

            // tilted was taken before either offset was set; with both in place, PoseA's axes are
            // expected to be that value plus (1, 2, 3).
            Assert.Equal(KT_RetCode.OK, Tool_PhyAxis_Offset(id, new double[] { 1, 2, 3 }));
            AssertClose(tilted + new Pose6D(1, 2, 3), Inverse(id, PoseA));

            Assert.Equal(KT_RetCode.StationIDNotExist, WorkPiece_Offset(NextId(), new double[] { 1, 2, 3 }));
            Assert.Equal(KT_RetCode.StationIDNotExist, Tool_PhyAxis_Offset(NextId(), new double[] { 1, 2, 3 }));
        }

        [Fact]
        public void RotaryLocks_FixTheLockedAngles()
        {
            uint id = SetUp();
            var pose = new Pose6D(10, 20, 30, 0, 45, 90);
            Assert.Equal(KT_RetCode.OK, Lock_RotAxis_A(id, 0));
            // With the tilt locked at 0 only C turns the point: Rz(90)·(10, 20, 30).
            Pose6D axes = Inverse(id, pose);
            Assert.Equal(new double[] { -20, 10, 30 }, axes.ToArrayXYZ(), new PrecisionComparer(6));

            // Locking both rotary angles at 0 leaves XYZ unchanged.
            Assert.Equal(KT_RetCode.OK, Lock_RotAxis_AC(id, 0, 0));
            axes = Inverse(id, pose);
            Assert.Equal(new double[] { 10, 20, 30 }, axes.ToArrayXYZ(), new PrecisionComparer(6));

            uint shifted = SetUp();
            // The workpiece offset still applies under both locks, giving (11, 22, 33).
            WorkPiece_Offset(shifted, new double[] { 1, 2, 3 });
            Assert.Equal(KT_RetCode.OK, Lock_RotAxis_AC(shifted, 0, 0));
            Assert.Equal(new double[] { 11, 22, 33 }, Inverse(shifted, pose).ToArrayXYZ(), new PrecisionComparer(6));

            Assert.Equal(KT_RetCode.StationIDNotExist, Lock_RotAxis_A(NextId(), 0));
            Assert.Equal(KT_RetCode.StationIDNotExist, Lock_RotAxis_AC(NextId(), 0, 0));
        }

        [Fact]
        public void AxisZMoves_FollowTheToolAxis()
        {
            uint id = SetUp();
            var start = new Pose6D(1, 2, 3, 0, 30, 0);
            // At B = 30°, raising by 5 takes 5·sin30° = 2.5 off X and adds 5·cos30° ≈ 4.33 to Z,
            // keeping B and C.
            Pose6D raised = AxisZ_Raise(id, start, 5);
            AssertClose(new Pose6D(1 - 2.5, 2, 3 + 5 * Math.Cos(Math.PI / 6), 0, 30, 0), raised);

            // The instance method returns a pose whose inverse has the requested Z, for targets
            // above and below zero.
            Pose6D arrived = new TrajectoryPlanning().AxisZ_ArriveTo(id, start, 10);
            Assert.Equal(10, Inverse(id, arrived).Z, 6);
            Pose6D lowered = new TrajectoryPlanning().AxisZ_ArriveTo(id, start, -4);
            Assert.Equal(-4, Inverse(id, lowered).Z, 6);

            Pose6D upright = new Pose6D(1, 2, 3, 0, 0, 0);
            // The static overload with the flag set reaches the target only to 4 decimal places,
            // both upright and tilted.
            Pose6D found = AxisZ_ArriveTo(id, upright, 7, true);
            Assert.Equal(7, Inverse(id, found).Z, 4);
            Pose6D between = AxisZ_ArriveTo(id, start, 7.5, true);
            Assert.Equal(7.5, Inverse(id, between).Z, 4);
        }

        /// <summary>
        /// Compares doubles by absolute difference below 10^-digits; for example, 6 gives 1e-6.
        /// GetHashCode is constant, so every pair falls through to Equals.
        /// </summary>
        private sealed class PrecisionComparer : IEqualityComparer<double>
        {
            private readonly double tolerance;
            internal PrecisionComparer(int digits) { tolerance = Math.Pow(10, -digits); }
            public bool Equals(double x, double y) => Math.Abs(x - y) < tolerance;
            public int GetHashCode(double obj) => 0;
        }
    }
}
