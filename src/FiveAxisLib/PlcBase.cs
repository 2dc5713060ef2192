/*
 * Wraps one named shared-memory block that holds Count values of the unmanaged type T laid end to
 * end. The constructor fixes the element size from sizeof(T) and the byte total, then creates the
 * block when Master is true and otherwise opens an existing one by name. On success either path
 * sets Bit_Base as a typed pointer to the block's start and MemAddr as its raw address, and
 * callers then read and write the shared values through Bit_Base.
 */
using NoLib;
namespace FiveAxisLib
{
    /// <summary>
    /// 基础的PLC 内存链接实现接口
    /// </summary>
    /// <typeparam name="T"></typeparam>
   public unsafe class PlcBase<T> where T : unmanaged
    {
        private ProConEx.ShareMemoryType _ShareType;
        public ProConEx.ShareMemoryType ShareType
        {
            get { return _ShareType; }
            internal set { _ShareType = value; }
        }
        private string _MemName;
        public string MemName
        {
            get { return _MemName; }
            internal set { _MemName = value; }
        }
        private int _size;
        public int Size
        {
            get { return _size; }
            internal set { _size = value; }
        }
        private ulong _memAddr;
        public ulong MemAddr
        {
            get { return _memAddr; }
            internal set { _memAddr = value; }
        }

        public PlcBase(ProConEx.ShareMemoryType ShareType, string MemName, ushort Count, bool Master)
        {
            this.ShareType = ShareType;
            this.MemName = MemName;
            // sizeof(T) is the unmanaged size of one element, so with Count 1 the block is exactly
            // one struct and ByteCount equals Size.
            this.Size = sizeof(T);
            this.Count = Count;
            this.ByteCount = Size * Count;
            if (Master)
                CreateShareMemory(Count);
            else
                OpenShareMemory(Count);
        }
        

        private int _Count;
        public int Count
        {
            get { return _Count; }
            private set { _Count = value; }
        }
        private int _ByteCount;
        public int ByteCount
        {
            get { return _ByteCount; }
            private set { _ByteCount = value; }
        }

        public T* Bit_Base { get; private set; }

        public NoCode CreateShareMemory(ushort Count)
        {
            // ErrProcess is told to throw, so any code other than OK ends in ArgumentException and
            // the block below only runs after success; until then Bit_Base stays null.
            var ret = NoSys.NOS_CreateShareMemory(MemName, (uint)(Size * Count), out ulong MemAddr, (uint)ShareType);
            ProConEx.ErrProcess("NOS_CreateShareMemory", ret, true);
            if (ret == NoCode.OK)
            {
                Bit_Base = (T*)MemAddr;
                this.MemAddr = MemAddr;
                this._Count = Count;
            }
            return ret;
        }
        public NoCode OpenShareMemory(ushort Count)
        {
            // Opening passes no size, so the block is found only by MemName and ShareType; Count
            // here only updates the recorded count.
            var ret = NoSys.NOS_OpenShareMemory(0, MemName, out ulong MemAddr, (uint)ShareType);
            ProConEx.ErrProcess("NOS_OpenShareMemory", ret, true);
            if (ret == NoCode.OK)
            {
                Bit_Base = (T*)MemAddr;
                this.MemAddr = MemAddr;
                this._Count = Count;
            }
            return ret;
        }
    }
}
