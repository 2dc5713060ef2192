/*
 * Plans points along straight lines, circular arcs through three points, smooth splines through
 * many waypoints, and circles, helices and spirals about a center. GetLength chooses the length
 * method from PathType. The arc and spiral length methods also store state: CircleCenter and
 * Radius, or the spiral rates, angles, rotation and the fullCircle and spiralReady flags. The
 * point queries then read that state, so a length call must come before InterpolateCircularArc or
 * GetPointAtDistance. Each point query appends its result to PlannedPoints. StepAlongSegment and
 * SmoothWaypoints replace Waypoints, so later calls see only the new points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using Geometry;
using static Garretor.Motion.TrajectoryPlanning;

namespace CircularTrajectory
{
    class CircularPathPlanner
    {
        /// <summary>
        /// Shared MathNet builders for the dense vectors and matrices used by the arc, circle and
        /// spiral math.
        /// </summary>
        readonly static VectorBuilder<double> VectorBuild = Vector<double>.Build;
        readonly static MatrixBuilder<double> MatrixBuild = Matrix<double>.Build;

        /// <summary>
        /// Chooses which length method GetLength calls.
        /// </summary>
        internal MotionKind PathType;
        /// <summary>
        /// Positions from the request, reduced to XYZ. StepAlongSegment and SmoothWaypoints swap in
        /// a new list.
        /// </summary>
        internal List<Garretor.Motion.TrajectoryPlanning.Position> Waypoints = new List<Garretor.Motion.TrajectoryPlanning.Position>();
        /// <summary>
        /// Every point query appends its computed point here, in call order.
        /// </summary>
        internal List<Garretor.Motion.TrajectoryPlanning.Position> PlannedPoints = new List<Garretor.Motion.TrajectoryPlanning.Position>();
        /// <summary>
        /// Set only once GetSpiralLength has finished its non-full-circle path. GetPointAtDistance
        /// returns -1 until then.
        /// </summary>
        bool spiralReady = false;
        /// <summary>
        /// Passed to both the segment-length integral and the Hermite blend, so lengths and points
        /// use the same curve shape.
        /// </summary>
        internal double Tension = 0.5;
        /// <summary>
        /// Null marks three collinear points. InterpolateCircularArc then moves along the chord
        /// instead.
        /// </summary>
        internal Vector<double> CircleCenter;
        internal double Radius;

        readonly int turns;
        Garretor.Motion.TrajectoryPlanning.Position center;
        readonly ControlModes.YKE_CIRCULAR_PATH_CHOICE pathChoice;
        double[] planeNormal;

        /// <summary>
        /// Change in radius per radian of sweep. It is zero for a constant-radius circle or helix.
        /// </summary>
        double radialRate;
        /// <summary>
        /// Rise along the axis per radian of sweep.
        /// </summary>
        double axialRate;
        /// <summary>
        /// Spiral parameter angles that bound the first part of the path. The length integral is
        /// evaluated at both.
        /// </summary>
        double startAngle;
        double endAngle;
        double startRadius;
        /// <summary>
        /// True when start and end coincide, so GetPointAtDistance hands off to
        /// GetPointOnFullCircle.
        /// </summary>
        bool fullCircle = false;
        /// <summary>
        /// Columns are the local X, Y and axis directions. It maps local spiral offsets into world
        /// coordinates.
        /// </summary>
        Matrix<double> rotation = MatrixBuild.Dense(3, 3);

        /// <summary>
        /// Copies the request's profile, waypoints, turn count, center, direction choice and plane
        /// normal. The center keeps only X and Y, with Z set to 0, so the spiral code chooses the
        /// height later.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal CircularPathPlanner(PlanRequest request)
        {
            PathType = request.Profile;

            Waypoints = request.Waypoints.Select(pose => pose.ToXYZ()).ToList();
            turns = request.Turns;
            center = new Garretor.Motion.TrajectoryPlanning.Position(request.Center.X, request.Center.Y, 0);
            pathChoice = request.CircularPathChoice;
            planeNormal = request.Normal.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double GetLength()
        {
            // Linear paths branch on point count: two points give a chord, three give the arc
            // through them, and any other count gives the spline total. Helix, Circle and Spiral
            // all share GetSpiralLength. Unknown kinds give 0.
            switch (PathType)
            {
                case MotionKind.Linear:
                    if (Waypoints.Count == 2)
                    {
                        return GetChordLength();
                    }
                    else if (Waypoints.Count == 3)
                    {
                        return GetCircularArcLength();
                    }
                    else
                    {
                        double[] segmentLengths;
                        return ComputeSegmentLengths(out segmentLengths);
                    }
                case MotionKind.Helix:
                    return GetSpiralLength();
                case MotionKind.Circle:
                    return GetSpiralLength();
                case MotionKind.Spiral:
                    return GetSpiralLength();
                case MotionKind.Arc:
                    return GetCircularArcLength();
                default:
                    return 0;

            }

        }

        /// <summary>
        /// Finds the spline point at arc length input from the start and returns the index of the
        /// segment it lies on. Needs at least three waypoints, because the first segment reads
        /// Waypoints[2].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int GetPointByArcLength(double input, out Garretor.Motion.TrajectoryPlanning.Position output)
        {
            double[,] controlPoints = new double[4, 3];
            int count = Waypoints.Count;
            double[] segmentLengths = new double[count];
            int segmentIndex = 0;
            double accumulated = 0;
            double parameter;
            // Each segment i runs from Waypoints[i] to Waypoints[i+1]. Its four control points
            // borrow the neighbors on each side. At the two ends the end point is repeated,
            // because no neighbor exists there.
            for (int i = 0; i <= count - 2; i++)
            {
                segmentIndex = i;
                if (i == 0)
                {
                    controlPoints = new double[4, 3]
                    {
                        { Waypoints[0].X, Waypoints[0].Y, Waypoints[0].Z},
                        { Waypoints[0].X, Waypoints[0].Y, Waypoints[0].Z},
                        { Waypoints[1].X, Waypoints[1].Y, Waypoints[1].Z},
                        { Waypoints[2].X, Waypoints[2].Y, Waypoints[2].Z}
                    };
                }
                else if (i == count - 2)
                {
                    controlPoints = new double[4, 3]
                    {
                        { Waypoints[count - 3].X, Waypoints[count - 3].Y, Waypoints[count - 3].Z},
                        { Waypoints[count - 2].X, Waypoints[count - 2].Y, Waypoints[count - 2].Z},
                        { Waypoints[count - 1].X, Waypoints[count - 1].Y, Waypoints[count - 1].Z},
                        { Waypoints[count - 1].X, Waypoints[count - 1].Y, Waypoints[count - 1].Z}
                    };
                }
                else
                {
                    controlPoints = new double[4, 3]
                   {
                        { Waypoints[i - 1].X, Waypoints[i - 1].Y, Waypoints[i - 1].Z},
                        { Waypoints[i].X, Waypoints[i].Y, Waypoints[i].Z},
                        { Waypoints[i + 1].X, Waypoints[i + 1].Y, Waypoints[i + 1].Z},
                        { Waypoints[i + 2].X, Waypoints[i + 2].Y, Waypoints[i + 2].Z}
                   };
                }

                // Length of this segment alone, integrated over the spline parameter 0..1.
                segmentLengths[i] = GaussLegendreIntegral(0, 1, controlPoints, Tension);

                // Stops at the first segment whose running total reaches input. At that point
                // accumulated still holds the length before this segment.
                if (accumulated <= input && segmentLengths.Sum() >= input)
                {
                    break;
                }
                else
                {
                    // If input is never reached, the loop ends on the last segment with
                    // accumulated equal to the whole length.
                    accumulated = segmentLengths.Sum();
                }
            }


            output = new Garretor.Motion.TrajectoryPlanning.Position();

            // Solves for the parameter u in 0..1 at which the partial length of this segment
            // equals the remaining distance. The tolerance is 1e-6.
            parameter = NewtonSolve(0, 1, input - accumulated, 0.000001, controlPoints, Tension);

            // Each coordinate is blended from the same four control points and u, giving the point
            // on this segment.
            output.X = HermiteBlend(controlPoints[0, 0], controlPoints[1, 0], controlPoints[2, 0], controlPoints[3, 0], Tension, parameter);
            output.Y = HermiteBlend(controlPoints[0, 1], controlPoints[1, 1], controlPoints[2, 1], controlPoints[3, 1], Tension, parameter);
            output.Z = HermiteBlend(controlPoints[0, 2], controlPoints[1, 2], controlPoints[2, 2], controlPoints[3, 2], Tension, parameter);
            PlannedPoints.Add(output);

            return segmentIndex;
        }

        /// <summary>
        /// Total spline length, using the same control-point scheme as GetPointByArcLength so that
        /// the two agree. Per-segment lengths are returned through segmentLengths.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double ComputeSegmentLengths(out double[] segmentLengths)
        {
            double[,] controlPoints;
            int count, i;
            double total;
            bool[] flags;
            // The array size and the last-segment case use this distinct-point count, while the
            // loop runs over Waypoints.Count. The indexing lines up when every waypoint is
            // distinct.
            count = CountDistinctPoints(Waypoints.ToArray(), out flags);
            total = 0;
            segmentLengths = new double[count - 1];

            for (i = 0; i < Waypoints.Count - 1; i++)
            {
                //control points
                if (i == 0)
                {
                    controlPoints = new double[4, 3]
                    {
                        { Waypoints[0].X, Waypoints[0].Y, Waypoints[0].Z},
                        { Waypoints[0].X, Waypoints[0].Y, Waypoints[0].Z},
                        { Waypoints[1].X, Waypoints[1].Y, Waypoints[1].Z},
                        { Waypoints[2].X, Waypoints[2].Y, Waypoints[2].Z}
                    };
                }
                else if (i == count - 2)
                {
                    controlPoints = new double[4, 3]
                    {
                        { Waypoints[count - 3].X, Waypoints[count - 3].Y, Waypoints[count - 3].Z},
                        { Waypoints[count - 2].X, Waypoints[count - 2].Y, Waypoints[count - 2].Z},
                        { Waypoints[count - 1].X, Waypoints[count - 1].Y, Waypoints[count - 1].Z},
                        { Waypoints[count - 1].X, Waypoints[count - 1].Y, Waypoints[count - 1].Z}
                    };
                }
                else
                {
                    controlPoints = new double[4, 3]
                   {
                        { Waypoints[i - 1].X, Waypoints[i - 1].Y, Waypoints[i - 1].Z},
                        { Waypoints[i].X, Waypoints[i].Y, Waypoints[i].Z},
                        { Waypoints[i+1].X, Waypoints[i+1].Y, Waypoints[i+1].Z},
                        { Waypoints[i+2].X, Waypoints[i+2].Y, Waypoints[i+2].Z}
                   };
                }

                segmentLengths[i] = GaussLegendreIntegral(0, 1, controlPoints, Tension);
                total = total + segmentLengths[i];
            }


            return total;
        }

        /// <summary>
        /// Linear interpolation from the first waypoint toward the last. For example, from (0,0,0)
        /// to (3,4,0) the length is 5, and distance 2.5 gives (1.5,2,0). The distance is not
        /// clamped, so values above the length land beyond the last waypoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int StepAlongLine(double distance, out Garretor.Motion.TrajectoryPlanning.Position point)
        {
            Garretor.Motion.TrajectoryPlanning.Position start, direction;
            start = Waypoints[0];
            direction = Waypoints.Last() - start;
            // A zero-length line has no direction. It returns -1 with a default point.
            if (direction.Norm(2) == 0)
            {
                point = new Garretor.Motion.TrajectoryPlanning.Position();
                return -1;
            }
            double length = direction.Norm(2);
            point = start + (distance / length) * direction;
            PlannedPoints.Add(point);
            return 1;
        }

        /// <summary>
        /// Replaces Waypoints with just start and end, then steps along them. Later calls on this
        /// planner see only these two points.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int StepAlongSegment(Garretor.Motion.TrajectoryPlanning.Position start, Garretor.Motion.TrajectoryPlanning.Position end, double distance, out Garretor.Motion.TrajectoryPlanning.Position point)
        {
            Waypoints = new List<Garretor.Motion.TrajectoryPlanning.Position> { start, end };

            return StepAlongLine(distance, out point);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double GetChordLength()
        {
            // Straight distance between the first two waypoints. Any further points are ignored.
            return (Waypoints[0] - Waypoints[1]).Norm(2);
        }

        /// <summary>
        /// Length of the circular arc from the first waypoint through the middle one to the last.
        /// It also stores CircleCenter and Radius for InterpolateCircularArc.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double GetCircularArcLength()
        {
            Vector<double> first = Waypoints[0].ToVector();
            Vector<double> middle = Waypoints[1].ToVector();
            Vector<double> last = Waypoints[2].ToVector();
            Vector<double> firstToMiddle = middle - first;
            Vector<double> middleToLast = last - middle;
            Vector<double> firstToLast = last - first;

            // A zero cross product means the three points are collinear. Its magnitude also shows
            // whether the turn at the middle is a right angle.
            Vector<double> normal = Garretor.Motion.TrajectoryPlanning.CrossProduct2(firstToMiddle, middleToLast, 3);

            // This is the angle at the middle point between the directions back to the first point
            // and on to the last. It is the inscribed angle, so the arc that passes through the
            // middle point spans 2π − 2·angle.
            double angle = Math.Acos(-(firstToMiddle * middleToLast) / (firstToMiddle.Norm(2) * middleToLast.Norm(2)));

            if (normal.Norm(2) == 0)
            {//일직선

                CircleCenter = null;
                return (last - first).Norm(2);
            }
            else if (normal.Norm(2) == firstToMiddle.Norm(2) * middleToLast.Norm(2))
            {
                CircleCenter = (first + last) / 2;
            }
            else if ((Garretor.Motion.TrajectoryPlanning.CrossProduct2(firstToMiddle, firstToLast, 3).Norm(2)) == firstToMiddle.Norm(2) * firstToLast.Norm(2))
            {
                CircleCenter = (middle + last) / 2;
            }
            else if ((Garretor.Motion.TrajectoryPlanning.CrossProduct2(middleToLast, firstToLast, 3).Norm(2)) == middleToLast.Norm(2) * firstToLast.Norm(2))
            {
                CircleCenter = (first + middle) / 2;
            }
            else
            {
                normal = normal.Normalize(2);
                // The center lies in the points' plane and on the perpendicular bisector planes of
                // both chords. Those three linear equations are solved here.
                Matrix<double> system = MatrixBuild.DenseOfRowVectors(normal, firstToMiddle, middleToLast);
                Vector<double> rhs = VectorBuild.Dense(new double[]{ normal* first,
                        firstToMiddle * (first + middle) / 2,
                        middleToLast * (middle + last) / 2 });

                CircleCenter = system.Inverse() * rhs;
            }

            Radius = (first - CircleCenter).Norm(2);

            // For example, (1,0,0), (0,1,0), (-1,0,0): the two vectors are perpendicular, angle =
            // π/2, the center is (0,0,0) and the radius is 1, so the length is (2π − π)·1 = π.
            return (2 * Math.PI - 2 * angle) * Radius;
        }

        /// <summary>
        /// Arc length from the first waypoint to the last around Waypoints[1], used as the center.
        /// The radius is taken from the start. Acos gives an angle in [0, π], so this is the minor
        /// arc.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double GetShortArcLength()
        {
            CircleCenter = VectorBuild.DenseOfArray(Waypoints[1].ToArray());
            Vector<double> start = Waypoints[0].ToVector();
            Vector<double> end = Waypoints[2].ToVector();

            Radius = (start - CircleCenter).Norm(2);

            Vector<double> toStart = start - CircleCenter;
            Vector<double> toEnd = end - CircleCenter;

            double angle = Math.Acos((toStart * toEnd) / (toStart.Norm(2) * toEnd.Norm(2)));

            if (angle > Math.PI)
            {
                angle = 2 * Math.PI - angle;
            }

            return angle * Radius;
        }

        /// <summary>
        /// Point at arc length distance from the first waypoint along the circle that
        /// GetCircularArcLength stored. Without a stored center it moves along the chord through
        /// StepAlongSegment, which overwrites Waypoints.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int InterpolateCircularArc(double distance, out Garretor.Motion.TrajectoryPlanning.Position point)
        {

            Vector<double> first = Waypoints.First().ToVector();
            Vector<double> middle = Waypoints[1].ToVector();
            Vector<double> last = Waypoints.Last().ToVector();

            if (CircleCenter == null)
            {
                return StepAlongSegment(Waypoints.First(), Waypoints.Last(), distance, out point);
            }

            Vector<double> radial = (first - CircleCenter).Normalize(2);
            Vector<double> toEnd = (last - CircleCenter).Normalize(2);

            // The plane normal comes from the start and end directions about the center. If that
            // is degenerate, it is rebuilt from the turn of the three waypoints.
            Vector<double> normal = Garretor.Motion.TrajectoryPlanning.CrossProduct2(radial, toEnd, 3).Normalize(2);

            if (normal.Norm(2) == 0)
            {
                normal = Garretor.Motion.TrajectoryPlanning.CrossProduct2(middle - first, last - middle, 3).Normalize(2);
            }

            Vector<double> tangent = Garretor.Motion.TrajectoryPlanning.CrossProduct2(normal, radial, 3).Normalize(2);

            Vector<double> pathNormal = Garretor.Motion.TrajectoryPlanning.CrossProduct2(middle - first, last - middle, 3).Normalize(2);

            // Tangent is normal × radial. If this normal opposes the waypoints' own turn, the
            // tangent is flipped so that travel heads toward the middle point.
            if (normal * pathNormal < 0)
            {
                tangent = Garretor.Motion.TrajectoryPlanning.CrossProduct2(radial, normal, 3).Normalize(2);
            }


            // For example, with Radius 2 and distance π, the angle is π/2 and the point is center
            // + 2·tangent.
            double angle = distance / Radius;
            point = new Garretor.Motion.TrajectoryPlanning.Position(Radius * Math.Cos(angle) * radial + Radius * Math.Sin(angle) * tangent + CircleCenter);
            PlannedPoints.Add(point);
            return 1;

        }

        /// <summary>
        /// Fits one circle through start, end and each interior waypoint, and takes that circle's
        /// arc midpoint between start and end. It averages those midpoints, replaces Waypoints with
        /// start, average and end, and returns that arc's length. Needs at least three waypoints.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double SmoothWaypoints()
        {
            int count = Waypoints.Count;

            Garretor.Motion.TrajectoryPlanning.Position[] midpoints = new Garretor.Motion.TrajectoryPlanning.Position[count - 2];
            Garretor.Motion.TrajectoryPlanning.Position start = Waypoints[0];
            Garretor.Motion.TrajectoryPlanning.Position end = Waypoints[count - 1];
            Vector<double> circleCenter;
            Vector<double> normal;
            Vector<double> rhs;
            Matrix<double> system;

            double circleRadius;

            Garretor.Motion.TrajectoryPlanning.Position average;

            for (int i = 1; i < count - 1; i++)
            {
                Garretor.Motion.TrajectoryPlanning.Position current = Waypoints[i];

                normal = Garretor.Motion.TrajectoryPlanning.CrossProductXyz(current - start, end - start).Normalize(2);

                // Same three-plane center solve as GetCircularArcLength, here for start, current
                // and end.
                system = MatrixBuild.DenseOfRowVectors(new Vector<double>[]{ normal,
                        VectorBuild.DenseOfArray((current - start).ToArray()),
                        VectorBuild.DenseOfArray((end - current).ToArray())});

                rhs = VectorBuild.Dense(new double[]{ normal* VectorBuild.DenseOfArray(start.ToArray()),
                        (current - start)*(start + current) / 2,
                        (end - current)*(current + end) / 2 });

                circleCenter = system.Inverse() * rhs;

                circleRadius = (start - new Garretor.Motion.TrajectoryPlanning.Position(circleCenter)).Norm(2);

                Vector<double> radialAxis = (VectorBuild.DenseOfArray(start.ToArray()) - circleCenter).Normalize(2);

                normal = Garretor.Motion.TrajectoryPlanning.CrossProductXyz(current - start, end - start).Normalize(2);
                Vector<double> tangentAxis = Garretor.Motion.TrajectoryPlanning.CrossProduct2(normal, radialAxis, 3);
                // Local frame whose X axis points from the center to start and whose Z axis is the
                // circle normal, so local angle 0 is the start.
                system = MatrixBuild.DenseOfColumnVectors(radialAxis, tangentAxis, normal);

                Vector<double> startOffset = VectorBuild.DenseOfArray(new double[] {
                        start.X - circleCenter[0],
                        start.Y - circleCenter[1],
                        start.Z - circleCenter[2]});

                Vector<double> endOffset = VectorBuild.DenseOfArray(new double[] {
                        end.X - circleCenter[0],
                        end.Y - circleCenter[1],
                        end.Z - circleCenter[2]});

                double sweep = Math.Acos((startOffset * endOffset) / (startOffset.Norm(2) * endOffset.Norm(2)));

                // Acos gives the short sweep. When the turn from start to end opposes the normal,
                // the sweep is taken the long way around.
                if (normal * Garretor.Motion.TrajectoryPlanning.CrossProduct2(startOffset, endOffset, 3) < 0)
                {
                    sweep = 2 * Math.PI - sweep;
                }

                // Rotating the start by half the sweep gives the arc midpoint between start and
                // end on this circle.
                Vector<double> localPoint = VectorBuild.DenseOfArray(new double[] { circleRadius * Math.Cos(sweep/2),
                        circleRadius * Math.Sin(sweep/2), 0 });
                midpoints[i - 1] = new Garretor.Motion.TrajectoryPlanning.Position(system * localPoint + circleCenter);
            }

            average = Garretor.Motion.TrajectoryPlanning.Position.Zero;
            foreach (Garretor.Motion.TrajectoryPlanning.Position midpoint in midpoints)
            {
                average += midpoint;
            }
            average /= midpoints.Length;

            Waypoints = new List<Garretor.Motion.TrajectoryPlanning.Position> { start, average, end };

            return GetCircularArcLength();
        }

        /// <summary>
        /// Length of a circle, helix or spiral from the first waypoint to the last about center and
        /// planeNormal. It stores the rates, angles, rotation and center that GetPointAtDistance
        /// needs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal double GetSpiralLength()
        {
            fullCircle = false;

            Vector<double> start = VectorBuild.DenseOfArray(Waypoints[0].ToArray());
            Vector<double> end = VectorBuild.DenseOfArray(Waypoints.Last().ToArray());
            Vector<double> centerVector = VectorBuild.DenseOfArray(center.ToArray());

            // Start and end in the same place make a full circle in a plane parallel to XY at the
            // start's height. For example, radius 5 with turns 1 gives 2π·5·2 ≈ 62.83.
            if ((start - end).Norm(2) < GeometryHelper.Tolerance)
            {
                fullCircle = true;
                center.Z = start[2];
                Radius = (Waypoints[0] - center).Norm(2);
                planeNormal = new double[] { 0, 0, 1 };
                return 2 * Math.PI * Radius * (turns + 1);
            }
            else if ((start - centerVector).Norm(2) < GeometryHelper.Tolerance && (start - end).Norm(2) < GeometryHelper.Tolerance)
            {
                return -1;
            }

            Vector<double> axis;
            double spiralLength, endRadius;

            // An absent or malformed plane normal falls back to +Z.
            if (planeNormal == null || planeNormal.Length != 3)
            {
                axis = VectorBuild.DenseOfArray(new double[] { 0, 0, 1 });
            }
            else
            {
                axis = VectorBuild.DenseOfArray(planeNormal);
            }

            axis = axis.Normalize(2);
            Vector<double> axisX;
            Vector<double> axisY;
            Vector<double> axisZ;

            // When the path starts at the center, the radius grows from there and the axis is
            // world Z; planeNormal is not used. startRadius is left unchanged here.
            if ((start - centerVector).Norm(2) < GeometryHelper.Tolerance)
            {
                Vector<double> origin = VectorBuild.DenseOfArray(new double[] { 0, 0, 0 });
                Vector<double> startOffset = start - origin;
                Vector<double> endOffset = end - startOffset;
                double sweep = 2 * Math.PI;
                if ((PathType == MotionKind.Helix) || (PathType == MotionKind.Spiral))
                {
                    sweep = sweep + turns * 2 * Math.PI;
                }
                // The radius grows linearly to the end's horizontal distance over the whole sweep.
                // The rise is also spread evenly.
                radialRate = Math.Sqrt((Math.Pow(endOffset[0], 2) + Math.Pow(endOffset[1], 2)) / Math.Pow(sweep, 2));
                axialRate = endOffset[2] / sweep;

                // Polar angle of the end offset in [0, 2π). The local X axis is turned to it
                // because the sweep is a whole number of turns, so the end lies on local X. For
                // example, offset (3,4,0): radialRate 5/(2π), planeAngle ≈ 0.927, and at 2π the
                // radius 5 lands at (3,4).
                double planeAngle = Math.Acos(endOffset[0] / Math.Sqrt(Math.Pow(endOffset[0], 2) + Math.Pow(endOffset[1], 2)));
                if (endOffset[1] < 0)
                {
                    planeAngle = 2 * Math.PI - planeAngle;
                }
                axisX = VectorBuild.DenseOfArray(new double[] { Math.Cos(planeAngle), Math.Sin(planeAngle), 0 });
                axisY = VectorBuild.DenseOfArray(new double[] { -Math.Sin(planeAngle), Math.Cos(planeAngle), 0 });
                axisZ = VectorBuild.DenseOfArray(new double[] { 0, 0, 1 });


                startAngle = 0;
                endAngle = 2 * Math.PI;
                if ((PathType == MotionKind.Helix) || (PathType == MotionKind.Spiral))
                {
                    endAngle = endAngle + turns * 2 * Math.PI;
                }

                double radialPitch = Math.Abs(radialRate) * 2 * Math.PI;
                double axialPitch = axialRate * 2 * Math.PI;
                // Arc length is the difference of ArcLengthIntegral at the two parameter angles.
                // Pitches are the rates times 2π.
                spiralLength = ArcLengthIntegral(radialPitch, axialPitch, endAngle) - ArcLengthIntegral(radialPitch, axialPitch, startAngle);
            }
            else
            {
                Vector<double> startOffset = start - centerVector;
                Vector<double> endOffset;

                // Projects start onto the axis line through center and moves the center to that
                // foot, so the local start offset has no axial part.
                double height = axis * startOffset;
                Vector<double> startFoot = centerVector + axis * height; // p1 
                if (startFoot != centerVector)
                    centerVector = startFoot;

                // Axial rise from start to end, and the end's foot on the axis.
                height = axis * (end - startFoot);
                Vector<double> endFoot = centerVector + axis * height;  // p2 

                startRadius = (start - startFoot).Norm(2); //p1-o
                double endDistance = (end - endFoot).Norm(2); //p2-o
                startOffset = start - startFoot;
                endOffset = end - endFoot;
                double sweepAngle = Math.Acos(startOffset * endOffset / startOffset.Norm(2) / endOffset.Norm(2));

                // Acos gives the short angle in [0, π]. When the end lies on the other side for
                // the chosen direction, the long way 2π − angle is taken. Start and end at the
                // same angle give a full 2π.
                if ((Garretor.Motion.TrajectoryPlanning.CrossProduct2(startOffset.Normalize(2), endOffset.Normalize(2), 3) * axis < 0) && pathChoice == ControlModes.YKE_CIRCULAR_PATH_CHOICE.YKE_CIRCULAR_PATH_CLOCKWISE)
                {
                    sweepAngle = 2 * Math.PI - sweepAngle;
                }
                else if ((Garretor.Motion.TrajectoryPlanning.CrossProduct2(startOffset.Normalize(2), endOffset.Normalize(2), 3) * axis > 0) && pathChoice == ControlModes.YKE_CIRCULAR_PATH_CHOICE.YKE_CIRCULAR_PATH_COUNTER_CLOCKWISE)
                {
                    sweepAngle = 2 * Math.PI - sweepAngle;
                }
                else if (sweepAngle == 0)
                {
                    sweepAngle = 2 * Math.PI;
                }

                if ((PathType == MotionKind.Helix) || (PathType == MotionKind.Spiral))
                {
                    sweepAngle = sweepAngle + turns * 2 * Math.PI;
                }

                axisZ = axis;
                axisX = startOffset.Normalize(2);
                axisY = Garretor.Motion.TrajectoryPlanning.CrossProduct2(axisZ, axisX, 3).Normalize(2);
                // With the CLOCKWISE choice angles advance right-handed about the axis.
                // COUNTER_CLOCKWISE flips axisY so they advance the other way, which matches the
                // sweep choice above.
                if (pathChoice == ControlModes.YKE_CIRCULAR_PATH_CHOICE.YKE_CIRCULAR_PATH_COUNTER_CLOCKWISE)
                {
                    axisY *= -1;
                }
                // Start and end at the same distance from the axis make a circle or helix: its
                // radius does not change, so its angles are counted from the start.
                radialRate = Math.Abs(endDistance - startRadius) < GeometryHelper.Tolerance ? 0 : (endDistance - startRadius) / sweepAngle;
                // For example, radius 5 with a rise of 10 over 2π gives axialRate ≈ 1.59.
                axialRate = height / sweepAngle;


                // Places the start on the spiral r = radialRate·θ at r = startRadius. For example,
                // radius 10 to 20 over 2π gives rate ≈ 1.59, startAngle 2π and endAngle 4π.
                startAngle = radialRate == 0 ? 0 : startRadius / radialRate;
                endAngle = startAngle + sweepAngle;
                double radialPitch = radialRate * 2 * Math.PI;
                double axialPitch = axialRate * 2 * Math.PI;
                if (radialPitch < 0)
                {
                    radialPitch *= -1;
                }
                // At constant radius the helix length is sqrt(R² + axialRate²)·sweep. With R 5 and
                // axialRate 1.59 over 2π that is about 32.97.
                spiralLength = radialRate == 0 ? Math.Sqrt(startRadius * startRadius + axialRate * axialRate) * sweepAngle : ArcLengthIntegral(radialPitch, axialPitch, endAngle) - ArcLengthIntegral(radialPitch, axialPitch, startAngle);
            }
            center = new Garretor.Motion.TrajectoryPlanning.Position(centerVector);
            rotation = MatrixBuild.DenseOfColumnVectors(axisX, axisY, axisZ);

            spiralReady = true;

            // Horizontal distance from the end to the center, used for the extra circling that
            // Circle and Spiral add after the spiral part.
            endRadius = VectorBuild.DenseOfArray(new double[] { Waypoints.Last().X - center.X,
                Waypoints.Last().Y - center.Y, 0 }).Norm(2);


            // Circle with turns adds that many full circles at the end radius. Spiral always adds
            // one. Helix adds none, since its turns are already in the sweep.
            if ((PathType == MotionKind.Circle) && (turns >= 1)) // circle
            {
                return spiralLength + endRadius * 2 * Math.PI * turns;
            }
            else if (PathType == MotionKind.Spiral) //spiral
            {
                return spiralLength + 2 * Math.PI * endRadius;
            }
            else
            {
                return spiralLength;
            }

        }

        /// <summary>
        /// Point at path length input using the state stored by GetSpiralLength. Up to the spiral
        /// length it follows the spiral. Past it, it circles about center at the end's height and
        /// radius.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int GetPointAtDistance(double input, out Garretor.Motion.TrajectoryPlanning.Position output)
        {
            if (fullCircle)
            {
                return GetPointOnFullCircle(input, out output);
            }

            output = new Garretor.Motion.TrajectoryPlanning.Position();

            if (!spiralReady)
            {
                return -1;
            }
            double radialPitch = radialRate * 2 * Math.PI;
            double axialPitch = axialRate * 2 * Math.PI;
            if (radialPitch < 0)
            {
                radialPitch *= -1;
            }

            Vector<double> origin = VectorBuild.DenseOfArray(center.ToArray());
            // Recomputes the same spiral length as GetSpiralLength, without the extra end circles.
            double spiralLength = radialRate == 0 ? Math.Sqrt(startRadius * startRadius + axialRate * axialRate) * (endAngle - startAngle) : ArcLengthIntegral(radialPitch, axialPitch, endAngle) - ArcLengthIntegral(radialPitch, axialPitch, startAngle);

            /* Equation for Spiral => Polar coordinate*/

            if (input < spiralLength + 0.0001) //0.0001 오차처리
            {
                Vector<double> offset = VectorBuild.Dense(3);

                Func<double, double, double, double> lengthFunc = ArcLengthIntegral;

                double target = input + ArcLengthIntegral(radialPitch, axialPitch, startAngle);
                // At constant radius the angle is linear in length. Otherwise a bisection over
                // [startAngle, endAngle] finds the absolute angle whose integral matches, and
                // startAngle is subtracted to make it relative.
                double angle = radialRate == 0 ? input / Math.Sqrt(startRadius * startRadius + axialRate * axialRate) : BisectSolve(startAngle, endAngle, target, 0.00001, radialPitch, axialPitch, lengthFunc) - startAngle;

                // Local spiral point: the radius grows from startRadius and the height from zero,
                // then rotation and origin map it to world.
                offset[0] = (startRadius + radialRate * angle) * Math.Cos(angle);
                offset[1] = (startRadius + radialRate * angle) * Math.Sin(angle);
                offset[2] = axialRate * angle;

                output = new Garretor.Motion.TrajectoryPlanning.Position(rotation * offset + origin);

                PlannedPoints.Add(new Garretor.Motion.TrajectoryPlanning.Position(rotation * offset + origin));
            }
            else if (input > spiralLength)
            {
                // Writes the end's height into the stored center. Later calls read it as the
                // spiral origin.
                center.Z = Waypoints.Last().Z;

                Vector<double> radial = VectorBuild.DenseOfArray((Waypoints.Last() - center).ToArray());
                double endRadius = radial.Norm(2);

                radial = radial.Normalize(2);

                Vector<double> unitZ = VectorBuild.DenseOfArray(new double[] { 0, 0, 1 });
                // Tangent is radial × Z. The CLOCKWISE choice negates the extra length, which
                // reverses the direction of travel.
                Vector<double> tangent = Garretor.Motion.TrajectoryPlanning.CrossProduct2(radial, unitZ, 3).Normalize(2);

                double extraLength = input - spiralLength;

                if (pathChoice == ControlModes.YKE_CIRCULAR_PATH_CHOICE.YKE_CIRCULAR_PATH_CLOCKWISE)
                {
                    extraLength *= -1;
                }

                // For example, end radius 5 with 5π/2 past the spiral length gives a quarter turn.
                double extraAngle = extraLength / endRadius;

                unitZ = endRadius * Math.Cos(extraAngle) * radial + endRadius * Math.Sin(extraAngle) * tangent;

                output = new Garretor.Motion.TrajectoryPlanning.Position(unitZ[0] + center.X, unitZ[1] + center.Y, unitZ[2] + center.Z);

                PlannedPoints.Add(new Garretor.Motion.TrajectoryPlanning.Position(unitZ[0] + center.X, unitZ[1] + center.Y, unitZ[2] + center.Z));
            }
            return 1;
        }

        /// <summary>
        /// Point on the full circle stored by GetSpiralLength, measured from the first waypoint.
        /// The tangent's side of the radius comes from the direction choice. Angles past 2π simply
        /// wrap, which covers the extra turns. For example, Radius 5 and input 5π give center −
        /// 5·radial.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int GetPointOnFullCircle(double input, out Garretor.Motion.TrajectoryPlanning.Position output)
        {
            Garretor.Motion.TrajectoryPlanning.Position radial, tangent;
            double angle;

            radial = (Waypoints[0] - center).Normalize(2);
            tangent = Garretor.Motion.TrajectoryPlanning.CrossProductPoints(new Garretor.Motion.TrajectoryPlanning.Position(planeNormal), radial, 3).Normalize(2);

            if (pathChoice != ControlModes.YKE_CIRCULAR_PATH_CHOICE.YKE_CIRCULAR_PATH_CLOCKWISE)
            {
                tangent = Garretor.Motion.TrajectoryPlanning.CrossProductPoints(radial, new Garretor.Motion.TrajectoryPlanning.Position(planeNormal), 3).Normalize(2);
            }
            angle = input / Radius;

            output = Radius * Math.Cos(angle) * radial + Radius * Math.Sin(angle) * tangent + center;
            PlannedPoints.Add(output);
            return 1;
        }


    }
}
