using System;
using System.IO;
using System.Threading;
using Garretor.Motion;
using Xunit;
using static Garretor.Motion.TrajectoryPlanning;

// The tests share the library's static state (stations, cached matrices, shared memory).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FiveAxisLib.Tests
{
    /// <summary>
    /// Writes the parameter file of an ideal machine (R = Rz(C)·Rx(B), translation -(X, Y, Z)) and
    /// sets stations up from it, each under its own ID.
    /// </summary>
    internal static class IdealStation
    {
        private static int nextId = 1000;

        // In the plane z = 0 of the calibration poses, so the tool needs no correction along Z.
        internal static readonly Pose6D Altimeter = new Pose6D(3, 4, 0);

        internal static double[,] Matrix()
        {
            var m = new double[12, 12];
            m[0, 3] = 1; m[1, 6] = -1; m[2, 4] = 1; m[3, 9] = -1; m[4, 2] = 1; m[5, 7] = 1;
            m[6, 5] = -1; m[7, 10] = -1; m[9, 0] = 1; m[10, 1] = 1; m[11, 11] = -1;
            return m;
        }

        internal static string WriteFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "fiveaxis-" + Guid.NewGuid().ToString("N") + ".bin");
            var m = Matrix();
            using (var writer = new BinaryWriter(File.Create(file)))
                for (int col = 0; col < 12; col++)
                    for (int row = 0; row < 12; row++)
                        writer.Write(m[row, col]);
            return file;
        }

        internal static Pose6D[] MotorData()
        {
            var poses = new Pose6D[8];
            for (int i = 0; i < 8; i++)
                poses[i] = new Pose6D(10 * Math.Cos(i * Math.PI / 4), 10 * Math.Sin(i * Math.PI / 4), 0);
            return poses;
        }

        internal static uint NextId() => (uint)Interlocked.Increment(ref nextId);

        /// <summary>A registered station with B and C limits, and the file it was set up from.</summary>
        internal static uint SetUp(out string file)
        {
            uint id = NextId();
            file = WriteFile();
            Assert.Equal(KT_RetCode.OK, SetStructData(id, file, MotorData(), Pose6D.Zero, Pose6D.Zero, Altimeter));
            Set_Axis_Limit(id, Axis.B, 120, -30);
            Set_Axis_Limit(id, Axis.C, 360, 0);
            return id;
        }

        internal static uint SetUp() => SetUp(out _);

        internal static Pose6D Inverse(uint id, Pose6D pose)
        {
            Assert.Equal(KT_RetCode.OK, PosAngToAxis5Dot(id, pose, out Pose6D axes, 0));
            return axes;
        }

        internal static void AssertClose(Pose6D expected, Pose6D actual, int precision = 6)
        {
            Assert.Equal(expected.X, actual.X, precision);
            Assert.Equal(expected.Y, actual.Y, precision);
            Assert.Equal(expected.Z, actual.Z, precision);
            Assert.Equal(expected.B, actual.B, precision);
            Assert.Equal(expected.C, actual.C, precision);
        }
    }
}
