/*
 * Reads and writes binary parameter files, turns planned segment results into time- or value-based
 * output events, and computes blend arcs between consecutive motion requests. LoadMatrixFile reads
 * back the 12×12 column-major block that SaveMatrixFile writes first, and stores it in the shared
 * ParameterMatrix. ComputeOutputs takes a flat run of per-sample parameter values and a tick
 * offset from CollectAxisValues. It then uses the small predicate classes at the end with
 * List.FindIndex to find the first sample that reaches each threshold. ComputeBlend dispatches on
 * the current request's transition mode, and ComputeCircularBlend samples both paths to find
 * points at the blend radius from the corner. Segment indices differ between helpers:
 * CollectSegments takes a start counted from 1, CollectAxisValues one counted from 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Runtime.CompilerServices;
using MathNet.Numerics;
using ControlModes;

namespace Garretor.Motion
{
    public partial class TrajectoryPlanning
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int LoadMatrixFile([In] string path)
        {
            int result;
            // Null and empty paths are rejected before File.Exists is called; either case returns
            // -1 and leaves ParameterMatrix untouched.
            if (path == "" || path == null)
            {
                result = -1;
            }
            else if (!File.Exists(path))
            {
                result = -1;
            }
            else
            {
                BinaryReader binaryReader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
                // Exactly 144 doubles (1152 bytes) are read. Anything after them, such as the
                // poses and second matrix that SaveMatrixFile appends, is ignored.
                double[] values = new double[144];
                Matrix<double> matrix = matrixBuilder.Dense(12, 12);

                // A file shorter than 144 doubles makes ReadDouble throw. The catch closes the
                // reader and returns -1 before ParameterMatrix is assigned, so the previous matrix
                // stays in place.
                try
                {
                    for (int i = 0; i < 144; i++)
                    {
                        values[i] = binaryReader.ReadDouble();
                    }
                    binaryReader.Close();
                    for (int j = 0; j < 12; j++)
                    {
                        for (int k = 0; k < 12; k++)
                        {
                            // The file is column-major: flat index k*12+j goes to row j, column k.
                            // For example the second double in the file (index 1) lands in
                            // matrix[1,0], and index 12 lands in matrix[0,1].
                            matrix[j, k] = values[k * 12 + j];
                        }
                    }
					// ParameterMatrix is replaced only after all 144 values have been read and
					// placed.
					ParameterMatrix = CopyMatrix(matrix);
                }
                catch
                {
                    binaryReader.Close();
                    return -1;
                }
                // 1 signals success and -1 signals every failure path.
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Overwrites an existing file with a fixed binary layout: the matrix column-major, then
        /// eight poses of six doubles each (X, Y, Z, A, B, C), then poseA, poseB and poseC, then
        /// trailingMatrix column-major. That is 144 + 48 + 18 + 144 = 354 doubles, or 2832 bytes.
        /// Returns -1 when the file does not exist, so this method does not create new files.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SaveMatrixFile([In] string path, [In] Matrix<double> matrix, [In] Matrix<double> trailingMatrix, [In] Pose6D[] poses, [In] Pose6D poseA, [In] Pose6D poseB, [In] Pose6D poseC)
        {
            int result;
            if (!File.Exists(path))
            {
                result = -1;
            }
            else
            {
                // FileMode.Create truncates the existing file before the first write, so a failure
                // part-way leaves only the values written up to that point.
                BinaryWriter binaryWriter = new BinaryWriter(new FileStream(path, FileMode.Create));

                try
                {
                    // The inner loop runs over rows k, so values go out column by column, which
                    // matches the k*12+j index that LoadMatrixFile uses when reading.
                    for (var j = 0; j < 12; j++)
                    {
                        for (var k = 0; k < 12; k++)
                        {
                            binaryWriter.Write(matrix[k, j]);
                        }
                    }
                    // Exactly the first eight poses are written. A shorter array throws
                    // IndexOutOfRangeException, which the catch turns into -1.
                    for (var i = 0; i < 8; i++)
                    {
                        binaryWriter.Write(poses[i].X);
                        binaryWriter.Write(poses[i].Y);
                        binaryWriter.Write(poses[i].Z);
                        binaryWriter.Write(poses[i].A);
                        binaryWriter.Write(poses[i].B);
                        binaryWriter.Write(poses[i].C);
                    }
                    binaryWriter.Write(poseA.X);
                    binaryWriter.Write(poseA.Y);
                    binaryWriter.Write(poseA.Z);
                    binaryWriter.Write(poseA.A);
                    binaryWriter.Write(poseA.B);
                    binaryWriter.Write(poseA.C);
                    binaryWriter.Write(poseB.X);
                    binaryWriter.Write(poseB.Y);
                    binaryWriter.Write(poseB.Z);
                    binaryWriter.Write(poseB.A);
                    binaryWriter.Write(poseB.B);
                    binaryWriter.Write(poseB.C);
                    binaryWriter.Write(poseC.X);
                    binaryWriter.Write(poseC.Y);
                    binaryWriter.Write(poseC.Z);
                    binaryWriter.Write(poseC.A);
                    binaryWriter.Write(poseC.B);
                    binaryWriter.Write(poseC.C);
                    // The second matrix uses the same column-major order as the first.
                    for (var j = 0; j < 12; j++)
                    {
                        for (var k = 0; k < 12; k++)
                        {
                            binaryWriter.Write(trailingMatrix[k, j]);
                        }
                    }
                    binaryWriter.Close();
                }
                catch
                {
                    // Closing here releases the file handle. The file keeps whatever bytes were
                    // written before the exception.
                    binaryWriter.Close();
                    return -1;
                }
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Treats the Parameters lists of all results as one concatenated sequence and returns the
        /// element at the global index. Each result whose list is too short is skipped, and its
        /// Count is subtracted from the index. Example: with Counts 5 and 3 and index 6, 6 ≥ 5 so
        /// index becomes 1, and results[1].Parameters[1] is returned. An index past the total, or
        /// an empty results list, yields 0.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double GetValueAt([In] List<PlanResult> results, [In] uint index)
        {
            double result = 0.0;
            for (int i = 0; i < results.Count; i++)
            {
                if (index >= results[i].Parameters.Count)
                {
                    index -= (uint)results[i].Parameters.Count;
                }
                else
                {
                    result = results[i].Parameters[(int)index];
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the compare entries for one output configuration over the samples of segments
        /// segmentIndex to segmentIndex+span-1. For a time source, tick is a global sample index
        /// with tickOffset added. For a distance source, distance holds the axis value reached and
        /// tick stays local. uint.MaxValue in tick and double.MaxValue in distance mark a threshold
        /// that the samples never reach. Always returns OK; an empty sample set returns an empty
        /// list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static KT_RetCode ComputeOutputs([In] int segmentIndex, [In] YKS_GroupDoConfig doConfig, [In] List<PlanResult> results, [In] double cycleTime, out List<CompareStruct> outputs, [In] uint baseTick, [In] Queue<YKS_GroupDigitalInputConfig> inputQueue)
        {
            outputs = new List<CompareStruct>();
            CompareStruct entry = new CompareStruct
            {
                DoConfig = doConfig
            };
            List<double> values;
            uint tickOffset;
            // values holds the concatenated Parameters of the chosen segments. tickOffset counts
            // the Points in all earlier segments, so local indices can be turned into global ones.
            CollectAxisValues(segmentIndex, doConfig.span, results, out values, out tickOffset);
            if (values.Count == 0)
            {
                return KT_RetCode.OK;
            }
            // The cycle time is scaled by 1/1000 once here, so every elapsed/cycleTime below
            // yields a sample count. A cycleTime of 4 becomes 0.004, and an elapsed 0.1 then maps
            // to tick 25.
            cycleTime /= 1000.0;
            // Immediate mode emits exactly one entry.
            if (doConfig.out_mode == YKE_GROUP_DO_MODE.GROUP_DO_IMMEDIATELY)
            {
                CompareContext compareContext = new CompareContext();
                compareContext.Threshold = doConfig.time_dist_rate;
                if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.TICK_TIME || doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.TICK_DISTANCE)
                {
                    if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.TICK_DISTANCE)
                    {
                        // TICK_DISTANCE counts time back from the end of the samples. With 100
                        // samples, cycleTime 0.004 and time_dist_rate 0.1, the threshold becomes
                        // 0.4 − 0.1 = 0.3, which gives tick 75.
                        compareContext.Threshold = (double)values.Count * cycleTime - compareContext.Threshold;
                    }
                    // A threshold beyond the last sample leads to the unreachable markers below.
                    // Equality is allowed and gives tick == values.Count, one past the last index,
                    // which is why the distance lookup falls back to the last value in that case.
                    if (compareContext.Threshold / cycleTime <= (double)values.Count)
                    {
                        entry.tick = (uint)Math.Floor(compareContext.Threshold / cycleTime);
                        if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                        {
                            if (entry.tick == (uint)values.Count)
                            {
                                entry.distance = values.Last<double>();
                            }
                            else
                            {
                                entry.distance = ((entry.tick >= 0U) ? values[(int)entry.tick] : double.MaxValue);
                            }
                        }
                        else
                        {
                            // Only time-sourced entries get the offset; distance-sourced entries
                            // keep the local tick.
                            entry.tick += tickOffset;
                        }
                    }
                    else
                    {
                        entry.tick = uint.MaxValue;
                        if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                        {
                            entry.distance = double.MaxValue;
                        }
                    }
                }
                else if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.FIRST_TO_TIME || doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.FIRST_TO_DISTANCE || doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.FIRST_TO_END_TIME)
                {
                    // FIRST_TO_TIME measures from the first value, so threshold = first +
                    // time_dist_rate. The two other modes overwrite this value just below.
                    compareContext.Threshold += values[0];
                    if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.FIRST_TO_DISTANCE)
                    {
                        // Here time_dist_rate acts as a fraction of the value range: first 0, last
                        // 10 and rate 0.25 give threshold 2.5.
                        compareContext.Threshold = doConfig.time_dist_rate * (values.Last<double>() - values[0]) + values[0];
                    }
                    else if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.FIRST_TO_END_TIME)
                    {
                        // FIRST_TO_END_TIME measures back from the last value instead of forward
                        // from the first.
                        compareContext.Threshold = values.Last<double>() - doConfig.time_dist_rate;
                    }
                    // FindIndex returns the first index whose value is at or above the threshold,
                    // or -1. The cast turns -1 into uint.MaxValue, and in the distance branch the
                    // > values.Count test maps that to double.MaxValue.
                    entry.tick = (uint)values.FindIndex(new Predicate<double>(compareContext.ReachesThreshold));
                    if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                    {
                        if (entry.tick > (uint)values.Count || entry.tick < 0U)
                        {
                            entry.distance = double.MaxValue;
                        }
                        else if (entry.tick == (uint)values.Count)
                        {
                            entry.distance = values.Last<double>();
                        }
                        else
                        {
                            entry.distance = values[(int)entry.tick];
                        }
                    }
                    else
                    {
                        // The not-found marker is kept as it is rather than offset, so adding
                        // tickOffset cannot wrap it around to a small tick.
                        entry.tick = ((entry.tick != uint.MaxValue) ? (entry.tick + tickOffset) : entry.tick);
                    }
                }
                else if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.END_TIME)
                {
                    // END_TIME fires one past the final sample, in global ticks.
                    entry.tick = tickOffset + (uint)values.Count;
                    if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                    {
                        entry.distance = values.Last<double>();
                    }
                }
                else if (doConfig.cmp_mode == YKE_GROUP_COMPARE_MODE.FIRST_TIME)
                {
                    // FIRST_TIME fires at the first sample of the range.
                    entry.tick = tickOffset;
                    if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                    {
                        entry.distance = values[0];
                    }
                }
                // A TRUE value turns the entry into a digital-input wait that takes the next
                // queued input configuration. The queue must hold one, or Dequeue throws
                // InvalidOperationException. outputs is still empty at this point, so the stored
                // value is TRUE.
                if (doConfig.value == YKE_BOOL.TRUE)
                {
                    entry.InputConfig = inputQueue.Dequeue();
                    entry.DoConfig.value = ((outputs.Count == 0) ? YKE_BOOL.TRUE : ((YKE_BOOL)(1 - (int)outputs.Last<CompareStruct>().DoConfig.value)));
                    entry.Type = OutType.DI;
                }
                else
                {
                    // Otherwise the entry is a plain output carrying the configured value.
                    entry.DoConfig.value = doConfig.value;
                    entry.Type = OutType.DO;
                }
                outputs.Add(entry);
            }
            else if (doConfig.out_mode == YKE_GROUP_DO_MODE.GROUP_DO_INTERVAL)
            {
                // Each pulse counts as two edges, so the loops below run over twice the configured
                // number. Entries that are assigned DoConfig after this line carry the doubled
                // number.
                doConfig.number *= 2U;
                // alter_unit FALSE places edges on the axis values themselves. The else branch
                // places them on elapsed time converted to ticks.
                if (doConfig.alter_unit == YKE_BOOL.FALSE)
                {
                    LimitCheck limitCheck = new LimitCheck();
                    // The first edge sits time_dist_rate past the first value. Later edges add
                    // time_dist_off on odd steps and time_dist_on on even steps. First value 0,
                    // rate 1, off 2, on 3 and number 2 give edges at 1, 3, 6 and 8.
                    limitCheck.Limit = doConfig.time_dist_rate + values[0];
                    for (uint i = 0U; i < doConfig.number; i += 1U)
                    {
                        if (i > 0U)
                        {
                            limitCheck.Limit += ((i % 2U == 0U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        // Once an edge lies past the last value, one closing FALSE entry is placed
                        // at the end of the range (the last value, or one past the final tick),
                        // and no further edges are produced.
                        if (limitCheck.Limit > values.Last<double>())
                        {
                            if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                            {
                                entry.distance = values.Last<double>();
                            }
                            else
                            {
                                entry.tick = tickOffset + (uint)values.Count;
                            }
                            entry.DoConfig = doConfig;
                            entry.DoConfig.value = YKE_BOOL.FALSE;
                            entry.Type = OutType.DO;
                            outputs.Add(entry);
                            break;
                        }
                        // The delegate is created once and reused. ReachesLimit reads Limit at
                        // each call, so the Limit updated above applies to each later FindIndex.
                        if (limitCheck.LimitPredicate == null)
                        {
                            limitCheck.LimitPredicate = new Predicate<double>(limitCheck.ReachesLimit);
                        }
                        entry.tick = (uint)values.FindIndex(limitCheck.LimitPredicate);
                        if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                        {
                            if (entry.tick > (uint)values.Count || entry.tick < 0U)
                            {
                                entry.distance = double.MaxValue;
                            }
                            else if (entry.tick == (uint)values.Count)
                            {
                                entry.distance = values.Last<double>();
                            }
                            else
                            {
                                entry.distance = values[(int)entry.tick];
                            }
                        }
                        else
                        {
                            entry.tick = ((entry.tick != uint.MaxValue) ? (entry.tick + tickOffset) : entry.tick);
                        }
                        entry.DoConfig = doConfig;
                        // The first edge takes the configured value, and each later edge inverts
                        // the value of the entry added just before it, which gives alternating
                        // on/off states.
                        if (i == 0U)
                        {
                            entry.DoConfig.value = doConfig.value;
                        }
                        else
                        {
                            entry.DoConfig.value = (YKE_BOOL)(1 - (int)outputs.Last<CompareStruct>().DoConfig.value);
                        }
                        entry.Type = OutType.DO;
                        outputs.Add(entry);
                    }
                }
                else
                {
                    // elapsed is time from the start of the range, and the step order depends on
                    // the configured starting value. With FALSE, odd steps add time_dist_off and
                    // even steps add time_dist_on; with TRUE it is the other way round.
                    double elapsed = doConfig.time_dist_rate;
                    for (uint i = 0U; i < doConfig.number; i += 1U)
                    {
                        if (i > 0U && doConfig.value == YKE_BOOL.FALSE)
                        {
                            elapsed += ((i % 2U == 0U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        else if (i > 0U && doConfig.value == YKE_BOOL.TRUE)
                        {
                            elapsed += ((i % 2U == 1U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        // An edge beyond the sample span ends the sequence with a FALSE entry at
                        // the range end, as in the value-based branch.
                        if (elapsed / cycleTime > (double)values.Count)
                        {
                            if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                            {
                                entry.distance = values.Last<double>();
                            }
                            else
                            {
                                entry.tick = tickOffset + (uint)values.Count;
                            }
                            entry.DoConfig = doConfig;
                            entry.DoConfig.value = YKE_BOOL.FALSE;
                            entry.Type = OutType.DO;
                            outputs.Add(entry);
                            break;
                        }
                        if (elapsed / cycleTime <= (double)values.Count)
                        {
                            // Floor maps the time to the sample at or before it. The check above
                            // allows tick == values.Count, which is handled with the last value.
                            entry.tick = (uint)Math.Floor(elapsed / cycleTime);
                            if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                            {
                                if (entry.tick == (uint)values.Count)
                                {
                                    entry.distance = values.Last<double>();
                                }
                                else
                                {
                                    entry.distance = ((entry.tick >= 0U) ? values[(int)entry.tick] : double.MaxValue);
                                }
                            }
                            else
                            {
                                entry.tick = ((entry.tick >= 0U) ? (entry.tick + tickOffset) : entry.tick);
                            }
                        }
                        else
                        {
                            entry.tick = uint.MaxValue;
                            if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                            {
                                entry.distance = double.MaxValue;
                            }
                        }
                        entry.DoConfig = doConfig;
                        if (i == 0U)
                        {
                            entry.DoConfig.value = doConfig.value;
                        }
                        else
                        {
                            entry.DoConfig.value = (YKE_BOOL)(1 - (int)outputs.Last<CompareStruct>().DoConfig.value);
                        }
                        entry.Type = OutType.DO;
                        outputs.Add(entry);
                    }
                }
            }
            else if (doConfig.out_mode == YKE_GROUP_DO_MODE.GROUP_DO_CONTINUE)
            {
                // Continue mode steps the target through alternating on/off increments, but only
                // even steps (0, 2, 4, …) emit an entry, and each entry carries the configured
                // value. number is not doubled in this mode.
                if (doConfig.alter_unit == YKE_BOOL.FALSE)
                {
                    TargetCheck targetCheck = new TargetCheck();
                    // Example with value FALSE, first value 0, rate 1, on 2, off 5 and number 3.
                    // Step 0 emits at 1. Step 1 adds on to reach 3 without emitting. Step 2 adds
                    // off and emits at 8.
                    targetCheck.Target = doConfig.time_dist_rate + values[0];
                    for (uint i = 0U; i < doConfig.number; i += 1U)
                    {
                        if (i > 0U && doConfig.value == YKE_BOOL.FALSE)
                        {
                            targetCheck.Target += ((i % 2U == 1U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        else if (i > 0U && doConfig.value == YKE_BOOL.TRUE)
                        {
                            targetCheck.Target += ((i % 2U == 0U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        if (i % 2U != 1U)
                        {
                            if (targetCheck.TargetPredicate == null)
                            {
                                targetCheck.TargetPredicate = new Predicate<double>(targetCheck.ReachesTarget);
                            }
                            // Not-found gives uint.MaxValue, which is handled as in the other
                            // FindIndex searches.
                            entry.tick = (uint)values.FindIndex(targetCheck.TargetPredicate);
                            if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                            {
                                if (entry.tick > (uint)values.Count || entry.tick < 0U)
                                {
                                    entry.distance = double.MaxValue;
                                }
                                else if (entry.tick == (uint)values.Count)
                                {
                                    entry.distance = values.Last<double>();
                                }
                                else
                                {
                                    entry.distance = values[(int)entry.tick];
                                }
                            }
                            else
                            {
                                entry.tick = ((entry.tick != uint.MaxValue) ? (entry.tick + tickOffset) : entry.tick);
                            }
                            entry.DoConfig.value = doConfig.value;
                            entry.Type = OutType.DO;
                            entry.DoConfig = doConfig;
                            outputs.Add(entry);
                        }
                    }
                }
                else
                {
                    // This uses the same stepping on elapsed time, with time_dist_on and
                    // time_dist_off added on the same parity as in the value-based branch above.
                    double elapsed = doConfig.time_dist_rate;
                    for (uint i = 0U; i < doConfig.number; i += 1U)
                    {
                        if (i > 0U && doConfig.value == YKE_BOOL.FALSE)
                        {
                            elapsed += ((i % 2U == 1U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        else if (i > 0U && doConfig.value == YKE_BOOL.TRUE)
                        {
                            elapsed += ((i % 2U == 0U) ? doConfig.time_dist_on : doConfig.time_dist_off);
                        }
                        if (i % 2U != 1U)
                        {
                            // Times past the samples give the unreachable markers. A time exactly
                            // at the end gives tick values.Count, whose distance falls back to the
                            // last value.
                            if (elapsed / cycleTime <= (double)values.Count)
                            {
                                entry.tick = (uint)Math.Floor(elapsed / cycleTime);
                                if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                                {
                                    entry.distance = ((entry.tick < (uint)values.Count) ? values[(int)entry.tick] : values.Last<double>());
                                }
                                else
                                {
                                    entry.tick += tickOffset;
                                }
                            }
                            else
                            {
                                entry.tick = uint.MaxValue;
                                if (doConfig.cmp_src == YKE_AXIS_COMPARE_TYPE.AXIS_COMPARE_DISTANCE)
                                {
                                    entry.distance = double.MaxValue;
                                }
                            }
                            entry.DoConfig.value = doConfig.value;
                            entry.Type = OutType.DO;
                            entry.DoConfig = doConfig;
                            outputs.Add(entry);
                        }
                    }
                }
            }
            return KT_RetCode.OK;
        }

        /// <summary>
        /// Gathers path data for segments startIndex to startIndex+span-1, counted from 1
        /// (results[i-1]). pathPoints and points are concatenated, and totalLength sums each
        /// segment's Length. distances holds a running chord length, with n−1 entries for a segment
        /// of n points.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CollectSegments([In] int startIndex, [In] uint span, [In] List<PlanResult> results, out List<Position> pathPoints, out List<Pose6D> points, out double totalLength, out List<double> distances)
        {
            pathPoints = new List<Position>();
            points = new List<Pose6D>();
            distances = new List<double>();
            totalLength = 0.0;
            // A span of 0 is treated as 1. Spans that reach past the list are clamped: with 5
            // results, start 4 and span 3, 4−1+3 = 6 > 5, so span becomes 2 and results[3] and
            // results[4] are used.
            if (span <= 0U)
            {
                span = 1U;
            }
            if (startIndex - 1 + span > results.Count)
            {
                span = (uint)Math.Max(0, results.Count - startIndex + 1);
            }
            double distance = 0.0;
            for (int i = startIndex; i < startIndex + span; i++)
            {
                pathPoints.AddRange(results[i - 1].PathPoints);
                points.AddRange(results[i - 1].Points);
                for (int j = 1; j < results[i - 1].Points.Count; j++)
                {
                    // The running total continues across segments, but the step from one segment's
                    // last point to the next segment's first point is never added.
                    distance += (results[i - 1].Points[j] - results[i - 1].Points[j - 1]).Norm(2.0);
                    distances.Add(distance);
                }
                totalLength += results[i - 1].Length;
            }
        }

        /// <summary>
        /// Concatenates the Parameters of results[startIndex] to results[startIndex+span-1], with
        /// startIndex counted from 0, unlike CollectSegments. tickOffset is the number of Points,
        /// not Parameters, in all results before startIndex.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CollectAxisValues([In] int startIndex, [In] uint span, [In] List<PlanResult> results, out List<double> values, out uint tickOffset)
        {
            values = new List<double>();
            if (span <= 0U)
            {
                span = 1U;
            }
            // Clamping example: 4 results, start 2 and span 5 give span 2. A start equal to Count
            // yields no values, and ComputeOutputs then returns early.
            if (startIndex + span > results.Count)
            {
                span = (uint)Math.Max(0, results.Count - startIndex);
            }
            for (int i = startIndex; i < startIndex + span; i++)
            {
                values.AddRange(results[i].Parameters);
            }
            tickOffset = 0U;
            // Example: Points counts of 10 and 12 before start 2 give tickOffset 22.
            for (int i = 0; i < startIndex; i++)
            {
                foreach (Pose6D point in results[i].Points)
                {
                    tickOffset += 1U;
                }
            }
        }

        /// <summary>
        /// Length of the polyline through the poses' XYZ positions; orientation components do not
        /// contribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double ComputePathLength([In] IList<Pose6D> poses)
        {
            return PolylineLength((from w in poses
                                   select w.ToXYZ()).ToList<Position>());
        }

        /// <summary>
        /// Sum of Euclidean distances between consecutive points; fewer than two points give 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double PolylineLength([In] IList<Position> points)
        {
            double length = 0.0;
            for (int i = 1; i < points.Count; i++)
            {
                length += (points[i] - points[i - 1]).Norm(2.0);
            }
            return length;
        }

        /// <summary>
        /// Returns true for ABORTING with FIX_SCALE, FIX_BY_VELOCITY or FIX_BY_RADIUS, and for
        /// FIX_SCALE with PLANNING, MID_POINT, DIRECT_ROTATE or ABSOLETE_PATH. Every other pair
        /// returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsBlendAllowed([In] YKE_BUFFER_MODE bufferMode, [In] YKE_TRANSITION_MODE transitionMode)
        {
            if (bufferMode == YKE_BUFFER_MODE.ABORTING)
            {
                if (transitionMode == YKE_TRANSITION_MODE.TT_MODE_FIX_SCALE)
                {
                    return true;
                }
                if (transitionMode == YKE_TRANSITION_MODE.TT_MODE_FIX_BY_VELOCITY)
                {
                    return true;
                }
                if (transitionMode == YKE_TRANSITION_MODE.TT_MODE_FIX_BY_RADIUS)
                {
                    return true;
                }
            }
            if (transitionMode == YKE_TRANSITION_MODE.TT_MODE_FIX_SCALE)
            {
                if (bufferMode == YKE_BUFFER_MODE.PLANNING)
                {
                    return true;
                }
                if (bufferMode == YKE_BUFFER_MODE.MID_POINT)
                {
                    return true;
                }
                if (bufferMode == YKE_BUFFER_MODE.DIRECT_ROTATE)
                {
                    return true;
                }
                if (bufferMode == YKE_BUFFER_MODE.ABSOLETE_PATH)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses the blend construction from the current request's transition mode. When the
        /// helper leaves blendArc null, the ratios are reset to 1 and 0, so callers use the whole
        /// current path and none of the next. For any other mode, the BlendArc constructed on the
        /// first line is returned with ratios 1 and 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BlendArc ComputeBlend([In] PlanRequest current, [In] PlanRequest next, out double exitRatio, out double entryRatio)
        {
            BlendArc blendArc = new BlendArc();
            exitRatio = 1.0;
            entryRatio = 0.0;
            YKE_TRANSITION_MODE transMode = current.TransitionMode;
            if (transMode == YKE_TRANSITION_MODE.TT_MODE_FIX_BY_VELOCITY)
            {
                ComputeCircularBlend(current, next, out blendArc, out exitRatio, out entryRatio);
            }
            else if (transMode == YKE_TRANSITION_MODE.TT_MODE_FIX_BY_RADIUS)
            {
                SolveBlendArcForward(current, next, out blendArc, out exitRatio, out entryRatio);
            }
            if (blendArc == null)
            {
                exitRatio = 1.0;
                entryRatio = 0.0;
                return null;
            }
            return blendArc;
        }

        /// <summary>
        /// The corner P is the last waypoint of current, and R is its blend radius. The method
        /// finds P3 on current and P2 on next at about R from P, and records each as a fraction of
        /// its path length (exitRatio, entryRatio). It then builds a three-point arc from P3
        /// through a middle point to P2. blendArc stays null when no usable pair is found or the
        /// angle is out of range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ComputeCircularBlend([In] PlanRequest current, [In] PlanRequest next, out BlendArc blendArc, out double exitRatio, out double entryRatio)
        {
            Pose6D tool = current.Waypoints.Last<Pose6D>();
            Position P = tool.ToXYZ();
            double R = current.BlendRadius;
            exitRatio = 1.0;
            entryRatio = 0.0;
            blendArc = null;
            // This is the sampling step in arc length and also the tolerance on |distance − R|. A
            // sample counts as lying on the radius when its distance to P is within 0.005 of R; if
            // no sample falls in that band, the ratio keeps its default.
            double step = 0.005;
            Position P2 = default(Position);
            Position P3 = default(Position);
            CircularTrajectory.CircularPathPlanner planner = new CircularTrajectory.CircularPathPlanner(current);
            if (current.Profile == MotionKind.MLT_LINE_TYPE)
            {
                // For a two-point line, P3 is placed exactly R back from the end along the line,
                // so exitRatio = 1 − R/chord. A chord of 100 and R of 10 give 0.9.
                if (current.Waypoints.Count == 2)
                {
                    tool = current.Waypoints[0] - current.Waypoints[1];
                    Position P4 = tool.ToXYZ();
                    P3 = P + R / P4.Norm(2.0) * P4;
                    exitRatio = 1.0 - (P3 - P).Norm(2.0) / planner.GetChordLength();
                }
                else if (current.Waypoints.Count == 3)
                {
                    // Curved and multi-point paths are scanned from their start. The first sample
                    // within tolerance of R from P wins, and the ratio is that arc length divided
                    // by the total length.
                    double length = planner.GetCircularArcLength();
                    for (int i = 0; i < length / step; i++)
                    {
                        planner.InterpolateCircularArc(step * (double)i, out P3);
                        if (Math.Abs((P3 - P).Norm(2.0) - R) < step)
                        {
                            exitRatio = step * (double)i / length;
                            break;
                        }
                    }
                }
                else
                {
                    double[] segmentLengths;
                    double length = planner.ComputeSegmentLengths(out segmentLengths);
                    for (int i = 0; i < length / step; i++)
                    {
                        planner.GetPointByArcLength(step * (double)i, out P3);
                        if (Math.Abs((P3 - P).Norm(2.0) - R) < step)
                        {
                            exitRatio = step * (double)i / length;
                            break;
                        }
                    }
                }
            }
            else if (current.Profile == MotionKind.MLT_SPLINE_TYPE || current.Profile == MotionKind.MLT_CIRCULAR_TYPE || current.Profile == MotionKind.MLT_SPIRAL_TYPE)
            {
                double length = planner.GetLength();
                for (int i = 0; i < length / step; i++)
                {
                    planner.GetPointAtDistance(step * (double)i, out P3);
                    if (Math.Abs((P3 - P).Norm(2.0) - R) < step)
                    {
                        exitRatio = step * (double)i / length;
                        break;
                    }
                }
            }
            else if (current.Profile == MotionKind.MLT_PTP_TYPE)
            {
                double length = planner.SmoothWaypoints();
                for (int i = 0; i < length / step; i++)
                {
                    planner.InterpolateCircularArc(step * (double)i, out P3);
                    if (Math.Abs((P3 - P).Norm(2.0) - R) < step)
                    {
                        exitRatio = step * (double)i / length;
                        break;
                    }
                }
            }
            // A fresh planner is built for the next request; P is still the current path's end
            // point.
            planner = new CircularTrajectory.CircularPathPlanner(next);
            if (next.Profile == MotionKind.MLT_LINE_TYPE)
            {
                if (next.Waypoints.Count == 2)
                {
                    // For a two-point next line, P2 lies R from P along the line's direction, so
                    // entryRatio = R/chord. A chord of 50 and R of 10 give 0.2.
                    tool = next.Waypoints[1] - next.Waypoints[0];
                    Position P5 = tool.ToXYZ();
                    P2 = P + R / P5.Norm(2.0) * P5;
                    entryRatio = (P2 - P).Norm(2.0) / planner.GetChordLength();
                }
                else if (next.Waypoints.Count == 3)
                {
                    double length = planner.GetCircularArcLength();
                    for (int i = 0; i < length / step; i++)
                    {
                        planner.InterpolateCircularArc(step * (double)i, out P2);
                        if (Math.Abs((P2 - P).Norm(2.0) - R) < step)
                        {
                            entryRatio = step * (double)i / length;
                            break;
                        }
                    }
                }
                else
                {
                    double[] segmentLengths;
                    double length = planner.ComputeSegmentLengths(out segmentLengths);
                    for (int i = 0; i < length / step; i++)
                    {
                        planner.GetPointByArcLength(step * (double)i, out P2);
                        if (Math.Abs((P2 - P).Norm(2.0) - R) < step && Math.Abs((P2 - P).Norm(2.0) - R) < step)
                        {
                            entryRatio = step * (double)i / length;
                            break;
                        }
                    }
                }
            }
            else if (next.Profile == MotionKind.MLT_SPLINE_TYPE || next.Profile == MotionKind.MLT_CIRCULAR_TYPE || next.Profile == MotionKind.MLT_SPIRAL_TYPE)
            {
                double length = planner.GetLength();
                for (int i = 0; i < length / step; i++)
                {
                    planner.GetPointAtDistance(step * (double)i, out P2);
                    if (Math.Abs((P2 - P).Norm(2.0) - R) < step)
                    {
                        entryRatio = step * (double)i / length;
                        break;
                    }
                }
            }
            else if (next.Profile == MotionKind.MLT_PTP_TYPE)
            {
                // For PTP, the scan also stops at the first sample farther than R from P, so a
                // coarse sampling still yields a ratio instead of leaving it at 0.
                double length = planner.SmoothWaypoints();
                for (int i = 0; i < length / step; i++)
                {
                    planner.InterpolateCircularArc(step * (double)i, out P2);
                    if (Math.Abs((P2 - P).Norm(2.0) - R) >= step)
                    {
                        if ((P2 - P).Norm(2.0) <= R)
                        {
                            continue;
                        }
                    }
                    entryRatio = step * (double)i / length;
                    break;
                }
            }
            // Gives up, leaving blendArc null, when both ratios still hold their defaults, when
            // both points coincide with the corner, or when the fractions leave no room on either
            // path.
            if (exitRatio == 1.0 && entryRatio == 0.0 || P3 == P && P2 == P || exitRatio <= 0.0 || entryRatio >= 1.0)
            {
                return;
            }
            double angle = ComputeAngleAtVertex(P3, P, P2);
            // An angle at or below 1E-05, or at or above the upper constant, produces no arc.
            if (angle <= 1E-05 || angle >= 3.141582653589793)
            {
                return;
            }
            // P8 lies on the ray from P through the midpoint of P3 and P2, at distance r from P.
            // P10 is P8 moved tangentLength toward P. If the angle is the one at P between legs of
            // equal length |P3−P|, r and tangentLength are the centre distance and radius of the
            // circle tangent to both legs at P3 and P2.
            double tangentLength = (P3 - P).Norm(2.0) * Math.Tan(angle / 2.0);
            double r = (P3 - P).Norm(2.0) / Math.Cos(angle / 2.0);
            Position P6 = (P3 + P2) / 2.0;
            Position P7 = P6 - P;
            Position P8 = P7 / P7.Norm(2.0) * r + P;
            Position P9 = (P - P8) * tangentLength;
            Position P10 = P9 / (P - P8).Norm(2.0) + P8;
            blendArc = new BlendArc(P3, P10, P2);
        }

        /// <summary>
        /// ComputeOutputs 的比较阈值：运行值达到阈值时为真
        /// </summary>
        private sealed class CompareContext
        {
            /// <summary>
            /// Written once by ComputeOutputs before FindIndex runs; ReachesThreshold reads it at
            /// call time.
            /// </summary>
            internal double Threshold;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool ReachesThreshold(double v)
            {
                // The comparison is inclusive, so a value equal to the threshold counts as
                // reached.
                return v >= Threshold;
            }
        }

        /// <summary>
        /// ComputeOutputs 的间隔输出界限：运行值达到界限时为真
        /// </summary>
        private sealed class LimitCheck
        {
            internal double Limit;
            /// <summary>
            /// Delegate bound to this instance, created on first use and reused for every later
            /// search in the interval loop.
            /// </summary>
            internal Predicate<double> LimitPredicate;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool ReachesLimit(double v)
            {
                // Inclusive, and it reads Limit live, so raising Limit between searches moves the
                // point that FindIndex finds.
                return v >= Limit;
            }
        }

        /// <summary>
        /// ComputeOutputs 的连续输出目标：运行值达到目标时为真
        /// </summary>
        private sealed class TargetCheck
        {
            internal double Target;
            /// <summary>
            /// Delegate bound to this instance, created on first use and reused for every emitting
            /// step in the continue loop.
            /// </summary>
            internal Predicate<double> TargetPredicate;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool ReachesTarget(double v)
            {
                // Inclusive, and it reads Target live, so each increment of Target applies to the
                // next FindIndex.
                return v >= Target;
            }
        }

        
    }
}
