/*
 * Declares the nested enums and records that the planner shares with the motion groups. These are
 * axis names, path kinds with alias names, compare actions, return codes, per-station state, and
 * byte-packed group and move configurations. Sequential structs with Pack = 1 keep fields in
 * declaration order without padding. `CompareStruct` places its alternative payloads at fixed
 * overlapping offsets, so one record carries whichever payload its `Type` selects.
 * `PositionStruct` and `CompareStruct` are the entries `InsertIntoRing` copies into a group's
 * rings, so each must fit one ring slot.
 */
namespace Garretor.Motion
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  using ControlModes;
  using System.Diagnostics.CodeAnalysis;
  using MathNet;
  using MathNet.Numerics.LinearAlgebra;
  using MathNet.Numerics.LinearAlgebra.Double;

  public partial class TrajectoryPlanning
  {
    /// <summary>
    /// Values 0 to 5 follow the X, Y, Z, A, B, C order used for pose fields and for indexing
    /// per-axis segment limits. `AxisRotationMatrix` builds rotations only for X, Y and Z.
    /// </summary>
    public enum Axis { X, Y, Z, A, B, C };
    /// <summary>
    /// 路径类型；不同版本对同一类型用了不同的名字，同义的名字取同一个值
    /// </summary>
    public enum MotionKind
    {
      /// <summary>
      /// 经过给定点的路径：2点直线，3点圆弧，更多点样条
      /// </summary>
      None, Pulse = None, Line = None, MLT_LINE_TYPE = None, MoveLin = None, Linear = None,

      /// <summary>
      /// 经过各点的平滑圆弧
      /// </summary>
      Smooth, Circular = Smooth, Curve = Smooth, MLT_PTP_TYPE = Smooth,

      /// <summary>
      /// 圆弧
      /// </summary>
      Arc,

      /// <summary>
      /// 螺旋线一族：Helix、Circle、Spiral 各自不同，其余为其同义名
      /// </summary>
      Helix, Evolvent = Helix, Bezier = Helix, Composite = Helix, MLT_SPLINE_TYPE = Helix,
      /// <summary>
      /// Circle takes the value after Helix, 4, so all its alias names equal 4. Aliases compare
      /// equal, so a switch can name only one of them per case, and `ToString` on such a value may
      /// return any of its names.
      /// </summary>
      Circle, Arc1 = Circle, Arc2 = Circle, ArcAngle = Circle, MLT_CIRCULAR_TYPE = Circle,
      /// <summary>
      /// Spiral is 5, the last value.
      /// </summary>
      Spiral, MLT_SPIRAL_TYPE = Spiral
    }
    /// <summary>
    /// Byte-sized so that it fills offset 0 of `CompareStruct` exactly, leaving the compare source
    /// to start at offset 1.
    /// </summary>
    public enum OutType : byte
    {
      /// <summary>
      /// 输出数字量
      /// </summary>
      DO,

      /// <summary>
      /// 等待数字量
      /// </summary>
      DI,

      /// <summary>
      /// 等待轴状态
      /// </summary>
      WaitAxisState,

      /// <summary>
      /// 绝对位置命令
      /// </summary>
      AbsAxis,

      /// <summary>
      /// 增量位置命令 
      /// </summary>
      IncAxis
    }

    /// <summary>
    /// With Pack = 1 the count is followed directly by the six-entry index buffer, and nothing pads
    /// between them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_GroupConfigEx
    {
      [Description("轴数量 2~6轴")]
      public uint axisNum;                             // 轴数量 2~6

      /// <summary>
      /// Six slots, sized for the largest group; only the first `axisNum` entries apply.
      /// </summary>
      [Description("轴序号列表,全局轴序号")]
      public fixed uint axisList[6];                   // 轴序号列表,全局轴序号
    }

    /// <summary>
    /// Pack = 1 puts the doubles straight after the uint and enum fields, with no alignment
    /// padding, so the layout must match the reader byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_GroupProfile
    {
      #region 同步控制块参数
      [Description("滞后量")]
      public uint TimeDelay;                  // 滞后量 保留

      [Description("轴数量")]
      public uint axis_num;                   // 轴数量

      [Description("同步周期，单位us")]
      public uint dc_cycle;                   // 同步周期，单位us

      [Description("加速曲线选择")]
      public YKE_CURVE_TYPE curve_type;       // 加速曲线选择

      [Description("启动速度unit/s")]
      public double start_velocity;           // 启动速度 unit/s

      [Description("停止速度unit/s")]
      public double stop_velocity;            // 停止速度 unit/s

      [Description("最高速度unit/s")]
      public double max_velocity;             // 最高速度 unit/s

      [Description("急停时的减速度unit/s^2，如碰硬限位")]
      public double stop_dec_emg;             // 急停时的减速度 unit/s^2

      [Description("缓停时的减速度unit/s^2，如软限位，stop指令")]
      public double stop_dec_smooth;          // 缓停时的减速度 unit/s^2

      [Description("停止时的变加速度unit/s^3")]
      public double stop_dec_jerk;            // 停止时的变加速度 unit/s^3

      [Description("过载比例，保留")]
      public double overVel;
      [Description("过载比例，保留")]
      public double overAcc;
      [Description("过载比例，保留")]
      public double overJerk;

      /// <summary>
      /// The three fixed buffers each hold six per-axis values, one per slot of the group's axis
      /// list.
      /// </summary>
      [Description("各轴的最大速度分量unit/s")]
      public fixed double max_axis_velocity[6]; // 各轴的最大速度分量 unit/s

      [Description("各轴的最大加速度分量unit/s^2")]
      public fixed double max_axis_acceleration[6]; // 各轴的最大加速度分量 unit/s^2

      [Description("各轴的最大变加速度分量unit/s^3")]
      public fixed double max_axis_jerk[6]; // 各轴的最大变加速度分量 unit/s^3
      #endregion
    }

    /// <summary>
    /// The `List&lt;double[]&gt;` field is a managed reference. The struct is therefore not an
    /// unmanaged type, cannot go through `InsertIntoRing` or any pointer copy, and is not
    /// blittable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_MoveArcFittingAbsoluteConfigEx
    {
      /// <summary>
      /// Copying the struct copies only the list reference, so both copies share and modify the
      /// same list.
      /// </summary>
      [Description("位置坐标")]
      public List<double[]> positions;                  // 位置 unit

      [Description("轴数量")]
      public uint axis_num;                             // 轴数量 2~3

      [Description("轴列表,坐标系内轴序号")]
      public fixed uint axis_list[6];                   // 轴列表,坐标系内轴序号

      [Description("停止速度unit/s")]
      public double stop_velocity;                      // 停止速度 0.0~：         unit/s        

      [Description("速度")]
      public double velocity;                           // 速度 0.0～              ：      unit/s

      [Description("加速度")]
      public double acceleration;                       // 加速度 0.0～           ：       unit/s^2

      [Description("减速度")]
      public double deceleration;                       // 减速度 0.0～           ：       unit/s^2

      [Description("变加速度")]
      public double jerk;                               // 变加速度 0.0～          ：      unit/s^3

      [Description("缓冲模式")]
      public YKE_BUFFER_MODE bufferMode;                // 缓冲模式

      [Description("过渡模式")]
      public YKE_TRANSITION_MODE transMode;             // 过渡模式

      [Description("过度参数")]
      public double transPara;                          // 过度参数

      [Description("识别码")]
      public uint mark;                                 // 识别码

      [Description("对齐用")]
      public uint res;

      [Description("保留")]
      public uint resa;

    }

    /// <summary>
    /// Unlike its neighbours it has no `StructLayout` attribute. It gets the default sequential
    /// layout with natural packing, so padding may appear between its uint and double fields.
    /// </summary>
    public unsafe struct YKM_MoveCircularAbsoluteConfigEx
    {
      [Description("终点")]
      public fixed double end_position[6];              // 坐标系内终点 unit;

      [Description("方向选择")]
      public YKE_CIRCULAR_PATH_CHOICE pathChoice;       // 方向选择

      [Description("辅助点模式")]
      public YKE_CIRCULAR_AUX_MODE auxMode;             // 辅助点模式

      /// <summary>
      /// Used together with `auxMode`; holds up to six coordinates of the auxiliary point.
      /// </summary>
      [Description("辅助点")]
      public fixed double aux_position[6];              // 辅助点

      [Description("轴数量")]
      public uint axis_num;                             // 轴数量 2~3

      [Description("轴列表,坐标系内轴序号")]
      public fixed uint axis_list[6];                   // 轴列表,组内轴序号

      [Description("停止速度unit/s")]
      public double stop_velocity;                      // 停止速度 0.0~：         unit/s       

      [Description("速度")]
      public double velocity;                           // 速度 0.0～ ：           unit/s

      [Description("加速度")]
      public double acceleration;                       // 加速度 0.0～：          unit/s^2

      [Description("减速度")]
      public double deceleration;                       // 减速度 0.0～：          unit/s^2

      [Description("变加速度")]
      public double jerk;                               // 变加速度 0.0～          ：unit/s^3

      [Description("缓冲模式")]
      public YKE_BUFFER_MODE bufferMode;                // 缓冲模式

      [Description("过渡模式")]
      public YKE_TRANSITION_MODE transMode;             // 过渡模式

      [Description("过度参数")]
      public double transPara;                          // 过度参数

      [Description("识别码")]
      public uint mark;                                 // 识别码

      [Description("保留")]
      public uint res;                                  // 对齐用
    }

    /// <summary>
    /// Like the arc-fitting record, it holds a managed list reference and so cannot be copied into
    /// unmanaged memory by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_MoveCurveAbsoluteConfigEx
    {
      [Description("轴数量")]
      public uint axis_num;                             // 轴数量 2~6

      /// <summary>
      /// Shared by reference between copies of the struct.
      /// </summary>
      [Description("位置")]
      public List<double[]> positions;                  // 点位坐标序列 unit

      [Description("保留")]
      public uint resa;

      [Description("轴列表,坐标系内轴序号")]
      public fixed uint axis_list[6];                   // 轴列表,坐标系内轴序号

      [Description("停止速度unit/s")]
      public double stop_velocity;                      // 停止速度 0.0~：         unit/s

      [Description("速度")]
      public double velocity;                           // 速度 0.0～ ：           unit/s

      [Description("加速度")]
      public double acceleration;                       // 加速度 0.0～：          unit/s^2

      [Description("减速度")]
      public double deceleration;                       // 减速度 0.0～：          unit/s^2

      [Description("变加速度")]
      public double jerk;                               // 变加速度 0.0～          ：unit/s^3

      [Description("缓冲模式")]
      public YKE_BUFFER_MODE bufferMode;                // 缓冲模式

      [Description("过渡模式")]
      public YKE_TRANSITION_MODE transMode;             // 过渡模式

      [Description("过度参数")]
      public double transPara;                          // 过度参数

      [Description("识别码")]
      public uint mark;                                 // 识别码

      [Description("对齐用")]
      public uint res;                                  // 对齐用
    }

    /// <summary>
    /// The `bool` field makes this record non-blittable: it takes one byte in managed memory but
    /// marshals as four bytes by default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_MoveEvolventAbsoluteConfigEx
    {
      [Description("终点")]
      public fixed double end_position[6];              // 坐标系内终点 unit;

      [Description("方向选择")]
      public YKE_CIRCULAR_PATH_CHOICE pathChoice;       // 方向选择

      /// <summary>
      /// Two coordinates only, matching the two-axis plane given by `axis_num`.
      /// </summary>
      [Description("渐开线圆心")]
      public fixed double center[2];                    // 渐开线圆心

      [Description("圈数")]
      public uint circle;                               // 圈数

      /// <summary>
      /// Declared as a plain `bool`, so marshaling size rather than in-memory size decides the
      /// interop layout.
      /// </summary>
      [Description("是否闭合")]
      public bool isClose;                                 // 是否闭合

      [Description("轴数量")]
      public uint axis_num;                             // 轴数量 2

      [Description("保留")]
      public uint res;

      [Description("轴列表,坐标系内轴序号")]
      public fixed uint axis_list[6];                   // 轴列表,组内轴序号

      [Description("停止速度unit/s")]
      public double stop_velocity;                      // 停止速度 0.0~：         unit/s    

      [Description("速度")]
      public double velocity;                           // 速度 0.0～ ：           unit/s

      [Description("加速度")]
      public double acceleration;                       // 加速度 0.0～：          unit/s^2

      [Description("减速度")]
      public double deceleration;                       // 减速度 0.0～：          unit/s^2

      [Description("变加速度")]
      public double jerk;                               // 变加速度 0.0～          ：unit/s^3

      [Description("缓冲模式")]
      public YKE_BUFFER_MODE bufferMode;                // 缓冲模式

      [Description("过渡模式")]
      public YKE_TRANSITION_MODE transMode;             // 过渡模式

      [Description("过度参数")]
      public double transPara;                          // 过度参数

      [Description("识别码")]
      public uint mark;                                 // 识别码

    }

    /// <summary>
    /// End position plus motion limits for a straight move; with Pack = 1 every field sits directly
    /// after the previous one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_MoveLinearAbsoluteConfigEx
    {
      [Description("轴数量")]
      public uint axis_num;                             // 轴数量 2

      [Description("轴列表,坐标系内轴序号")]
      public fixed uint axis_list[6];                   // 轴列表,坐标系内轴序号

      [Description("终点位置")]
      public fixed double position[6];                  // 终点位置

      [Description("停止速度unit/s")]
      public double stop_velocity;                      // 停止速度 0.0~：        unit/s             

      [Description("速度")]
      public double velocity;                           // 速度 0.0～ ：          unit/s

      [Description("加速度")]
      public double acceleration;                       // 加速度 0.0～：         unit/s^2

      [Description("减速度")]
      public double deceleration;                       // 减速度 0.0～：         unit/s^2

      [Description("变加速度")]
      public double jerk;                               // 变加速度 0.0～          ：unit/s^3

      [Description("缓冲模式")]
      public YKE_BUFFER_MODE bufferMode;                // 缓冲模式

      [Description("过渡模式")]
      public YKE_TRANSITION_MODE transMode;             // 过渡模式

      [Description("过度参数")]
      public double transPara;                          // 过度参数

      [Description("识别码")]
      public uint mark;                                 // 识别码

      [Description("对齐用")]
      public uint res;                                  // 对齐用

      [Description("保留")]
      public uint resa;
    }

    /// <summary>
    /// Same spiral shape fields as the evolvent record but without the close flag; `res` keeps the
    /// following buffer in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct YKM_MoveSpiralAbsoluteConfigEx
    {
      [Description("轴数量")]
      public uint axis_num;                             // 轴数量 2

      [Description("终点")]
      public fixed double end_position[6];              // 坐标系内终点 unit;

      [Description("方向选择")]
      public YKE_CIRCULAR_PATH_CHOICE pathChoice;       // 方向选择

      [Description("螺旋线圆心")]
      public fixed double center[2];                    // 螺旋线圆心

      [Description("圈数")]
      public uint circle;                               // 圈数

      [Description("保留")]
      public uint res;                                  // 对齐用

      [Description("轴列表,坐标系内轴序号")]
      public fixed uint axis_list[6];                   // 轴列表,组内轴序号

      [Description("停止速度unit/s")]
      public double stop_velocity;                      // 停止速度 0.0~：         unit/s        

      [Description("速度")]
      public double velocity;                           // 速度 0.0～ ：           unit/s

      [Description("加速度")]
      public double acceleration;                       // 加速度 0.0～：          unit/s^2

      [Description("减速度")]
      public double deceleration;                       // 减速度 0.0～：          unit/s^2

      [Description("变加速度")]
      public double jerk;                               // 变加速度 0.0～          ：unit/s^3

      [Description("缓冲模式")]
      public YKE_BUFFER_MODE bufferMode;                // 缓冲模式

      [Description("过渡模式")]
      public YKE_TRANSITION_MODE transMode;             // 过渡模式

      [Description("过度参数")]
      public double transPara;                          // 过度参数

      [Description("识别码")]
      public uint mark;                                 // 识别码
    }

    /// <summary>
    /// Explicit layout overlays the payloads. Writing one field at an offset changes the bytes read
    /// through any other field at that offset, so only the payload matching `Type` carries meaning.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct CompareStruct
    {
      [FieldOffset(0)]
      public OutType Type;

      [FieldOffset(1)]
      public YKE_AXIS_COMPARE_TYPE cmp_src;

      /// <summary>
      /// Shares offset 5 with `distance`: a tick count and a distance cannot both be stored in one
      /// record.
      /// </summary>
      [FieldOffset(5)]
      public uint tick;

      [FieldOffset(5)]
      public double distance;

      /// <summary>
      /// All five configuration payloads start at offset 13 and overlap, so the record's size is
      /// set by the largest of them.
      /// </summary>
      [FieldOffset(13)]
      public YKS_GroupDoConfig DoConfig;

      [FieldOffset(13)]
      public YKS_GroupMoveAbsoluteConfig AbsConfig;

      [FieldOffset(13)]
      public YKS_GroupMoveRelativeConfig IncConfig;

      [FieldOffset(13)]
      public YKS_GroupDigitalInputConfig InputConfig;

      [FieldOffset(13)]
      public YKS_GroupWaitAxisConfig WaitAxisConfig;
    }

    /// <summary>
    /// Entry copied into a group's position ring. With Pack = 1 its packed size must not exceed the
    /// ring slot size, or the write runs into the next slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct PositionStruct
    {
      /// <summary>
      /// A `Boolean` in a packed struct takes one byte when copied by pointer, as `InsertIntoRing`
      /// does.
      /// </summary>
      public Boolean IsWait;
      public double distance;
      public byte axisNum;
      public uint movMark;

      /// <summary>
      /// Six global axis slots; `axisNum` says how many are in use.
      /// </summary>
      public fixed uint axisList[6];

      public fixed double AxisPosition[6];
    }

    /// <summary>
    /// Success is 1, not 0, so callers must test for `OK`. `default(KT_RetCode)` is 0, which
    /// matches no named code.
    /// </summary>
    public enum KT_RetCode : int 
    {
      OK = 1,
      CurveParameterInvalid = 2,
      ParameterFileReadError = 3,
      ParameterFileWriteError = 4,
      CameraChangeError = 5,
      ValuesExceedLimit_X = 6,
      ValuesExceedLimit_Y = 7,
      ValuesExceedLimit_Z = 8,
      ValuesExceedLimit_A = 9,
      ValuesExceedLimit_B = 10,
      ValuesExceedLimit_C = 11,
      AxisLimitNotSet = 12,
      NotEnoughPoints = 13,
      VelparamError = 14,
      /// <summary>
      /// Returned by `ResolveStationTarget` when no station with that id has been stored.
      /// </summary>
      StationIDNotExist = 15,
      StructuralParamError = 16,
      /// <summary>
      /// Returned by `SetStructData` when the motor data array is null.
      /// </summary>
      StructuralParamIsNull = 17,
      /// <summary>
      /// Returned by `PlanTrajectorySegment` when repeated speed reductions still breach an axis
      /// limit.
      /// </summary>
      OutOfAxisVel=18,
      /// <summary>
      /// Returned by the ring inserts when the group block is not mapped or the index is out of
      /// range.
      /// </summary>
      BufferNotExist = 19,
      /// <summary>
      /// Returned by `InsertIntoRing` when unread entries already fill every slot.
      /// </summary>
      BufferOverflow=20,
      CommandError_0 = 21,
      AxisNumError = 22,
      ZeroCommand = 23,
      VelocityLoopError = 24,
      CycleIsZero = 25,
      Error = 26
    };

    /// <summary>
    /// Value type holding matrix references. Copies share the same matrices but not the other
    /// fields, so a changed entry must be written back into the dictionary.
    /// </summary>
    private struct StationData
    {
      public uint StationId;
      public Position ToolOffset;
      public Position WorkPieceOffset;
      public Matrix<double> ParameterMatrix;
      public Matrix<double> CorrectedMatrix;
      /// <summary>
      /// Filled with its own copy of the corrected matrix and read by `ResolveStationTarget` as the
      /// station transform.
      /// </summary>
      public Matrix<double> TransformMatrix;
      /// <summary>
      /// Not set by `SetStructData`; it survives only by being copied from the previous entry when
      /// a station is replaced.
      /// </summary>
      public AxisLimits Limits;
    }
  }
}
