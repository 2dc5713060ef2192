/*
 * Stand-in for the motion controller SDK (YKCat2): the return codes the library names, the group
 * status struct that GroupEx_Base embeds, and the controller's digital outputs, kept in memory.
 * The real controller is not to be had here.
 */
using System.Collections.Generic;

namespace YKCat2
{
    public enum RetCode
    {
        YKCAT2_RETCODE_OK = 0,
        YKCAT2_RETCODE_ALREADY_RUN,
        YKCAT2_RETCODE_ALREADY_COMPARING,
        YKCAT2_RETCODE_ALREADY_POSITIONING,
        YKCAT2_RETCODE_I_LIB_NOT_EXIST
    }

    public struct YKM_GroupStatus
    {
    }

    public static class ProCon
    {
        private static readonly Dictionary<(uint, uint), uint> outputs = new Dictionary<(uint, uint), uint>();

        public static RetCode YKM_WriteDigitalOutputBit(uint slave, uint bit, uint value)
        {
            lock (outputs)
            {
                outputs[(slave, bit)] = value;
            }
            return RetCode.YKCAT2_RETCODE_OK;
        }

        public static RetCode YKM_ReadDigitalOutputBit(uint slave, uint bit, out uint value)
        {
            lock (outputs)
            {
                outputs.TryGetValue((slave, bit), out value);
            }
            return RetCode.YKCAT2_RETCODE_OK;
        }
    }
}
