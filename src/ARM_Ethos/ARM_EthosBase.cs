using System;
using System.Buffers.Binary;

using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.DMA;

namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    /// <summary>
    /// What the Ethos-U55 and Ethos-U85 share: the register file and IRQ line the host reaches,
    /// the reset and interrupt rules, region addressing and the feature map geometry that their
    /// operations read through the common command registers.
    /// </summary>
    public abstract class ARM_EthosBase : IDoubleWordPeripheral, IProvidesRegisterCollection<DoubleWordRegisterCollection>
    {
        /// <summary>
        /// SetConfig runs before DefineRegisters, so the registers may report the configuration it
        /// chose.
        /// </summary>
        protected ARM_EthosBase(IMachine machine, int macsPerCycle)
        {
            this.macsPerCycle = macsPerCycle;
            sysbus = machine.SystemBus;
            dmaEngine = new DmaEngine(sysbus);
            IRQ = new GPIO();
            SetConfig();
            RegistersCollection = new DoubleWordRegisterCollection(this);
            DefineRegisters();
            Reset();
        }

        public virtual void Reset()
        {
            ResetNPU();
            UpdateInterrupts();
        }

        public uint ReadDoubleWord(long offset)
        {
            return RegistersCollection.Read(offset);
        }

        public void WriteDoubleWord(long offset, uint value)
        {
            RegistersCollection.Write(offset, value);
        }

        public abstract long Size { get; }

        public GPIO IRQ { get; }

        public DoubleWordRegisterCollection RegistersCollection { get; }

        /// <summary>
        /// Throws ConstructionException for a MAC count the model does not support.
        /// </summary>
        protected abstract void SetConfig();

        protected abstract void DefineRegisters();

        /// <summary>
        /// Puts every register back to its reset value. Derived classes add their own state.
        /// </summary>
        protected virtual void ResetNPU()
        {
            RegistersCollection.Reset();
        }

        protected virtual void QueueUpdated()
        {
            this.DebugLog("Command queue at 0x{0:X}, size 0x{1:X}", QueueBaseAddress, queueSize.Value);
        }

        protected virtual bool RaisesIrqOnParseError => false;

        protected abstract bool Supports64BitActivations { get; }

        protected abstract SharedCommandRegisterState CommonRegisters { get; }

        protected ulong QueueBaseAddress => queueBase0.Value | (queueBase1.Value << 32);

        protected void ParseError(string message)
        {
            this.ErrorLog("Command stream parse error at QREAD 0x{0:X}: {1}", queueReadOffset.Value, message);
            commandParseError.Value = true;
            isRunning.Value = false;
            if(RaisesIrqOnParseError)
            {
                irqRaised.Value = true;
                UpdateInterrupts();
            }
        }

        protected void UpdateInterrupts()
        {
            IRQ.Set(irqRaised.Value);
        }

        /// <summary>
        /// The pending CSL and CPL just written to RESET survive the reset and become the active
        /// levels read through PROT.
        /// </summary>
        protected void SoftReset()
        {
            var securityLevel = pendingSecurityLevel.Value;
            var privilegeLevel = pendingPrivilegeLevel.Value;
            ResetNPU();
            pendingSecurityLevel.Value = securityLevel;
            pendingPrivilegeLevel.Value = privilegeLevel;
            activeSecurityLevel.Value = securityLevel;
            activePrivilegeLevel.Value = privilegeLevel;
            UpdateInterrupts();
        }

        protected void StopAndRaiseIrq(ushort irqMask)
        {
            isRunning.Value = false;
            irqHistoryMask.Value |= irqMask;
            irqRaised.Value = true;
            UpdateInterrupts();
        }

        /// <summary>
        /// CMD1 values put the parameter above the 32-bit payload, keeping addressBits bits.
        /// </summary>
        protected static ulong ExtendAddress(ushort parameter, uint payload, int addressBits)
        {
            var value = ((ulong)parameter << 32) | payload;
            return addressBits >= 64 ? value : value & ((1UL << addressBits) - 1);
        }

        protected static long SignExtendAddress(ushort parameter, uint payload, int addressBits)
        {
            return SignExtendTruncated((long)ExtendAddress(parameter, payload, addressBits), addressBits);
        }

        /// <summary>
        /// Keeps the low bits bits of value, sign-extended from the highest of them.
        /// </summary>
        protected static long SignExtendTruncated(long value, int bits)
        {
            return (value << (64 - bits)) >> (64 - bits);
        }

        /// <summary>
        /// Region r starts at BASEP 2r (bits 31..0) and 2r + 1 (the bits above). A region out of
        /// range, or an address whose span would wrap past 2^64, raises a parse error here.
        /// </summary>
        protected bool TryGetBufferAddress(int region, ulong offset, out ulong address, string description, ulong length = 0)
        {
            address = 0;
            if(region < 0 || region >= RegionCount)
            {
                ParseError($"{description}: region {region} is out of range");
                return false;
            }

            var regionBase = basePointers[2 * region].Value | (basePointers[2 * region + 1].Value << 32);
            if(offset > ulong.MaxValue - regionBase || (length > 0 && length - 1 > ulong.MaxValue - (regionBase + offset)))
            {
                ParseError($"{description}: offset 0x{offset:X} and length 0x{length:X} in region {region} wrap the address space");
                return false;
            }

            address = regionBase + offset;
            return true;
        }

        /// <summary>
        /// Rounds value / 2^shift as the mode says. The double modes round twice when
        /// 0 &lt; doubleRound &lt; shift: first by shift - doubleRound bits, then by doubleRound.
        /// </summary>
        protected static long RoundedShiftRight(long value, int shift, RoundingMode mode, int doubleRound = 0)
        {
            if(shift == 0)
            {
                return value;
            }

            switch(mode)
            {
            case RoundingMode.TruncateToLower:
                return value >> shift;
            case RoundingMode.TruncateToZero:
                return value < 0 ? -(-value >> shift) : value >> shift;
            case RoundingMode.Natural:
                return RoundHalf(value, shift, awayFromZero: false);
            case RoundingMode.Symmetric:
                return RoundHalf(value, shift, awayFromZero: true);
            default:
                var awayFromZero = mode == RoundingMode.DoubleSymmetric;
                if(doubleRound > 0 && doubleRound < shift)
                {
                    value = RoundHalf(value, shift - doubleRound, awayFromZero);
                    shift = doubleRound;
                }

                return RoundHalf(value, shift, awayFromZero);
            }
        }

        /// <summary>
        /// Saturates the sum to the signed accumulatorBits-bit range.
        /// </summary>
        protected static long Accumulate(long accumulator, long value, int accumulatorBits)
        {
            var maximum = (1L << (accumulatorBits - 1)) - 1;
            return (long)Int128.Clamp((Int128)accumulator + value, -maximum - 1, maximum);
        }

        protected ushort GetPrecision(FeatureMap map)
        {
            return map switch
            {
                FeatureMap.Ifm => CommonRegisters.IfmPrecision,
                FeatureMap.Ifm2 => CommonRegisters.Ifm2Precision,
                _ => CommonRegisters.OfmPrecision
            };
        }

        /// <summary>
        /// Bit 0 is the sign. The size code sits in bits 2-3 for an input and one bit lower for an
        /// output: 0, 1 and 2 give 1, 2 and 4 bytes, and 3 gives 8 only where 64-bit activations
        /// exist. A byte length of 0 means the encoding is not recognised.
        /// </summary>
        protected (bool Signed, int ByteLength) DecodeActivationType(ushort precision, bool output)
        {
            var sizeCode = (precision >> (output ? 1 : 2)) & 0x3;
            var byteLength = sizeCode < 3 ? 1 << sizeCode : (Supports64BitActivations ? 8 : 0);
            return ((precision & 0x1) != 0, byteLength);
        }

        protected (bool Signed, int ByteLength) GetElementType(FeatureMap map)
        {
            return DecodeActivationType(GetPrecision(map), map == FeatureMap.Ofm);
        }

        protected bool IsSigned(FeatureMap map)
        {
            return GetElementType(map).Signed;
        }

        protected int GetElementByteLength(FeatureMap map)
        {
            return GetElementType(map).ByteLength;
        }

        /// <summary>
        /// The 16-bit zero point is sign-extended for a signed type, which is the map's own unless
        /// the caller names another.
        /// </summary>
        protected long GetZeroPoint(FeatureMap map, bool? signed = null)
        {
            var zeroPoint = map switch
            {
                FeatureMap.Ifm => CommonRegisters.IfmZeroPoint,
                FeatureMap.Ifm2 => CommonRegisters.Ifm2ZeroPoint,
                _ => CommonRegisters.OfmZeroPoint
            };
            return (signed ?? IsSigned(map)) ? (short)zeroPoint : (long)zeroPoint;
        }

        /// <summary>
        /// Precision bits 6-7 give the layout: 0 is NHWC and 1 is NHCWB16.
        /// </summary>
        protected bool IsNHCWB16Layout(FeatureMap map)
        {
            return ((GetPrecision(map) >> 6) & 0x3) == 1;
        }

        /// <summary>
        /// IFM_UPSCALE bits 0-1. The reserved value 3 fails the operation.
        /// </summary>
        protected bool TryGetIfmUpscale(out IfmUpscaleMode mode)
        {
            var value = CommonRegisters.IfmUpscale & 0x3;
            mode = (IfmUpscaleMode)value;
            if(value == 3)
            {
                this.ErrorLog("Reserved IFM upscale mode");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The width and height of tile 0, and the depth of the whole map. IFM2 shares the IFM
        /// depth.
        /// </summary>
        protected (long Width, long Height, long Depth) GetTensorDimensions(FeatureMap map)
        {
            var registers = CommonRegisters;
            return map switch
            {
                FeatureMap.Ifm => (registers.IfmWidth0M1 + 1L, registers.IfmHeight0M1 + 1L, registers.IfmDepthM1 + 1L),
                FeatureMap.Ifm2 => (registers.Ifm2Width0M1 + 1L, registers.Ifm2Height0M1 + 1L, registers.IfmDepthM1 + 1L),
                _ => (registers.OfmWidth0M1 + 1L, registers.OfmHeight0M1 + 1L, registers.OfmDepthM1 + 1L)
            };
        }

        protected (long Width, long Height, long Depth) GetOfmStripeDimensions()
        {
            var registers = CommonRegisters;
            return (registers.OfmWidthM1 + 1L, registers.OfmHeightM1 + 1L, registers.OfmDepthM1 + 1L);
        }

        /// <summary>
        /// The map's STRIDE_X, STRIDE_Y and STRIDE_C, in that order.
        /// </summary>
        protected (long, long, long) GetTensorStrides(FeatureMap map)
        {
            var registers = CommonRegisters;
            return map switch
            {
                FeatureMap.Ifm => (registers.IfmStrideX, registers.IfmStrideY, registers.IfmStrideC),
                FeatureMap.Ifm2 => (registers.Ifm2StrideX, registers.Ifm2StrideY, registers.Ifm2StrideC),
                _ => (registers.OfmStrideX, registers.OfmStrideY, registers.OfmStrideC)
            };
        }

        protected long GetTileHeight1(FeatureMap map)
        {
            var height1M1 = map switch
            {
                FeatureMap.Ifm => CommonRegisters.IfmHeight1M1,
                FeatureMap.Ifm2 => CommonRegisters.Ifm2Height1M1,
                _ => CommonRegisters.OfmHeight1M1
            };
            return height1M1 + 1L;
        }

        /// <summary>
        /// The byte offset of an element from its tile base. NHCWB16 keeps 16 channels of a pixel
        /// together and steps by STRIDE_C between bricks. Overflow throws, so callers can refuse
        /// the map.
        /// </summary>
        protected long GetTensorAddress(FeatureMap map, long row, long column, long channel)
        {
            var (strideX, strideY, strideC) = GetTensorStrides(map);
            long elementBytes = GetElementByteLength(map);
            checked
            {
                var channelOffset = IsNHCWB16Layout(map)
                    ? channel / 16 * strideC + channel % 16 * elementBytes
                    : channel * elementBytes;
                return row * strideY + column * strideX + channelOffset;
            }
        }

        /// <summary>
        /// Left tiles are width0 wide. Tile 0 holds the first height0 rows on the left and tile 1
        /// the first height1 rows on the right, with tiles 2 and 3 below them.
        /// </summary>
        protected static (int Tile2x2, long TileRow, long TileColumn) SelectTile2x2(long row, long column, long width0, long height0, long height1)
        {
            if(column < width0)
            {
                return row < height0 ? (0, row, column) : (2, row - height0, column);
            }

            column -= width0;
            return row < height1 ? (1, row, column) : (3, row - height1, column);
        }

        protected bool TryGetBaseAddress(FeatureMap map, int tile, out ulong address)
        {
            var registers = CommonRegisters;
            var (region, tileBase) = map switch
            {
                FeatureMap.Ifm => (registers.IfmRegion, SelectBase(tile, registers.IfmBase0, registers.IfmBase1, registers.IfmBase2, registers.IfmBase3)),
                FeatureMap.Ifm2 => (registers.Ifm2Region, SelectBase(tile, registers.Ifm2Base0, registers.Ifm2Base1, registers.Ifm2Base2, registers.Ifm2Base3)),
                _ => (registers.OfmRegion, SelectBase(tile, registers.OfmBase0, registers.OfmBase1, registers.OfmBase2, registers.OfmBase3))
            };
            return TryGetBufferAddress(region, tileBase, out address, $"{map} tile {tile}");
        }

        /// <summary>
        /// Reads a little-endian integer of 1, 2, 4 or 8 bytes.
        /// </summary>
        protected static long ReadValue(byte[] buffer, int offset, int byteLength, bool signed)
        {
            var bytes = buffer.AsSpan(offset, byteLength);
            return byteLength switch
            {
                1 => signed ? (sbyte)bytes[0] : (long)bytes[0],
                2 => signed ? BinaryPrimitives.ReadInt16LittleEndian(bytes) : (long)BinaryPrimitives.ReadUInt16LittleEndian(bytes),
                4 => signed ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : (long)BinaryPrimitives.ReadUInt32LittleEndian(bytes),
                _ => BinaryPrimitives.ReadInt64LittleEndian(bytes)
            };
        }

        /// <summary>
        /// Writes the low byteLength bytes of value, little-endian.
        /// </summary>
        protected static void WriteValue(byte[] buffer, long offset, long value, int byteLength)
        {
            for(var i = 0; i < byteLength; i++)
            {
                buffer[offset + i] = (byte)(value >> (8 * i));
            }
        }

        /// <summary>
        /// Rounds half up, or half away from zero. Adding the bit below the result instead of half
        /// the divisor cannot overflow.
        /// </summary>
        private static long RoundHalf(long value, int shift, bool awayFromZero)
        {
            if(awayFromZero && value < 0)
            {
                return -RoundHalf(-value, shift, false);
            }

            return (value >> shift) + ((value >> (shift - 1)) & 1);
        }

        private static ulong SelectBase(int tile, ulong base0, ulong base1, ulong base2, ulong base3)
        {
            return tile switch
            {
                0 => base0,
                1 => base1,
                2 => base2,
                _ => base3
            };
        }

        protected readonly int macsPerCycle;
        protected readonly SystemBus sysbus;
        protected readonly DmaEngine dmaEngine;

        protected IValueRegisterField irqHistoryMask;
        protected IValueRegisterField queueBase0;
        protected IValueRegisterField queueBase1;
        protected IValueRegisterField queueReadOffset;
        protected IValueRegisterField queueSize;
        protected IFlagRegisterField commandEndReached;
        protected IFlagRegisterField commandParseError;
        protected IFlagRegisterField busStatus;
        protected IFlagRegisterField irqRaised;
        protected IFlagRegisterField isRunning;
        protected IEnumRegisterField<SecurityLevel> pendingSecurityLevel;
        protected IEnumRegisterField<SecurityLevel> activeSecurityLevel;
        protected IEnumRegisterField<PrivilegeLevel> pendingPrivilegeLevel;
        protected IEnumRegisterField<PrivilegeLevel> activePrivilegeLevel;
        /// <summary>
        /// Sixteen BASEP registers, two for each of the eight regions.
        /// </summary>
        protected readonly IValueRegisterField[] basePointers = new IValueRegisterField[2 * RegionCount];

        private const int RegionCount = 8;

        protected enum FeatureMap
        {
            Ifm,
            Ifm2,
            Ofm
        }

        protected enum IfmUpscaleMode
        {
            None,
            Nearest,
            InsertZeros
        }

        protected enum RoundingMode
        {
            DoubleSymmetric,
            Natural,
            DoubleAsymmetric,
            Symmetric,
            TruncateToZero,
            TruncateToLower
        }

        protected enum SecurityLevel
        {
            Secure,
            NonSecure
        }

        protected enum PrivilegeLevel
        {
            User,
            Privileged
        }

        /// <summary>
        /// The command registers both NPUs latch from the stream and the shared feature map code
        /// reads. Each NPU adds its own in a subclass.
        /// </summary>
        protected class SharedCommandRegisterState
        {
            public ushort IfmPadTop;
            public ushort IfmPadLeft;
            public ushort IfmPadRight;
            public ushort IfmPadBottom;
            public ushort IfmDepthM1;
            public ushort IfmPrecision;
            public ushort IfmUpscale;
            public ushort IfmZeroPoint;
            public ushort IfmWidth0M1;
            public ushort IfmHeight0M1;
            public ushort IfmHeight1M1;
            public ushort IfmRegion;
            public ushort OfmWidthM1;
            public ushort OfmHeightM1;
            public ushort OfmDepthM1;
            public ushort OfmPrecision;
            public ushort OfmBlkWidthM1;
            public ushort OfmBlkHeightM1;
            public ushort OfmBlkDepthM1;
            public ushort OfmZeroPoint;
            public ushort OfmWidth0M1;
            public ushort OfmHeight0M1;
            public ushort OfmHeight1M1;
            public ushort OfmRegion;
            public ushort KernelWidthM1;
            public ushort KernelHeightM1;
            public ushort KernelStride;
            public ushort AccFormat;
            public ushort Activation;
            public ushort ActivationMin;
            public ushort ActivationMax;
            public ushort WeightRegion;
            public ushort ScaleRegion;
            public ushort Blockdep;
            public ushort Dma0SrcRegion;
            public ushort Dma0DstRegion;
            public ushort Ifm2Broadcast;
            public ushort Ifm2Precision;
            public ushort Ifm2ZeroPoint;
            public ushort Ifm2Width0M1;
            public ushort Ifm2Height0M1;
            public ushort Ifm2Height1M1;
            public ushort Ifm2Region;
            public ulong IfmBase0;
            public ulong IfmBase1;
            public ulong IfmBase2;
            public ulong IfmBase3;
            public ulong OfmBase0;
            public ulong OfmBase1;
            public ulong OfmBase2;
            public ulong OfmBase3;
            public ulong Ifm2Base0;
            public ulong Ifm2Base1;
            public ulong Ifm2Base2;
            public ulong Ifm2Base3;
            public ulong WeightBase;
            public ulong Weight1Base;
            public ulong ScaleBase;
            public ulong Dma0Src;
            public ulong Dma0Dst;
            public ulong Dma0Len;
            public long IfmStrideX;
            public long IfmStrideY;
            public long IfmStrideC;
            public long OfmStrideX;
            public long OfmStrideY;
            public long OfmStrideC;
            public long Ifm2StrideX;
            public long Ifm2StrideY;
            public long Ifm2StrideC;
            public uint WeightLength;
            public uint Weight1Length;
            public uint ScaleLength;
            public uint OfmScale;
            public byte OfmScaleShift;
        }
    }
}
