/*
 * Holds the process-wide state for the axis group shared with the real-time controller: Init maps
 * a single GroupEx_Base block under the name "GroupEx", and on the non-master side also creates
 * the lock and command lists that YKM_StopGroup uses. Controller, kernel and planner return codes
 * all pass through ErrProcess or ErrProcessEx, which turn them into true or false, a console line
 * and, when asked, an ArgumentException. PositionEx and CompareEx push trajectory and compare
 * points to the planner in order on chained background tasks, and any failed insert stops the
 * group through YKM_StopGroup and ends its chain.
 */
using NoLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using YKCat2;

namespace FiveAxisLib
{
    /// <summary>
    /// ProCon 的加强类定义
    /// </summary>
    public static partial class ProConEx
    {
        /// <summary>
        /// ProCon PLC的共享内存类型
        /// </summary>
        public enum ShareMemoryType
        {
            /// <summary>
            /// 在Windows内核中开辟空间，可用于不同进程及不同业务实体间交换数据。尽量不要使用，因为处理速度比较慢。
            /// </summary>
            windows = 0,
            /// <summary>
            /// 在NOS内核中开辟空间，仅可用于同类业务实体间交换数据；处理速度特别快，尽量使用。
            /// </summary>
            notime = 1
        }
        public static bool isWriteAxisPos = false;
        /// <summary>
        /// PVT的轨迹点数
        /// </summary>
        public const int MaxPositionCount = 1024;
        /// <summary>
        /// PCOM的比较点数
        /// </summary>
        public const int MaxCompareCount = 1024;
        /// <summary>
        /// 组队信息
        /// </summary>
        public static PlcBase<GroupEx_Base> GroupExBase ;
        /// <summary>
        /// 规划的结果
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct GroupEx_Base
        {
            /// <summary>
            /// 组队的配置参数
            /// </summary>
            public Garretor.Motion.TrajectoryPlanning.YKM_GroupProfile GroupProfile;
            /// <summary>
            /// 组队的头部状态-更新标识
            /// </summary>
            public Garretor.Motion.TrajectoryPlanning.YKM_GroupConfigEx GroupConfig;
            /// <summary>
            /// 组队的运行状态-NOS管理
            /// </summary>
            public YKCat2.YKM_GroupStatus GroupStatus;
            /// <summary>
            /// 组队暂停的内存位
            /// </summary>
            public bool PauseGroup;
            /// <summary>
            /// 轨迹的读取次数
            /// </summary>
            public ulong PositionReadCount;
            /// <summary>
            /// 轨迹的写入计数
            /// </summary>
            public ulong PositionWriteCount;
            /// <summary>
            /// 轨迹的读取位置
            /// </summary>
            public ushort PositionReadPosition;
            /// <summary>
            /// 轨迹的写入位置
            /// </summary>
            public ushort PositionWritePosition;
            /// <summary>
            /// 轨迹队列
            /// </summary>
            public fixed byte PositionList[102400];
            /// <summary>
            /// 真空比较的读取计数
            /// </summary>
            public ulong CompareReadCount;
            /// <summary>
            /// 真空比较的写入计数
            /// </summary>
            public ulong CompareWriteCount;
            /// <summary>
            /// 真空比较的读取位置
            /// </summary>
            public ushort CompareReadPosition;
            /// <summary>
            /// 真空比较的写入位置
            /// </summary>
            public ushort CompareWritePosition;
            /// <summary>
            /// 真空比较队列
            /// </summary>
            public fixed byte CompareList[102400];
            /// <summary>
            /// 激活真空比较的读取计数
            /// </summary>
            public ulong ACT_CompareReadCount;
            /// <summary>
            /// 激活真空比较的写入计数
            /// </summary>
            public ulong ACT_CompareWriteCount;
            /// <summary>
            /// 激活真空比较的读取位置
            /// </summary>
            public ushort ACT_CompareReadPosition;
            /// <summary>
            /// 激活真空比较的写入位置
            /// </summary>
            public ushort ACT_CompareWritePosition;
            /// <summary>
            /// 激活真空比较的队列
            /// </summary>
            public fixed byte ACT_CompareList[102400];
        }

