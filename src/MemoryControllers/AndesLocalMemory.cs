/*
 * Models instruction and data local memory for a RISC-V CPU with the Andes extension. Two control
 * CSRs each hold an EN bit that decides whether a bus window shows the local memory or a slice of
 * an optional system memory. The constructor validates sizes, alignment and overlap, registers the
 * memories without addresses, builds the control registers and then calls UpdateMapping so the bus
 * matches EN. EN changes and Reset both end in UpdateMapping, which swaps the registration and
 * clears the CPU translation cache.
 */
using System;

using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.CPU;
using Pelvito.Renode.Peripherals.Memory;
using Pelvito.Renode.Time;
using Pelvito.Renode.Utilities;

namespace Pelvito.Renode.Peripherals.MemoryControllers
{
    public class AndesLocalMemory : IPeripheral, IEmulationElement, IAnalyzable
    {
        public AndesLocalMemory(IMachine machine, MappedMemory instructionMemory, MappedMemory dataMemory, BaseRiscV cpu,
            ulong instructionAddress = 0x00000000, ulong dataAddress = 0x00200000, MappedMemory systemMemory = null,
            bool eccEnabled = false, ulong systemAddress = 0)
        {
            // The extension is needed because the configuration words are stored on it at the end
            // of the constructor.
            if(cpu.AndesExtension == null)
            {
                throw new ConstructionException("Andes local memory requires a CPU with the Andes extension.");
            }
            // Both checks run before anything is registered on the bus, so a rejected size or
            // alignment leaves the bus untouched.
            var instructionConfiguration = GetConfiguration(instructionMemory, instructionAddress, eccEnabled);
            var dataConfiguration = GetConfiguration(dataMemory, dataAddress, eccEnabled);
            if(new Range(instructionAddress, (ulong)instructionMemory.Size).Intersects(new Range(dataAddress, (ulong)dataMemory.Size)))
            {
                throw new ConstructionException("Instruction and data local memory ranges must not overlap.");
            }
            if(systemMemory != null)
            {
                // Each window must lie inside system memory at offset address minus systemAddress,
                // so disabling EN can expose the matching slice.
                ValidateSystemMemoryRange(systemMemory, systemAddress, instructionAddress, instructionMemory.Size);
                ValidateSystemMemoryRange(systemMemory, systemAddress, dataAddress, dataMemory.Size);
            }
            sysbus = (SystemBus)machine.SystemBus;
            this.cpu = cpu;
            this.instructionMemory = instructionMemory;
            this.dataMemory = dataMemory;
            this.instructionAddress = instructionAddress;
            this.dataAddress = dataAddress;
            this.systemMemory = systemMemory;
            this.systemAddress = systemAddress;
            // The memories are added without an address. Only UpdateMapping places them, and the
            // constructor calls it for both windows once EN exists, so the bus matches EN before
            // any reset.
            sysbus.Register(instructionMemory, NullRegistrationPoint.Instance);
            sysbus.Register(dataMemory, NullRegistrationPoint.Instance);
            if(systemMemory != null)
            {
                sysbus.Register(systemMemory, NullRegistrationPoint.Instance);
            }
            instructionControl = DefineControl(instructionMemory, instructionAddress, eccEnabled, out instructionEnabled);
            dataControl = DefineControl(dataMemory, dataAddress, eccEnabled, out dataEnabled);
            UpdateMapping(instructionAddress, instructionMemory, InstructionMemoryEnabled);
            UpdateMapping(dataAddress, dataMemory, DataMemoryEnabled);
            // Both CSR writes go to offset 0 of the register, and reads return its whole 64-bit
            // value.
            cpu.RegisterCSR(0x7C0, instructionControl.Read, value => instructionControl.Write(0, value), "milmb");
            cpu.RegisterCSR(0x7C1, dataControl.Read, value => dataControl.Write(0, value), "mdlmb");
            cpu.AndesExtension.InstructionMemoryConfiguration = instructionConfiguration;
            cpu.AndesExtension.DataMemoryConfiguration = dataConfiguration;
        }

        public void Reset()
        {
            instructionControl.Reset();
            dataControl.Reset();
            UpdateMapping(instructionAddress, instructionMemory, InstructionMemoryEnabled);
            UpdateMapping(dataAddress, dataMemory, DataMemoryEnabled);
        }

        public bool InstructionMemoryEnabled => instructionEnabled.Value;
        public bool DataMemoryEnabled => dataEnabled.Value;

