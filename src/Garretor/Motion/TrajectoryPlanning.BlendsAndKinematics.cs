using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;
using CircularTrajectory;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SolveBlendArcForward(PlanRequest a, PlanRequest b, out BlendArc c, out double o, out double p)
        {
            var t = a.Waypoints.Last().ToXYZ();
            var u = a.BlendRadius;
            c = null;
            var w = 0.02;
            var x = new Position();
            var y = new Position();
            int bc = 1;
            double z;
            do
            {
                o = 1;
                p = 0;
                z = u + w * bc;
                bc++;
                var @as = new CircularPathPlanner(a);
                if (a.Profile == MotionKind.Line)
                {
                    if (a.Waypoints.Count == 2)
                    {
                        var first = (a.Waypoints[0] - a.Waypoints[1]).ToXYZ();
                        y = t + z / first.Norm(2d) * first;
                        o = 1 - (y - t).Norm(2d) / @as.GetChordLength();
                    }
                    else if (a.Waypoints.Count == 3)
                    {
                        var xlcenter1 = @as.GetCircularArcLength();
                        var xlcenter1Steps = xlcenter1 / w;
                        for (int j = 0; j < xlcenter1Steps; j++)
                        {
                            @as.InterpolateCircularArc(w * j, out y);
                            if (Math.Abs((y - t).Norm(2d) - z) < w) { o = w * j / xlcenter1; break; }
                        }
                    }
                    else
                    {
                        var xlcenter1 = @as.ComputeSegmentLengths(out var xlarcangle1);
                        var xlcenter1Steps = xlcenter1 / w;
                        for (int j = 0; j < xlcenter1Steps; j++)
                        {
                            @as.GetPointByArcLength(w * j, out y);
                            if (Math.Abs((y - t).Norm(2d) - z) < w) { o = w * j / xlcenter1; break; }
                        }
                    }
                }
                else if (a.Profile == MotionKind.Arc2 || a.Profile == MotionKind.Arc1 || a.Profile == MotionKind.ArcAngle)
                {
                    var xlcenter1 = @as.GetLength();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        @as.GetPointAtDistance(w * j, out y);
                        if (Math.Abs((y - t).Norm(2d) - z) < w) { o = w * j / xlcenter1; break; }
                    }
                }
                else if (a.Profile == MotionKind.Curve)
                {
                    var centerH22 = @as.SmoothWaypoints();
                    var centerH22Steps = centerH22 / w;
                    for (int j = 0; j < centerH22Steps; j++)
                    {
                        @as.InterpolateCircularArc(w * j, out y);
                        if (Math.Abs((y - t).Norm(2d) - z) < w || (y - t).Norm(2d) < z) { o = w * j / centerH22; break; }
                    }
                }
                var xl = new CircularPathPlanner(b);
                if (b.Profile == MotionKind.Line)
                {
                    if (b.Waypoints.Count == 2)
                    {
                        var first = (b.Waypoints[1] - b.Waypoints[0]).ToXYZ();
                        x = t + z / first.Norm(2d) * first;
                        p = (x - t).Norm(2d) / xl.GetChordLength();
                    }
                    else if (b.Waypoints.Count == 3)
                    {
                        var xlcenter11 = xl.GetCircularArcLength();
                        var xlcenter11Steps = xlcenter11 / w;
                        for (int j = 0; j < xlcenter11Steps; j++)
                        {
                            xl.InterpolateCircularArc(w * j, out x);
                            if (Math.Abs((x - t).Norm(2d) - z) < w) { p = w * j / xlcenter11; break; }
                        }
                    }
                    else
                    {
                        var xlcenter11 = xl.ComputeSegmentLengths(out var xlarcangle11);
                        var xlcenter11Steps = xlcenter11 / w;
                        for (int j = 0; j < xlcenter11Steps; j++)
                        {
                            xl.GetPointByArcLength(w * j, out x);
                            if (Math.Abs((x - t).Norm(2d) - z) < w)
                            { 
                                if (Math.Abs((x - t).Norm(2d) - z) < w)
                                {
                                    p = w * j / xlcenter11; break;
                                }
                            }
                        }
                    }
                }
                else if (b.Profile == MotionKind.Arc2 || b.Profile == MotionKind.Arc1 || b.Profile == MotionKind.ArcAngle)
                {
                    var xlcenter1 = xl.GetLength();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        xl.GetPointAtDistance(w * j, out x);
                        if (Math.Abs((x - t).Norm(2d) - z) < w) { p = w * j / xlcenter1; break; }
                    }
                }
                else if (b.Profile == MotionKind.Curve)
                {
                    var xlcenter1 = xl.SmoothWaypoints();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        xl.InterpolateCircularArc(w * j, out x);
                        if (Math.Abs((x - t).Norm(2d) - z) < w || (x - t).Norm(2d) > z) { p = w * j / xlcenter1; break; }
                    }
                }
                if (o == 1 && p == 0)
                    return;
                var centerH = ComputeAngleAtVertex(y, t, x);
                if (centerH == 0 || centerH >= Math.PI)
                    return;
                z = (Math.Sin(centerH / 2) * u / (1 - Math.Sin(centerH / 2)) + u) * Math.Cos(centerH / 2);
            } while (!(Math.Abs(z - u - w * bc) <= w + 0.00001));
            var centerH11 = (x + y) / 2;
            if ((centerH11 - y).Norm(2d) <= 0.00001)
            {
                return;
            }
            Position centerH12;
            if ((centerH11 - t).Norm(2d) != 0.0)
                centerH12 = (centerH11 - t) / (centerH11 - t).Norm(2d) * u + t;
            else
                centerH12 = t;
            c = new BlendArc(y, centerH12, x);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SolveBlendArcIterative(PlanRequest a, PlanRequest b, out BlendArc c, out double o, out double p)
        {
            var t = a.Waypoints.Last().ToXYZ();
            var u = a.BlendRadius;
            c = null;
            var v = 0.0;
            var w = 0.02;
            var x = new Position();
            var y = new Position();
            int bc = 1;
            double z;
            double centerH;
            do
            {
                o = 1;
                p = 0;
                z = u + w * bc;
                bc++;
                var @as = new CircularPathPlanner(a);
                if (a.Profile == MotionKind.Line)
                {
                    if (a.Waypoints.Count == 2)
                    {
                        var first = (a.Waypoints[0] - a.Waypoints[1]).ToXYZ();
                        y = t + z / first.Norm(2d) * first;
                        o = 1 - (y - t).Norm(2d) / @as.GetChordLength();
                    }
                    else if (a.Waypoints.Count == 3)
                    {
                        var xlcenter1 = @as.GetCircularArcLength();
                        var xlcenter1Steps = xlcenter1 / w;
                        for (int j = 0; j < xlcenter1Steps; j++)
                        {
                            @as.InterpolateCircularArc(w * j, out y);
                            if (Math.Abs((y - t).Norm(2d) - z) < w) { o = w * j / xlcenter1; break; }
                        }
                    }
                    else
                    {
                        var xlcenter1 = @as.ComputeSegmentLengths(out var xlarcangle1);
                        var xlcenter1Steps = xlcenter1 / w;
                        for (int j = 0; j < xlcenter1Steps; j++)
                        {
                            @as.GetPointByArcLength(w * j, out y);
                            if (Math.Abs((y - t).Norm(2d) - z) < w) { o = w * j / xlcenter1; break; }
                        }
                    }
                }
                else if (a.Profile == MotionKind.Arc2 || a.Profile == MotionKind.Arc1 || a.Profile == MotionKind.ArcAngle)
                {
                    var xlcenter1 = @as.GetLength();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        @as.GetPointAtDistance(w * j, out y);
                        if (Math.Abs((y - t).Norm(2d) - z) < w) { o = w * j / xlcenter1; break; }
                    }
                }
                else if (a.Profile == MotionKind.Curve)
                {
                    var xlcenter1 = @as.SmoothWaypoints();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        @as.InterpolateCircularArc(w * j, out y);
                        if (Math.Abs((y - t).Norm(2d) - z) < w || (y - t).Norm(2d) < z) { o = w * j / xlcenter1; break; }
                    }
                }
                var xl = new CircularPathPlanner(b);
                if (b.Profile == MotionKind.Line)
                {
                    if (b.Waypoints.Count == 2)
                    {
                        var first = (b.Waypoints[1] - b.Waypoints[0]).ToXYZ();
                        x = t + z / first.Norm(2d) * first;
                        p = (x - t).Norm(2d) / xl.GetChordLength();
                    }
                    else if (b.Waypoints.Count == 3)
                    {
                        var xlcenter11 = xl.GetCircularArcLength();
                        var xlcenter11Steps = xlcenter11 / w;
                        for (int j = 0; j < xlcenter11Steps; j++)
                        {
                            xl.InterpolateCircularArc(w * j, out x);
                            if (Math.Abs((x - t).Norm(2d) - z) < w) { p = w * j / xlcenter11; break; }
                        }
                    }
                    else
                    {
                        var xlcenter11 = xl.ComputeSegmentLengths(out var xlarcangle11);
                        var xlcenter11Steps = xlcenter11 / w;
                        for (int j = 0; j < xlcenter11Steps; j++)
                        {
                            xl.GetPointByArcLength(w * j, out x);
                            if (Math.Abs((x - t).Norm(2d) - z) < w)
                            {
                                if (Math.Abs((x - t).Norm(2d) - z) < w)
                                {
                                    p = w * j / xlcenter11; break; 
                                }
                            }
                        }
                    }
                }
                else if (b.Profile == MotionKind.Arc2 || b.Profile == MotionKind.Arc1 || b.Profile == MotionKind.ArcAngle)
                {
                    var xlcenter1 = xl.GetLength();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        xl.GetPointAtDistance(w * j, out x);
                        if (Math.Abs((x - t).Norm(2d) - z) < w) { p = w * j / xlcenter1; break; }
                    }
                }
                else if (b.Profile == MotionKind.Curve)
                {
                    var xlcenter1 = xl.SmoothWaypoints();
                    var xlcenter1Steps = xlcenter1 / w;
                    for (int j = 0; j < xlcenter1Steps; j++)
                    {
                        xl.InterpolateCircularArc(w * j, out x);
                        if (Math.Abs((x - t).Norm(2d) - z) < w || (x - t).Norm(2d) > z) { p = w * j / xlcenter1; break; }
                    }
                }
                if (o == 1 && p == 0)
                    return;
                centerH = ComputeAngleAtVertex(y, t, x);
                if (centerH == 0 || centerH >= Math.PI)
                    return;
                v = u / Math.Tan(centerH / 2);
            } while (centerH <= 0 || z < v - w);
            var centerH11 = (x + y) / 2;
            if ((centerH11 - y).Norm(2d) <= 0.00001)
            {
                return;
            }
            Position centerH12;
            var centerH2 = centerH11 - t;
            var centerH22 = ComputeAngleAtVertex(y, t, x) / 2;
            if (centerH22 == 0)
                return;
            var centerH3 = Math.PI / 2 - centerH22;
            centerH12 = (centerH2.Norm(2d) + u * Math.Cos(centerH3)) / centerH2.Norm(2d) * centerH2 + t;
            c = new BlendArc(centerH12, u, centerH3 * 2, y, x);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double ComputeAngleAtVertex(Position a, Position b, Position c)
        {
            if ((a - b).Norm(2d) < 0.0001 || (c - b).Norm(2d) < 0.0001)
                return 0;
            var first = a - b;
            var second = c - b;
            if(CrossProductXyz(first, second).Norm(2d) == 0)
                return 0;
            return Math.Acos(first * second / (first.Norm(2d) * second.Norm(2d)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private unsafe static uint[] CopyUnmanagedArray(uint* a, uint b)
        {
            var uintPtr = new uint[b];
            var num = 0;
            while (num < b)
            {
                uintPtr[num] = a[num];
                num++;
            }
            return uintPtr;
        }
        #region  四轴和五轴相关转换
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Axis5ToPosAngDot(uint stationID, double[] Axis5, out double[] posAng)
        {
            posAng= new Pose6D().ToArray();
            var pos = new Pose6D(Axis5);
            if (!stations.TryGetValue(stationID, out var homo))
            {
                return KT_RetCode.StationIDNotExist;
            }
            //归一化
            pos.C %= 360;
            //五轴坐标系到四轴坐标系转换
            var Homo = CopyMatrix(homo.TransformMatrix);
            //旋转
            var vector = BuildPoseFeatureVector(new Pose6D(pos.X, pos.Y, pos.Z, 0, pos.B * Math.PI / 180, pos.C * Math.PI / 180));
            //平移
            var newHomo = matrixBuilder.Dense(4, 4);
            newHomo[3, 3] = 1;
            for (var i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    newHomo[i, j] = vector * Homo.Row(4 * i + j);
                }
            }
            var Target = newHomo.Inverse();
            var BC = SolveJointAngles(newHomo, Homo, pos.B, pos.C);
            var Axis4 = new Pose6D(Target[0, 3], Target[1, 3], Target[2, 3], 0, BC[0], BC[1]);
            if (Axis4.C - pos.C > 300)
            {
                Axis4.C -= 360;
            }
            else if (pos.C - Axis4.C > 300)
            {
                Axis4.C += 360;
            }
            Axis4.C = (Axis4.C+360)%360;
            posAng = Axis4.ToArray();
            return KT_RetCode.OK;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Axis5ToPosAngDot(uint stationID, Pose6D Axis5, out Pose6D posAng)
        {
            posAng = new Pose6D();
            if (!stations.TryGetValue(stationID, out var homo))
            {
                return KT_RetCode.StationIDNotExist;
            }
            //归一化
            Axis5.C %= 360;
            //五轴坐标系到四轴坐标系转换
            var Homo = CopyMatrix(homo.TransformMatrix);
            //旋转
            var vector = BuildPoseFeatureVector(new Pose6D(Axis5.X, Axis5.Y, Axis5.Z, 0, Axis5.B * Math.PI / 180, Axis5.C * Math.PI / 180));
            //平移
            var newHomo = matrixBuilder.Dense(4, 4);
            newHomo[3, 3] = 1;
            for (var i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    newHomo[i, j] = vector * Homo.Row(4 * i + j);
                }
            }
            var Target = newHomo.Inverse();
            var BC = SolveJointAngles(newHomo, Homo, Axis5.B, Axis5.C);
            posAng = new Pose6D(Target[0, 3], Target[1, 3], Target[2, 3], 0, BC[0], BC[1]);
            if (posAng.C - Axis5.C > 300)
            {
                posAng.C -= 360;
            }
            else if (Axis5.C - posAng.C > 300)
            {
                posAng.C += 360;
            }
            posAng.C = (posAng.C + 360) % 360;
            return KT_RetCode.OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode PosAngToAxis5Dot(uint stationID, double[] posAng, out double[] Axis5, double baseC)
        {
            Axis5 = new Pose6D().ToArray();
            var Axis4 = new Pose6D(posAng);
            if (!stations.TryGetValue(stationID, out var homo))
            {
                return KT_RetCode.StationIDNotExist;
            }
            Axis4.C %= 360;
            if (Get_Axis_Limit(stationID, Axis.B, out var BLimt) != KT_RetCode.OK)
            {
                return KT_RetCode.AxisLimitNotSet;
            }
            //判断是否为奇异点
            var threshold = 1;
            if (Math.Abs(BLimt[0]) > threshold * Math.Abs(BLimt[1]) && Axis4.B > 0)
            {
                var B = -Axis4.B;
                var C = (Axis4.C + 180) % 360;
                Axis4 = new Pose6D(Axis4.X, Axis4.Y, Axis4.Z, 0, B, C);
            }
            else if (Math.Abs(BLimt[0]) < threshold * Math.Abs(BLimt[1]) && Axis4.B < 0)
            {
                var B = -Axis4.B;
                var C = (Axis4.C + 180) % 360;
                Axis4 = new Pose6D(Axis4.X, Axis4.Y, Axis4.Z, 0, B, C);
            }
            //求出旋转基坐标变换
            var Homo = CopyMatrix(homo.TransformMatrix);
            //平移
            var newHomo = BuildTransform(new Pose6D(0, 0, 0, 0, Axis4.B, Axis4.C), Homo).Inverse();
            newHomo[0, 3] = Axis4.X;
            newHomo[1, 3] = Axis4.Y;
            newHomo[2, 3] = Axis4.Z;
            //求逆解
            var inverse = newHomo.Inverse();
            var BC = SolveJointAngles(inverse, Homo, Axis4.B, Axis4.C);
            var newposAng = SolveLinearAxes(inverse, BC[0], BC[1], Homo);
            while (BC[1] - baseC > 300)//规定越限
            {
                BC[1] -= 360;
            }
            while (baseC - BC[1] > 300)
            {
                BC[1] += 360;
            }
            Axis5 = new double[] { newposAng[0], newposAng[1], newposAng[2], 0,BC[0], BC[1] };
            return KT_RetCode.OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode PosAngToAxis5Dot(uint stationID, Pose6D posAng, out Pose6D Axis5, double baseC)
        {
            Axis5 = new Pose6D();
            if (!stations.TryGetValue(stationID, out var homo))
            {
                return KT_RetCode.StationIDNotExist;
            }
            posAng.C %= 360;
            if (Get_Axis_Limit(stationID, Axis.B, out var BLimt) != KT_RetCode.OK)
            {
                return KT_RetCode.AxisLimitNotSet;
            }
            //判断是否为奇异点
            var threshold = 1;
            if (Math.Abs(BLimt[0]) > threshold * Math.Abs(BLimt[1]) && posAng.B > 0)
            {
                var B = -posAng.B;
                var C = (posAng.C + 180) % 360;
                posAng = new Pose6D(posAng.X, posAng.Y, posAng.Z, 0, B, C);
            }
            else if (Math.Abs(BLimt[0]) < threshold * Math.Abs(BLimt[1]) && posAng.B < 0)
            {
                var B = -posAng.B;
                var C = (posAng.C + 180) % 360;
                posAng = new Pose6D(posAng.X, posAng.Y, posAng.Z, 0, B, C);
            }
            //求出旋转基坐标变换
            var Homo = CopyMatrix(homo.TransformMatrix);
            //平移
            var newHomo = BuildTransform(new Pose6D(0, 0, 0, 0, posAng.B, posAng.C), Homo).Inverse();
            newHomo[0, 3] = posAng.X;
            newHomo[1, 3] = posAng.Y;
            newHomo[2, 3] = posAng.Z;
            //求逆解
            var inverse = newHomo.Inverse();
            var BC = SolveJointAngles(inverse, Homo, posAng.B, posAng.C);
            var newposAng = SolveLinearAxes(inverse, BC[0], BC[1], Homo);
            while (BC[1] - baseC > 300)//规定越限
            {
                BC[1] -= 360;
            }
            while (baseC - BC[1] > 300)
            {
                BC[1] += 360;
            }
            Axis5 = new Pose6D(newposAng[0], newposAng[1], newposAng[2], 0, BC[0], BC[1]);
            return KT_RetCode.OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode PosAngToAxis5Dot(uint stationID, double[] posAng, out double[] Axis5, double baseC, uint axisNum)
        {
            Axis5 = new double[axisNum];
            var Axis4 = new Pose6D(posAng, (int)axisNum);
            if (!stations.TryGetValue(stationID, out var homo))
            {
                return KT_RetCode.StationIDNotExist;
            }
            Axis4.C %= 360;
            if (Get_Axis_Limit(stationID, Axis.B, out var BLimt) != KT_RetCode.OK)
            {
                return KT_RetCode.AxisLimitNotSet;
            }
            //判断是否为奇异点
            var threshold = 1;
            if (Math.Abs(BLimt[0]) > threshold * Math.Abs(BLimt[1]) && Axis4.B > 0)
            {
                var B = -Axis4.B;
                var C = (Axis4.C+180)%360;
                Axis4 = new Pose6D(Axis4.X, Axis4.Y, Axis4.Z, 0, B, C);
            }
            else if (Math.Abs(BLimt[0]) < threshold * Math.Abs(BLimt[1]) && Axis4.B < 0)
            {
                var B = -Axis4.B;
                var C = (Axis4.C + 180) % 360;
                Axis4 = new Pose6D(Axis4.X, Axis4.Y, Axis4.Z, 0, B, C);
            }
            //求出旋转基坐标变换
            var Homo = CopyMatrix(homo.TransformMatrix);
            //平移
            var newHomo = BuildTransform(new Pose6D(0, 0, 0, 0, Axis4.B, Axis4.C), Homo).Inverse();
            newHomo[0,3] = Axis4.X;
            newHomo[1, 3] = Axis4.Y;
            newHomo[2, 3] = Axis4.Z;
            //求逆解
            var inverse = newHomo.Inverse();
            var BC = SolveJointAngles(inverse, Homo, Axis4.B, Axis4.C);
            var posAng5 = SolveLinearAxes(inverse, BC[0], BC[1], Homo);
            while (BC[1] - baseC > 300)//规定越限
            {
                BC[1] -= 360;
            }
            while (baseC - BC[1] > 300)
            {
                BC[1] += 360;
            }
            var result = new Pose6D(posAng5[0], posAng5[1], posAng5[2], 0, BC[0], BC[1]);
            Axis5 = axisNum == 5 ? result.ToArrayXYZBC() : result.ToArray();
            return KT_RetCode.OK;
        }
        // 牛顿迭代法求解B,C轴运动关系
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double[] SolveJointAngles(Matrix<double> B0toT0, Matrix<double> B0toN0, double B = 0, double C = 0)
        {
            var esp = 0.001;
            var B1 = B;
            var C1 = C;
            int N = 300,i =0;
            for (i = 0; i < N; i++)
            {
                var vector = ComputeNewtonStep(B1, C1, B0toT0, B0toN0);
                B1 -= vector[0];
                C1 -= vector[1];
                if ((Math.Abs(vector[0]) < esp) && (Math.Abs(vector[1]) < esp))
                {
                    break;
                }
            }
            double[] BC = new double[2] { B1, C1 };
            return BC;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double[] ComputeNewtonStep(double B, double C, Matrix<double> B0toT0,Matrix<double> B0toN0)
        {
            var Ma = matrixBuilder.Dense(9, 9);
            var Mb = vectorBuilder.Dense(9);
            //Ma取B0toN0中除每第四行外的各行
            int j = 0;
            for (int i = 0; i < 12; i++)
            {
                for (int k = 0; k < 9; k++)
                {
                    if (i % 4 != 3)
                    {
                        Ma[j, k] = B0toN0[i, k];
                    }
                }
                if (i % 4 != 3) j++;
            }
            //Mb取B0toT0的旋转部分
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    Mb[3 * i + k] = B0toT0[i, k];
                }
            }
            //角度信息转弧度
            B = B * Math.PI / 180;
            C = C * Math.PI / 180;
            //生成B、C转角对应的向量
            var MaB = BuildPoseFeatureVector(new Pose6D(0, 0, 0, 0, B, C));
            var Mb0toTplus = vectorBuilder.Dense(9);
            for (int i = 0; i < 9; i++)
            {
                Mb0toTplus[i] = MaB[i];
            }
            //矩阵A对B，C的偏导矩阵
            var MaBdCosB_Sinbeta = vectorBuilder.DenseOfArray(new double[]{Math.Cos(B),-Math.Sin(B),0,0,Math.Cos(B)*Math.Sin(C),Math.Cos(B)*Math.Cos(C),-Math.Sin(B)*Math.Sin(C),-Math.Sin(B)*Math.Cos(C),0});
            var MaBdCosbeta_Sinbeta = vectorBuilder.DenseOfArray(new double[] { 0, 0, Math.Cos(C), -Math.Sin(C), Math.Sin(B)*Math.Cos(C), -Math.Sin(B)*Math.Sin(C), Math.Cos(B) * Math.Cos(C), -Math.Cos(B)*Math.Sin(C), 0 });
            var delta4B = 2*(Ma*MaBdCosB_Sinbeta)*(Ma*Mb0toTplus-Mb);
            var delta4C = 2 * (Ma * MaBdCosbeta_Sinbeta) * (Ma * Mb0toTplus - Mb);
            double[] delta = new double[2]{delta4B,delta4C };
            return delta;
        }
        #endregion
    }
}
