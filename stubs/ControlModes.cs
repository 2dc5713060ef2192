/*
 * Stand-in for the motion controller SDK's ControlModes: the enums and structs that the library
 * names, with only the members it uses. The real SDK is not to be had here. The YKS structs hold
 * no reference fields and stay small, since CompareStruct overlays them at byte 13 of a 100-byte
 * shared-memory slot.
 */
namespace ControlModes
{
    public enum YKE_CURVE_TYPE
    {
        YKE_CURVE_TRAPEZIOD = 0,
        /// <summary>The jerk-limited (S-curve) profile.</summary>
        YK_CURVE_SCARA_ACCEL = 1,
        ACC_LINE = YK_CURVE_SCARA_ACCEL
    }

    public enum YKE_BUFFER_MODE
    {
        ABORTING,
        YKE_BUFFER_MODE_BUFFERED,
        PLANNING,
        MID_POINT,
        DIRECT_ROTATE,
        ABSOLETE_PATH
    }

    public enum YKE_TRANSITION_MODE
    {
        YKE_TRANSITION_MODE_NONE,
        TT_MODE_FIX_SCALE,
        TT_MODE_FIX_BY_VELOCITY,
        TT_MODE_FIX_BY_RADIUS
    }

    public enum YKE_CIRCULAR_PATH_CHOICE
    {
        YKE_CIRCULAR_PATH_CLOCKWISE,
        YKE_CIRCULAR_PATH_COUNTER_CLOCKWISE,
        CENTRAL_ARC
    }

    public enum YKE_CIRCULAR_AUX_MODE
    {
        YKE_CIRCULAR_AUX_MODE_BORDER,
        ADDITIONAL,
        YKP_CIRC_AUX_XY
    }

    public enum YKE_AXIS_COMPARE_TYPE
    {
        AXIS_COMPARE_DISTANCE
    }

    public enum YKE_GROUP_DO_MODE
    {
        GROUP_DO_IMMEDIATELY,
        GROUP_DO_INTERVAL,
        GROUP_DO_CONTINUE
    }

    public enum YKE_GROUP_COMPARE_MODE
    {
        TICK_TIME,
        TICK_DISTANCE,
        FIRST_TIME,
        FIRST_TO_TIME,
        FIRST_TO_DISTANCE,
        FIRST_TO_END_TIME,
        END_TIME
    }

    public enum YKE_BOOL
    {
        FALSE = 0,
        TRUE = 1
    }

    public struct YKS_GroupDoConfig
    {
        public uint span;
        public YKE_GROUP_DO_MODE out_mode;
        public YKE_GROUP_COMPARE_MODE cmp_mode;
        public YKE_AXIS_COMPARE_TYPE cmp_src;
        public double time_dist_rate;
        public double time_dist_on;
        public double time_dist_off;
        public uint number;
        public YKE_BOOL alter_unit;
        public YKE_BOOL value;
    }

    public struct YKS_GroupMoveAbsoluteConfig
    {
    }

    public struct YKS_GroupMoveRelativeConfig
    {
    }

    public struct YKS_GroupDigitalInputConfig
    {
    }

    public struct YKS_GroupWaitAxisConfig
    {
    }
}