        /// <summary>
        /// A size passes only if it is a power of two from 1 KiB to 16 MiB and the address is a
        /// multiple of it. For 64 KiB the top bit index is 16, so 7 goes into bits 15 and up, next
        /// to 0x1000 and bit 22 when ECC is on.
        /// </summary>
        private static ulong GetConfiguration(MappedMemory memory, ulong address, bool eccEnabled)
        {
            var size = (ulong)memory.Size;
            if(size < 1024 || size > 16777216 || (size & (size - 1)) != 0 || address % size != 0)
            {
                throw new ConstructionException("Local memory must be a power of two between 1 KiB and 16 MiB, aligned to its size.");
            }
            return 0x1000UL | ((ulong)(BitHelper.GetMostSignificantSetBitIndex(size) - 9) << 15) | (eccEnabled ? 1UL << 22 : 0);
        }

        private static void ValidateSystemMemoryRange(MappedMemory memory, ulong baseAddress, ulong address, long size)
        {
            // Size is checked against memory.Size first, so the later subtraction cannot go
            // negative. For example, a 4 MiB system memory at 0 covers a 64 KiB window at
            // 0x200000, since 0x200000 is at most 0x3F0000.
            if(address < baseAddress || (ulong)size > (ulong)memory.Size || address - baseAddress > (ulong)(memory.Size - size))
            {
                throw new ConstructionException("System memory must cover both local memory ranges.");
            }
            // Both the window length and its offset into system memory must be whole segments.
            if(size % memory.SegmentSize != 0 || (address - baseAddress) % (ulong)memory.SegmentSize != 0)
            {
                throw new ConstructionException("System memory segments must align with the local-memory windows. Use a smaller segmentSize.");
            }
        }

        private QuadWordRegister DefineControl(MappedMemory memory, ulong address, bool eccEnabled, out IFlagRegisterField enabled)
        {
            // After reset EN is set and ECCEN is 3 when ECC is on. The address fills BPA from bit
            // 10, which is safe because an aligned window of at least 1 KiB has zero low bits.
            return new QuadWordRegister(this, address | 0x1U | (eccEnabled ? 6U : 0U))
                .WithFlag(0, out enabled, name: "EN",
                    changeCallback: (_, value) => UpdateMapping(address, memory, value))
                .WithValueField(1, 2, name: "ECCEN")
                .WithTaggedFlag("RWECC", 3)
                .WithReservedBits(4, 6)
                .WithValueField(10, 54, FieldMode.Read, name: "BPA");
        }

        private void UpdateMapping(ulong address, MappedMemory localMemory, bool enabled)
        {
            var memory = enabled ? localMemory : systemMemory;
            var size = (ulong)localMemory.Size;
            // Whatever sits at the window start must be this local memory or the system memory,
            // with the exact range and offset; any other mapping throws.
            var registered = sysbus.WhatIsAt(address);
            if(registered != null)
            {
                if((!ReferenceEquals(registered.Peripheral, localMemory) && !ReferenceEquals(registered.Peripheral, systemMemory))
                    || registered.RegistrationPoint.Range != new Range(address, size)
                    || registered.RegistrationPoint.Offset != (ReferenceEquals(registered.Peripheral, localMemory) ? 0UL : address - systemAddress))
                {
                    throw new RecoverableException("Local-memory mappings must match the exact window, backing memory and offset.");
                }
            }
            // Nothing changes if the wanted memory is already mapped, which also avoids clearing
            // the cache needlessly.
            if(ReferenceEquals(registered?.Peripheral, memory))
            {
                return;
            }
            // The unregister and register pair runs while the machine is paused.
            using(sysbus.Machine.ObtainPausedState(true))
            {
                if(registered != null)
                {
                    sysbus.Unregister(registered);
                }
                // With EN clear and no system memory, the window is left unmapped.
                if(memory != null)
                {
                    // System memory is mapped with an offset. A window at 0x200000 with
                    // systemAddress 0 reads system memory from 0x200000.
                    sysbus.Register(memory, new BusRangeRegistration(address, size, enabled ? 0 : address - systemAddress));
                }
                // Already translated code could still reflect the old mapping, so the CPU is asked
                // to clear its translation cache.
                cpu.RequestTranslationCacheClearing();
            }
        }

        private readonly SystemBus sysbus;
        private readonly BaseRiscV cpu;
        private readonly MappedMemory instructionMemory;
        private readonly MappedMemory dataMemory;
        /// <summary>
        /// This field is null when no system memory is given, and clearing EN then leaves the
        /// window empty.
        /// </summary>
        private readonly MappedMemory systemMemory;
        private readonly ulong instructionAddress;
        private readonly ulong dataAddress;
        private readonly ulong systemAddress;
        private readonly QuadWordRegister instructionControl;
        private readonly QuadWordRegister dataControl;
        private readonly IFlagRegisterField instructionEnabled;
        private readonly IFlagRegisterField dataEnabled;
    }
}
