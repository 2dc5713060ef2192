/*
 * Configures per-station kinematics for trajectory planning and answers simple geometric queries
 * against it. Each station holds a CorrectedMatrix whose rows 4i+j give element [i,j] of a
 * homogeneous transform as coefficients over a pose feature vector. TransformMatrix is a working
 * copy that the offset methods rebuild from CorrectedMatrix and that the lock methods then
 * collapse for fixed rotary angles. Call the offsets before any lock, because an offset rebuild
 * discards earlier locks. BuildTransform evaluates such a matrix at a pose, and SolveLinearAxes
 * inverts its translation rows for X, Y and Z. Per-axis limits are stored per station and checked
 * over whole paths, and the Z helpers move a pose along its tool direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using System.Runtime.CompilerServices;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        #region methods

        /// <summary>
        /// Solves for the three linear axes that put the translation at the target, given B and C
        /// in degrees, by treating translation as linear in X, Y and Z.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static double[] SolveLinearAxes(Matrix<double> target, double angleB, double angleC, Matrix<double> parameters)
        {
            // Columns 0–8 of translation rows 3, 7 and 11 go to J_0123 and columns 9–11 to M_456,
            // so translation = J_0123·f[0..8] + M_456·(X,Y,Z).
            Matrix<double> J_0123 = matrixBuilder.Dense(3, 9);
            Matrix<double> M_456 = matrixBuilder.Dense(3, 3);
            // X, Y, Z and the fourth argument are zeroed, so the first nine features depend only
            // on the angles, converted here from degrees to radians.
            Vector<double> features = BuildPoseFeatureVector(new Pose6D(0.0, 0.0, 0.0, 0.0,
                angleB * Math.PI / 180, angleC * Math.PI / 180));
            Vector<double> rotaryFeatures = vectorBuilder.Dense(9);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 9; j++)
                {
                    J_0123[i, j] = parameters[i * 4 + 3, j];
                    rotaryFeatures[j] = features[j];
                }
                for (int j = 0; j < 3; j++)
                {
                    M_456[i, j] = parameters[i * 4 + 3, j + 9];
                }
            }
            var rotaryPart = J_0123 * rotaryFeatures;
            Vector<double> targetPosition = vectorBuilder.Dense(new double[] { target[0, 3], target[1, 3], target[2, 3] });
            // The result is [X, Y, Z] satisfying M_456·xyz = target translation − rotary part,
            // with the target translation read from column 3 of its first three rows.
            return (M_456.Inverse() * (targetPosition - rotaryPart)).ToArray();
        }

        /// <summary>
        /// Evaluates a 12-row coefficient matrix at a pose and returns the 4×4 homogeneous
        /// transform.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Matrix<double> BuildTransform(Pose6D pose, Matrix<double> parameters)
        {
            Matrix<double> transform = matrixBuilder.Dense(4, 4);
            // The fourth pose value is forced to 0, and B and C are converted from degrees to
            // radians before features are built.
            Vector<double> features = BuildPoseFeatureVector(new Pose6D(pose.X, pose.Y, pose.Z, 0.0,
                pose.B * Math.PI / 180, pose.C * Math.PI / 180));
            // Row 3 stays zero except [3,3] = 1, giving the homogeneous bottom row.
            transform[3, 3] = 1;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    int k = 4 * i + j;
                    // Element [i,j] is the dot product of the features with coefficient row 4i+j,
                    // so the feature length must match the parameter column count.
                    transform[i, j] = features * parameters.Row(k);
                }
            }
            return transform;
        }
        #endregion methods

        #region interfaces

        /// <summary>
        /// 工件坐标系配置函数
        /// 在顺/逆运动学求解前调用,以工装坐标系为基础添加offset
        /// 比如：基础坐标系加上offset[0]就是在x轴添加offset，offset[1]、offset[2]同理
        /// </summary>
        /// <param name="stationID">工件ID</param>
        /// <param name="offset">以工装坐标系为基准添加的位置</param>
        /// <returns> '静默'状态码 </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode WorkPiece_Offset(uint stationID, double[] offset)
        {
            Vector<double> v = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(offset);
            if (stations.TryGetValue(stationID, out var station))
            {
                Position offsetPoint = new Position(offset);
                // An unchanged offset skips the rebuild, so any locks already applied stay in
                // TransformMatrix.
                if (offsetPoint != station.WorkPieceOffset)
                {
                    // The rebuild starts from CorrectedMatrix, discarding any earlier tool offset
                    // and axis locks.
                    station.TransformMatrix = CopyMatrix(station.CorrectedMatrix);
                    for (int i = 0; i < 4 * 3; i++)
                    {
                        // For every coefficient column, translation row 4i+3 gains rotation rows
                        // 4i..4i+2 dotted with the offset, i.e. t += R·offset. If R evaluates to
                        // identity, the translation shifts by exactly (offset[0], offset[1],
                        // offset[2]).
                        station.TransformMatrix[0 * 4 + 3, i] +=
                        MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(
                            new double[] { station.CorrectedMatrix[0, i] , station.CorrectedMatrix[1, i], station.CorrectedMatrix[2, i] }) * v;
                        station.TransformMatrix[1 * 4 + 3, i] +=
                        MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(
                            new double[] { station.CorrectedMatrix[4, i] , station.CorrectedMatrix[5, i] , station.CorrectedMatrix[6, i] })* v;
                        station.TransformMatrix[2 * 4 + 3, i] +=
                        MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(
                            new double[] { station.CorrectedMatrix[8, i] , station.CorrectedMatrix[9, i] , station.CorrectedMatrix[10, i] })* v;
                        station.WorkPieceOffset = offsetPoint;
                        stations[stationID] = station;
                    }
                }
                // OK is returned whether or not the offset changed.
                return KT_RetCode.OK;
            }
            else return KT_RetCode.StationIDNotExist;
        }

        /// <summary>
        /// 刀具坐标系配置函数
        /// 在顺/逆运动学求解前调用,以刀头力控中心基准添加offset
        /// 比如：基础坐标系加上offset[0]就是在x轴添加offset，offset[1]、offset[2]同理
        /// </summary>
        /// <param name="stationID">工件ID</param>
        /// <param name="offset">以工装坐标系为基准添加的位置</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Tool_PhyAxis_Offset(uint stationID, double[] offset)
        {
            // The caller's array is negated in place, so the caller sees the flipped values
            // afterwards and ToolOffset is stored negated.
            offset[0] *= -1;
            offset[1] *= -1;
            offset[2] *= -1;
            Vector<double> v = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(offset);
            if (stations.TryGetValue(stationID, out var station))
            {
                // This reset runs before the comparison, so every call drops any work-piece offset
                // and locks applied earlier.
                station.TransformMatrix = CopyMatrix(station.CorrectedMatrix);
                Position offsetPoint = new Position(offset);
                if (offsetPoint != station.ToolOffset)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Columns 9–11 of the translation rows multiply X, Y and Z (see
                        // SolveLinearAxes), and column 8 is the constant term (see the lock
                        // methods). The constant translation therefore gains M·(−offset); for
                        // example, with M identity and offset (1,0,0), the constant x term drops
                        // by 1.
                        station.TransformMatrix[i * 4 + 3, 8] +=
                        MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(
                            new double[] { station.CorrectedMatrix[i * 4 + 3, 9], station.CorrectedMatrix[i * 4 + 3, 10], station.CorrectedMatrix[i * 4 + 3, 11] }) * v;
                    }
                    station.ToolOffset = offsetPoint;
                    stations[stationID] = station;
                }
                return KT_RetCode.OK;
            }
            else return KT_RetCode.StationIDNotExist;
        }

        /// <summary>
        /// 设置轴限位值函数
        /// 在顺/逆运动学求解前调用,如果求解值超过限位范围则返回错误值
        /// </summary>
        /// <param name="stationID">工件ID</param>
        /// <param name="axis">轴名（X,Y,Z...）</param>
        /// <param name="max_pos">轴极大值</param>
        /// <param name="min_pos">轴极小值</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Set_Axis_Limit(uint stationID, Axis axis, double max_pos, double min_pos)
        {
            if (stations.TryGetValue(stationID, out var station))
            {
                // Min and max are stored as given, with no check that min < max.
                station.Limits.SetMin(axis, min_pos);
                station.Limits.SetMax(axis, max_pos);
                stations[stationID] = station;
            }
            else
            {
                // An unknown station ID registers a new StationData holding only these limits.
                station = new StationData();
                station.Limits.SetMin(axis, min_pos);
                station.Limits.SetMax(axis, max_pos);
                stations.Add(stationID, station);
            }

            return KT_RetCode.OK;
        }

        /// <summary>
        /// 获取轴限位值函数
        /// 返回参数就是极大值和极小值
        /// </summary>
        /// <param name="stationID">工件ID</param>
        /// <param name="axis">轴名（X,Y,Z...）</param>
        /// <param name="min_and_max_pos"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Get_Axis_Limit(uint stationID, Axis axis, out double[] min_and_max_pos)
        {
            // For a missing station the out array stays two zeros.
            min_and_max_pos = new double[2];
            if (stations.TryGetValue(stationID, out var station))
            {
                min_and_max_pos = new double[] { station.Limits.GetMin(axis), station.Limits.GetMax(axis) };
                // Equal min and max is treated as "not set", though both values are still returned
                // in [min, max] order.
                if (min_and_max_pos[0] == min_and_max_pos[1])
                {
                    return KT_RetCode.AxisLimitNotSet;
                }
                return KT_RetCode.OK;
            }
            else return KT_RetCode.StationIDNotExist;
        }

        /// <summary>
        /// 锁定A轴角度
        /// </summary>
        /// <param name="stationID">工件ID</param>
        /// <param name="th_A">A轴的转角</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Lock_RotAxis_A(uint stationID, double th_A)//角度转弧度
        {
            // Folds a fixed A angle into the coefficients, removing A-dependent terms from
            // TransformMatrix.
            if (stations.TryGetValue(stationID, out var station))
            {
                th_A = th_A * Math.PI / 180;
                var transform = CopyMatrix(station.TransformMatrix);
                // By the trig order in Lock_RotAxis_AC, columns hold sinA, cosA, sinC, cosC,
                // sinA·sinC, sinA·cosC, cosA·sinC, cosA·cosC, constant. Fixing A moves the
                // products into the sinC/cosC columns and the pure-A terms into the constant.
                for (int i = 0; i < 4 * 3; i++)
                {
                    // For example, at A = 90° (sin 1, cos ≈ 0), column 2 gains column 4, column 3
                    // gains column 5, and column 8 gains column 0.
                    transform[i, 2] += transform[i, 4] * Math.Sin(th_A) + transform[i, 6] * Math.Cos(th_A);
                    transform[i, 3] += transform[i, 5] * Math.Sin(th_A) + transform[i, 7] * Math.Cos(th_A);
                    transform[i, 8] += transform[i, 0] * Math.Sin(th_A) + transform[i, 1] * Math.Cos(th_A);
                    // Zeroing makes a second lock a no-op until an offset call rebuilds
                    // TransformMatrix from CorrectedMatrix.
                    transform[i, 0] = transform[i, 1] = transform[i, 4] = transform[i, 5] = transform[i, 6] = transform[i, 7] = 0;
                }
                station.TransformMatrix = CopyMatrix(transform);
                stations[stationID] = station;
                return KT_RetCode.OK;
            }
            else return KT_RetCode.StationIDNotExist;

        }

        /// <summary>
        /// Folds fixed A and C angles (degrees) into the constant column, leaving TransformMatrix
        /// dependent only on the remaining features.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KT_RetCode Lock_RotAxis_AC(uint stationID, double thetaA, double thetaC)//角度转弧度
        {
            if (stations.TryGetValue(stationID, out var station))
            {
                thetaA = thetaA * Math.PI / 180;
                thetaC = thetaC * Math.PI / 180;

                var transform = CopyMatrix(station.TransformMatrix);
                // Entries are ordered to match coefficient columns 0–7.
                Vector<double> trigTerms = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(
                    new[] {Math.Sin(thetaA) , Math.Cos(thetaA) ,
                           Math.Sin(thetaC) , Math.Cos(thetaC) ,
                           Math.Sin(thetaA) * Math.Sin(thetaC) ,
                           Math.Sin(thetaA) * Math.Cos(thetaC) ,
                           Math.Cos(thetaA) * Math.Sin(thetaC) ,
                           Math.Cos(thetaA) * Math.Cos(thetaC) });
                Vector<double> rotaryTerms = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(8);
                for (int i = 0; i < 4 * 3; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        rotaryTerms[j] = transform[i, j];
                        transform[i, j] = 0;
                    }
                    // Each row's constant gains the evaluated rotary terms. For example, at A = C
                    // = 0 the trig vector is (0,1,0,1,0,0,0,1), so column 8 gains columns 1, 3 and
                    // 7.
                    transform[i, 8] += rotaryTerms * trigTerms;
                }


                station.TransformMatrix = CopyMatrix(transform);
                stations[stationID] = station;
                return KT_RetCode.OK;
            }
            else return KT_RetCode.StationIDNotExist;

        }


        /// <summary>
        /// 检验目标点是否超出限位值
        /// </summary>
        /// <param name="stationID">工件ID</param>
        /// <param name="position">位置</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static KT_RetCode CheckPathLimits(uint stationID, List<Pose6D> position)
        {
            // All six axis limits must exist and be set; the first failing code is returned before
            // any pose is examined.
            KT_RetCode kt_RetCode;
            kt_RetCode = Get_Axis_Limit(stationID, Axis.X, out double[] x_Limit);
            if (kt_RetCode != KT_RetCode.OK)
                return kt_RetCode;
            kt_RetCode = Get_Axis_Limit(stationID, Axis.Y, out double[] y_Limit);
            if (kt_RetCode != KT_RetCode.OK)
                return kt_RetCode;
            kt_RetCode = Get_Axis_Limit(stationID, Axis.Z, out double[] z_Limit);
            if (kt_RetCode != KT_RetCode.OK)
                return kt_RetCode;
            kt_RetCode = Get_Axis_Limit(stationID, Axis.A, out double[] A_Limit);
            if (kt_RetCode != KT_RetCode.OK)
                return kt_RetCode;
            kt_RetCode = Get_Axis_Limit(stationID, Axis.B, out double[] B_Limit);
            if (kt_RetCode != KT_RetCode.OK)
                return kt_RetCode;
            kt_RetCode = Get_Axis_Limit(stationID, Axis.C, out double[] C_Limit);
            if (kt_RetCode != KT_RetCode.OK)
                return kt_RetCode;

            // Each bound is widened by 0.001, and the first offending pose is reported, axes
            // checked X, Y, Z, A, B, C. An empty list yields OK. With X limits [0,100], X =
            // 100.0005 passes and X = 100.002 fails.
            foreach (var v in position)
            {
                if (v.X <=x_Limit[0] - 0.001 || v.X >= x_Limit[1] + 0.001)
                {
                    return KT_RetCode.ValuesExceedLimit_X;
                }
                else if (v.Y <= y_Limit[0] - 0.001 || v.Y >= y_Limit[1] + 0.001)
                {
                    return KT_RetCode.ValuesExceedLimit_Y;
                }
                else if (v.Z < z_Limit[0] - 0.001 || v.Z >= z_Limit[1] + 0.001)
                {
                    return KT_RetCode.ValuesExceedLimit_Z;
                }
                else if (v.A <= A_Limit[0] - 0.001 || v.A >= A_Limit[1] + 0.001)
                {
                    return KT_RetCode.ValuesExceedLimit_A;
                }
                else if (v.B <= B_Limit[0] - 0.001 || v.B >= B_Limit[1] + 0.001)
                {
                    return KT_RetCode.ValuesExceedLimit_B;
                }
                else if (v.C <= C_Limit[0] - 0.001 || v.C >= C_Limit[1] + 0.001)
                {
                    return KT_RetCode.ValuesExceedLimit_C;
                }
            }
            return KT_RetCode.OK;
        }

        /// <summary>
        /// 根据当前工装坐标系的Z轴方向矢量已知，求目标点，目标点为沿着工装坐标系Z轴正方向平移距离length后的点
        /// </summary>
        /// <param name="stationID">当前工件ID</param>
        /// <param name="startp">当前点</param>
        /// <param name="length">沿着Z轴正方向平移的距离</param>
        /// <returns>目标点的坐标</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pose6D AxisZ_Raise(uint stationID, Pose6D startp, double length)
        {
            // The azimuth is C shifted by 270°, so the direction is (−sinB·cosC, −sinB·sinC,
            // cosB). C % 360 keeps a negative C negative, so C = −90 gives azimuth 180. B = 0
            // gives (0,0,1).
            var v = DirectionFromAngles(new double[] { startp.B, (startp.C % 360+270)%360 });
            // The direction has unit length, so length is the distance moved.
            return startp + v * length;
        }

        /// <summary>
        /// 根据当前工装坐标系的Z轴方向矢量已知，求目标点，目标点为沿着工装坐标系Z轴正方向平移距离距离coorZ后的点
        /// </summary>
        /// <param name="stationID">当前工件ID</param>
        /// <param name="startp">当前点</param>
        /// <param name="coorZ">与当前点对齐到目标点Z轴的坐标</param>
        /// <returns>目标点的坐标</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pose6D AxisZ_ArriveTo(uint stationID, Pose6D startp, double coorZ, bool isFun)
        {
            // Px keeps the original start for the secant fallback below.
            var Px = startp;
            var V = DirectionFromAngles(new double[] { startp.B, (startp.C % 360 + 270) % 360 });

            // Steps accumulate from the start, starting at 1.0 along the tool direction and
            // shrinking tenfold near the target.
            double length = 1.0;
            double[] axis;
            while (true)
            {
                startp = startp + V * length;
                PosAngToAxis5Dot(stationID, startp.ToArray(), out axis, startp.C);
                // A result is returned once the Z axis error is within 0.0001 and smaller than the
                // current step.
                if (Math.Abs(axis[2] - coorZ) < Math.Abs(length) && Math.Abs(axis[2] - coorZ) < 0.0001)
                {
                    return startp;
                }
                else if (Math.Abs(axis[2] - coorZ) < Math.Abs(length) && Math.Abs(axis[2] - coorZ) >= 0.0001)
                {
                    // `length *= -0.1` flips the current sign when Z is below target, while `0.1`
                    // keeps it when above; either way the step shrinks tenfold.
                    if (axis[2] - coorZ < 0)
                    {
                        length *=-0.1;
                    }
                    else
                    {
                        length *= 0.1;
                    }
                }
                else if (Math.Abs(axis[2] - coorZ) > 100 * Math.Abs(length))
                {
                    break;
                }
            }
            // The fallback samples Z at Px and at Px + 0.1·V and assumes Z is linear in distance
            // along V.
            length = 0.1;
            startp = Px + V * length;
            PosAngToAxis5Dot(stationID, Px.ToArray(), out double[] axisA, startp.C);
            PosAngToAxis5Dot(stationID, startp.ToArray(), out double[] axisB, startp.C);
            // This is a secant step. For example, zA = 10 and zB = 10.05 with coorZ = 11 moves
            // 0.1·(1/0.05) = 2 units. Equal zA and zB make the ratio infinite or NaN.
            startp = Px + V * length * (coorZ - axisA[2]) / (axisB[2] - axisA[2]);
            return startp;
        }

        /// <summary>
        /// 根据当前工装坐标系的Z轴方向矢量已知，求目标点，目标点为沿着工装坐标系Z轴正方向平移距离距离coorZ后的点
        /// </summary>
        /// <param name="stationID">当前工件ID</param>
        /// <param name="startp">当前点</param>
        /// <param name="coorZ">与当前点对齐到目标点Z轴的坐标</param>
        /// <returns>目标点的坐标</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Pose6D AxisZ_ArriveTo(uint stationID, Pose6D startp, double coorZ)
        {
            // Takes a one-unit step along the tool direction to measure how much axis Z changes
            // per unit of travel.
            var v = AxisZ_Raise(stationID, startp, 1.0);
            PosAngToAxis5Dot(stationID, startp.ToArray(), out double[] axisA_upd, startp.C);
            PosAngToAxis5Dot(stationID, v.ToArray(), out double[] axisB_upd, v.C);
            var zPerUnit = axisB_upd[2] - axisA_upd[2];
            var zToGo = coorZ - axisA_upd[2];
            // The travel distance is (coorZ − zA)/zPerUnit. For example, zA = 10, zB = 10.5 and
            // coorZ = 12 give a distance of 4. This assumes Z is linear along the direction.
            v = AxisZ_Raise(stationID, startp, zToGo / zPerUnit);
            return v;
        }

        /// <summary>
        /// 经过五轴角度矫正后的Z轴方向矢量
        /// </summary>
        /// <param name="m5">B/C轴的角度信息</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Pose6D DirectionFromAngles(double[] angles)//角度转弧度后的方向矢量
        {
            // angles[0] tilts away from +Z and angles[1] sets the azimuth, both in degrees.
            var x = Math.Sin(angles[0] * Math.PI / 180) * Math.Sin(angles[1] * Math.PI / 180);
            var y = Math.Sin(angles[0] * Math.PI / 180) * Math.Cos(angles[1] * Math.PI / 180);
            var z = Math.Cos(angles[0] * Math.PI / 180);
            // y is negated, so B = 90 with azimuth 0 yields (0, −1, 0).
            return new Pose6D(x, -y, z);
        }
        #endregion interfaces
    }
}