        /// <summary>
        /// 开机的时候调用初始化
        /// </summary>
        /// <param name="MemoryType">共享内存的类型</param>
        /// <param name="IsMaster">ProCon 的主从模式</param>
        public static void Init( ShareMemoryType MemoryType, bool IsMaster)
        {
            // Count 1 maps exactly one GroupEx_Base; the master side creates the block and any
            // other side opens the one with the same name.
            GroupExBase = new PlcBase<GroupEx_Base>(MemoryType, "GroupEx", 1, IsMaster);
            if (!IsMaster)
            {
                // Only this path creates Lock and CommandList, so YKM_StopGroup needs Init to have
                // run with IsMaster false; CommandList gets a slot for each group index 0 to 11 that
                // YKM_StopGroup accepts, each starting as null.
                Lock = new object[1];
                CommandList = new List<object>[12];
            }
        }
        static Thread th;
        /// <summary>
        /// One command list per group index, counted by GetCommandListCount and cleared by
        /// YKM_StopGroup.
        /// </summary>
        private static List<object>[] CommandList;
        /// <summary>
        /// The array object itself serves as the monitor in YKM_StopGroup.
        /// </summary>
        private static object[] Lock;
        /// <summary>
        /// 清空组队的队列，并在没有命令列表时创建它
        /// </summary>
        /// <param name="groupIndex">0开始的入参</param>
        private static unsafe void InitData(uint groupIndex)
        {
            if (CommandList[groupIndex] == null)
                CommandList[groupIndex] = new List<object>();
            if (GroupExBase == null || GroupExBase.Bit_Base == null || groupIndex >= GroupExBase.Count)
                return;
            GroupEx_Base* group = GroupExBase.Bit_Base + groupIndex;
            group->PositionReadCount = group->PositionWriteCount = 0;
            group->PositionReadPosition = group->PositionWritePosition = 0;
            group->CompareReadCount = group->CompareWriteCount = 0;
            group->CompareReadPosition = group->CompareWritePosition = 0;
            group->ACT_CompareReadCount = group->ACT_CompareWriteCount = 0;
            group->ACT_CompareReadPosition = group->ACT_CompareWritePosition = 0;
        }
        /// <summary>
        /// Run 的线程：把各组命令列表里排队的轨迹点和比较点依次交给 PositionEx 和 CompareEx
        /// </summary>
        private static void NoTimeWork()
        {
            while (true)
            {
                for (uint group = 0; CommandList != null && group < CommandList.Length; group++)
                {
                    if (CommandList[group] == null)
                        continue;
                    object[] commands;
                    lock (Lock)
                    {
                        commands = CommandList[group].ToArray();
                        CommandList[group].Clear();
                    }
                    foreach (var command in commands)
                    {
                        if (command is Garretor.Motion.TrajectoryPlanning.PositionStruct[] points)
                            PositionEx(group, 0, points);
                        else if (command is Garretor.Motion.TrajectoryPlanning.CompareStruct[] compares)
                            CompareEx(group, 0, compares);
                    }
                }
                Thread.Sleep(1);
            }
        }
        public static void Run()
        {
            // A Thread is foreground by default, so the process stays alive while NoTimeWork runs;
            // a second call starts another thread and overwrites th.
            th = new Thread(NoTimeWork);
            th.Start();
        }

