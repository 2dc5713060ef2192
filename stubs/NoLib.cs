/*
 * Stand-in for the real-time kernel's named shared memory (NoLib). Blocks live in this process's
 * unmanaged heap under their name and type, so a master and a slave in one process share the same
 * memory. The real kernel is not to be had here.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NoLib
{
    public enum NoCode
    {
        OK = 0,
        AlreadyExists,
        NotFound
    }

    public static unsafe class NoSys
    {
        private static readonly Dictionary<(string, uint), ulong> blocks = new Dictionary<(string, uint), ulong>();

        public static NoCode NOS_CreateShareMemory(string name, uint size, out ulong address, uint type)
        {
            lock (blocks)
            {
                if (blocks.TryGetValue((name, type), out address))
                {
                    address = 0;
                    return NoCode.AlreadyExists;
                }
                address = (ulong)NativeMemory.AllocZeroed(size);
                blocks.Add((name, type), address);
                return NoCode.OK;
            }
        }

        public static NoCode NOS_OpenShareMemory(uint flags, string name, out ulong address, uint type)
        {
            lock (blocks)
            {
                return blocks.TryGetValue((name, type), out address) ? NoCode.OK : NoCode.NotFound;
            }
        }
    }
}
