// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

using Pelvito.Renode.Core;

namespace Pelvito.Renode.Peripherals.Memory
{
    /// <summary>
    /// Plain byte storage the bus copies runs in and out of. The segment size is only reported:
    /// callers check that windows line up with it.
    /// </summary>
    public class MappedMemory : IBusPeripheral
    {
        public MappedMemory(IMachine machine, long size, int? segmentSize = null)
        {
            Size = size;
            SegmentSize = segmentSize ?? (int)size;
            storage = new byte[size];
        }

        /// <summary>
        /// Memory keeps its content over a reset.
        /// </summary>
        public void Reset()
        {
        }

        public void ReadBytes(long offset, byte[] destination, int startIndex, int count)
        {
            Buffer.BlockCopy(storage, (int)offset, destination, startIndex, count);
        }

        public void WriteBytes(long offset, byte[] source, int startIndex, int count)
        {
            Buffer.BlockCopy(source, startIndex, storage, (int)offset, count);
        }

        public long Size { get; }
        public int SegmentSize { get; }

        private readonly byte[] storage;
    }
}
