/*
 * Checks the bridge between the library and its shared-memory and controller layers. It covers two
 * PlcBase views on one named block, and the per-group command list that YKM_StopGroup creates and
 * clears. It also covers the ring of position and compare slots that TrajectoryPlanning fills, and
 * how the ErrProcess family sorts return codes. The StopGroup test reads that ring through its own
 * PlcBase view of the same block, so its asserts see the raw counters and slots. Order matters
 * inside that test: Init, then StopGroup, then the inserts.
 */
using System;
using FiveAxisLib;
using Garretor.Motion;
using NoLib;
using Xunit;
using YKCat2;
using static Garretor.Motion.TrajectoryPlanning;

namespace FiveAxisLib.Tests
{
    public unsafe class BridgeTests
    {
        [Fact]
        public void PlcBase_MasterAndOpenerShareTheBlock()
        {
            // The same name and type are used twice: the first view is built with the flag set and
            // the second without, and the test expects both to see one memory.
            var master = new PlcBase<long>(ProConEx.ShareMemoryType.windows, "SharedBlock", 4, true);
            var opener = new PlcBase<long>(ProConEx.ShareMemoryType.windows, "SharedBlock", 4, false);
            // Writes go both ways: a value stored through either view is read back through the
            // other.
            master.Bit_Base[3] = 42;
            Assert.Equal(42, opener.Bit_Base[3]);
            opener.Bit_Base[0] = -7;
            Assert.Equal(-7, master.Bit_Base[0]);
            // ByteCount is element count times element size: 4 × 8 = 32 for long.
            Assert.Equal(4 * sizeof(long), master.ByteCount);

            // Opening a name nobody created, and creating an existing name again, both end in
            // ArgumentException; the shared-memory layer reports these cases as NotFound and
            // AlreadyExists.
            Assert.Throws<ArgumentException>(() => new PlcBase<long>(ProConEx.ShareMemoryType.windows, "NobodyCreatedThis", 1, false));
            Assert.Throws<ArgumentException>(() => new PlcBase<long>(ProConEx.ShareMemoryType.windows, "SharedBlock", 4, true));
        }

        [Fact]
        public void StopGroup_CreatesTheCommandListAndEmptiesTheQueues()
        {
            // The only test that maps "GroupEx": the stand-in creates a name once per process.
            ProConEx.Init(ProConEx.ShareMemoryType.notime, true);
            ProConEx.Init(ProConEx.ShareMemoryType.notime, false);
            // Before StopGroup the count is -1 and after it 0, so StopGroup is what brings a
            // group's command list into being.
            Assert.Equal(-1, ProConEx.GetCommandListCount(0));
            // Group 12 is refused while group 11 is accepted below.
            Assert.Equal(RetCode.YKCAT2_RETCODE_I_LIB_NOT_EXIST, ProConEx.YKM_StopGroup(12));
            Assert.Equal(RetCode.YKCAT2_RETCODE_OK, ProConEx.YKM_StopGroup(0));
            Assert.Equal(0, ProConEx.GetCommandListCount(0));
            Assert.Equal(RetCode.YKCAT2_RETCODE_OK, ProConEx.YKM_StopGroup(11));
            Assert.Equal(0, ProConEx.GetCommandListCount(11));

            // Opened with the same name and type, since blocks are keyed by both; this view reads
            // the counters and slots the library writes.
            var view = new PlcBase<ProConEx.GroupEx_Base>(ProConEx.ShareMemoryType.notime, "GroupEx", 1, false);
            var point = new PositionStruct { movMark = 77, axisNum = 5 };
            point.AxisPosition[4] = 1.5;
            Assert.Equal(KT_RetCode.OK, TrajectoryPlanning.Instance.InsertGroupPosition(0, ref point));
            Assert.Equal(1UL, view.Bit_Base->PositionWriteCount);
            var stored = (PositionStruct*)view.Bit_Base->PositionList;
            Assert.Equal(77U, stored->movMark);
            Assert.Equal(1.5, stored->AxisPosition[4]);

            var compare = new CompareStruct { tick = 9 };
            Assert.Equal(KT_RetCode.OK, TrajectoryPlanning.Instance.InsertGroupCompare(0, ref compare));
            Assert.Equal(9U, ((CompareStruct*)(view.Bit_Base->CompareList + 0))->tick);
            // Group 1 never went through StopGroup, unlike groups 0 and 11, so it has no buffer.
            Assert.Equal(KT_RetCode.BufferNotExist, TrajectoryPlanning.Instance.InsertGroupPosition(1, ref point));

            // With slot 0 already holding movMark 77, this loop brings the count to
            // MaxPositionCount; the next insert overflows because no point has been read yet.
            for (int i = 1; i < ProConEx.MaxPositionCount; i++)
            {
                point.movMark = (uint)(100 + i);
                Assert.Equal(KT_RetCode.OK, TrajectoryPlanning.Instance.InsertGroupPosition(0, ref point));
            }
            // Offset 100 from PositionList holds the point inserted at i = 1, movMark 101.
            Assert.Equal(101U, ((PositionStruct*)(view.Bit_Base->PositionList + 100))->movMark);
            Assert.Equal(KT_RetCode.BufferOverflow, TrajectoryPlanning.Instance.InsertGroupPosition(0, ref point));
            // Once the controller has read one point, the write position wraps to slot 0.
            view.Bit_Base->PositionReadCount = 1;
            point.movMark = 5000;
            Assert.Equal(KT_RetCode.OK, TrajectoryPlanning.Instance.InsertGroupPosition(0, ref point));
            // The wrapped write replaced movMark 77 in slot 0.
            Assert.Equal(5000U, stored->movMark);

            // A second StopGroup zeroes both write counters and the write position, so inserting
            // works again even though the ring was full.
            Assert.Equal(RetCode.YKCAT2_RETCODE_OK, ProConEx.YKM_StopGroup(0));
            Assert.Equal(0UL, view.Bit_Base->PositionWriteCount);
            Assert.Equal(0UL, view.Bit_Base->CompareWriteCount);
            Assert.Equal(0, view.Bit_Base->PositionWritePosition);
            Assert.Equal(KT_RetCode.OK, TrajectoryPlanning.Instance.InsertGroupPosition(0, ref point));
        }

