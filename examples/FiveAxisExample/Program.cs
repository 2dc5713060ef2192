// The library's one short example: sets up a station for an ideal machine from a parameter file
// it writes itself, runs the kinematics and a few helpers, then starts the axis-group bridge.
using System;
using System.IO;
using System.Threading;
using FiveAxisLib;
using Garretor.Motion;
using static Garretor.Motion.TrajectoryPlanning;

class Program
{
    static void Main()
    {
        // Parameter file: the 12x12 matrix column by column, for R = Rz(C)·Rx(B) and translation -(X, Y, Z).
        var m = new double[12, 12];
        m[0, 3] = 1; m[1, 6] = -1; m[2, 4] = 1; m[3, 9] = -1; m[4, 2] = 1; m[5, 7] = 1;
        m[6, 5] = -1; m[7, 10] = -1; m[9, 0] = 1; m[10, 1] = 1; m[11, 11] = -1;
        string file = Path.Combine(Path.GetTempPath(), "FiveAxisExample.bin");
        using (var writer = new BinaryWriter(File.Create(file)))
            for (int col = 0; col < 12; col++)
                for (int row = 0; row < 12; row++)
                    writer.Write(m[row, col]);

        var motorData = new Pose6D[8];
        for (int i = 0; i < 8; i++)
            motorData[i] = new Pose6D(10 * Math.Cos(i * Math.PI / 4), 10 * Math.Sin(i * Math.PI / 4), 0);
        const uint station = 1;
        Console.WriteLine("SetStructData: " + SetStructData(station, file, motorData, Pose6D.Zero, Pose6D.Zero, new Pose6D(0, 0, 0)));
        Set_Axis_Limit(station, Axis.B, 120, -30);
        Set_Axis_Limit(station, Axis.C, 360, 0);

        var pose = new Pose6D(10, 20, 30, 0, 45, 90);
        PosAngToAxis5Dot(station, pose, out Pose6D axes, 0);
        Axis5ToPosAngDot(station, axes, out Pose6D back);
        Console.WriteLine("inverse: " + Format(axes));
        Console.WriteLine("forward: " + Format(back));

        WorkPiece_Offset(station, new double[] { 1, 2, 3 });
        PosAngToAxis5Dot(station, pose, out axes, 0);
        Console.WriteLine("inverse after work-piece offset (1, 2, 3): " + Format(axes));

        Console.WriteLine("AxisZ_Raise by 5: " + Format(AxisZ_Raise(station, new Pose6D(0, 0, 0, 0, 0, 0), 5)));
        var mid = Quaternion.Slerp(new Quaternion(0, new double[] { 0, 0, 1 }), new Quaternion(90, new double[] { 0, 0, 1 }), 0.5);
        Console.WriteLine($"Slerp midpoint of 0° and 90° about Z: w={mid.W:F4} z={mid.Z:F4}");

        ProConEx.Init(ProConEx.ShareMemoryType.notime, true);
        ProConEx.Init(ProConEx.ShareMemoryType.notime, false);
        Console.WriteLine("GetCommandListCount before stop: " + ProConEx.GetCommandListCount(0));
        Console.WriteLine("YKM_StopGroup: " + ProConEx.YKM_StopGroup(0));
        Console.WriteLine("GetCommandListCount after stop: " + ProConEx.GetCommandListCount(0));
        ProConEx.RunComplete = true;
        Console.WriteLine("RunComplete: " + ProConEx.RunComplete);

        // Run's thread is a foreground loop by design; the example ends the process after a short pause.
        ProConEx.Run();
        Thread.Sleep(100);
        Console.WriteLine("Run started; exiting.");
        Environment.Exit(0);
    }

    static string Format(Pose6D p) => $"X={p.X:F3} Y={p.Y:F3} Z={p.Z:F3} B={p.B:F3} C={p.C:F3}";
}