        /// <summary>
        /// 阅读转义
        /// </summary>
        /// <param name="FunctionName"></param>
        /// <param name="ErrCode"></param>
        /// <param name="ThrowException"></param>
        /// <param name="ErrException"></param>
        /// <returns></returns>
        public static bool ErrProcess(string FunctionName, YKCat2.RetCode ErrCode, bool ThrowException, YKCat2.RetCode[] ErrException = null)
        {
            // OK and the three ALREADY_ codes count as success; the ALREADY_ ones are also written
            // to the console.
            switch (ErrCode)
            {
                case YKCat2.RetCode.YKCAT2_RETCODE_OK:
                    return true;
                case YKCat2.RetCode.YKCAT2_RETCODE_ALREADY_RUN:
                case YKCat2.RetCode.YKCAT2_RETCODE_ALREADY_COMPARING:
                case YKCat2.RetCode.YKCAT2_RETCODE_ALREADY_POSITIONING:
                    string str2 = FunctionName + "  Return:" + ErrCode.ToString();
                    Console.WriteLine(str2);
                    return true;
            }
            // Codes listed in ErrException return false silently, with no log and no throw even
            // when ThrowException is true. Listing ALREADY_RUN here has no effect because the
            // switch above has already returned true for it.
            if (ErrException != null)
            {
                for (int i = 0; i < ErrException.Length; i++)
                {
                    if (ErrCode == ErrException[i])
                    {
                        return false;
                    }
                }
            }
            // Every other code is logged; with ThrowException set the message becomes an
            // ArgumentException, otherwise the caller gets false.
            var Mess = FunctionName + "  Return:" + ErrCode.ToString();
            Console.WriteLine(Mess);
            if (ThrowException)
                throw new ArgumentException(Mess);
            return false;
        }
       /// <summary>
       /// 关于NOS内核相关的报错
       /// </summary>
       /// <param name="FunctionName"></param>
       /// <param name="ErrCode"></param>
       /// <param name="ThrowException"></param>
       /// <returns></returns>
        public static bool ErrProcess(string FunctionName, NoCode ErrCode, bool ThrowException)
        {
            // Same contract for kernel codes, without an exception list: OK gives true, anything
            // else is logged and then thrown or returned as false.
            if (ErrCode == NoCode.OK)
                return true;
            var Mess = FunctionName + "  Return:" + ErrCode.ToString();
            Console.WriteLine(Mess);
            if (ThrowException)
                throw new ArgumentException(Mess);
            return false;
        }
        /// <summary>
        /// YK組隊的运动暂停状态
        /// </summary>
        public static bool RunComplete
        {
            get
            {
                // Reads the bit that the setter below writes; a failed read throws through
                // ErrProcess, so no value is returned after an error.
                var err = YKCat2.ProCon.YKM_ReadDigitalOutputBit(511, 2, out uint Outbit);
                ProConEx.ErrProcess(nameof(YKCat2.ProCon.YKM_ReadDigitalOutputBit), err, true);
                // Any nonzero value counts as true, so Outbit 1 gives true and only 0 gives false.
                switch (Outbit)
                {
                    case 0:
                        return false;
                    default:
                        return true;
                }
            }
            set
            {
                // Writes 1 for true and 0 for false to the same output bit; a failed write throws
                // ArgumentException through ErrProcess.
                if (value)
                {
                    var err = YKCat2.ProCon.YKM_WriteDigitalOutputBit(511, 2, 1);
                    ProConEx.ErrProcess(nameof(YKCat2.ProCon.YKM_WriteDigitalOutputBit), err, true);
                }
                else
                {
                    var err = YKCat2.ProCon.YKM_WriteDigitalOutputBit(511, 2, 0);
                    ProConEx.ErrProcess(nameof(YKCat2.ProCon.YKM_WriteDigitalOutputBit), err, true);
                }
            }
        }
        /// <summary>
        /// 6个轴的轨迹的结构
        /// </summary>
        public struct PositionStructData
        {
            /// <summary>
            /// 一个结构
            /// </summary>
            public bool IsWait;
            /// <summary>
            /// 合速度
            /// </summary>
            public double distance;
            /// <summary>
            /// 轴号的数量 7个字节
            /// </summary>
            public byte axisNum;
            /// <summary>
            /// 标记
            /// </summary>
            public uint mark;
            /// <summary>
            /// 轴号列表
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public uint[] axisList;
            /// <summary>
            /// 轴号定位速度
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public double[] AxisPosition;
        }

        /// <summary>
        /// 組隊强制停止
        /// </summary>
        /// <param name="groupIndex">0开始的入参</param>
        /// <returns></returns>
        public static YKCat2.RetCode YKM_StopGroup(uint groupIndex)
        {
            // Accepts group indices 0 to 11; anything larger returns
            // YKCAT2_RETCODE_I_LIB_NOT_EXIST without touching any state.
            if (groupIndex > 11)
            {
                return YKCat2.RetCode.YKCAT2_RETCODE_I_LIB_NOT_EXIST;
            }
            // Holding Lock makes InitData and the clearing of the group's list one step for any
            // other code that also locks Lock.
            lock (Lock)
            {
                InitData(groupIndex);
                CommandList[groupIndex].Clear();
            }
            return YKCat2.RetCode.YKCAT2_RETCODE_OK;
        }