        [Fact]
        public void RunComplete_ReadsBackWhatWasSet()
        {
            ProConEx.RunComplete = true;
            Assert.True(ProConEx.RunComplete);
            ProConEx.RunComplete = false;
            Assert.False(ProConEx.RunComplete);
        }

        [Fact]
        public void ErrProcess_SortsReturnCodes()
        {
            // OK and ALREADY_RUN both count as success.
            Assert.True(ProConEx.ErrProcess("f", RetCode.YKCAT2_RETCODE_OK, true));
            Assert.True(ProConEx.ErrProcess("f", RetCode.YKCAT2_RETCODE_ALREADY_RUN, true));
            // A code listed in the last argument returns false without throwing, even when
            // throwing is asked for; unlisted errors throw ArgumentException when the flag is true
            // and return false when it is false.
            Assert.False(ProConEx.ErrProcess("f", RetCode.YKCAT2_RETCODE_I_LIB_NOT_EXIST, true, new[] { RetCode.YKCAT2_RETCODE_I_LIB_NOT_EXIST }));
            Assert.False(ProConEx.ErrProcess("f", RetCode.YKCAT2_RETCODE_I_LIB_NOT_EXIST, false));
            Assert.Throws<ArgumentException>(() => ProConEx.ErrProcess("f", RetCode.YKCAT2_RETCODE_I_LIB_NOT_EXIST, true));

            // The NoCode overload, and ErrProcessEx for KT_RetCode, follow the same rule.
            Assert.True(ProConEx.ErrProcess("f", NoCode.OK, true));
            Assert.False(ProConEx.ErrProcess("f", NoCode.NotFound, false));
            Assert.Throws<ArgumentException>(() => ProConEx.ErrProcess("f", NoCode.NotFound, true));

            Assert.True(ProConEx.ErrProcessEx("f", KT_RetCode.OK, true));
            Assert.False(ProConEx.ErrProcessEx("f", KT_RetCode.BufferOverflow, false));
            Assert.Throws<ArgumentException>(() => ProConEx.ErrProcessEx("f", KT_RetCode.BufferOverflow, true));
        }
    }
}
