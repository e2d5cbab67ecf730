// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

using Pelvito.Renode.Core;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Memory;

namespace Pelvito.Renode.Peripherals.Bus
{
    /// <summary>
    /// Routes accesses to whatever is mapped at an address. A run crossing mappings is split;
    /// the part where nothing is mapped is logged, reads 0 and drops writes.
    /// </summary>
    public class SystemBus : IEmulationElement
    {
        public SystemBus(IMachine machine)
        {
            Machine = machine;
        }

        /// <summary>
        /// Makes the peripheral known, so the machine resets it, without mapping it.
        /// </summary>
        public void Register(IPeripheral peripheral, NullRegistrationPoint point)
        {
            unmappedPeripherals.Add(peripheral);
        }

        /// <summary>
        /// Overlapping mappings are refused, so every address has at most one target.
        /// </summary>
        public void Register(IBusPeripheral peripheral, BusRangeRegistration point)
        {
            var overlapping = mappings.FirstOrDefault(mapping => mapping.RegistrationPoint.Range.Intersects(point.Range));
            if(overlapping != null)
            {
                throw new RecoverableException($"Range 0x{point.Range.StartAddress:X} (size 0x{point.Range.Size:X}) overlaps the mapping of {overlapping.Peripheral.GetType().Name} at 0x{overlapping.RegistrationPoint.Range.StartAddress:X}");
            }
            mappings.Add(new BusRegistration(peripheral, point));
        }

        /// <summary>
        /// The mapping covering the address, or null when nothing is mapped there.
        /// </summary>
        public BusRegistration WhatIsAt(ulong address)
        {
            return mappings.FirstOrDefault(mapping => Contains(mapping, address));
        }

        public void Unregister(BusRegistration registration)
        {
            mappings.Remove(registration);
        }

        public byte[] ReadBytes(ulong address, int count)
        {
            var bytes = new byte[count];
            Access(address, bytes, 0, count, false);
            return bytes;
        }

        public void ReadBytes(ulong address, int count, byte[] destination, int startIndex)
        {
            Access(address, destination, startIndex, count, false);
        }

        public void WriteBytes(byte[] bytes, ulong address)
        {
            Access(address, bytes, 0, bytes.Length, true);
        }

        public void WriteBytes(byte[] bytes, ulong address, int startingIndex, long count)
        {
            Access(address, bytes, startingIndex, (int)count, true);
        }

        public uint ReadDoubleWord(ulong address)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(ReadBytes(address, sizeof(uint)));
        }

        public void WriteDoubleWord(ulong address, uint value)
        {
            var bytes = new byte[sizeof(uint)];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            WriteBytes(bytes, address);
        }

        /// <summary>
        /// There is no translated code to invalidate in the stand-in, so nothing is delayed.
        /// </summary>
        public IDisposable EnterDelayedInvalidationContext()
        {
            return EmptyDisposable.Instance;
        }

        /// <summary>
        /// A snapshot without repeats (peripherals registered without an address first, then the
        /// mapped ones), so a caller may re-map the bus while walking it.
        /// </summary>
        internal List<IPeripheral> GetKnownPeripherals()
        {
            return unmappedPeripherals.Concat(mappings.Select(mapping => mapping.Peripheral))
                .Distinct<IPeripheral>(ReferenceEqualityComparer.Instance).ToList();
        }

        public IMachine Machine { get; }

        private static bool Contains(BusRegistration mapping, ulong address)
        {
            var range = mapping.RegistrationPoint.Range;
            return address >= range.StartAddress && address - range.StartAddress < range.Size;
        }

        /// <summary>
        /// Walks the run one mapping (or one unmapped gap) at a time.
        /// </summary>
        private void Access(ulong address, byte[] buffer, int index, int count, bool write)
        {
            var done = 0;
            while(done < count)
            {
                var current = address + (ulong)done;
                var left = count - done;
                var mapping = WhatIsAt(current);
                if(mapping == null)
                {
                    var gap = (ulong)left;
                    foreach(var other in mappings)
                    {
                        var start = other.RegistrationPoint.Range.StartAddress;
                        if(start > current && start - current < gap)
                        {
                            gap = start - current;
                        }
                    }
                    this.WarningLog("{0} of {1} bytes at unmapped address 0x{2:X}", write ? "Write" : "Read", gap, current);
                    if(!write)
                    {
                        Array.Clear(buffer, index + done, (int)gap);
                    }
                    done += (int)gap;
                    continue;
                }
                var range = mapping.RegistrationPoint.Range;
                var length = (int)Math.Min((ulong)left, range.Size - (current - range.StartAddress));
                var offset = (long)(current - range.StartAddress + mapping.RegistrationPoint.Offset);
                switch(mapping.Peripheral)
                {
                    case MappedMemory memory:
                        if(write)
                        {
                            memory.WriteBytes(offset, buffer, index + done, length);
                        }
                        else
                        {
                            memory.ReadBytes(offset, buffer, index + done, length);
                        }
                        break;
                    case IDoubleWordPeripheral peripheral:
                        AccessWords(peripheral, offset, buffer, index + done, length, write);
                        break;
                    default:
                        this.WarningLog("{0} of {1} bytes at 0x{2:X}: {3} has no byte or word access", write ? "Write" : "Read", length, current, mapping.Peripheral.GetType().Name);
                        if(!write)
                        {
                            Array.Clear(buffer, index + done, length);
                        }
                        break;
                }
                done += length;
            }
        }

        /// <summary>
        /// Goes through the containing 32-bit words. A partial word write reads the word first
        /// and writes it back with the bytes replaced; a whole word is written without a read.
        /// </summary>
        private static void AccessWords(IDoubleWordPeripheral peripheral, long offset, byte[] buffer, int index, int count, bool write)
        {
            var end = offset + count;
            for(var wordOffset = offset & ~3L; wordOffset < end; wordOffset += 4)
            {
                var first = Math.Max(offset, wordOffset);
                var last = Math.Min(end, wordOffset + 4);
                var wholeWord = first == wordOffset && last == wordOffset + 4;
                var word = write && wholeWord ? 0 : peripheral.ReadDoubleWord(wordOffset);
                for(var position = first; position < last; position++)
                {
                    var shift = (int)(position - wordOffset) * 8;
                    var bufferIndex = index + (int)(position - offset);
                    if(write)
                    {
                        word = (word & ~(0xFFu << shift)) | ((uint)buffer[bufferIndex] << shift);
                    }
                    else
                    {
                        buffer[bufferIndex] = (byte)(word >> shift);
                    }
                }
                if(write)
                {
                    peripheral.WriteDoubleWord(wordOffset, word);
                }
            }
        }

        private readonly List<IPeripheral> unmappedPeripherals = new List<IPeripheral>();
        private readonly List<BusRegistration> mappings = new List<BusRegistration>();
    }
}