        public static int GetCommandListCount(uint groupIndex)
        {
            // -1 means the lists or this group's slot were not created, which keeps it apart from
            // 0 for an empty list; an index past the array end throws IndexOutOfRangeException.
            if (CommandList == null)
                return -1;
            if (CommandList[groupIndex] == null)
                return -1;
            return CommandList[groupIndex].Count;
        }

        #region 内部控制
        /// <summary>
        /// 插入时候的比较
        /// </summary>
        /// <param name="Comparei"></param>
        /// <param name="GroupCompare"></param>
        private static void CompareEx(uint groupIndex, int Comparei, Garretor.Motion.TrajectoryPlanning.CompareStruct[] GroupCompare)
        {

            // Each call handles one index and its task calls this method for the next, so compare
            // points are inserted strictly in order and one at a time on pool threads, while the
            // first call returns at once. Example: three points give tasks for indices 0, 1 and 2,
            // and the call with 3 ends the chain; an empty array starts no task.
            if (Comparei < GroupCompare.Length)
            {
                Task tk = new Task(() =>
                {
                    try
                    {
                        // ErrProcessEx throws on any code other than OK, so a planner refusal
                        // reaches the catch block below just like an exception from the insert
                        // itself.
                        ErrProcessEx($"YKM_InsertGroupCompare{GroupCompare[Comparei].tick}", Garretor.Motion.TrajectoryPlanning.Instance.InsertGroupCompare(groupIndex, ref GroupCompare[Comparei]), true);
                    }
                    catch (Exception ex)
                    {
                        // A failed insert logs the message and stops the group, and the chain ends
                        // there: no later compare point goes to the stopped group.
                        Console.WriteLine(ex.Message);
                        YKM_StopGroup(groupIndex);
                        return;
                    }
                    CompareEx(groupIndex, ++Comparei, GroupCompare);
                });
                tk.Start();
            }
            else
            {
                return;
            }
        }
        /// <summary>
        /// 插入轨迹
        /// </summary>
        /// <param name="Positioni"></param>
        /// <param name="GroupPosition"></param>
        private static void PositionEx(uint groupIndex, int Positioni, Garretor.Motion.TrajectoryPlanning.PositionStruct[] GroupPosition)
        {
            // Uses the same ordered task chain as CompareEx, but for trajectory points; each
            // point's mark goes into the error text, so a failure can be traced to its point.
            if (Positioni < GroupPosition.Length)
            {
                Task tk = new Task(() =>
                {
                    try
                    {
                        ErrProcessEx($"YKM_InsertGroupPosition{GroupPosition[Positioni].movMark}", Garretor.Motion.TrajectoryPlanning.Instance.InsertGroupPosition(groupIndex, ref GroupPosition[Positioni]), true);
                    }
                    catch (Exception ex)
                    {
                        // The stack trace is logged as well, before the group is stopped; as with
                        // compares, the chain ends there.
                        Console.WriteLine(ex.Message + "" + ex.StackTrace);
                        YKM_StopGroup(groupIndex);
                        return;
                    }
                    PositionEx(groupIndex, ++Positioni, GroupPosition);
                });
                tk.Start();
            }
        }

        public static bool ErrProcessEx(string FunctionName, Garretor.Motion.TrajectoryPlanning.KT_RetCode ErrCode, bool ThrowException)
        {
            // Only KT_RetCode.OK counts as success; any other code is logged with FunctionName and
            // then thrown or returned as false.
            if (ErrCode == Garretor.Motion.TrajectoryPlanning.KT_RetCode.OK)
                return true;
            string Mess = FunctionName + "  Return:" + ErrCode.ToString();
            Console.WriteLine(Mess);
            if (ThrowException)
            {
                throw new ArgumentException(Mess);
            }
            return false;
        }


        #endregion

    }

}
