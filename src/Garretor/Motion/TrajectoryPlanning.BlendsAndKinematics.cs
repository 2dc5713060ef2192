/*
 * Fits a circular blend at the corner between two segments, and converts poses between a five-axis
 * reading and a position-and-angle pose through a station's 12x12 matrix. Both blend solvers
 * sample each segment by arc length for points a trial distance from the corner, which is the
 * current segment's last waypoint, then size a circle of the blend radius to the angle those
 * points make. The conversions look the station up in the shared stations map, expand B and C into
 * a 12-term feature vector, build a 4x4 transform from it, refine B and C with SolveJointAngles
 * and shift C by whole turns.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;
using CircularTrajectory;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        /// <summary>
        /// Grows a trial distance from the corner in 0.02 steps, starting at radius + 0.02, until
        /// it matches the distance a circle of the blend radius needs for the angle between the two
        /// found points. The result is a three-point arc: exit point, a point one radius from the
        /// corner toward the chord midpoint, and entry point. exitRatio and entryRatio are
        /// fractions of arc length along the current and next segment. blendArc stays null when
        /// neither point is found, the arms are collinear, or the two points coincide.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SolveBlendArcForward(PlanRequest current, PlanRequest next, out BlendArc blendArc, out double exitRatio, out double entryRatio)
        {
            var corner = current.Waypoints.Last().ToXYZ();
            var radius = current.BlendRadius;
            blendArc = null;
            // One value serves as the growth of the trial distance per pass, the arc-length
            // sampling interval, and the tolerance for accepting a sampled point.
            var step = 0.02;
            var entryPoint = new Position();
            var exitPoint = new Position();
            // Incremented right after it is used, so by the loop test it already names the next
            // trial distance, radius + step * iteration.
            int iteration = 1;
            double distance;
            do
            {
                // Reset on every pass, so a segment whose profile matches no branch, or whose
                // search finds no sample, reports 1 and 0, which are exactly the values the early
                // return below tests for.
                exitRatio = 1;
                entryRatio = 0;
                distance = radius + step * iteration;
                iteration++;
                // Built from the current segment on every pass; the search always walks from the
                // segment start.
                var planner = new CircularPathPlanner(current);
                if (current.Profile == MotionKind.Line)
                {
                    if (current.Waypoints.Count == 2)
                    {
                        var direction = (current.Waypoints[0] - current.Waypoints[1]).ToXYZ();
                        exitPoint = corner + distance / direction.Norm(2d) * direction;
                        exitRatio = 1 - (exitPoint - corner).Norm(2d) / planner.GetChordLength();
                    }
                    else if (current.Waypoints.Count == 3)
                    {
                        // Samples the arc every 0.02 from its start and keeps the first sample
                        // whose straight-line distance to the corner is within 0.02 of the trial
                        // distance; its ratio is the sampled arc length over the total length.
                        var length = planner.GetCircularArcLength();
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            planner.InterpolateCircularArc(step * j, out exitPoint);
                            if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step) { exitRatio = step * j / length; break; }
                        }
                    }
                    else
                    {
                        // Same first-match search over a multi-point line, sampled by total arc
                        // length; the per-segment lengths are not read here.
                        var length = planner.ComputeSegmentLengths(out var segmentLengths);
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            planner.GetPointByArcLength(step * j, out exitPoint);
                            if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step) { exitRatio = step * j / length; break; }
                        }
                    }
                }
                else if (current.Profile == MotionKind.Arc2 || current.Profile == MotionKind.Arc1 || current.Profile == MotionKind.ArcAngle)
                {
                    // All three arc profiles share one sampling path through GetLength and
                    // GetPointAtDistance.
                    var length = planner.GetLength();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        planner.GetPointAtDistance(step * j, out exitPoint);
                        if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step) { exitRatio = step * j / length; break; }
                    }
                }
                else if (current.Profile == MotionKind.Curve)
                {
                    // For curves, the length comes from SmoothWaypoints, and sampling then goes
                    // through InterpolateCircularArc.
                    var length = planner.SmoothWaypoints();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        planner.InterpolateCircularArc(step * j, out exitPoint);
                        // Besides a distance match, a curve sample already closer to the corner
                        // than the trial distance also ends the search, so a curve still yields a
                        // point when no sample lands within tolerance.
                        if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step || (exitPoint - corner).Norm(2d) < distance) { exitRatio = step * j / length; break; }
                    }
                }
                // The next segment is searched from its own start, which is the corner, outward.
                var nextPlanner = new CircularPathPlanner(next);
                if (next.Profile == MotionKind.Line)
                {
                    if (next.Waypoints.Count == 2)
                    {
                        // Direction from the first waypoint toward the second, so entryPoint lies
                        // distance past the corner. Example: distance 1.5 on a 10-long line gives
                        // entryRatio 0.15.
                        var direction = (next.Waypoints[1] - next.Waypoints[0]).ToXYZ();
                        entryPoint = corner + distance / direction.Norm(2d) * direction;
                        entryRatio = (entryPoint - corner).Norm(2d) / nextPlanner.GetChordLength();
                    }
                    else if (next.Waypoints.Count == 3)
                    {
                        var length = nextPlanner.GetCircularArcLength();
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            nextPlanner.InterpolateCircularArc(step * j, out entryPoint);
                            if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step) { entryRatio = step * j / length; break; }
                        }
                    }
                    else
                    {
                        var length = nextPlanner.ComputeSegmentLengths(out var segmentLengths);
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            nextPlanner.GetPointByArcLength(step * j, out entryPoint);
                            if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step)
                            { 
                                if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step)
                                {
                                    entryRatio = step * j / length; break;
                                }
                            }
                        }
                    }
                }
                else if (next.Profile == MotionKind.Arc2 || next.Profile == MotionKind.Arc1 || next.Profile == MotionKind.ArcAngle)
                {
                    var length = nextPlanner.GetLength();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        nextPlanner.GetPointAtDistance(step * j, out entryPoint);
                        if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step) { entryRatio = step * j / length; break; }
                    }
                }
                else if (next.Profile == MotionKind.Curve)
                {
                    var length = nextPlanner.SmoothWaypoints();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        nextPlanner.InterpolateCircularArc(step * j, out entryPoint);
                        // The curve counterpart on the entry side stops at the first sample
                        // farther from the corner than the trial distance.
                        if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step || (entryPoint - corner).Norm(2d) > distance) { entryRatio = step * j / length; break; }
                    }
                }
                // Neither side produced a point, so no blend is possible; blendArc stays null and
                // the ratios stay 1 and 0.
                if (exitRatio == 1 && entryRatio == 0)
                    return;
                // ComputeAngleAtVertex gives 0 for collinear or very short arms, which ends the
                // method here without an arc.
                var angle = ComputeAngleAtVertex(exitPoint, corner, entryPoint);
                if (angle == 0 || angle >= Math.PI)
                    return;
                // Algebraically r·cos(a/2)/(1 − sin(a/2)), because sin(a/2)·r/(1 − sin(a/2)) + r
                // equals r/(1 − sin(a/2)). Example: a = 90° and r = 1 give 0.7071 / 0.2929 ≈
                // 2.414.
                distance = (Math.Sin(angle / 2) * radius / (1 - Math.Sin(angle / 2)) + radius) * Math.Cos(angle / 2);
            } while (!(Math.Abs(distance - radius - step * iteration) <= step + 0.00001));
            var midpoint = (entryPoint + exitPoint) / 2;
            // Exit and entry points closer than 2e-5 to their midpoint give a degenerate chord, so
            // no arc is produced.
            if ((midpoint - exitPoint).Norm(2d) <= 0.00001)
            {
                return;
            }
            Position arcMidpoint;
            // Puts the arc midpoint one radius from the corner along the direction to the chord
            // midpoint, and falls back to the corner itself when that direction has zero length.
            if ((midpoint - corner).Norm(2d) != 0.0)
                arcMidpoint = (midpoint - corner) / (midpoint - corner).Norm(2d) * radius + corner;
            else
                arcMidpoint = corner;
            // Three-point form: start, a point on the arc, end.
            blendArc = new BlendArc(exitPoint, arcMidpoint, entryPoint);
        }

        /// <summary>
        /// Runs the same outward search as SolveBlendArcForward but stops once the trial distance
        /// reaches the tangent length r/tan(a/2), less one step. It builds the arc from a center, a
        /// radius and a sweep rather than from three points, and returns null in the same
        /// degenerate cases plus a zero half-angle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SolveBlendArcIterative(PlanRequest current, PlanRequest next, out BlendArc blendArc, out double exitRatio, out double entryRatio)
        {
            var corner = current.Waypoints.Last().ToXYZ();
            var radius = current.BlendRadius;
            blendArc = null;
            // Stays 0 until an angle has been measured, so the loop test on the first pass depends
            // only on the value computed inside it.
            var tangentLength = 0.0;
            var step = 0.02;
            var entryPoint = new Position();
            var exitPoint = new Position();
            int iteration = 1;
            double distance;
            double angle;
            do
            {
                exitRatio = 1;
                entryRatio = 0;
                distance = radius + step * iteration;
                iteration++;
                var planner = new CircularPathPlanner(current);
                if (current.Profile == MotionKind.Line)
                {
                    if (current.Waypoints.Count == 2)
                    {
                        var direction = (current.Waypoints[0] - current.Waypoints[1]).ToXYZ();
                        exitPoint = corner + distance / direction.Norm(2d) * direction;
                        exitRatio = 1 - (exitPoint - corner).Norm(2d) / planner.GetChordLength();
                    }
                    else if (current.Waypoints.Count == 3)
                    {
                        var length = planner.GetCircularArcLength();
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            planner.InterpolateCircularArc(step * j, out exitPoint);
                            if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step) { exitRatio = step * j / length; break; }
                        }
                    }
                    else
                    {
                        var length = planner.ComputeSegmentLengths(out var segmentLengths);
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            planner.GetPointByArcLength(step * j, out exitPoint);
                            if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step) { exitRatio = step * j / length; break; }
                        }
                    }
                }
                else if (current.Profile == MotionKind.Arc2 || current.Profile == MotionKind.Arc1 || current.Profile == MotionKind.ArcAngle)
                {
                    var length = planner.GetLength();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        planner.GetPointAtDistance(step * j, out exitPoint);
                        if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step) { exitRatio = step * j / length; break; }
                    }
                }
                else if (current.Profile == MotionKind.Curve)
                {
                    var length = planner.SmoothWaypoints();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        planner.InterpolateCircularArc(step * j, out exitPoint);
                        if (Math.Abs((exitPoint - corner).Norm(2d) - distance) < step || (exitPoint - corner).Norm(2d) < distance) { exitRatio = step * j / length; break; }
                    }
                }
                var nextPlanner = new CircularPathPlanner(next);
                if (next.Profile == MotionKind.Line)
                {
                    if (next.Waypoints.Count == 2)
                    {
                        var direction = (next.Waypoints[1] - next.Waypoints[0]).ToXYZ();
                        entryPoint = corner + distance / direction.Norm(2d) * direction;
                        entryRatio = (entryPoint - corner).Norm(2d) / nextPlanner.GetChordLength();
                    }
                    else if (next.Waypoints.Count == 3)
                    {
                        var length = nextPlanner.GetCircularArcLength();
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            nextPlanner.InterpolateCircularArc(step * j, out entryPoint);
                            if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step) { entryRatio = step * j / length; break; }
                        }
                    }
                    else
                    {
                        var length = nextPlanner.ComputeSegmentLengths(out var segmentLengths);
                        var stepCount = length / step;
                        for (int j = 0; j < stepCount; j++)
                        {
                            nextPlanner.GetPointByArcLength(step * j, out entryPoint);
                            if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step)
                            {
                                if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step)
                                {
                                    entryRatio = step * j / length; break; 
                                }
                            }
                        }
                    }
                }
                else if (next.Profile == MotionKind.Arc2 || next.Profile == MotionKind.Arc1 || next.Profile == MotionKind.ArcAngle)
                {
                    var length = nextPlanner.GetLength();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        nextPlanner.GetPointAtDistance(step * j, out entryPoint);
                        if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step) { entryRatio = step * j / length; break; }
                    }
                }
                else if (next.Profile == MotionKind.Curve)
                {
                    var length = nextPlanner.SmoothWaypoints();
                    var stepCount = length / step;
                    for (int j = 0; j < stepCount; j++)
                    {
                        nextPlanner.InterpolateCircularArc(step * j, out entryPoint);
                        if (Math.Abs((entryPoint - corner).Norm(2d) - distance) < step || (entryPoint - corner).Norm(2d) > distance) { entryRatio = step * j / length; break; }
                    }
                }
                if (exitRatio == 1 && entryRatio == 0)
                    return;
                angle = ComputeAngleAtVertex(exitPoint, corner, entryPoint);
                if (angle == 0 || angle >= Math.PI)
                    return;
                // Tangent length: distance from the corner to where a circle of radius r touches
                // both arms. Example: a = 60° and r = 1 give 1.732, so the search continues until
                // distance ≥ 1.712. At a = 90° it is 1, so the first trial, 1.02, already ends the
                // loop.
                tangentLength = radius / Math.Tan(angle / 2);
            } while (angle <= 0 || distance < tangentLength - step);
            var midpoint = (entryPoint + exitPoint) / 2;
            if ((midpoint - exitPoint).Norm(2d) <= 0.00001)
            {
                return;
            }
            Position arcCenter;
            var toMidpoint = midpoint - corner;
            // Half of the corner angle; a zero here means the final points became collinear, and
            // the method leaves blendArc null.
            var halfAngle = ComputeAngleAtVertex(exitPoint, corner, entryPoint) / 2;
            if (halfAngle == 0)
                return;
            // The arc sweeps π − a, twice this value; a sharper corner gives a longer arc.
            var halfArcAngle = Math.PI / 2 - halfAngle;
            // Both points sit at the same distance from the corner, so the chord midpoint lies on
            // the bisector. The center is placed along it at |toMidpoint| + r·sin(a/2), since
            // cos(π/2 − a/2) = sin(a/2). Example: a = 90°, r = 1, points at 1 from the corner put
            // the chord midpoint at 0.707, and the center at 1.414.
            arcCenter = (toMidpoint.Norm(2d) + radius * Math.Cos(halfArcAngle)) / toMidpoint.Norm(2d) * toMidpoint + corner;
            // Center, radius, total sweep, then the start and end points.
            blendArc = new BlendArc(arcCenter, radius, halfArcAngle * 2, exitPoint, entryPoint);
        }

        /// <summary>
        /// Angle at vertex b between the arms b→a and b→c, in radians, from acos of the arms'
        /// product over their norms. It returns 0 when either arm is shorter than 1e-4, or when the
        /// cross product is exactly zero, which also covers opposite arms that acos would put at π.
        /// Example: a = (1,0,0), b = origin, c = (0,1,0) gives π/2.
        /// </summary>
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

        /// <summary>
        /// Copies b consecutive uint values from pointer a into a new managed array of length b; a
        /// must address at least b readable values, and b = 0 returns an empty array.
        /// </summary>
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
        /// <summary>
        /// Converts a five-axis array (X, Y, Z, unused, B, C in degrees) into a position-and-angle
        /// array. The feature vector maps through the station matrix to a 4x4 transform. The
        /// inverse's translation column supplies X, Y and Z, and B and C come from SolveJointAngles
        /// seeded with the input angles. A missing station returns StationIDNotExist, with posAng
        /// left as a default pose array.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Axis5ToPosAngDot(uint stationID, double[] Axis5, out double[] posAng)
        {
            // Set before the station check so the out value holds a default pose on the error
            // path.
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
            // Fixing the bottom row at 0 0 0 1 makes newHomo an affine transform that Inverse can
            // handle.
            newHomo[3, 3] = 1;
            for (var i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Entry [i, j] of the top 3x4 block is the dot product of the 12 features with
                    // station row 4i + j, so rows 3, 7 and 11 feed the translation column.
                    newHomo[i, j] = vector * Homo.Row(4 * i + j);
                }
            }
            // Position comes from the inverse transform's translation column, not from newHomo's
            // own.
            var Target = newHomo.Inverse();
            // Seeding with the input B and C in degrees keeps the solver near the current branch.
            var BC = SolveJointAngles(newHomo, Homo, pos.B, pos.C);
            var Axis4 = new Pose6D(Target[0, 3], Target[1, 3], Target[2, 3], 0, BC[0], BC[1]);
            // Moves the solved C by a turn when it lands more than 300 degrees from the input,
            // then maps it into [0, 360) for values above -360. Example: input 350 and solved -20
            // differ by 370, so C becomes 340, and the modulo leaves 340.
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
        /// <summary>
        /// Same conversion on Pose6D values; posAng is a default pose when the station is missing.
        /// </summary>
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

        /// <summary>
        /// Reverse of Axis5ToPosAngDot. It chooses the B sign the B limits favour, solves B and C
        /// against the station matrix, gets X, Y and Z from SolveLinearAxes, and unwraps C toward
        /// baseC. It needs both the station and a B limit, and returns the matching error code
        /// otherwise, with Axis5 as a default pose array.
        /// </summary>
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
            // A missing B limit stops the conversion, because the branch choice below depends on
            // it.
            if (Get_Axis_Limit(stationID, Axis.B, out var BLimt) != KT_RetCode.OK)
            {
                return KT_RetCode.AxisLimitNotSet;
            }
            //判断是否为奇异点
            var threshold = 1;
            // If the first B limit has the larger magnitude, a positive B becomes the equivalent
            // pair (−B, C + 180 mod 360); if the second is larger, a negative B is flipped the
            // same way. Equal magnitudes leave the pose as it is. Example with limits -100 and 90:
            // B = 30, C = 300 becomes B = −30, C = 120.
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
            // The seeds are the possibly flipped B and C, so the solution stays on the chosen
            // branch.
            var BC = SolveJointAngles(inverse, Homo, Axis4.B, Axis4.C);
            var newposAng = SolveLinearAxes(inverse, BC[0], BC[1], Homo);
            // Shifts C by whole turns until it is within 300 degrees of baseC, and may apply
            // several turns. Example: baseC 700 and C 20 give 380, still 320 away, then 740.
            while (BC[1] - baseC > 300)//规定越限
            {
                BC[1] -= 360;
            }
            while (baseC - BC[1] > 300)
            {
                BC[1] += 360;
            }
            // Output layout: X, Y, Z, 0, B, C.
            Axis5 = new double[] { newposAng[0], newposAng[1], newposAng[2], 0,BC[0], BC[1] };
            return KT_RetCode.OK;
        }

        /// <summary>
        /// Pose6D form of the same conversion; Axis5 is a default pose on either error.
        /// </summary>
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

        /// <summary>
        /// Same as the array overload, but it reads the input using axisNum. For axisNum 5 it
        /// returns the ToArrayXYZBC layout, otherwise ToArray; on either error Axis5 is an array of
        /// axisNum zeros.
        /// </summary>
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
            // Refines B and C (degrees) from the given seeds by subtracting ComputeNewtonStep's
            // two values on each pass. It stops when both values fall below 0.001 or after 300
            // passes, and returns the last angles either way, whether or not they converged.
            var esp = 0.001;
            var B1 = B;
            var C1 = C;
            int N = 300,i =0;
            for (i = 0; i < N; i++)
            {
                var vector = ComputeNewtonStep(B1, C1, B0toT0, B0toN0);
                // Both angles update from a step computed at the same old point before the
                // convergence test.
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

        /// <summary>
        /// Returns the gradient of the squared residual ||Ma·v(B, C) − Mb||² with respect to B and
        /// C. Here v is the first nine features of BuildPoseFeatureVector, Ma is the nine rotation
        /// rows of B0toN0, and Mb is the flattened target rotation. The derivatives are taken with
        /// B and C in radians, and SolveJointAngles subtracts them directly from its degree values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double[] ComputeNewtonStep(double B, double C, Matrix<double> B0toT0,Matrix<double> B0toN0)
        {
            var Ma = matrixBuilder.Dense(9, 9);
            var Mb = vectorBuilder.Dense(9);
            //Ma取B0toN0中除每第四行外的各行
            int j = 0;
            // Skips rows 3, 7 and 11 (the translation rows) and keeps the first nine columns; j
            // counts only kept rows, so station row 4i + k lands in Ma row 3i + k.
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
                    // Row-major flattening of the target rotation, in the same order as Ma's rows,
                    // so the residual compares matching entries.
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
            // MathNet's vector-times-vector is a dot product, so this is the chain rule
            // 2·(Ma·dv/dB)·(Ma·v − Mb), one scalar per angle.
            var delta4B = 2*(Ma*MaBdCosB_Sinbeta)*(Ma*Mb0toTplus-Mb);
            var delta4C = 2 * (Ma * MaBdCosbeta_Sinbeta) * (Ma * Mb0toTplus - Mb);
            double[] delta = new double[2]{delta4B,delta4C };
            return delta;
        }
        #endregion
    }
}
