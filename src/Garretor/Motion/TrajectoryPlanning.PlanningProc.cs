/*
 * Plans a motion for a request by measuring the path with CircularPathPlanner, building a smooth
 * or trapezoidal motion profile over that length, sampling it once per control cycle, and turning
 * each sample into a Cartesian pose and an axis target. The profile and the distinct pose count
 * pick the geometry: line, arc, multi-point, spiral, helix, evolvent or smooth. Each new sample
 * after the first kept one goes through PlanTrajectorySegment, which appends to the shared speed,
 * target, pose and sample lists. If a sample's velocity exceeds the segment's MaxSpeed, MaxSpeed
 * is raised and the profile is re-planned. When the positions collapse to one point, PlanBySquad
 * plans a rotation only, segment by segment. Both paths check the targets with CheckPathLimits
 * before they fill the PlanResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics;
using Geometry;
using CircularTrajectory;


namespace Garretor.Motion
{
    /// <summary>
    /// 轨迹规划接口
    /// </summary>
    public partial class TrajectoryPlanning
    {
        /// <summary>
        /// 进行轨迹规划
        /// </summary>
        /// <param name="param">轨迹规划参数</param>
        /// <param name="planningResult"></param>
        /// <returns></returns>
        private static KT_RetCode TrajectoryPlanningProc(PlanRequest param, out PlanResult planningResult)
        {
            // Jerk is a static member, so a request with non-positive jerk keeps whatever value an
            // earlier request left.
            if (param.Segment.Jerk > 0)
                Jerk = param.Segment.Jerk;
            planningResult = new PlanResult();
            CircularPathPlanner operate = new CircularPathPlanner(param);

            #region 计算起始段距离S

            int num;
            bool[] eq;
            // Counts distinct waypoint positions; eq returns per-point equality flags, and the
            // count sizes index with one entry per segment between consecutive positions.
            num = CountDistinctPositions(param.Waypoints.ToArray(), out eq);
            int[] index = new int[num - 1];

            // A one-element placeholder; only the multi-point branch below replaces it with real
            // per-segment lengths from ComputeSegmentLengths.
            double[] sDistances = new double[1];

            var qs = new List<Quaternion>();

            #region 两点直线或退化为两点插值
            // With at most one distinct pose there is nothing to move along, so an empty,
            // zero-length result is returned as success. Spiral, helix and evolvent are exempt
            // because their shape does not need several waypoints.
            if (CountDistinctPoses(param.Waypoints.ToArray()) <= 1 &&
                param.Profile != MotionKind.Spiral &&
                param.Profile != MotionKind.Helix &&
                param.Profile != MotionKind.Evolvent)
            {
                planningResult.Length = 0;
                planningResult.Parameters = new List<double>();
                planningResult.Points = new List<Pose6D>();
                planningResult.Tangents = new List<Position>();
                planningResult.PathPoints = new List<Position>();
                return KT_RetCode.OK;
            }
            #endregion

            // num is reassigned from distinct positions to distinct poses; from here on this count
            // selects line (2), arc (3) or multi-point (more than 3) handling.
            num = CountDistinctPoses(param.Waypoints.ToArray());
            if (param.Profile == MotionKind.None && num == 2)
            {
                planningResult.Length = operate.GetChordLength();
            }
            else if (param.Profile == MotionKind.None && num == 3)
            {
                if (param.AuxMode == ControlModes.YKE_CIRCULAR_AUX_MODE.ADDITIONAL)
                {
                    //追加圆弧
                    planningResult.Length = operate.GetCircularArcLength();
                }
                else
                {
                    //狭窄圆弧
                    planningResult.Length = operate.GetShortArcLength();
                }
            }
            else if (param.Profile == MotionKind.None && num > 3)
            {
                // Returns the total length and fills sDistances with each segment's length. Later
                // samples use it to turn a global distance into a fraction within one segment.
                planningResult.Length = operate.ComputeSegmentLengths(out sDistances);

                //增加四元数姿态插值
                foreach (var p in param.Waypoints)
                {
                    // Euler angles are passed in C, B, A order; the same order is used everywhere
                    // a waypoint is converted, so the Squad interpolation stays consistent.
                    qs.Add(EulerToQuaternion(p.C, p.B, p.A));
                }
                Quaternion.GetControlPointsForSquad(qs.ToArray());
            }
            else if (param.Profile == MotionKind.Spiral)
            {
                planningResult.Length = operate.GetSpiralLength();
            }
            else if (param.Profile == MotionKind.Helix ||
                     param.Profile == MotionKind.Evolvent)
            {
                planningResult.Length = operate.GetSpiralLength();
            }
            else if (param.Profile == MotionKind.Smooth)
            {
                planningResult.Length = operate.SmoothWaypoints();
            }

            // A non-positive length with two or more distinct poses means the poses differ only in
            // orientation, so the motion is planned as a pure rotation instead.
            if (planningResult.Length <= 0 && num >= 2)
            {
                return PlanBySquad(param, ref planningResult);
            }

            if (planningResult.Length <= 0)
                return KT_RetCode.CurveParameterInvalid;
            #endregion

            var resultS = new List<SamplePoint>();

            var positionLimitValue = new Position();

            var axisTargets = new List<Pose6D>();
            var resultPosition = new List<Pose6D>();//输出结果，规划中的位置
            var speeds = new List<Pose6D>();

            planningResult.Parameters = new List<double>();
            double preActVel = 0.0;             //用于记录上一周期的理论速度
            double acceleration = param.Segment.Acceleration;
            int m = 0, n = 0;
            // Each pass builds the full profile; a pass ends early when a sample's velocity
            // exceeds MaxSpeed. The loop is then repeated with the raised limit, giving up after
            // 32 failed passes (n runs from 0 to 31).
            while (true)
            {
                #region 求取解析解
                double S;
                //生成可行的位置曲线
                double[] coefficientsS, coefficientsV;
                if (param.Segment.CurveType == ControlModes.YKE_CURVE_TYPE.ACC_LINE)
                {
                    S = ComputeSmoothDuration(param.Segment, planningResult.Length,
                        out coefficientsS, out coefficientsV);
                }
                else
                {
                    S = ComputeTrapezoidalDuration(param.Segment, planningResult.Length,
                        out coefficientsS, out coefficientsV);
                }

                if (S <= 0)
                    return KT_RetCode.VelparamError;
                #endregion

                //固定插补周期，从S曲线开始规划
                int planInterTimes = (int)Math.Ceiling(S * 1000000 / param.CycleTime);

                double actlVels = 0;
                double step = 0;
                // Distance already covered before the StartRatio point; it is subtracted so the
                // stored parameters start near zero at the first kept sample.
                double startDistance = planningResult.Length * param.StartRatio;
                for (int j = 0; j <= planInterTimes; j++)
                {
                    double timeStamp = j * param.CycleTime * 0.000001;
                    // Because of the ceiling, the last j times CycleTime can pass S. For example,
                    // S = 0.5003 s at 4000 µs gives 126 intervals and 0.504 s, so the final time
                    // is clamped to S.
                    if (j == planInterTimes)       //解决最后一个点出现插补时刻STEP越界情况
                    {
                        timeStamp = S;
                    }
                    if (param.Segment.CurveType == ControlModes.YKE_CURVE_TYPE.ACC_LINE)
                    {
                        SampleSmoothProfile(param.Segment, coefficientsS, coefficientsV,
                            timeStamp, out step, out actlVels);
                    }
                    else
                    {
                        SampleTrapezoidalProfile(param.Segment, coefficientsS,
                           coefficientsV, timeStamp, out step, out actlVels);
                    }
                    double fraction = step / planningResult.Length;
                    // Only samples whose distance fraction lies within [StartRatio, EndRatio] are
                    // kept. For example, with Length 100 and ratios 0.2..0.8, steps 20..80 pass.
                    if (fraction < param.StartRatio || fraction > param.EndRatio)
                    {
                        continue;
                    }

                    #region 生成路径位置

                    if (param.Profile == MotionKind.None)
                    {
                        if (num == 2)
                        {
                            // For a two-pose line whose end positions are within 0.001 of each
                            // other, the pose difference is only in orientation, so planning
                            // switches to the rotation-only path.
                            var temp = param.Waypoints[0] - param.Waypoints.Last();
                            if (temp.ToXYZ().Norm(2) < 0.001)
                            {
                                return PlanBySquad(param, ref planningResult);
                            }
                        }
                        if (num == 2)
                        {
                            operate.StepAlongLine(step, out positionLimitValue);
                        }
                        else if (num == 3)
                        {
                            operate.InterpolateCircularArc(step, out positionLimitValue);
                        }
                        else if (num > 3)
                        {
                            // m is the index of the segment containing this distance; index counts
                            // how many samples fell in each segment.
                            m = operate.GetPointByArcLength(step, out positionLimitValue);
                            index[m]++;
                        }
                    }
                    else if (param.Profile == MotionKind.Spiral)
                    {
                        operate.GetPointAtDistance(step, out positionLimitValue);
                    }
                    else if (param.Profile == MotionKind.Helix ||
                         param.Profile == MotionKind.Evolvent)
                    {
                        operate.GetPointAtDistance(step, out positionLimitValue);
                    }
                    else if (param.Profile == MotionKind.Smooth)
                    {
                        operate.InterpolateCircularArc(step, out positionLimitValue);
                    }

                    #endregion

                    var xyzAbc = param.Waypoints.First();
                    var xyzAbc2 = param.Waypoints.Last();
                    var rate = step / planningResult.Length;
                    if (param.Profile == MotionKind.None && num > 3)
                    {
                        // Converts global distance into a fraction inside segment m. For example,
                        // with sDistances {10, 20, 30}, step 25 and m = 1: sRecord = 10 and rate =
                        // (25 − 10) / 20 = 0.75.
                        var sRecord = sDistances.Take(m).Sum();
                        rate = (step - sRecord) / sDistances[m];
                    }
                    Quaternion q;
                    if (param.Profile == MotionKind.None && num > 3)
                    {
                        // Multi-point paths blend orientation through all waypoint quaternions
                        // with Squad; every other case slerps straight from the first waypoint's
                        // orientation to the last's.
                        q = Quaternion.SquadInterp(qs.ToArray(), m, rate);
                    }
                    else
                    {
                        q = Quaternion.Slerp(EulerToQuaternion(xyzAbc.C, xyzAbc.B,
                      xyzAbc.A), EulerToQuaternion(xyzAbc2.C, xyzAbc2.B,
                      xyzAbc2.A), rate);
                    }
                    var rad = QuaternionToEuler(q);
                    if (param.Profile == MotionKind.Spiral
                        || param.Profile == MotionKind.Helix
                        || param.Profile == MotionKind.Evolvent)
                    {
                        // Spiral-type paths ignore the interpolated orientation: rad[2] is zeroed,
                        // rad[1] takes waypoint 0's B, and rad[0] turns with progress. For
                        // example, with Turns = 1, halfway along, sign +1 and C = 10: 0.5·360·2 +
                        // 10 = 370, then mod 360 gives 10°.
                        rad[2] = 0;
                        rad[1] = param.Waypoints[0].B / 180 * Math.PI;
                        double turnSign = -1.0;
                        // The turn direction is negative unless the circular path choice is
                        // CENTRAL_ARC.
                        if (param.CircularPathChoice == ControlModes.YKE_CIRCULAR_PATH_CHOICE.CENTRAL_ARC)
                            turnSign = 1.0;
                        rad[0] = turnSign * (step / planningResult.Length) * 360 * ((param.Turns + 1)) + param.Waypoints[0].C;
                        rad[0] %= 360;
                        rad[0] = rad[0] / 180 * Math.PI;
                    }
                    // Angles go back to degrees and into Pose6D in reversed order: rad[2], rad[1],
                    // rad[0].
                    var tempE = new Pose6D(positionLimitValue.X, positionLimitValue.Y, positionLimitValue.Z, rad[2] * 180 / Math.PI, rad[1] * 180 / Math.PI, rad[0] * 180 / Math.PI);
                    // The first kept sample resolves against the request's start axes; later ones
                    // use the previous axis target as their reference.
                    var prePosition = j == 0 || axisTargets.Count == 0 ? param.StartAxes : axisTargets.Last();
                    Pose6D axisTarget;
                    ResolveStationTarget(param.StationId, prePosition, tempE, out axisTarget, j);

                    // A zero or negative velocity is replaced by 1.0 before it is handed to
                    // PlanTrajectorySegment or recorded.
                    actlVels = actlVels <= 0 ? 1.0 : actlVels;

                    // Only after a first target exists can a segment from the previous pose to
                    // this one be planned. Otherwise the sample is recorded directly, which also
                    // happens when StartRatio skips the early values of j.
                    if (j >= 1 && axisTargets.Count > 0)
                    {
                        var ret = PlanTrajectorySegment(new[]
                        {
                          resultPosition.Last(), tempE
                        }, new[]
                        {
                            prePosition, axisTarget
                        },

                            ref preActVel, ref actlVels, acceleration,
                                param, ref speeds,
                                ref axisTargets, ref resultPosition, ref resultS, false);

                        if (ret != KT_RetCode.OK)
                            return ret;
                    }
                    else
                    {
                        // The first sample's speeds are StartSpeed in all slots except the fourth,
                        // which is 0.
                        speeds.Add(new Pose6D(param.Segment.StartSpeed,
                            param.Segment.StartSpeed,
                            param.Segment.StartSpeed,
                            0, param.Segment.StartSpeed,
                            param.Segment.StartSpeed));
                        resultS.Add(new SamplePoint(step, actlVels, timeStamp));
                        axisTargets.Add(axisTarget);
                        resultPosition.Add(tempE);
                    }

                    //保存前一个点的速度
                    preActVel = actlVels;

                    planningResult.Parameters.Add(step - startDistance);

                    // An overrun raises the request's MaxSpeed to the observed velocity and clears
                    // everything from this pass; the empty axisTargets then triggers the retry
                    // below.
                    if (actlVels > param.Segment.MaxSpeed)
                    {
                        param.Segment.MaxSpeed = actlVels;
                        speeds.Clear();
                        resultS.Clear();
                        resultPosition.Clear();
                        axisTargets.Clear();
                        planningResult.Parameters.Clear();
                        break;
                    }

                }
                // A non-empty target list means the pass completed. An empty one, caused by an
                // overrun or by no sample passing the ratio filter, counts as a failed attempt.
                if (axisTargets.Count() > 0)
                {
                    break;
                }
                else
                {
                    if (n > 30)
                    {
                        return KT_RetCode.VelocityLoopError;
                    }
                    else
                    {
                        n++;
                        continue;
                    }
                }

            }
            // Axis targets are checked for station limits before any result fields are filled, so
            // a failure leaves only Parameters populated.
            var tempRet = CheckPathLimits(param.StationId, axisTargets);
            if (tempRet != KT_RetCode.OK)
                return tempRet;

            if (planningResult.Parameters.Count == 0)
            {
                planningResult.Parameters.Add(planningResult.Length);
            }
            // EndTime is the time stamp of the last recorded sample.
            planningResult.EndTime = resultS.Last().Time;
            // Length is reduced to the planned portion. For example, 100 with ratios 0.2..0.8
            // becomes 60.
            planningResult.Length *= param.EndRatio - param.StartRatio;
            planningResult.PathPoints = resultPosition.Select(a => a.ToXYZ()).ToList();
            planningResult.Points = axisTargets.ToList();
            planningResult.SampleCount = param.Flags;
            //如果需要延时，则在规划结果的末尾继续添加延时周期
            var finalLocation = axisTargets.Last();
            if (param.DwellTime > 0)
            {
                // Dwell adds ceil(DwellTime / CycleTime) copies of the final target, so DwellTime
                // must use the same microsecond unit. For example, 10000 / 4000 gives 3 copies.
                // PathPoints is not extended.
                for (int a = 0; a < Math.Ceiling(param.DwellTime / param.CycleTime); a++)
                {
                    planningResult.Points.Add(finalLocation);
                    planningResult.Parameters.Add(planningResult.Length);
                }
            }
            return KT_RetCode.OK;
        }

        /// <summary>
        /// 按四元数Squad插值逐段进行姿态规划，无延时功能
        /// </summary>
        /// <param name="param"></param>
        /// <param name="planningResult"></param>
        /// <returns></returns>
        private static KT_RetCode PlanBySquad(PlanRequest param,
                   ref PlanResult planningResult)
        {

            // The four lists stay index-aligned across all segments; segmentStart below lets one
            // segment be rolled back without losing earlier ones.
            var actlPoints = new List<SamplePoint>();
            var wholePositions = new List<Pose6D>();
            var tempPositions = new List<Pose6D>();
            var speeds = new List<Pose6D>();
            double preActVel = 0.0;
            double acceleration = param.Segment.Acceleration;
            var qs = new List<Quaternion>();
            KT_RetCode tempRet;
            foreach (var p in param.Waypoints)
            {
                qs.Add(EulerToQuaternion(p.C, p.B, p.A));
            }
            // The quaternion list is built once for all waypoints so that SquadInterp can blend
            // each segment i using its neighbours.
            Quaternion.GetControlPointsForSquad(qs.ToArray());
            for (int i = 0; i < param.Waypoints.Count - 1; i++)
            {
                // The position stays fixed at waypoint i for the whole segment, and its
                // orientation fields are zero because orientation comes from interpolation.
                var jointLocation = new Pose6D(param.Waypoints[i].X, param.Waypoints[i].Y, param.Waypoints[i].Z, 0, 0, 0);
                var q1 = EulerToQuaternion(param.Waypoints[i].C, param.Waypoints[i].B, param.Waypoints[i].A);
                var q2 = EulerToQuaternion(param.Waypoints[i + 1].C, param.Waypoints[i + 1].B, param.Waypoints[i + 1].A);
                var dot = Quaternion.DotProduct(q1, q2);
                // Dot products within tolerance of ±1 are snapped to exactly ±1 so that Acos
                // receives an in-range value when the orientations are equal or opposite.
                if (Math.Abs(dot - 1) < GeometryHelper.GetTolerance())
                {
                    dot = 1;
                }
                else if (Math.Abs(dot + 1) < GeometryHelper.GetTolerance())
                {
                    dot = -1;
                }
                // The rotation angle in radians serves as the "distance" the motion profile covers
                // for this segment.
                var angle = Math.Acos(dot);
                // Points planned before this segment stay when the segment is planned again.
                int segmentStart = tempPositions.Count, retries = 0;
                do
                {
                    double S;
                    //生成可行的位置曲线
                    double[] coefficientsS;
                    double[] coefficientsV;
                    if (param.Segment.CurveType == ControlModes.YKE_CURVE_TYPE.ACC_LINE)
                    {
                        S = ComputeSmoothDuration(param.Segment, angle, out coefficientsS, out coefficientsV);
                    }
                    else
                    {
                        S = ComputeTrapezoidalDuration(param.Segment, angle, out coefficientsS, out coefficientsV);
                    }
                    if (S <= 0)
                        return KT_RetCode.VelparamError;
                    //固定插补周期，从S曲线开始规划
                    int planInterTimes = (int)Math.Ceiling(S * 1000000 / param.CycleTime);

                    double actlVels = 0;
                    double step = 0;
                    for (int j = 0; j <= planInterTimes; j++)
                    {
                        // u is normalized progress through the segment, and sampling happens at
                        // u·S. For example, with 125 intervals, j = 50 gives u = 0.4.
                        double u = j * 1.0 / planInterTimes;
                        if (j == planInterTimes)       //解决最后一个点出现插补时刻STEP越界情况
                        {
                            u = 1.0;
                        }
                        if (param.Segment.CurveType == ControlModes.YKE_CURVE_TYPE.ACC_LINE)
                        {
                            SampleSmoothProfile(param.Segment, coefficientsS, coefficientsV,
                            u * S,
                            out step, out actlVels);
                        }
                        else
                        {
                            SampleTrapezoidalProfile(param.Segment, coefficientsS,
                            coefficientsV, u * S,
                            out step, out actlVels);
                        }
                        // Converts the Squad-interpolated orientation for segment i at progress u
                        // to Euler angles in degrees.
                        var res = QuaternionToEuler(Quaternion.SquadInterp(qs.ToArray(), i, u)).Select(r => r * 180 / Math.PI).ToArray();
                        var tempLocation = new Pose6D(jointLocation.X, jointLocation.Y, jointLocation.Z,
                                      res[2],
                                      res[1],
                                      res[0]);

                        // Each segment's first sample, not just the first segment's, resolves
                        // against the request's start axes.
                        Pose6D prePosition = j == 0 ? param.StartAxes : tempPositions.Last();

                        Pose6D axisTarget;
                        ResolveStationTarget(param.StationId, prePosition, tempLocation, out axisTarget, j);

                        actlVels = actlVels <= 0 ? 1.0 : actlVels;

                        // Samples after a segment's first are chained through
                        // PlanTrajectorySegment with the final flag true. The first sample is
                        // recorded directly with MaxSpeed in the speed slots, and the fourth slot
                        // is 0.
                        if (j > 0 && tempPositions.Count() > 0)
                        {
                            tempRet = PlanTrajectorySegment(new[]
                            {
                          wholePositions.Last(), tempLocation
                        }, new[]
                            {
                            prePosition, axisTarget
                        },

                             ref preActVel, ref actlVels,
                            acceleration, param,
                            ref speeds, ref tempPositions,
                            ref wholePositions, ref actlPoints, true);
                            if (tempRet != KT_RetCode.OK)
                                return tempRet;
                        }
                        else
                        {
                            speeds.Add(new Pose6D(param.Segment.MaxSpeed,
                                param.Segment.MaxSpeed,
                                param.Segment.MaxSpeed,
                                0,
                                param.Segment.MaxSpeed,
                                param.Segment.MaxSpeed));
                            tempPositions.Add(axisTarget);
                            wholePositions.Add(tempLocation);
                            // Here the SamplePoint's third value is the normalized u, not a time
                            // in seconds.
                            actlPoints.Add(new SamplePoint(step, actlVels, u));
                        }

                        preActVel = actlVels;

                        // An overrun raises MaxSpeed and rolls the lists back to this segment's
                        // start, so earlier segments survive. The 31st overrun on one segment
                        // returns VelocityLoopError.
                        if (actlVels > param.Segment.MaxSpeed)
                        {
                            param.Segment.MaxSpeed = actlVels;
                            speeds.RemoveRange(segmentStart, speeds.Count - segmentStart);
                            actlPoints.RemoveRange(segmentStart, actlPoints.Count - segmentStart);
                            tempPositions.RemoveRange(segmentStart, tempPositions.Count - segmentStart);
                            wholePositions.RemoveRange(segmentStart, wholePositions.Count - segmentStart);
                            if (++retries > 30)
                                return KT_RetCode.VelocityLoopError;
                            break;
                        }
                    }

                } while (tempPositions.Count() <= segmentStart);

            }
            tempRet = CheckPathLimits(param.StationId,
               tempPositions);
            if (tempRet != KT_RetCode.OK)
                return tempRet;

            // Rotation-only motion covers no path distance, so every target gets parameter 0, with
            // at least one entry even if no targets were produced.
            planningResult.Parameters = new List<double>();

            for (int i = 0; i < tempPositions.Count; i++)
            {
                planningResult.Parameters.Add(0);
            }

            if (planningResult.Parameters.Count == 0)
            {
                planningResult.Parameters.Add(0);
            }
            // EndTime takes the last sample's third value, which in this method is u, so a
            // completed final segment gives 1.0.
            planningResult.EndTime = actlPoints.Last().Time;
            // Length is zero because the position only changes between segments and never moves
            // within them.
            planningResult.Length = 0;
            planningResult.PathPoints = wholePositions.Select(a => a.ToXYZ()).ToList();
            planningResult.Points = tempPositions.ToList();
            return KT_RetCode.OK;
        }
    }
}
