/*
 * Rebuilds a station's kinematic matrices after a camera change and stores them in the shared
 * stations map. A binary parameter file supplies ParameterMatrix together with eight calibration
 * poses, a coupler pose and two base poses. Measured five-axis poses then refit the rotation
 * center into ParameterMatrix, and UpdateCalibrationTransform derives CorrectedMatrix from the
 * result. The calls must run in that order, because each one reads the shared static matrix the
 * previous one wrote. In the matrices, row 4i + j yields entry [i, j] of a 3x4 transform, column 8
 * holds constant terms, and columns 9 to 11 weight X, Y and Z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics;
using Geometry;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        /// <summary>
        /// Returns -1 when the parameter file cannot be read, and otherwise the value
        /// CalibrateRotationCenter returns. Each array is read as a five-axis pose. An existing
        /// station keeps its Limits; a new station is added without Limits being set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static double SetStructDataAfterCameraChanged(UInt32 stationID, String structParamFile, List<double[]> axis5_5p)
        {
            var calibrationPoses = new Pose6D[8];
            Pose6D couplerPose = new Pose6D();
            Pose6D leftBasePose = new Pose6D();
            Pose6D rightBasePose = new Pose6D();

            if (ReadStructParamFile(structParamFile, ref calibrationPoses, ref couplerPose, ref leftBasePose, ref rightBasePose) != 1)
            {
                return -1;
            }

            Pose6D[] poses = new Pose6D[axis5_5p.Count];

            for (int i = 0; i < axis5_5p.Count; i++)
            {
                poses[i] = new Pose6D(axis5_5p[i], 5);
            }

            var error = CalibrateRotationCenter(poses);
            if (error == -1) return -1;

            // Runs after calibration so it starts from the ParameterMatrix that calibration just
            // shifted.
            UpdateCalibrationTransform(calibrationPoses, couplerPose, leftBasePose, rightBasePose);
            var station = new StationData();

            station.StationId = stationID;
            station.ParameterMatrix = CopyMatrix(ParameterMatrix);
            station.CorrectedMatrix = CopyMatrix(CorrectedMatrix);
            // TransformMatrix starts equal to the corrected matrix; the pose conversions read
            // TransformMatrix.
            station.TransformMatrix = CopyMatrix(CorrectedMatrix);

            // Replacing an entry keeps its previous Limits, so recalibration does not reset axis
            // limits.
            if (stations.TryGetValue(stationID, out StationData existing))
            {
                station.Limits = existing.Limits;
                stations[stationID] = station;
            }
            else
            {
                stations.Add(stationID, station);
            }

            return error;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void LoadStructFromCsv(UInt32 stationID, String csvPath)
        {
            var reader = new StreamReader(csvPath); ;

            try
            {
                var parameterMatrix = matrixBuilder.Dense(12, 12);
                var correctedMatrix = matrixBuilder.Dense(12, 12);

                for (int i = 0; i < 12; i++)
                {
                    var data = reader.ReadLine();
                    var dataArray = data.Split(',');

                    for (int j = 0; j < 12; j++)
                    {
                        parameterMatrix[i, j] = Convert.ToDouble(dataArray[j]);
                    }
                }

                for (int i = 0; i < 12; i++)
                {
                    var data = reader.ReadLine();
                    var dataArray = data.Split(',');

                    for (int j = 0; j < 12; j++)
                    {
                        correctedMatrix[i, j] = Convert.ToDouble(dataArray[j]);
                    }
                }

                // These defaults apply only to a new station; an existing station's limits replace
                // them below.
                var limits = new AxisLimits();
                limits.SetMin(Axis.X, -100);
                limits.SetMin(Axis.Y, -100);
                limits.SetMin(Axis.Z, -100);
                limits.SetMin(Axis.A, -100);
                limits.SetMin(Axis.B, -100);
                limits.SetMin(Axis.C, -3000);

                limits.SetMax(Axis.X, 300);
                limits.SetMax(Axis.Y, 300);
                limits.SetMax(Axis.Z, 300);
                limits.SetMax(Axis.A, 90);
                limits.SetMax(Axis.B, 90);
                limits.SetMax(Axis.C, 3000);

                var station = new StationData();

                station.StationId = stationID;
                station.ParameterMatrix = CopyMatrix(parameterMatrix);
                station.CorrectedMatrix = CopyMatrix(correctedMatrix);
                station.TransformMatrix = CopyMatrix(correctedMatrix);
                station.Limits = limits;
                if (stations.TryGetValue(stationID, out StationData existing))
                {
                    station.Limits = existing.Limits;
                    stations[stationID] = station;
                }
                else
                {
                    stations.Add(stationID, station);
                }
            }
            catch 
            { 
            }
            finally
            {
                // Runs on success and failure alike, so the file handle is released either way.
                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Reports through KT_RetCode and passes the calibration value out through error, which
        /// stays -1 if the parameter file cannot be read. The list must hold at least one pose,
        /// because its first element is read directly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static KT_RetCode SetStructDataAfterCameraChanged(UInt32 stationID, String structParamFile, List<Pose6D> axis5_5p, out double error)
        {
            Pose6D[] calibrationPoses = new Pose6D[8];
            Pose6D couplerPose = new Pose6D();
            Pose6D leftBasePose = new Pose6D();
            Pose6D rightBasePose = new Pose6D();
            error = -1;

            if (ReadStructParamFile(structParamFile, ref calibrationPoses, ref couplerPose, ref leftBasePose, ref rightBasePose) != 1)
            {
                return KT_RetCode.ParameterFileReadError;
            }

            // Only the first pose is tested. A zero norm there sets error to 0 and skips
            // CalibrateRotationCenter, so ParameterMatrix stays as read from the file.
            var ABC0 = axis5_5p[0];

            // 移動量がゼロの場合はキャリブレーションチェックを行わない
            if (ABC0.Norm(2) == 0) error = 0;
            else error = CalibrateRotationCenter(axis5_5p.ToArray());
            if (error == -1) return KT_RetCode.CameraChangeError;

            UpdateCalibrationTransform(calibrationPoses, couplerPose, leftBasePose, rightBasePose);
            var station = new StationData();

            station.StationId = stationID;
            station.ParameterMatrix = CopyMatrix(ParameterMatrix);
            station.CorrectedMatrix = CopyMatrix(CorrectedMatrix);
            station.TransformMatrix = CopyMatrix(CorrectedMatrix);

            if (stations.TryGetValue(stationID, out StationData existing))
            {
                station.Limits = existing.Limits;
                stations[stationID] = station;
            }
            else
            {
                stations.Add(stationID, station);
            }

            return KT_RetCode.OK;
        }

        /// <summary>
        /// Runs two least-squares fits. First, the poses after the first are projected onto a plane
        /// through the origin whose normal is their mean tool Z axis, and a circle is fitted there.
        /// Its center is subtracted from the X and Y constant terms, and the result is written to
        /// ParameterMatrix. Second, each pose's own position is mapped into its frame and a sphere
        /// is fitted; the method returns the sphere's squared radius, or 0 when that fit's normal
        /// matrix is not rank 4.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double CalibrateRotationCenter(Pose6D[] poses)
        {
            var R_param = CopyMatrix(ParameterMatrix);
            int count = poses.Count();

            // 1. ロボット原点からtemp原点へのパラメータ Tb
            List<Matrix<double>> Tb = new List<Matrix<double>>();
            // One transform per pose, built from the unshifted parameters.
            for (int i = 0; i < poses.Count(); i++)
            {
                var M = BuildTransform(poses[i], R_param);
                Tb.Add(CopyMatrix(M));
            }
            // 2. 法線ベクトル＋原点平面を求める
            var x_point = vectorBuilder.Dense(poses.Count() - 1);
            var y_point = vectorBuilder.Dense(poses.Count() - 1);
            var z_point = vectorBuilder.Dense(poses.Count() - 1);
            var t1_plus_t2_x = vectorBuilder.Dense(poses.Count() - 1);
            var t1_plus_t2_y = vectorBuilder.Dense(poses.Count() - 1);
            var t1_plus_t2_z = vectorBuilder.Dense(poses.Count() - 1);

            // Index 0 is left out of the plane and circle fit; only poses 1 to count − 1
            // contribute, and column 2 supplies each frame's Z axis.
            for (var i = 0; i < count - 1; i++)
            {
                x_point[i] = Tb[i + 1][0, 3];
                y_point[i] = Tb[i + 1][1, 3];
                t1_plus_t2_x[i] = Tb[i + 1][0, 2];
                t1_plus_t2_y[i] = Tb[i + 1][1, 2];
                t1_plus_t2_z[i] = Tb[i + 1][2, 2];
            }

            var normal = vectorBuilder.DenseOfArray(new double[]
            {
                GeometryHelper.Mean(t1_plus_t2_x), GeometryHelper.Mean(t1_plus_t2_y), GeometryHelper.Mean(t1_plus_t2_z)
            });
            // The normal is normalized so that acos of its Z component below gives a true tilt
            // angle.
            normal = normal.Normalize(2);

            for (var i = 0; i < count - 1; i++)
            {
                // Lifts each point onto the plane n·p = 0 through the origin by solving for Z; a
                // normal with zero Z component makes this divide by zero.
                z_point[i] = -(normal[0] * x_point[i] + normal[1] * y_point[i]) / normal[2];
            }

            // theta1 is the normal's tilt from +Z and theta2 its azimuth. The azimuth is forced to
            // 0 when there is no tilt, since it has no meaning for a normal along Z.
            double offsetAngle_theta1 = Math.Acos(normal[2]); // 適切
            double offsetAngle_theta2; // 適切
            if (offsetAngle_theta1 == 0)
            {
                offsetAngle_theta2 = 0;
            }
            else
            {
                offsetAngle_theta2 = Math.Atan2(normal[1], normal[0]);
            }

            // 3. 原点平面上へ投影
            var NormalP = matrixBuilder.Dense(count - 1, 4);
            for (int i = 0; i < count - 1; i++)
            {
                NormalP[i, 0] = x_point[i];
                NormalP[i, 1] = y_point[i];
                NormalP[i, 2] = z_point[i];
                NormalP[i, 3] = 1;
            }

            var TempZYtoNormal = AxisRotationMatrix(Axis.Z, offsetAngle_theta2) * AxisRotationMatrix(Axis.Y, offsetAngle_theta1);
            // Applying the inverse of Rz(theta2)·Ry(theta1) turns the normal into +Z, so every
            // point lies in an XY plane for the 2-D circle fit.
            NormalP = (TempZYtoNormal.Inverse() * NormalP.Transpose()).Transpose();

            var P2 = matrixBuilder.Dense(count - 1, 3);
            var Coef2 = vectorBuilder.Dense(count - 1);
            for (var i = 0; i < count - 1; i++)
            {
                P2[i, 0] = 2 * NormalP[i, 0];
                P2[i, 1] = 2 * NormalP[i, 1];
                P2[i, 2] = 1; // 4行目はP2の原点2p
                // Circle fit x² + y² = 2a·x + 2b·y + c, giving center (a, b) and radius² = c + a²
                // + b². Example: (1,0), (−1,0) and (0,1) give a = b = 0 and c = 1. At least three
                // non-collinear points after the first are needed.
                Coef2[i] = Math.Pow(NormalP[i, 0], 2) + Math.Pow(NormalP[i, 1], 2);
            }

            // Normal equations (PᵀP)⁻¹Pᵀy for the three unknowns a, b and c.
            var Origin2d_Param = (P2.Transpose() * P2).Inverse() * P2.Transpose() * Coef2;

            // 原点平面上の原点
            var Origin2d = TempZYtoNormal * vectorBuilder.DenseOfArray(new double[]
            {
                Origin2d_Param[0], Origin2d_Param[1], 0, 1,
            });

            // The center is rotated back to the base frame and taken off the constant terms of the
            // X and Y translation rows, which makes it the new X/Y origin; its Z component is not
            // applied.
            R_param[3, 8] -= Origin2d[0];
            R_param[7, 8] -= Origin2d[1];

            // Stored before the rank check below, so a return of 0 still keeps this shift.
            ParameterMatrix = CopyMatrix(R_param);

            // yi = [2*xi*ti−1 2*yi*ti−1 2*zi*ti−1 1]
            var PPPP = matrixBuilder.Dense(poses.Count(), 4);
            var coeffCCCC = vectorBuilder.Dense(poses.Count());

            // Every pose, including the first, is used here; each translation, mapped through its
            // own inverse transform, gives a point for the sphere fit x² + y² + z² = 2a·x + 2b·y +
            // 2c·z + d.
            for (int i = 0; i < poses.Count(); i++)
            {
                var Tb_temp = BuildTransform(poses[i], R_param);
                var y_new = Tb_temp.Inverse() * vectorBuilder.DenseOfArray(new double[]
                {
                    Tb_temp[0, 3], Tb_temp[1, 3], Tb_temp[2, 3], 1
                });
                PPPP[i, 0] = y_new[0] * 2;
                PPPP[i, 1] = y_new[1] * 2;
                PPPP[i, 2] = y_new[2] * 2;
                PPPP[i, 3] = 1;
                coeffCCCC[i] = Math.Pow(y_new[0], 2) + Math.Pow(y_new[1], 2) + Math.Pow(y_new[2], 2);
            }

            // Rank 4 needs at least four points that do not share one plane; otherwise the method
            // returns 0 with no sphere fitted.
            if ((PPPP.Transpose() * PPPP).Rank() != 4) return 0;

            var CenterP_param = (PPPP.Transpose() * PPPP).Inverse() * PPPP.Transpose() * coeffCCCC;

            // Squared radius d + a² + b² + c². Example: points 2 from center (1, 0, 0) give 4.
            return CenterP_param[3] + Math.Pow(CenterP_param[0], 2) + Math.Pow(CenterP_param[1], 2) + Math.Pow(CenterP_param[2], 2);
        }

        /// <summary>
        /// Averages the translations of the poses after the first, subtracts the means from the X,
        /// Y and Z constant terms of R_param, and returns 0 in every case.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double CenterBaseOnAveragePosition(Pose6D[] poses)
        {
            var R_param = CopyMatrix(ParameterMatrix);
            int count = poses.Count();

            // 1. ロボット原点からtemp原点へのパラメータ Tb
            List<Matrix<double>> Tb = new List<Matrix<double>>();
            for (int i = 0; i < poses.Count(); i++)
            {
                var M = BuildTransform(poses[i], R_param);
                Tb.Add(CopyMatrix(M));
            }

            // 2. 法線ベクトル＋原点平面を求める
            var ave_x_point = vectorBuilder.Dense(poses.Count() - 1);
            var ave_y_point = vectorBuilder.Dense(poses.Count() - 1);
            var ave_z_point = vectorBuilder.Dense(poses.Count() - 1);

            for (var i = 0; i < count - 1; i++)
            {
                ave_x_point[i] = Tb[i + 1][0, 3];
                ave_y_point[i] = Tb[i + 1][1, 3];
                ave_z_point[i] = Tb[i + 1][2, 3];
            }

            var a = ave_x_point.Average();
            var b = ave_y_point.Average();
            var c = ave_z_point.Average();

            R_param[3, 8] -= a;
            R_param[7, 8] -= b;
            R_param[11, 8] -= c;

            return 0;
        }

        /// <summary>
        /// Averages the positions of all poses, including the first, and shifts the three constant
        /// terms of R_param by that mean. It then solves each pose's B and C alone through
        /// SolveAxisAngles and returns one result per pose, in input order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<Pose6D> ComputeLocalPoses(Pose6D[] poses)
        {
            List<Pose6D> results = new List<Pose6D>();
            var R_param = CopyMatrix(ParameterMatrix);
            Position avg = Position.Zero;
            foreach (var item in poses)
            {
                var M = BuildTransform(item, R_param);

                avg += new Position(M[0, 3], M[1, 3], M[2, 3]);
            }
            // Divides by the pose count, so the poses array must not be empty.
            avg /= poses.Length;
            R_param[3, 8] -= avg.X;
            R_param[7, 8] -= avg.Y;
            R_param[11, 8] -= avg.Z;

            foreach (var item in poses)
            {
                var R = new Pose6D(0, 0, 0, 0, item.B, item.C);
                Pose6D angles = default(Pose6D);
                SolveAxisAngles(R, R_param, ref angles);
                results.Add(angles);
            }
            return results;
        }

        /// <summary>
        /// <para>キャリブレーションデータと基本位置からParameterMatrixを補正し、</para>
        /// <para>その結果をCorrectedMatrixに設定する</para>
        /// </summary>
        /// <param name="calibrationPoses">キャリブレーションデータ</param>
        /// <param name="couplerPose">補正前カプラー変換行列</param>
        /// <param name="leftBasePose">左基本位置</param>
        /// <param name="rightBasePose">右基本位置</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UpdateCalibrationTransform(
            Pose6D[] calibrationPoses, Pose6D couplerPose, Pose6D leftBasePose, Pose6D rightBasePose)
        {
            // Chains the steps: calibration points go to the base frame, a plane is fitted, and
            // the negated distance from the right base point to it becomes the Z offset for
            // SolvePlanarOffset. That planar offset, together with the coupler and left base
            // poses, gives the offset for ApplyTransformCorrection, which produces
            // CorrectedMatrix. calibrationPoses must hold at least eight entries.
            var R_param = CopyMatrix(ParameterMatrix);

            // Listing each of the eight poses twice doubles both XᵀX and Xᵀ1 in the plane fit, so
            // the fitted plane matches the eight-point fit.
            var doubledPoses = new Pose6D[16];
            for (int i = 0; i < 8; i++)
            {
                doubledPoses[i] = calibrationPoses[i];
                doubledPoses[i + 8] = calibrationPoses[i];
            }

            var Tbn = TransformPointsToBase(doubledPoses, R_param);
            var rightBasePoint = TransformPointToBase(rightBasePose, R_param);

            double[] d = FitPlaneCoefficients(Tbn);
            // DistanceToPlane is never negative, so this offset is zero or negative.
            var distance = -DistanceToPlane(new Position(rightBasePoint.ToArray()), d);

            var dot = SolvePlanarOffset(couplerPose, distance, R_param);
            var offset = ComputeOffsetVector(couplerPose, leftBasePose, dot, R_param);

            CorrectedMatrix = CopyMatrix(ApplyTransformCorrection(offset, dot, R_param));
        }

        /// <summary>
        /// baseMatrixをベースに、Origin2d[0], Origin2d[1], zPに対して
        /// キャリブレーションした結果を返す
        /// </summary>
        /// <param name="Origin2d">キャリブレーション後の回転軸</param>
        /// <param name="zP">キャリブレーション後の原点</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Matrix<double> ApplyTransformCorrection(double[] Origin2d, double[] zP, Matrix<double> baseMatrix)
        {
            // Any matrix other than 12x12 yields null.
            if (baseMatrix.RowCount != 12 || baseMatrix.ColumnCount != 12)
                return null;

            var corrected = Matrix<double>.Build.Dense(12, 12);
            for (var j = 0; j < 12; j++)
            {
                for (var k = 0; k < 12; k++)
                {
                    corrected[j, k] = baseMatrix[j, k];
                }
            }
            for (var j = 0; j < 12; j++)
            {
                // For every feature column, the translation rows gain the rotation rows weighted
                // by zP, i.e. t' = t + R·zP in the pose's own frame. Example: zP = (0, 0, 5) adds
                // five times row 2 to row 3. The rows are read from baseMatrix, so the order of
                // updates does not matter.
                corrected[3, j] = baseMatrix[3, j] + baseMatrix[0, j] * zP[0] + baseMatrix[1, j] * zP[1] + baseMatrix[2, j] * zP[2];
                corrected[7, j] = baseMatrix[7, j] + baseMatrix[4, j] * zP[0] + baseMatrix[5, j] * zP[1] + baseMatrix[6, j] * zP[2];
                corrected[11, j] = baseMatrix[11, j] + baseMatrix[8, j] * zP[0] + baseMatrix[9, j] * zP[1] + baseMatrix[10, j] * zP[2];
            }

            // Origin2d then shifts only the constant terms, a base-frame offset that does not
            // depend on B or C.
            corrected[3, 8] += Origin2d[0];
            corrected[7, 8] += Origin2d[1];
            corrected[11, 8] += Origin2d[2];

            return corrected;
        }

        /// <summary>
        /// キャリブレーションpへZ軸移動分の平面上のずれ量（回転中心は考慮しない）
        /// </summary>
        /// <param name="p">位置</param>
        /// <param name="zP">Z方向ずれ量</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double[] SolvePlanarOffset(Pose6D p, double zP, Matrix<double> baseMatrix)
        {
            // General matrix containing rotation coefficients
            var M_param = BuildTransform(p, baseMatrix);
            // Solves for dx and dy so that moving by (dx, dy, zP) in the pose's frame sets its X
            // and Y translation to zero: m00·dx + m01·dy = −m03 − m02·zP, and likewise for row 1.
            // The 2x2 rotation block must be invertible.
            var m00 = M_param[0, 0];
            var m01 = M_param[0, 1];
            var m02 = M_param[0, 2];
            var m03 = M_param[0, 3];
            var m10 = M_param[1, 0];
            var m11 = M_param[1, 1];
            var m12 = M_param[1, 2];
            var m13 = M_param[1, 3];

            var rotation2d = Matrix<double>.Build.Dense(2, 2);
            rotation2d[0, 0] = m00;
            rotation2d[0, 1] = m01;
            rotation2d[1, 0] = m10;
            rotation2d[1, 1] = m11;

            var dd = rotation2d.Inverse() * vectorBuilder.DenseOfArray(new double[]
            {
                -m03 - m02 * zP, -m13 - m12 * zP
            });

            return new double[] { dd[0], dd[1], zP };
        }

        /// <summary>
        /// WとDを通るような球の中心
        /// </summary>
        /// <param name="p1">W1</param>
        /// <param name="p2">D</param>
        /// <param name="dot">WとDを通る法線ベクトルd</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double[] ComputeOffsetVector(Pose6D p1, Pose6D p2, double[] dot, Matrix<double> baseMatrix)
        {
            var D = TransformPointToBase(p1, baseMatrix);
            var W1 = TransformPointToBase(p2, baseMatrix);

            // The first two results are therefore W1 minus D along X and Y.
            var W1W2 = D - W1;

            // Here zP is a matrix: the transform of p2 followed by a translation by dot. The third
            // result is the negated Z translation of its inverse.
            var zP = BuildTransform(p2, baseMatrix) * TranslationMatrix(new Position(dot)); // プラスは逆

            var inverse = zP.Inverse();

            return new double[] { -W1W2.X, -W1W2.Y, -inverse[2, 3] };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Pose6D TransformPointToBase(Pose6D p, Matrix<double> baseMatrix)
        {
            // Maps X, Y and Z through a 3x3 block of negated linear-axis coefficients, taken from
            // columns 9 to 11 of translation rows 3, 7 and 11. The other fields keep Pose6D.Zero's
            // values. Example: if those coefficients form −I, the point comes back unchanged.
            Matrix<double> result = matrixBuilder.Dense(1, 3);
            Matrix<double> rotation = matrixBuilder.Dense(3, 3);
            result[0, 0] = p.X;
            result[0, 1] = p.Y;
            result[0, 2] = p.Z;

            for (int i = 3; i < 12; i += 4) // 行 3, 7, 11
            {
                for (int j = 9; j < 12; j++) // 列 9, 10, 11
                {
                    // i / 4 turns rows 3, 7 and 11 into block rows 0, 1 and 2.
                    rotation[i / 4, j - 9] = -baseMatrix[i, j];
                }
            }

            var xyzs = (rotation * result.Transpose()).Transpose();

            Pose6D point = Pose6D.Zero;
            point.X = xyzs[0, 0];
            point.Y = xyzs[0, 1];
            point.Z = xyzs[0, 2];

            return point;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Pose6D[] TransformPointsToBase(Pose6D[] p, Matrix<double> baseMatrix)
        {
            // Convert Pose6D[] to a matrix
            Matrix<double> matrix = matrixBuilder.Dense(p.Count(), 3);
            Matrix<double> rotation = matrixBuilder.Dense(3, 3);
            for (int i = 0; i < p.Count(); i++)
            {
                matrix[i, 0] = p[i].X;
                matrix[i, 1] = p[i].Y;
                matrix[i, 2] = p[i].Z;
            }

            for (int i = 3; i < 12; i += 4) // 行 3, 7, 11
            {
                for (int j = 9; j < 12; j++) // 列 9, 10, 11
                {
                    rotation[i / 4, j - 9] = -baseMatrix[i, j];
                }
            }


            var xyz = (rotation * matrix.Transpose()).Transpose();

            var result = new Pose6D[p.Count()];
            for (var i = 0; i < p.Count(); i++)
            {
                // Result elements start at their default and receive only X, Y and Z.
                result[i].X = xyz[i, 0];
                result[i].Y = xyz[i, 1];
                result[i].Z = xyz[i, 2];
            }

            return result;
        }

        /// <summary>
        /// 点群に当てはまる平面 ax + by + cz - 1 = 0 の係数を最小二乗法で求める
        /// </summary>
        /// <param name="p">点群</param>
        /// <returns>{ a, b, c, -1 }。点群が座標平面上にある場合は { a, b, c, 0 }。求められない場合はnull</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double[] FitPlaneCoefficients(Pose6D[] p)
        {
            int pointNumber = p.Count();
            // A vector of ones: the right-hand side of a·x + b·y + c·z = 1.
            var constant = vectorBuilder.Dense(p.Count(), 1);

            // Each flag is cleared by any coordinate that is not exactly zero on its axis.
            bool bool_All_z = true;
            bool bool_All_y = true;
            bool bool_All_x = true;

            //matrixに変換です

            // 1. 行列Xを作成
            var X = Matrix<double>.Build.Dense(pointNumber, 3);

            // 行列Xに値を入れます
            for (int i = 0; i < pointNumber; i++)
            {
                X[i, 0] = p[i].X;
                X[i, 1] = p[i].Y;
                X[i, 2] = p[i].Z;
            }

            // 全部z平面にあるか
            for (int i = 0; i < pointNumber; i++)
            {
                if (X[i, 2] != 0)// posion of nth
                {
                    bool_All_z = false;
                }
            }

            // 全部y平面にあるか
            for (int i = 0; i < pointNumber; i++)
            {
                if (X[i, 1] != 0)// posion of nth
                {
                    bool_All_y = false;
                }
            }
            // 全部x平面にあるか
            for (int i = 0; i < pointNumber; i++)
            {
                if (X[i, 0] != 0)// posion of nth
                {
                    bool_All_x = false;
                }
            }




            // Z is checked first, so points all at the origin return the Z = 0 plane. The fourth
            // term 0 fits DistanceToPlane's constant slot.
            if (bool_All_z)
            {
                var result = vectorBuilder.DenseOfArray(new double[]
                {
                    0, 0, 1, // x
                });
                return new double[] { result[0], result[1], result[2], 0 };
            }
            else if (bool_All_y)
            {
                var result = vectorBuilder.DenseOfArray(new double[]
                {
                    0, 1, 0, // x
                });
                return new double[] { result[0], result[1], result[2], 0 };
            }
            else if (bool_All_x)
            {
                var result = vectorBuilder.DenseOfArray(new double[]
                {
                   1, 0,0, // x
                });
                return new double[] { result[0], result[1], result[2], 0 };
            }




            // 2. 行列Xの転置行列を求める
            var XTranspose = X.Transpose();

            //3　 行列Xの転置行列*Xを求める
            var TimesXTranspose = XTranspose * X;

            //確認　行列Rank
            if (TimesXTranspose.Determinant() == 0)
            {
                //Matrix is NOT full rank.
                return null;
            }

            //4. [行列X ^ T * 行列X] ^ -1を求める
            TimesXTranspose = TimesXTranspose.Inverse();

            // Least squares (XᵀX)⁻¹Xᵀ1. Example: (1,0,0), (0,1,0) and (0,0,1) give a = b = c = 1.
            // Points on a plane through the origin other than the three coordinate planes make XᵀX
            // singular and hit the null return above.
            var result1 = TimesXTranspose * XTranspose * constant;

            return new double[] { result1[0], result1[1], result1[2], -1 };

        }

        /// <summary>
        /// 点と平面の距離
        /// </summary>
        /// <param name="P">点</param>
        /// <param name="d">平面の係数</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static double DistanceToPlane(Position P, double[] d)
        {
            // Example: plane {0, 0, 1, 0} and a point with Z = −3 give 3; the fitted plane {1, 1,
            // 1, −1} and the origin give 1/√3 ≈ 0.577.
            var a = d[0];
            var b = d[1];
            var c = d[2];
            var l = d[3];
            return Math.Abs(a * P.X + b * P.Y + c * P.Z + l) / Math.Sqrt(a * a + b * b + c * c);
        }

        /// <summary>
        /// 6 --> 12
        /// </summary>
        /// <param name="pose"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Vector<double> BuildPoseFeatureVector(Pose6D pose)
        {
            // B and C are used directly in sine and cosine, so callers must pass radians; A is
            // ignored. The index order must match the station matrix columns, with index 8 as the
            // constant term. Example: B = π/2, C = 0 gives [1, 0, 0, 1, 0, 1, 0, 0, 1, X, Y, Z].
            var features = vectorBuilder.Dense(12);
            features[0] = Math.Sin(pose.B);
            features[1] = Math.Cos(pose.B);
            features[2] = Math.Sin(pose.C);
            features[3] = Math.Cos(pose.C);
            features[4] = Math.Sin(pose.B) * Math.Sin(pose.C);
            features[5] = Math.Sin(pose.B) * Math.Cos(pose.C);
            features[6] = Math.Cos(pose.B) * Math.Sin(pose.C);
            features[7] = Math.Cos(pose.B) * Math.Cos(pose.C);
            features[8] = 1;
            features[9] = pose.X;
            features[10] = pose.Y;
            features[11] = pose.Z;

            return features;
        }

        /// <summary>
        /// 補正パラメータファイル読み込み
        /// </summary>
        /// <param name="paramFile">補正パラメータファイル</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int ReadStructParamFile(
            String paramFile,
            ref Pose6D[] calibrationPoses, ref Pose6D couplerPose, ref Pose6D leftBasePose, ref Pose6D rightBasePose)
        {

            // Returns -1 for a missing file and 1 on success. The file is 210 doubles read by
            // BinaryReader: 144 for the matrix, 48 for eight poses of six values, then six each
            // for the coupler, left base and right base poses.
            if (!File.Exists(paramFile))
            {
                return -1;
            }

            // The stream is opened before the try, so an exception while opening propagates
            // instead of returning -1.
            var reader = new BinaryReader(new FileStream(paramFile, FileMode.Open, FileAccess.Read));

            try
            {
                var matrixValues = new double[144];
                var poseValues = new double[48];
                var couplerValues = new double[6];
                var leftValues = new double[6];
                var rightValues = new double[6];

                var paramMatrix = matrixBuilder.Dense(12, 12);
                for (var i = 0; i < 144; i++)
                {
                    matrixValues[i] = reader.ReadDouble();
                }

                for (var i = 144; i < 192; i++)
                {
                    poseValues[i - 144] = reader.ReadDouble();
                }

                for (var i = 192; i < 198; i++)
                {
                    couplerValues[i - 192] = reader.ReadDouble();
                }

                for (var i = 198; i < 204; i++)
                {
                    leftValues[i - 198] = reader.ReadDouble();
                }

                for (var i = 204; i < 210; i++)
                {
                    rightValues[i - 204] = reader.ReadDouble();
                }

                reader.Close();

                for (var i = 0; i < 12; i++)
                {
                    for (var j = 0; j < 12; j++)
                    {
                        // Values are stored column by column: value index j·12 + i goes to [i, j],
                        // so the thirteenth value fills [0, 1].
                        paramMatrix[i, j] = matrixValues[j * 12 + i];
                    }
                }

                // The caller's array is filled in place and must have at least eight slots.
                for (var i = 0; i < 8; i++)
                {
                    calibrationPoses[i] = new Pose6D(poseValues[i * 6], poseValues[i * 6 + 1], poseValues[i * 6 + 2], poseValues[i * 6 + 3], poseValues[i * 6 + 4], poseValues[i * 6 + 5]);
                }

                couplerPose = new Pose6D(couplerValues[0], couplerValues[1], couplerValues[2], couplerValues[3], couplerValues[4], couplerValues[5]);
                leftBasePose = new Pose6D(leftValues[0], leftValues[1], leftValues[2], leftValues[3], leftValues[4], leftValues[5]);
                rightBasePose = new Pose6D(rightValues[0], rightValues[1], rightValues[2], rightValues[3], rightValues[4], rightValues[5]);

                // ParameterMatrix is replaced only after all 210 values have been read; a short
                // file throws EndOfStreamException, returns -1 and leaves the matrix unchanged.
                ParameterMatrix = CopyMatrix(paramMatrix);
            }
            catch
            {
                reader.Close();
                return -1;
            }

            return 1;
        }
    }
}
