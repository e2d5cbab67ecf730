/*
 * Emulates a U55 neural processing unit as a bus peripheral. Writing 1 to the run bit of the
 * command register makes ExecuteCommandStream read the whole command queue from system memory and
 * decode it word by word. Register-setting commands fill commandRegisters. Operation commands run
 * a convolution, depthwise, pooling or elementwise kernel. Each kernel reads its feature maps into
 * per-tile buffers, computes every output element in fixed-point arithmetic, and writes the output
 * buffers back to the bus. Weights and per-channel bias/scale/shift values are decoded from
 * compressed streams. Decoded weight tensors are kept in a small least-recently-used cache.
 * Activation lookup tables are read from the end of sharedBuffer, which internal DMA fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelvito.Migrant;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Utilities;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Peripherals.DMA;

namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    /// <summary>
    /// Supplies the register map, the command decoder, the operation kernels and the stream
    /// decoders on top of ARM_EthosBase, and uses inherited fields such as isRunning,
    /// queueReadOffset and irqRaised. An operation runs to completion inside the write callback
    /// that started the stream, so a register read issued afterwards already sees the final status.
    /// </summary>
    public class ARM_EthosU55 : ARM_EthosBase
    {
        /// <summary>
        /// macsPerCycle is passed on unchanged. SetConfig in this class accepts only 128 or 256 and
        /// sizes sharedBuffer from it.
        /// </summary>
        public ARM_EthosU55(IMachine machine, int macsPerCycle = 256) : base(machine, macsPerCycle)
        {
        }

        /// <summary>
        /// The base reset runs first. The weight cache is then dropped, so TryGetCachedWeights
        /// cannot return a tensor decoded before the reset.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            ClearWeightCache();
        }

        public override long Size
        {
            get
            {
                // 0x1000 bytes covers every offset in the Registers enum, from Id at 0x0 up to
                // ComponentId3 at 0xFFC.
                return 0x1000;
            }
        }

        protected override void ResetNPU()
        {
            // The base part of the NPU reset runs before the buffer and the register state are
            // cleared here.
            base.ResetNPU();
            // Zeroes the contents but keeps the length chosen in SetConfig, so lookup tables and
            // internally DMA'd data from before the reset are gone.
            Array.Clear(sharedBuffer);
            // A fresh register object means SET values from an earlier command stream never leak
            // into the next one. CommonRegisters returns this new object from now on.
            commandRegisters = new U55CommandRegisterState();
        }

        protected override void SetConfig()
        {
            // Any other MAC count stops construction of the peripheral with a
            // ConstructionException.
            if(macsPerCycle != 128 && macsPerCycle != 256)
            {
                throw new ConstructionException("Ethos-U55 supports 128 or 256 MACs per cycle");
            }

            // Example: 128 MACs gives 24 * 1024 = 24576 bytes and 256 gives 49152 bytes. The
            // Config register's shram_size field, the shared-buffer layout checks and the
            // lookup-table area at the buffer's end all follow from this length.
            var shramSizeInKilobytes = macsPerCycle == 128 ? 24 : 48;
            sharedBuffer = new byte[shramSizeInKilobytes * 1024];
        }

        /// <summary>
        /// Fixed answers given to the base: false for raising an interrupt on a parse error and
        /// false for 64-bit activations.
        /// </summary>
        protected override bool RaisesIrqOnParseError => false;
        protected override bool Supports64BitActivations => false;

        /// <summary>
        /// Hands base-class code the same object that SetRegister and SetPayloadRegister write, so
        /// both sides see the same command state.
        /// </summary>
        protected override SharedCommandRegisterState CommonRegisters => commandRegisters;

        #region CMD0

        /// <summary>
        /// Handles every CMD0 opcode at or above 0x100, storing the raw 16-bit parameter in the
        /// matching field. Meaning is given to the value only later, by the operation that reads
        /// it. Returning false for an opcode outside the list lets ExecuteCommandStream turn it
        /// into a parse error.
        /// </summary>
        private bool SetRegister(CommandOpcode opcode, ushort parameter)
        {
            switch(opcode)
            {
            case CommandOpcode.SetIfmPadTop:      commandRegisters.IfmPadTop = parameter; break;
            case CommandOpcode.SetIfmPadLeft:     commandRegisters.IfmPadLeft = parameter; break;
            case CommandOpcode.SetIfmPadRight:    commandRegisters.IfmPadRight = parameter; break;
            case CommandOpcode.SetIfmPadBottom:   commandRegisters.IfmPadBottom = parameter; break;
            case CommandOpcode.SetIfmDepthM1:     commandRegisters.IfmDepthM1 = parameter; break;
            case CommandOpcode.SetIfmPrecision:   commandRegisters.IfmPrecision = parameter; break;
            case CommandOpcode.SetIfmUpscale:     commandRegisters.IfmUpscale = parameter; break;
            case CommandOpcode.SetIfmZeroPoint:   commandRegisters.IfmZeroPoint = parameter; break;
            case CommandOpcode.SetIfmWidth0M1:    commandRegisters.IfmWidth0M1 = parameter; break;
            case CommandOpcode.SetIfmHeight0M1:   commandRegisters.IfmHeight0M1 = parameter; break;
            case CommandOpcode.SetIfmHeight1M1:   commandRegisters.IfmHeight1M1 = parameter; break;
            case CommandOpcode.SetIfmIbEnd:       commandRegisters.IfmIbEnd = parameter; break;
            case CommandOpcode.SetIfmRegion:      commandRegisters.IfmRegion = parameter; break;
            case CommandOpcode.SetOfmWidthM1:     commandRegisters.OfmWidthM1 = parameter; break;
            case CommandOpcode.SetOfmHeightM1:    commandRegisters.OfmHeightM1 = parameter; break;
            case CommandOpcode.SetOfmDepthM1:     commandRegisters.OfmDepthM1 = parameter; break;
            case CommandOpcode.SetOfmPrecision:   commandRegisters.OfmPrecision = parameter; break;
            case CommandOpcode.SetOfmBlkWidthM1:  commandRegisters.OfmBlkWidthM1 = parameter; break;
            case CommandOpcode.SetOfmBlkHeightM1: commandRegisters.OfmBlkHeightM1 = parameter; break;
            case CommandOpcode.SetOfmBlkDepthM1:  commandRegisters.OfmBlkDepthM1 = parameter; break;
            case CommandOpcode.SetOfmZeroPoint:   commandRegisters.OfmZeroPoint = parameter; break;
            case CommandOpcode.SetOfmWidth0M1:    commandRegisters.OfmWidth0M1 = parameter; break;
            case CommandOpcode.SetOfmHeight0M1:   commandRegisters.OfmHeight0M1 = parameter; break;
            case CommandOpcode.SetOfmHeight1M1:   commandRegisters.OfmHeight1M1 = parameter; break;
            case CommandOpcode.SetOfmRegion:      commandRegisters.OfmRegion = parameter; break;
            case CommandOpcode.SetKernelWidthM1:  commandRegisters.KernelWidthM1 = parameter; break;
            case CommandOpcode.SetKernelHeightM1: commandRegisters.KernelHeightM1 = parameter; break;
            case CommandOpcode.SetKernelStride:   commandRegisters.KernelStride = parameter; break;
            case CommandOpcode.SetParallelMode:   commandRegisters.ParallelMode = parameter; break;
            case CommandOpcode.SetAccFormat:      commandRegisters.AccFormat = parameter; break;
            case CommandOpcode.SetActivation:     commandRegisters.Activation = parameter; break;
            case CommandOpcode.SetActivationMin:  commandRegisters.ActivationMin = parameter; break;
            case CommandOpcode.SetActivationMax:  commandRegisters.ActivationMax = parameter; break;
            case CommandOpcode.SetWeightRegion:   commandRegisters.WeightRegion = parameter; break;
            case CommandOpcode.SetScaleRegion:    commandRegisters.ScaleRegion = parameter; break;
            case CommandOpcode.SetAbStart:        commandRegisters.AbStart = parameter; break;
            case CommandOpcode.SetBlockdep:       commandRegisters.Blockdep = parameter; break;
            case CommandOpcode.SetDma0SrcRegion:  commandRegisters.Dma0SrcRegion = parameter; break;
            case CommandOpcode.SetDma0DstRegion:  commandRegisters.Dma0DstRegion = parameter; break;
            case CommandOpcode.SetIfm2Broadcast:  commandRegisters.Ifm2Broadcast = parameter; break;
            case CommandOpcode.SetIfm2Scalar:     commandRegisters.Ifm2Scalar = parameter; break;
            case CommandOpcode.SetIfm2Precision:  commandRegisters.Ifm2Precision = parameter; break;
            case CommandOpcode.SetIfm2ZeroPoint:  commandRegisters.Ifm2ZeroPoint = parameter; break;
            case CommandOpcode.SetIfm2Width0M1:   commandRegisters.Ifm2Width0M1 = parameter; break;
            case CommandOpcode.SetIfm2Height0M1:  commandRegisters.Ifm2Height0M1 = parameter; break;
            case CommandOpcode.SetIfm2Height1M1:  commandRegisters.Ifm2Height1M1 = parameter; break;
            case CommandOpcode.SetIfm2IbStart:    commandRegisters.Ifm2IbStart = parameter; break;
            case CommandOpcode.SetIfm2Region:     commandRegisters.Ifm2Region = parameter; break;
            default:
                return false;
            }

            // queueReadOffset still points at this command here, because ExecuteCommandStream
            // advances it only on the next loop pass.
            this.Log(LogLevel.Debug, "{0} at +0x{1:X}: parameter 0x{2:X4}", opcode, queueReadOffset.Value, parameter);
            return true;
        }

        #endregion

        #region CMD1

        /// <summary>
        /// Handles CMD1 opcodes. The 32-bit payload is the low word of the value and the 16-bit
        /// parameter supplies the upper address bits. ExtendAddress joins them for base addresses,
        /// and SignExtendAddress does the same with sign extension at AddressBits (48), so strides
        /// may be negative. Length fields keep only the payload. An unknown opcode returns false
        /// and becomes a parse error.
        /// </summary>
        private bool SetPayloadRegister(PayloadCommandOpcode opcode, uint payload, ushort parameter)
        {
            switch(opcode)
            {
            case PayloadCommandOpcode.SetIfmBase0: commandRegisters.IfmBase0 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfmBase1: commandRegisters.IfmBase1 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfmBase2: commandRegisters.IfmBase2 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfmBase3: commandRegisters.IfmBase3 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfmStrideX: commandRegisters.IfmStrideX = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfmStrideY: commandRegisters.IfmStrideY = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfmStrideC: commandRegisters.IfmStrideC = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmBase0: commandRegisters.OfmBase0 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmBase1: commandRegisters.OfmBase1 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmBase2: commandRegisters.OfmBase2 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmBase3: commandRegisters.OfmBase3 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmStrideX: commandRegisters.OfmStrideX = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmStrideY: commandRegisters.OfmStrideY = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetOfmStrideC: commandRegisters.OfmStrideC = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetWeightBase: commandRegisters.WeightBase = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetWeightLength: commandRegisters.WeightLength = payload; break;
            case PayloadCommandOpcode.SetScaleBase: commandRegisters.ScaleBase = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetScaleLength: commandRegisters.ScaleLength = payload; break;
            case PayloadCommandOpcode.SetOfmScale:
                commandRegisters.OfmScale = payload;
                // Only the low 6 parameter bits form the shift, so it ranges 0 to 63. Example:
                // parameter 0x0047 gives shift 7.
                commandRegisters.OfmScaleShift = (byte)(parameter & 0x3F);
                break;
            case PayloadCommandOpcode.SetOpaScale:
                commandRegisters.OpaScale = payload;
                commandRegisters.OpaScaleShift = (byte)(parameter & 0x3F);
                break;
            // OPB has no shift field here. ScaleAddSubOperands uses OpbScale only in the
            // global-scaling mode.
            case PayloadCommandOpcode.SetOpbScale: commandRegisters.OpbScale = payload; break;
            case PayloadCommandOpcode.SetDma0Src: commandRegisters.Dma0Src = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetDma0Dst: commandRegisters.Dma0Dst = ExtendAddress(parameter, payload, AddressBits); break;
            // The DMA length and skips are built like addresses, so they can exceed 32 bits before
            // IssueDmaTransfer narrows the length.
            case PayloadCommandOpcode.SetDma0Len: commandRegisters.Dma0Len = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetDma0Skip0: commandRegisters.Dma0Skip0 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetDma0Skip1: commandRegisters.Dma0Skip1 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2Base0: commandRegisters.Ifm2Base0 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2Base1: commandRegisters.Ifm2Base1 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2Base2: commandRegisters.Ifm2Base2 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2Base3: commandRegisters.Ifm2Base3 = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2StrideX: commandRegisters.Ifm2StrideX = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2StrideY: commandRegisters.Ifm2StrideY = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetIfm2StrideC: commandRegisters.Ifm2StrideC = SignExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetWeight1Base: commandRegisters.Weight1Base = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetWeight1Length: commandRegisters.Weight1Length = payload; break;
            case PayloadCommandOpcode.SetScale1Base: commandRegisters.Scale1Base = ExtendAddress(parameter, payload, AddressBits); break;
            case PayloadCommandOpcode.SetScale1Length: commandRegisters.Scale1Length = payload; break;
            default:
                return false;
            }

            this.Log(LogLevel.Debug, "{0} at +0x{1:X}: parameter 0x{2:X4}, payload 0x{3:X8}", opcode, queueReadOffset.Value, parameter, payload);
            return true;
        }

        #endregion

        #region DMA

        /// <summary>
        /// Bit 8 of a DMA region register selects the internal shared buffer and the low 8 bits
        /// select an external region. An internal source is rejected, an internal destination goes
        /// to IssueInternalDmaTransfer, and two external ends are resolved to bus addresses and
        /// handed to dmaEngine as one copy request. Example: Dma0DstRegion 0x100 means internal,
        /// and 0x003 means external region 3.
        /// </summary>
        private bool IssueDmaTransfer()
        {
            var isIntDma0SrcRegion = (commandRegisters.Dma0SrcRegion & 0x100) != 0;
            var isIntDma0DstRegion = (commandRegisters.Dma0DstRegion & 0x100) != 0;

            if(isIntDma0SrcRegion)
            {
                ParseError("Internal DMA source is not supported on U55");
                return false;
            }

            if(isIntDma0DstRegion)
            {
                return IssueInternalDmaTransfer();
            }

            // The || short-circuits, so the destination is not resolved when the source lookup
            // already failed. TryGetBufferAddress gets the chance to report the failing side by
            // its name.
            if(!TryGetBufferAddress(commandRegisters.Dma0SrcRegion & 0xFF, commandRegisters.Dma0Src, out var sourceAddress, "DMA0 source")
                || !TryGetBufferAddress(commandRegisters.Dma0DstRegion & 0xFF, commandRegisters.Dma0Dst, out var destinationAddress, "DMA0 destination"))
            {
                return false;
            }

            var source = new Place(sourceAddress);
            var destination = new Place(destinationAddress);
            // Dma0Len is narrowed to int and the copy uses double-word units on both sides.
            var request = new Request(source, destination, (int)commandRegisters.Dma0Len,
                TransferType.DoubleWord, TransferType.DoubleWord, true, true);

            this.Log(LogLevel.Debug, "Issuing DMA transfer: {0}", request);
            dmaEngine.IssueCopy(request);
            return true;
        }

        /// <summary>
        /// Copies Dma0Len bytes from an external region into sharedBuffer at byte offset Dma0Dst.
        /// In the code shown, this is the only path that fills the buffer, which is where lookup
        /// tables are read from.
        /// </summary>
        private bool IssueInternalDmaTransfer()
        {
            var size = commandRegisters.Dma0Len;

            // The bound is written as dst > length - size rather than dst + size > length, so a
            // huge dst cannot wrap the sum. Example with 49152 bytes and size 0x100: any dst above
            // 48896 fails.
            if(size > (ulong)sharedBuffer.Length || commandRegisters.Dma0Dst > (ulong)(sharedBuffer.Length - (long)size))
            {
                ParseError($"Internal DMA destination out of shared buffer bounds: 0x{commandRegisters.Dma0Dst:X}, length 0x{size:X}");
                return false;
            }

            // ORing the three values tests all of them at once. Example: dst 0x108 has low bits
            // 0x8 and fails, while src 0x2000, dst 0x100 and length 0x40 pass.
            if(((commandRegisters.Dma0Src | commandRegisters.Dma0Dst | size) & 0xF) != 0)
            {
                ParseError($"Internal DMA transfer is not 16-byte aligned: src 0x{commandRegisters.Dma0Src:X}, dst 0x{commandRegisters.Dma0Dst:X}, length 0x{size:X}");
                return false;
            }

            // Passing the size lets the region lookup check the whole source range, not just its
            // first byte.
            if(!TryGetBufferAddress(commandRegisters.Dma0SrcRegion & 0xFF, commandRegisters.Dma0Src, out var sourceAddress, "Internal DMA source", size))
            {
                return false;
            }

            // The read lands directly in sharedBuffer at offset Dma0Dst, which the bounds check
            // above kept inside the array.
            sysbus.ReadBytes(sourceAddress, (int)size, sharedBuffer, (int)commandRegisters.Dma0Dst);
            this.DebugLog("Issued internal DMA transfer to 0x{0:X}, length 0x{1:X}", commandRegisters.Dma0Dst, size);
            return true;
        }

        #endregion

        /// <summary>
        /// Runs the command queue to completion synchronously. Each 32-bit word holds the opcode in
        /// bits 0-9, an encoding in bits 10-15 (0 means CMD0 and one word, 0x10 means CMD1 and two
        /// words) and a parameter in bits 16-31. The stream ends at OpStop. Any decoding or
        /// operation failure stops it through ParseError, and so does running past the last word.
        /// </summary>
        private void ExecuteCommandStream()
        {
            // A start request while a stream is running, or while the parse-error or bus-error
            // flag is set, is dropped without touching QREAD.
            if(isRunning.Value)
            {
                this.Log(LogLevel.Warning, "Ignoring command submission while running");
                return;
            }

            if(commandParseError.Value || busStatus.Value)
            {
                this.Log(LogLevel.Warning, "Ignoring command submission while the NPU is in an error state");
                return;
            }

            // QREAD is cleared and the state flag set before the queue is validated, so even an
            // immediate alignment failure reports offset 0.
            queueReadOffset.Value = 0;
            isRunning.Value = true;

            // QBASE must be word aligned, because commands are read as 32-bit words.
            if((QueueBaseAddress & 0x3) != 0)
            {
                ParseError("QBASE address is not aligned");
                return;
            }

            // QSIZE must be 1 to 16 MiB and a multiple of 4. Because of this, every word-aligned
            // offset below the length has a whole word behind it.
            if(queueSize.Value == 0 || queueSize.Value > MaximumFeatureMapBytes || ((queueSize.Value & 0x3) != 0))
            {
                ParseError("Invalid QSIZE");
                return;
            }

            // The advance is deferred. The offset keeps pointing at the current command while it
            // runs, so logs and the QREAD register show that command, and the command's length is
            // added at the top of the next pass. On the first pass 0 is added.
            uint lastAdvance = 0;
            var commandStream = this.sysbus.ReadBytes(QueueBaseAddress, (int)queueSize.Value);

            while(queueReadOffset.Value < (ulong)commandStream.Length)
            {
                queueReadOffset.Value += lastAdvance;

                // Stepping exactly onto the end leaves the loop, which then reports a stream
                // without OpStop.
                if((long)queueReadOffset.Value == commandStream.Length)
                {
                    break;
                }

                // The word is read from the bytes already copied into commandStream, not from the
                // bus again.
                var command = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value, sizeof(uint)));
                // Example: word 0x00010002 gives encoding 0 (CMD0), opcode 0x002 (OpConv) and
                // parameter 1. Word 0x00004000 gives encoding 0x10 (CMD1) and opcode 0
                // (SetIfmBase0).
                var commandEncoding = BitHelper.GetValue(command, 10, 6);

                if(commandEncoding != 0b000000 && commandEncoding != 0b010000)
                {
                    ParseError($"Invalid command encoding: 0x{commandEncoding:X}");
                    return;
                }

                var isCmd0 = commandEncoding == 0b000000;
                var requiredLength = (uint)(isCmd0 ? sizeof(uint) : 2 * sizeof(uint));

                // With QSIZE and the offset both multiples of 4, only a CMD1 starting at the last
                // word can fail this check.
                if(queueReadOffset.Value + requiredLength > (ulong)commandStream.Length)
                {
                    ParseError("Truncated CMD1 payload");
                    return;
                }

                lastAdvance = requiredLength;

                // The opcode is the low 10 bits and the parameter the upper 16 bits, for both
                // encodings.
                var commandOpcode = BitHelper.GetValue(command, 0, 10);
                var parameter = (ushort)BitHelper.GetValue(command, 16, 16);

                if(isCmd0)
                {
                    this.Log(LogLevel.Noisy, "U55 CMD0 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}",
                        queueReadOffset.Value, commandOpcode, parameter);

                    // Opcodes from 0x100 upward only store register values. continue skips the
                    // operation switch, and the deferred advance moves on by one word.
                    if(commandOpcode >= 0x100)
                    {
                        if(!SetRegister((CommandOpcode)commandOpcode, parameter))
                        {
                            ParseError($"Unknown CMD0 SET opcode +0x{commandOpcode:X}");
                            return;
                        }

                        continue;
                    }

                    switch((CommandOpcode)commandOpcode)
                    {
                    // These three opcodes are accepted and have no effect here.
                    case CommandOpcode.OpDmaWait: // Ignore
                    case CommandOpcode.OpKernelWait: // Ignore
                    case CommandOpcode.OpPmuMask: // Ignore
                        break;

                    // Stopping clears the state flag, sets the end flag and raises the interrupt.
                    // The parameter bits are ORed into the history mask, and the return leaves any
                    // words after OpStop unread.
                    case CommandOpcode.OpStop:
                        isRunning.Value = false;
                        commandEndReached.Value = true;
                        irqRaised.Value = true;
                        irqHistoryMask.Value |= parameter;
                        UpdateInterrupts();
                        return;

                    // Same interrupt signalling as OpStop, but decoding continues with the next
                    // command.
                    case CommandOpcode.OpIrq:
                        irqRaised.Value = true;
                        irqHistoryMask.Value |= parameter;
                        UpdateInterrupts();
                        break;

                    case CommandOpcode.OpDmaStart:
                        // No extra ParseError here: IssueDmaTransfer reports its own internal-DMA
                        // failures and simply returns false otherwise.
                        if(!IssueDmaTransfer())
                        {
                            return;
                        }

                        break;

                    case CommandOpcode.OpPool:
                        // The operation kernels only log and return false. The parse error that
                        // halts the stream is raised here, once per failed operation.
                        if(!ExecutePool(parameter))
                        {
                            ParseError("POOL operation failed");
                            return;
                        }

                        break;

                    case CommandOpcode.OpElementwise:
                        if(!ExecuteElementwise(parameter))
                        {
                            ParseError("Elementwise operation failed");
                            return;
                        }

                        break;

                    case CommandOpcode.OpConv:
                        if(!ExecuteConv(isDepthwise: false))
                        {
                            ParseError("CONV operation failed");
                            return;
                        }

                        break;

                    case CommandOpcode.OpDepthwise:
                        if(!ExecuteConv(isDepthwise: true))
                        {
                            ParseError("DEPTHWISE operation failed");
                            return;
                        }

                        break;

                    default:
                        ParseError($"Unknown CMD0 opcode +0x{commandOpcode:X}");
                        return;
                    }
                }
                else
                {
                    // The payload is the second word of the CMD1 pair. The length check above
                    // guarantees it lies inside commandStream.
                    var payload = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value + sizeof(uint), sizeof(uint)));

                    this.Log(LogLevel.Noisy, "U55 CMD1 at 0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}, payload=0x{3:X8}",
                        queueReadOffset.Value, commandOpcode, parameter, payload);

                    if(!SetPayloadRegister((PayloadCommandOpcode)commandOpcode, payload, parameter))
                    {
                        ParseError($"Unknown CMD1 opcode +0x{commandOpcode:X}");
                        return;
                    }
                }
            }

            // Reached only when the loop runs out of words without meeting OpStop.
            ParseError("Command stream has no NPU_OP_STOP");
        }

        #region Activation Functions

        /// <summary>
        /// Evaluates the U55 tanh ramp from the lookup-based activation pipeline.
        /// </summary>
        private static long EvaluateTanh(long value)
        {
            // 8 fraction bits: the low 8 bits of the magnitude interpolate between neighbouring
            // SigmoidTable entries. Past the table's last interval the lookup returns 65535 << 8.
            const int FractionBits = 8;
            var lookup = InterpolateLookupTable(value, FractionBits, 65535L << FractionBits);
            // The lookup is taken on the magnitude, so the sign is restored here by reflecting
            // around 1 << 23. The negative branch rounds with 127 instead of 128 before the
            // arithmetic shift. Example: input 0 looks up entry 0 shifted by 8, which equals 1 <<
            // 23, so the result is (0 + 128) >> 8 = 0.
            if(value < 0)
            {
                return (-lookup + (1L << 23) + ((1 << (FractionBits - 1)) - 1)) >> FractionBits;
            }
            else
            {
                return (lookup - (1L << 23) + (1 << (FractionBits - 1))) >> FractionBits;
            }
        }

        /// <summary>
        /// Evaluates the U55 logistic ramp from the lookup-based activation pipeline.
        /// </summary>
        private static long EvaluateSigmoid(long value)
        {
            // 9 fraction bits, so one table step spans 512 input units. Beyond the table the
            // lookup returns 65534 << 9.
            const int FractionBits = 9;
            var sigmoid = InterpolateLookupTable(value, FractionBits, 65534L << FractionBits);
            // Both branches drop 10 bits: the 9 fraction bits and one more. Negative inputs are
            // mirrored as (1 << 25) minus the lookup, with a rounding offset of 511 instead of
            // 512.
            if(value < 0)
            {
                return ((1L << 25) - sigmoid + ((1 << FractionBits) - 1)) >> (FractionBits + 1);
            }
            else
            {
                return (sigmoid + (1 << FractionBits)) >> (FractionBits + 1);
            }
        }

        /// <summary>
        /// Linear interpolation in fixed point. index is the magnitude's integer part and the
        /// fraction weights the step to the next entry. Example with fractionBits 8 and value
        /// 0x180: index 1, fraction 0x80, result T[1] &lt;&lt; 8 plus 128 * (T[2] - T[1]). Any
        /// index at or past the last entry yields limit instead.
        /// </summary>
        private static long InterpolateLookupTable(long value, int fractionBits, long limit)
        {
            var magnitude = Math.Abs(value);
            var index = magnitude >> fractionBits;
            if(index < SigmoidTable.Length - 1)
            {
                return (SigmoidTable[index] << fractionBits)
                    + ((magnitude & ((1 << fractionBits) - 1)) * (SigmoidTable[index + 1] - SigmoidTable[index]));
            }

            return limit;
        }
        #endregion

        /// <summary>
        /// Shared by EvaluateTanh and EvaluateSigmoid through InterpolateLookupTable. Its length
        /// sets where interpolation stops and the callers' limit values take over.
        /// </summary>
        private static readonly ushort[] SigmoidTable = new ushort[]
        {
            32768, 33451, 34133, 34813, 35493, 36169, 36843, 37513, 38180, 38841, 39498, 40149, 40794, 41432, 42064, 42688, 43304, 43912, 44511, 45102, 45683, 46255, 46817,
            47369, 47911, 48443, 48964, 49475, 49975, 50464, 50942, 51409, 51865, 52311, 52745, 53169, 53581, 53983, 54374, 54755, 55125, 55485, 55834, 56174, 56503,
            56823, 57133, 57433, 57724, 58007, 58280, 58544, 58800, 59048, 59288, 59519, 59743, 59959, 60168, 60370, 60565, 60753, 60935, 61110, 61279, 61441, 61599,
            61750, 61896, 62036, 62172, 62302, 62428, 62549, 62666, 62778, 62886, 62990, 63090, 63186, 63279, 63368, 63454, 63536, 63615, 63691, 63765, 63835, 63903,
            63968, 64030, 64090, 64148, 64204, 64257, 64308, 64357, 64405, 64450, 64494, 64536, 64576, 64614, 64652, 64687, 64721, 64754, 64786, 64816, 64845, 64873,
            64900, 64926, 64950, 64974, 64997, 65019, 65039, 65060, 65079, 65097, 65115, 65132, 65149, 65164, 65179, 65194, 65208, 65221, 65234, 65246, 65258, 65269,
            65280, 65291, 65301, 65310, 65319, 65328, 65337, 65345, 65352, 65360, 65367, 65374, 65381, 65387, 65393, 65399, 65404, 65410, 65415, 65420, 65425, 65429,
            65433, 65438, 65442, 65445, 65449, 65453, 65456, 65459, 65462, 65465, 65468, 65471, 65474, 65476, 65479, 65481, 65483, 65485, 65488, 65489, 65491, 65493,
            65495, 65497, 65498, 65500, 65501, 65503, 65504, 65505, 65507, 65508, 65509, 65510, 65511, 65512, 65513, 65514, 65515, 65516, 65517, 65517, 65518, 65519,
            65520, 65520, 65521, 65522, 65522, 65523, 65523, 65524, 65524, 65525, 65525, 65526, 65526, 65526, 65527, 65527, 65528, 65528, 65528, 65529, 65529, 65529,
            65529, 65530, 65530, 65530, 65530, 65531, 65531, 65531, 65531, 65531, 65532, 65532, 65532, 65532, 65532, 65532, 65533, 65533, 65533, 65533, 65533, 65533,
            65533, 65533, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65535
        };

        #region Rounding

        /// <summary>
        /// Reads bits 14-15 of a precision register. 0, 1 and 2 map to rounding modes and 3 returns
        /// null, which every caller treats as an error. Example: 0x4000 gives TruncateToZero.
        /// </summary>
        private static RoundingMode? DecodeRoundingMode(ushort precision)
        {
            var rounding = (precision >> 14) & 0x3;

            switch(rounding)
            {
            case 0:
                return RoundingMode.DoubleSymmetric;
            case 1:
                return RoundingMode.TruncateToZero;
            case 2:
                return RoundingMode.Natural;
            default:
                return null;
            }
        }
        #endregion

        #region Precision and Layout

        /// <summary>
        /// Bounds of a stored integer type. Examples: 1 byte signed gives -128..127, 1 byte
        /// unsigned 0..255, 2 bytes signed -32768..32767, 4 bytes signed the int range.
        /// </summary>
        private static (long Minimum, long Maximum) GetActivationRange(int byteLength, bool signed)
        {
            return
            (
                signed ? -(1L << (8 * byteLength - 1)) : 0,
                (1L << (8 * byteLength - (signed ? 1 : 0))) - 1
            );
        }

        /// <summary>
        /// Turns a raw accumulator into an output value. None passes it through. AveragePool
        /// divides by the valid tap count. Per-channel scaling (OFM precision bit 8 clear) adds the
        /// channel's bias and uses its scale and shift. Otherwise the global OfmScale and
        /// OfmScaleShift apply. ShiftOnly skips the multiply but still shifts. Rounding always
        /// comes from the OFM precision register.
        /// </summary>
        private bool TryRescale(long accumulator, RescaleMode mode, out long result, int validCount = 0, int channel = -1, bool saturateToInt32 = false)
        {
            result = 0;

            if(mode == RescaleMode.None)
            {
                result = accumulator;
                return true;
            }

            long scale;
            int shift;

            if(mode == RescaleMode.AveragePool)
            {
                // The reciprocal below is only built for 1 to 64 taps. A larger kernel with
                // padding fails the whole pooling operation here.
                if(validCount < 1 || validCount > 64)
                {
                    this.Log(LogLevel.Error, "Invalid average pool count: {0}", validCount);
                    return false;
                }

                // ceil(log2(validCount)) using only integers
                var validCountExponent = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)(validCount - 1));
                // + binds tighter than <<, so this is ((2^31 + 1) << e) / n with shift 31 + e.
                // Example n = 9: e = 4, scale = 34359738384 / 9 = 3817748709, shift 35, and
                // accumulator 90 gives 10. With n = 1, e = 0 and the step is close to an identity.
                scale = ((1L << 31) + 1L << validCountExponent) / validCount;
                shift = 31 + validCountExponent;
            }
            else if(((commandRegisters.OfmPrecision >> 8) & 1) == 0)
            {
                // Elementwise callers pass no channel. ValidateElementwisePrecisions requires
                // global scaling for every elementwise mode that rescales, so they never reach
                // this branch with -1.
                if(channel == -1)
                {
                    this.Log(LogLevel.Error, "Invalid channel: {0}", channel);
                    return false;
                }

                // The stream lists are filled by TryUpdateBiasScaleShiftStream, which the pooling
                // and convolution paths call before producing output.
                if(scaleStream == null)
                {
                    this.Log(LogLevel.Error, "Scale/shift stream not initialized");
                    return false;
                }

                if(!TryGetAccumulatorBits(out var accumulatorBits))
                {
                    return false;
                }

                // The bias is added at the configured accumulator width before scaling. Channel
                // indexes the lists in output-channel order.
                accumulator = Accumulate(accumulator, biasStream[channel], accumulatorBits);
                scale = scaleStream[channel];
                shift = shiftStream[channel];
            }
            else
            {
                scale = commandRegisters.OfmScale;
                shift = commandRegisters.OfmScaleShift;
            }

            var rounding = DecodeRoundingMode(commandRegisters.OfmPrecision);

            if(rounding == null)
            {
                this.ErrorLog("Reserved OFM rounding mode");
                return false;
            }

            try
            {
                // checked turns a product outside the long range into the OverflowException
                // handled below, instead of a wrapped value.
                var product = mode == RescaleMode.ShiftOnly ? accumulator : checked(accumulator * scale);
                result = RoundedShiftRight(product, shift, rounding.Value);

                if(saturateToInt32)
                {
                    // Only the elementwise path asks for this clamp, so 32-bit outputs saturate
                    // before the activation stage.
                    result = Math.Clamp(result, int.MinValue, int.MaxValue);
                }

                return true;
            }
            catch(OverflowException)
            {
                this.ErrorLog("Scaling product exceeds the signed 64-bit range");
                return false;
            }
        }

        /// <summary>
        /// Used by pooling and convolution: rescale, apply the fused activation, then store into
        /// the OFM tile buffer. Nothing reaches the bus until WriteFeatureMap flushes the buffers.
        /// </summary>
        private bool WriteAccumulator(FeatureMapTiles output, int row, int column, int channel, long accumulator, RescaleMode rescaleMode, FusedActivation activation, int validCount = 0)
        {
            if(!TryRescale(accumulator, rescaleMode, out var rescaled, validCount, channel))
            {
                return false;
            }

            rescaled = ActivationStage(rescaled, activation);
            WriteFeatureMapValue(output, row, column, channel, rescaled);
            return true;
        }

        private bool HasValidLayout(FeatureMap map)
        {
            // A precision value with bit 7 set is rejected as a reserved layout.
            return (GetPrecision(map) & 0x80) == 0;
        }

        /// <summary>
        /// Finds the byte range one tile spans, as (lowest offset, byte count), where offsets are
        /// relative to the tile's base address. Each axis contributes its extreme offset, so
        /// negative strides push the minimum below zero. Example: row extreme -64, column extreme
        /// 8, depth extreme 3 and 1-byte elements give minimum -64, maximum 8 + 3 + 1 = 12, span
        /// 76.
        /// </summary>
        private (long Minimum, long Maximum) GetFeatureMapBufferRange(FeatureMap map, long width, long height, long depth)
        {
            var maximumRowOffset = GetTensorAddress(map, height - 1, 0, 0);
            var maximumColumnOffset = GetTensorAddress(map, 0, width - 1, 0);
            // NHCWB16 stores channels in blocks of 16, so the addressed depth is rounded up.
            // Example: depth 20 becomes 32.
            var addressedDepth = IsNHCWB16Layout(map) ? (depth + 15) / 16 * 16 : depth;
            var depthOffset = GetTensorAddress(map, 0L, 0L, addressedDepth - 1);
            var minimum = Math.Min(0, depthOffset);
            var maximum = Math.Max(0, depthOffset);

            // In this layout channel offsets do not grow steadily with the channel number, so the
            // last channel of the first block and both ends of the last block are probed as extra
            // candidates.
            if(IsNHCWB16Layout(map) && addressedDepth > 16)
            {
                var secondBlockStart = addressedDepth - 16;

                foreach(var channel in new[] { 15, secondBlockStart, secondBlockStart + 15 })
                {
                    depthOffset = GetTensorAddress(map, 0L, 0L, channel);
                    minimum = Math.Min(minimum, depthOffset);
                    maximum = Math.Max(maximum, depthOffset);
                }
            }

            // With negative strides, byte zero may not belong to the lowest-addressed tensor element.
            var minimumOffset = checked(Math.Min(0, maximumRowOffset)
                + Math.Min(0, maximumColumnOffset) + minimum);
            var maximumOffset = checked(Math.Max(0, maximumRowOffset)
                + Math.Max(0, maximumColumnOffset) + maximum + GetElementByteLength(map));
            return (minimumOffset, checked(maximumOffset - minimumOffset));
        }

        /// <summary>
        /// Reads a feature map from the bus into up to four tile buffers. The OFM is read too, so
        /// bytes the operation does not write go back to memory unchanged when WriteFeatureMap
        /// flushes. On success each used tile has its bus start address, buffer offset and buffer
        /// set. Unused tiles keep null buffers.
        /// </summary>
        private bool TryReadFeatureMap(FeatureMap map, long width, long height, long depth, out FeatureMapTiles tiles)
        {
            tiles = null;
            var (columnStride, rowStride, channelStride) = GetTensorStrides(map);
            var (tile0Width, tile0Height, _) = GetTensorDimensions(map);
            var alignment = IsNHCWB16Layout(map) ? 16 : GetElementByteLength(map);

            // NHCWB16 needs 16-byte aligned row and channel strides. NHWC needs row and column
            // strides that are multiples of the element size.
            if(rowStride % alignment != 0 || (IsNHCWB16Layout(map) ? channelStride : columnStride) % alignment != 0)
            {
                this.ErrorLog("{0} strides are not {1}-byte aligned", map, alignment);
                return false;
            }

            var tiles2x2 = new FeatureMapTiles
            {
                Map = map,
                Width = width,
                Height = height,
                Depth = depth,
                Width0 = tile0Width,
                Height0 = tile0Height,
                Height1 = GetTileHeight1(map)
            };

            // In NHWC the whole map must fit tile 0, so the other three tiles are never used
            // there.
            if(!IsNHCWB16Layout(map))
                if(width > tiles2x2.Width0 || height > tiles2x2.Height0)
                {
                    this.ErrorLog("{0}: NHWC supports only tile 0 (U55 TRM 3.1.1)", map);
                    return false;
                }

            // Tiles 0 and 2 take the columns up to Width0 and tiles 1 and 3 the rest. Tile 0 holds
            // rows up to Height0 and tile 2 the rows past it, while tile 1 holds rows up to
            // Height1 and tile 3 the rows past that. Example: width 10, Width0 6, height 8,
            // Height0 5, Height1 3 give widths 6,4,6,4 and heights 5,3,3,5.
            var widths = new long[4]
            {
                Math.Min(tiles2x2.Width0, width), Math.Max(0, width - tiles2x2.Width0),
                Math.Min(tiles2x2.Width0, width), Math.Max(0, width - tiles2x2.Width0)
            };
            var heights = new long[4]
            {
                Math.Min(tiles2x2.Height0, height), Math.Min(tiles2x2.Height1, height),
                Math.Max(0, height - tiles2x2.Height0), Math.Max(0, height - tiles2x2.Height1)
            };

            for(int tile = 0; tile < 4; tile++)
            {
                // An empty tile is skipped and keeps a null buffer. GetFeatureMapByteOffset throws
                // if an element ever maps to it.
                if(widths[tile] == 0 || heights[tile] == 0)
                {
                    continue;
                }

                (long minimumOffset, long size) range;
                try
                {
                    range = GetFeatureMapBufferRange(map, widths[tile], heights[tile], depth);
                }
                catch(OverflowException)
                {
                    this.ErrorLog("{0} tile {1} size overflow", map, tile);
                    return false;
                }

                // Caps each tile buffer at 16 MiB, which also keeps the int cast of the size in
                // ReadBytes valid.
                if(range.size > MaximumFeatureMapBytes)
                {
                    this.Log(LogLevel.Error, "{0} tile {1} is too large: {2} bytes", map, tile, range.size);
                    return false;
                }

                if(!TryGetBaseAddress(map, tile, out var address))
                {
                    return false;
                }

                if(address % (ulong)alignment != 0)
                {
                    this.ErrorLog("{0} tile {1} is not {2}-byte aligned", map, tile, alignment);
                    return false;
                }

                // The buffer starts at the lowest touched byte, which lies -minimumOffset bytes
                // before the base address. A base smaller than that distance would wrap below
                // zero.
                if(address < (ulong)(-range.minimumOffset))
                {
                    this.ErrorLog("{0} tile {1} address range underflow", map, tile);
                    return false;
                }

                address -= (ulong)(-range.minimumOffset);
                // Checks that the last byte, address + size - 1, still fits in 64 bits.
                if((ulong)range.size - 1 > ulong.MaxValue - address)
                {
                    this.ErrorLog("{0} tile {1} address range overflow", map, tile);
                    return false;
                }

                tiles2x2.Addresses[tile] = address;
                // The stored offset is zero or negative. Subtracting it from a tensor offset gives
                // the index into the buffer.
                tiles2x2.BufferOffsets[tile] = range.minimumOffset;

                tiles2x2.Buffers[tile] = sysbus.ReadBytes(address, (int)range.size);
            }

            tiles = tiles2x2;
            return true;
        }

        /// <summary>
        /// Decodes the whole input once into an NHWC-ordered array of values minus the zero point,
        /// indexed by (row * width + column) * depth + channel. It does this only when the
        /// estimated number of element reads exceeds the element count. Null is returned for an
        /// empty map, more than 2097152 elements (16 MiB of longs) or no expected reuse, and
        /// callers then read elements one by one.
        /// </summary>
        private long[] DecodeInputForReuseIfBeneficial(FeatureMapTiles input, double estimatedReads)
        {
            var elementCount = checked(input.Width * input.Height * input.Depth);
            if(elementCount <= 0 || elementCount > 2097152 || estimatedReads <= elementCount)
            {
                return null;
            }

            var decoded = new long[(int)elementCount];
            var elementBytes = GetElementByteLength(input.Map);
            var signed = IsSigned(input.Map);
            var inputZeroPoint = GetZeroPoint(input.Map);

            for(int row = 0; row < input.Height; row++)
            {
                for(int column = 0; column < input.Width; column++)
                {
                    int decodedPosition = (int)((row * input.Width + column) * input.Depth);

                    // Channels are taken in groups of 16. Within a group the values are read as
                    // consecutive elements following the group's first byte offset, so each group
                    // needs only one tile lookup.
                    for(int channel = 0; channel < input.Depth; channel += 16)
                    {
                        var valuesInBlock = (int)Math.Min(16, input.Depth - channel);
                        var byteOffset = GetFeatureMapByteOffset(input, row, column, channel,
                            out var tileNumber);
                        var buffer = input.Buffers[tileNumber];

                        for(int offsetInBlock = 0; offsetInBlock < valuesInBlock; offsetInBlock++)
                        {
                            decoded[decodedPosition + channel + offsetInBlock] =
                                ReadValue(buffer, (int)(byteOffset + offsetInBlock * elementBytes),
                                    elementBytes, signed) - inputZeroPoint;
                        }
                    }
                }
            }

            return decoded;
        }

        /// <summary>
        /// Reads one element and removes the map's zero point, so kernels work on centred values.
        /// </summary>
        private long GetFeatureMapValue(FeatureMapTiles tiles, long row, long column, long channel)
        {
            var offset = GetFeatureMapByteOffset(tiles, row, column, channel, out var tileNumber);
            return ReadValue(tiles.Buffers[tileNumber], (int)offset, GetElementByteLength(tiles.Map), IsSigned(tiles.Map)) - GetZeroPoint(tiles.Map);
        }

        /// <summary>
        /// Maps a coordinate of the 2x upscaled input back to the stored map. InsertZeros returns 0
        /// at any odd row or column, and the other upscale modes halve both coordinates. Example:
        /// (3, 2) gives 0 with InsertZeros, and element (1, 1) with nearest-neighbour.
        /// </summary>
        private long GetUpscaledFeatureMapValue(FeatureMapTiles tiles, long row, long column, long channel, IfmUpscaleMode upscale)
        {
            if(upscale == IfmUpscaleMode.InsertZeros && ((row | column) & 1) != 0)
            {
                return 0;
            }

            if(upscale != IfmUpscaleMode.None)
            {
                row >>= 1;
                column >>= 1;
            }

            return GetFeatureMapValue(tiles, row, column, channel);
        }

        /// <summary>
        /// Writes into the tile buffer only. The value is stored at the element width of the map.
        /// </summary>
        private void WriteFeatureMapValue(FeatureMapTiles tiles, long row, long column, long channel, long value)
        {
            var offset = GetFeatureMapByteOffset(tiles, row, column, channel, out var tileNumber);
            WriteValue(tiles.Buffers[tileNumber], offset, value, GetElementByteLength(tiles.Map));
        }

        /// <summary>
        /// GetTileCoordinates picks the tile and the tile-local row and column. The tensor offset
        /// within that tile is then rebased onto the buffer start. Example: with BufferOffsets -64,
        /// the element at tensor offset -64 is buffer byte 0.
        /// </summary>
        private long GetFeatureMapByteOffset(FeatureMapTiles tiles, long row, long column, long channel, out int tileNumber)
        {
            (tileNumber, var tileRow, var tileColumn) = tiles.GetTileCoordinates(row, column);

            if(tiles.Buffers[tileNumber] == null)
            {
                throw new InvalidOperationException($"Access to unused {tiles.Map} tile {tileNumber}");
            }

            return GetTensorAddress(tiles.Map, tileRow, tileColumn, channel) - tiles.BufferOffsets[tileNumber];
        }

        /// <summary>
        /// Flushes OFM tile buffers to the bus. A single bulk write is used when the map is one
        /// densely packed tile. Otherwise one write is made per pixel for NHWC, or per pixel and
        /// 16-channel block for NHCWB16, so bytes between elements are not rewritten.
        /// </summary>
        private bool WriteFeatureMap(FeatureMapTiles tiles)
        {
            var elementBytes = GetElementByteLength(tiles.Map);
            if(TryWriteContiguousFeatureMap(tiles, elementBytes))
            {
                return true;
            }

            var writeDepth = IsNHCWB16Layout(tiles.Map) ? 16L : tiles.Depth;

            for(long row = 0; row < tiles.Height; row++)
            {
                for(long column = 0; column < tiles.Width; column++)
                {
                    for(long channel = 0; channel < tiles.Depth; channel += writeDepth)
                    {
                        var byteOffset = GetFeatureMapByteOffset(tiles, row, column, channel,
                            out var tileNumber);
                        var byteLength = writeDepth * elementBytes;
                        // Buffer index byteOffset corresponds to bus address Addresses[tile] +
                        // byteOffset, because the tile address is the address of buffer byte 0.
                        sysbus.WriteBytes(tiles.Buffers[tileNumber], (ulong)((long)tiles.Addresses[tileNumber] + byteOffset), (int)byteOffset, byteLength);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Qualifies only when tile 0 alone is used, its buffer starts at the base address, and the
        /// strides describe densely packed data. Example: a 4x4x8 int8 NHWC map needs column stride
        /// 8, row stride 32 and a 128-byte buffer.
        /// </summary>
        private bool TryWriteContiguousFeatureMap(FeatureMapTiles tiles, int elementBytes)
        {
            if(tiles.Buffers[0] == null || tiles.Buffers[1] != null || tiles.Buffers[2] != null
                || tiles.Buffers[3] != null || tiles.BufferOffsets[0] != 0)
            {
                return false;
            }

            var channelBytes = tiles.Depth * elementBytes;
            var rowBytes = tiles.Width * channelBytes;
            var buffer = tiles.Buffers[0];

            if(buffer.Length != tiles.Height * rowBytes)
            {
                return false;
            }

            var (columnStride, rowStride, channelStride) = GetTensorStrides(tiles.Map);

            if(IsNHCWB16Layout(tiles.Map))
            {
                // For NHCWB16 the depth must fill whole 16-channel blocks. When there is more than
                // one block, the channel stride must equal one row of blocks, width * 16 * element
                // size.
                if(tiles.Depth % 16 != 0
                    || tiles.Depth > 16 && channelStride != tiles.Width * 16 * elementBytes)
                {
                    return false;
                }
            }
            else if(tiles.Width > 1 && columnStride != channelBytes)
            {
                return false;
            }

            if(tiles.Height > 1 && rowStride != rowBytes)
            {
                return false;
            }

            this.DebugLog("Writing contiguous {0} feature map: {1} bytes", tiles.Map, buffer.Length);
            sysbus.WriteBytes(buffer, tiles.Addresses[0]);
            return true;
        }

        /// <summary>
        /// Throws only on the reserved encoding. Its callers have already checked the rounding
        /// bits: ValidateElementwisePrecisions for the OFM, and the ADD/SUB check in
        /// ExecuteElementwise for the IFM.
        /// </summary>
        private RoundingMode GetRoundingMode(FeatureMap map)
        {
            var rounding = DecodeRoundingMode(GetPrecision(map));
            if(rounding == null)
            {
                throw new InvalidOperationException("Reserved rounding mode");
            }

            return rounding.Value;
        }
        #endregion

        #region Validation

        /// <summary>
        /// Checks the shared-buffer partition, using the same kilobyte units as sharedBuffer.Length
        /// / 1024, with 2 KB held back. Boundaries must be even. The rules are 2 &lt; IFM_IB_END
        /// &lt;= AB_START &lt;= size - 2, elementwise needs AB_START exactly at size - 2, and an
        /// IFM2 start must lie between 2 and IFM_IB_END. Example for 48 KB: IFM2 10, IFM end 20, AB
        /// start 46 passes.
        /// </summary>
        private bool ValidateOperationRegisters(bool elementwise, bool useIfm2 = false)
        {
            var ifmIbEnd = commandRegisters.IfmIbEnd;
            var ifm2IbStart = commandRegisters.Ifm2IbStart;
            var abStart = commandRegisters.AbStart;
            var bankSize = sharedBuffer.Length / 1024 - 2;

            if(((ifmIbEnd | (useIfm2 ? ifm2IbStart : 0) | abStart) & 0x1) != 0)
            {
                this.ErrorLog("Shared buffer boundaries must be multiples of 2KB: IFM_IB_END={0}, IFM2_IB_START={1}, AB_START={2}",
                    ifmIbEnd, ifm2IbStart, abStart);
                return false;
            }

            if(ifmIbEnd <= 2 || ifmIbEnd > abStart || abStart > bankSize
                || (elementwise && abStart != bankSize) || (useIfm2 && (ifm2IbStart <= 2 || ifm2IbStart >= ifmIbEnd)))
            {
                this.ErrorLog("Invalid shared buffer layout: IFM2_IB_START={0}, IFM_IB_END={1}, AB_START={2}, SB_SIZE={3}KB",
                    ifm2IbStart, ifmIbEnd, abStart, sharedBuffer.Length / 1024);
                return false;
            }

            if(commandRegisters.ParallelMode != 0)
            {
                this.ErrorLog("U55 is a single-core NPU, unsupported parallel mode: {0}", commandRegisters.ParallelMode);
                return false;
            }

            if(commandRegisters.Blockdep > 0x3)
            {
                this.ErrorLog("Invalid block dependency offset: {0}", commandRegisters.Blockdep);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The width is preset to 32, so the out value is defined even on the failure paths. Only
        /// INT32 and INT40 accumulators are accepted.
        /// </summary>
        private bool TryGetAccumulatorBits(out int accumulatorBits)
        {
            accumulatorBits = 32;

            switch(commandRegisters.AccFormat)
            {
            case 0: // INT32
                return true;
            case 1: // INT40
                accumulatorBits = 40;
                return true;
            case 2: // FP32
                this.ErrorLog("Floating point accumulator format is not supported");
                return false;
            default:
                this.ErrorLog("Reserved accumulator format: {0}", commandRegisters.AccFormat);
                return false;
            }
        }

        /// <summary>
        /// Checks IFM, IFM2 and OFM types against the chosen elementwise mode. A byte length of 0
        /// from DecodeActivationType marks an invalid encoding, and unsigned types are allowed only
        /// at 8 bits. Binary modes need IFM2 identical to IFM.
        /// </summary>
        private bool ValidateElementwisePrecisions(ElementwiseMode mode, bool isUnary)
        {
            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, output: false);
            var (ofmSigned, ofmByteLength) = DecodeActivationType(commandRegisters.OfmPrecision, output: true);

            if(ifmByteLength == 0 || ofmByteLength == 0
                || (!ifmSigned && ifmByteLength != 1) || (!ofmSigned && ofmByteLength != 1))
            {
                this.ErrorLog("Invalid elementwise precision: IFM=0x{0:X4}, OFM=0x{1:X4}",
                    commandRegisters.IfmPrecision, commandRegisters.OfmPrecision);
                return false;
            }

            if(!isUnary)
            {
                var (ifm2Signed, ifm2ByteLength) = DecodeActivationType(commandRegisters.Ifm2Precision, output: false);
                if(ifm2ByteLength == 0 || ifm2Signed != ifmSigned || ifm2ByteLength != ifmByteLength)
                {
                    this.ErrorLog("IFM2 precision 0x{0:X4} must match IFM precision 0x{1:X4}",
                        commandRegisters.Ifm2Precision, commandRegisters.IfmPrecision);
                    return false;
                }
            }

            if(!HasValidLayout(FeatureMap.Ifm) || !HasValidLayout(FeatureMap.Ofm)
                || (!isUnary && !HasValidLayout(FeatureMap.Ifm2)) || DecodeRoundingMode(commandRegisters.OfmPrecision) == null)
            {
                this.ErrorLog("Reserved elementwise layout or rounding mode");
                return false;
            }

            // Per-mode type rules. Min, Max, LeakyRelu and Abs keep the input type. Clz and Shl
            // need int32 in and out. Shr takes int32 and produces int8, uint8 or int32.
            switch(mode)
            {
            case ElementwiseMode.Min:
            case ElementwiseMode.Max:
            case ElementwiseMode.LeakyRelu:
            case ElementwiseMode.Abs:
                if(ifmByteLength > 2 || ifmSigned != ofmSigned || ifmByteLength != ofmByteLength)
                {
                    this.ErrorLog("{0} requires matching 8 or 16-bit IFM and OFM types", mode);
                    return false;
                }

                break;

            case ElementwiseMode.Clz:
            case ElementwiseMode.Shl:
                if(!ifmSigned || ifmByteLength != 4 || !ofmSigned || ofmByteLength != 4)
                {
                    this.ErrorLog("{0} requires an int32 IFM and an int32 OFM", mode);
                    return false;
                }

                break;

            case ElementwiseMode.Shr:
                if(!ifmSigned || ifmByteLength != 4 || (ofmByteLength != 1 && (ofmByteLength != 4 || !ofmSigned)))
                {
                    this.ErrorLog("SHR requires an int32 IFM and an int8, uint8 or int32 OFM");
                    return false;
                }

                break;
            }

            // Bit 8 of OFM precision selects global scaling. Only the modes that skip rescaling
            // may use per-channel scaling, which TryRescale could not serve here without a
            // channel.
            if((commandRegisters.OfmPrecision & 0x100) == 0 && mode != ElementwiseMode.Min && mode != ElementwiseMode.Max
                && mode != ElementwiseMode.Clz && mode != ElementwiseMode.Shr && mode != ElementwiseMode.Shl)
            {
                this.ErrorLog("Elementwise operations require global output scaling");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The zero point must fit the element type, and 32-bit maps must use 0. Example: a uint8
        /// zero point of 300 is rejected.
        /// </summary>
        private bool ValidateZeroPoint(FeatureMap map, int byteLength, bool signed)
        {
            var zeroPoint = GetZeroPoint(map, signed);
            var (minimum, maximum) = GetActivationRange(byteLength, signed);

            if(zeroPoint < minimum || zeroPoint > maximum || (byteLength == 4 && zeroPoint != 0))
            {
                this.ErrorLog("Invalid {0} zero point: {1}", map, zeroPoint);
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Runs one elementwise operation over the OFM-sized stripe. Inputs are read into tiles and
        /// each element is combined, rescaled, activated and stored, then the OFM is flushed.
        /// Ifm2Broadcast bit 7 selects a scalar IFM2 and bit 6 swaps the operands. Bits 0, 1 and 2
        /// broadcast IFM2 along height, width and depth.
        /// </summary>
        private bool ExecuteElementwise(ushort parameter)
        {
            // Modes 0 to 9 match the ElementwiseMode members in order. The cast below relies on
            // that numbering.
            if(parameter > 9)
            {
                this.Log(LogLevel.Error, "Unsupported elementwise mode: {0}", parameter);
                return false;
            }

            var mode = (ElementwiseMode)parameter;
            var isUnary = mode == ElementwiseMode.Abs || mode == ElementwiseMode.LeakyRelu || mode == ElementwiseMode.Clz;
            var broadcastMode = commandRegisters.Ifm2Broadcast;
            var ifm2Scalar = (broadcastMode & 0x80) != 0;
            var swapIfms = (broadcastMode & 0x40) != 0;
            // IFM2 is read from memory only for binary modes with no scalar.
            var hasIfm2 = !(isUnary || ifm2Scalar);
            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }

            if(upscale != IfmUpscaleMode.None)
            {
                this.ErrorLog("Elementwise operations do not support IFM upscale");
                return false;
            }

            // elementwise: true demands AB_START at the top of the shared buffer. IFM2 bounds are
            // checked only when IFM2 is actually read. The accumulator format is checked here only
            // for validity.
            if(!ValidateOperationRegisters(elementwise: true, useIfm2: hasIfm2) || !TryGetAccumulatorBits(out _))
            {
                return false;
            }

            if(!ValidateElementwisePrecisions(mode, isUnary))
            {
                return false;
            }

            if(!isUnary && ifm2Scalar && GetElementByteLength(FeatureMap.Ifm2) == 4)
            {
                this.ErrorLog("IFM2 scalar broadcast is not supported for a 32-bit IFM");
                return false;
            }

            if(!TryPrepareActivation(out var activation))
            {
                return false;
            }

            var inputByteLength = GetElementByteLength(FeatureMap.Ifm);

            // The OFM zero point is checked against the activation's input type, because
            // ActivationStage adds it before clipping and lookups.
            if(!ValidateZeroPoint(FeatureMap.Ifm, inputByteLength, IsSigned(FeatureMap.Ifm))
                || (!isUnary && !ValidateZeroPoint(FeatureMap.Ifm2, inputByteLength, IsSigned(FeatureMap.Ifm2)))
                || !ValidateZeroPoint(FeatureMap.Ofm, activation.InputByteLength, activation.InputSigned))
            {
                return false;
            }

            var scalar = 0L;
            if(!isUnary && ifm2Scalar)
            {
                // The 16-bit scalar is sign-extended for a signed IFM2 and then range-checked
                // against the IFM type. Example: int8, 0xFF80 becomes -128, and with zero point 5
                // the operand is -133.
                scalar = IsSigned(FeatureMap.Ifm2) ? (short)commandRegisters.Ifm2Scalar : commandRegisters.Ifm2Scalar;
                var (minimumScalar, maximumScalar) = GetActivationRange(inputByteLength, IsSigned(FeatureMap.Ifm2));
                if(scalar < minimumScalar || scalar > maximumScalar)
                {
                    this.ErrorLog("Invalid IFM2 scalar: {0}", scalar);
                    return false;
                }

                scalar -= GetZeroPoint(FeatureMap.Ifm2);
            }

            // When the IFM or the activation input is 32-bit, ADD and SUB use plain sums and
            // rescaling only shifts.
            var useInt32Scaling = inputByteLength == 4 || activation.InputByteLength == 4;

            // For 8 and 16-bit ADD/SUB, IFM scaling mode 3 and a set rounding bit 14 are rejected.
            // This keeps ScaleAddSubOperands away from its throwing default and GetRoundingMode on
            // the IFM away from the reserved value.
            if(mode is ElementwiseMode.Add or ElementwiseMode.Sub
                && !useInt32Scaling
                && (((commandRegisters.IfmPrecision >> 8) & 0x3) == 0x3
                    || ((commandRegisters.IfmPrecision >> 14) & 0x1) != 0))
            {
                this.ErrorLog("Reserved ADD/SUB input scaling or rounding mode");
                return false;
            }

            var ofmDimensions = GetOfmStripeDimensions();
            var ifmDimensions = GetTensorDimensions(FeatureMap.Ifm);

            // A mismatch is only logged, and the OFM dimensions drive the loops.
            if(ofmDimensions != ifmDimensions)
            {
                this.ErrorLog($"IFM dimensions ({ifmDimensions}) don't match OFM dimensions ({ofmDimensions})");
            }

            var (width, height, depth) = ofmDimensions;
            if(!TryReadFeatureMap(FeatureMap.Ifm, width, height, depth, out var ifm))
            {
                return false;
            }

            FeatureMapTiles ifm2 = null;
            if(hasIfm2)
            {
                // A broadcast axis is read with extent 1 and indexed at 0 in the loop below.
                var ifm2Width = (broadcastMode & 0x2) != 0 ? 1 : width;
                var ifm2Height = (broadcastMode & 0x1) != 0 ? 1 : height;
                var ifm2Depth = (broadcastMode & 0x4) != 0 ? 1 : depth;

                if(!TryReadFeatureMap(FeatureMap.Ifm2, ifm2Width, ifm2Height, ifm2Depth, out ifm2))
                {
                    return false;
                }
            }

            if(!TryReadFeatureMap(FeatureMap.Ofm, width, height, depth, out var ofm))
            {
                return false;
            }

            this.DebugLog("Elementwise {0}: input={1}x{2}x{3}, output={4}x{5}x{6}, precision={7}/{8}, broadcast=0x{9:X2}, scalar={10}, activation=0x{11:X}",
                mode, width, height, depth, width, height, depth,
                commandRegisters.IfmPrecision, commandRegisters.OfmPrecision,
                broadcastMode, ifm2Scalar, commandRegisters.Activation);

            for(long row = 0; row < height; row++)
            {
                for(long column = 0; column < width; column++)
                {
                    for(long channel = 0; channel < depth; channel++)
                    {
                        var input = GetFeatureMapValue(ifm, row, column, channel);
                        var operand2 = 0L;

                        if(!isUnary)
                        {
                            if(ifm2Scalar)
                            {
                                operand2 = scalar;
                            }
                            else
                            {
                                var ifm2Row = (broadcastMode & 0x1) != 0 ? 0 : row;
                                var ifm2Column = (broadcastMode & 0x2) != 0 ? 0 : column;
                                var ifm2Channel = (broadcastMode & 0x4) != 0 ? 0 : channel;
                                operand2 = GetFeatureMapValue(ifm2, ifm2Row, ifm2Column, ifm2Channel);
                            }

                            // The swap happens before the mode switch, so it reverses
                            // order-sensitive modes such as Sub, Shr and Shl.
                            if(swapIfms)
                            {
                                (input, operand2) = (operand2, input);
                            }
                        }

                        var rescaleMode = useInt32Scaling ? RescaleMode.ShiftOnly : RescaleMode.Normal;
                        long result;

                        switch(mode)
                        {
                        case ElementwiseMode.Mul:
                            // The product is rescaled like ADD/SUB unless int32 scaling applies.
                            result = input * operand2;
                            break;
                        case ElementwiseMode.Add:
                            result = useInt32Scaling ? input + operand2 : ScaleAddSubOperands(input, operand2, sign: 1);
                            break;
                        case ElementwiseMode.Sub:
                            result = useInt32Scaling ? input - operand2 : ScaleAddSubOperands(input, operand2, sign: -1);
                            break;
                        case ElementwiseMode.Min:
                            result = Math.Min(input, operand2);
                            rescaleMode = RescaleMode.None;
                            break;
                        case ElementwiseMode.Max:
                            result = Math.Max(input, operand2);
                            rescaleMode = RescaleMode.None;
                            break;
                        // Non-negative inputs pass unscaled. Negative ones keep Normal mode and
                        // are multiplied by the global OFM scale.
                        case ElementwiseMode.LeakyRelu:
                            result = input;
                            if(result >= 0)
                            {
                                rescaleMode = RescaleMode.None;
                            }

                            break;
                        case ElementwiseMode.Abs:
                            result = Math.Abs(input);
                            break;
                        case ElementwiseMode.Clz:
                            // Counts leading zeros of the low 32 bits. Example: 1 gives 31, 0
                            // gives 32, and any negative int32 gives 0.
                            result = System.Numerics.BitOperations.LeadingZeroCount((uint)input);
                            rescaleMode = RescaleMode.None;
                            break;
                        case ElementwiseMode.Shr:
                            // The shift amount is the low 5 bits of the second operand, rounded by
                            // the OFM rounding mode.
                            result = RoundedShiftRight(input, (int)(operand2 & 0x1F), GetRoundingMode(FeatureMap.Ofm));
                            rescaleMode = RescaleMode.None;
                            break;
                        case ElementwiseMode.Shl:
                            // The shift is done in 32-bit int arithmetic, so bits shifted past bit
                            // 31 are lost. Example: 0x40000000 << 2 gives 0.
                            result = (int)input << (int)(operand2 & 0x1F);
                            rescaleMode = RescaleMode.None;
                            break;
                        default:
                            throw new System.Diagnostics.UnreachableException();
                        }

                        // The int32 clamp runs even for modes with no rescale, before the
                        // activation's own clamps.
                        if(!TryRescale(result, rescaleMode, out result, saturateToInt32: true))
                        {
                            return false;
                        }

                        result = ActivationStage(result, activation);
                        WriteFeatureMapValue(ofm, row, column, channel, result);
                    }
                }
            }

            return WriteFeatureMap(ofm);
        }

        /// <summary>
        /// Decodes the activation register. Bits 0-3 hold the function, bit 4 selects a lookup
        /// table, bits 5-11 must be zero and bits 12-15 give the clip range. Example: 0x3012
        /// selects table 2 with clip range 3, an int8 index. It fills a FusedActivation that
        /// ActivationStage later applies to every output value.
        /// </summary>
        private bool TryPrepareActivation(out FusedActivation activation)
        {
            activation = default;
            var activationType = commandRegisters.Activation;
            var function = activationType & 0xF;
            var clipRange = (activationType >> 12) & 0xF;

            if(((activationType >> 5) & 0x7F) != 0)
            {
                this.ErrorLog("Invalid activation encoding: 0x{0:X}", activationType);
                return false;
            }

            ActivationKind kind;
            var lutIndex = 0;

            if((activationType & 0x10) != 0)
            {
                // Eight slots exist, so a table index above 7 is rejected.
                if(function > 7)
                {
                    this.ErrorLog("Invalid lookup table index: {0}", function);
                    return false;
                }

                kind = ActivationKind.Lut;
                lutIndex = function;
            }
            else
            {
                // Without the table bit, only 0 (none), 3 (tanh) and 4 (sigmoid) are accepted.
                kind = function switch
                {
                    0 => ActivationKind.None,
                    3 => ActivationKind.Tanh,
                    4 => ActivationKind.Sigmoid,
                    _ => ActivationKind.Reserved
                };

                if(kind == ActivationKind.Reserved)
                {
                    this.ErrorLog("Unsupported activation function: {0}", function);
                    return false;
                }
            }

            var outputByteLength = GetElementByteLength(FeatureMap.Ofm);
            var outputSigned = IsSigned(FeatureMap.Ofm);

            if(kind is ActivationKind.Tanh or ActivationKind.Sigmoid && outputByteLength != 2)
            {
                this.ErrorLog("Tanh/sigmoid activation requires a 16-bit output precision");
                return false;
            }

            if(kind != ActivationKind.Lut && clipRange != 0)
            {
                this.ErrorLog("Activation clip range requires a lookup table");
                return false;
            }

            // Clip range 0 uses the OFM type, 2 uint8, 3 int8 and 5 int16. Other values are
            // rejected, and a non-zero range is allowed only for lookup tables.
            if(clipRange != 0 && clipRange != 2 && clipRange != 3 && clipRange != 5)
            {
                this.ErrorLog("Invalid activation clip range: {0}", clipRange);
                return false;
            }

            var (inputSigned, inputByteLength) = clipRange switch
            {
                0 => (outputSigned, outputByteLength),
                2 => (false, 1),
                3 => (true, 1),
                _ => (true, 2),
            };

            activation = new FusedActivation
            {
                Function = kind,
                InputByteLength = inputByteLength,
                InputSigned = inputSigned,
                OutputZeroPoint = GetZeroPoint(FeatureMap.Ofm, inputSigned),
                ClipMinimum = inputSigned ? (short)commandRegisters.ActivationMin : commandRegisters.ActivationMin,
                ClipMaximum = inputSigned ? (short)commandRegisters.ActivationMax : commandRegisters.ActivationMax
            };

            (activation.OutputMinimum, activation.OutputMaximum) = GetActivationRange(outputByteLength, outputSigned);

            // Clip order is checked wherever the clip is applied: for tables, and for other
            // functions with an input narrower than 32 bits.
            if(kind == ActivationKind.Lut || inputByteLength < 4)
            {
                if(activation.ClipMinimum > activation.ClipMaximum)
                {
                    this.ErrorLog("Invalid activation clip bounds: {0} > {1}", activation.ClipMinimum, activation.ClipMaximum);
                    return false;
                }
            }

            if(kind != ActivationKind.Lut)
            {
                return true;
            }

            if(inputByteLength == 4)
            {
                this.ErrorLog("Lookup table with a 32-bit output requires an 8 or 16-bit activation clip range");
                return false;
            }

            // An 8-bit index selects one of 256 entries of OFM width. A 16-bit index uses 512
            // four-byte entries, needs a signed index and a 16 or 32-bit output, and keeps the
            // unrounded interpolation when the output is 32-bit.
            var index8Bit = inputByteLength == 1;
            if(!index8Bit && outputByteLength == 1)
            {
                this.ErrorLog("Lookup table with a 16-bit index requires a 16 or 32-bit output");
                return false;
            }

            activation.EntryByteLength = index8Bit ? outputByteLength : 4;
            activation.EntryCount = index8Bit ? 256 : 512;
            activation.SignedEntries = index8Bit ? outputSigned : true;
            activation.PreserveInterpolation = !index8Bit && outputByteLength == 4;

            if(!index8Bit && !activation.InputSigned)
            {
                this.ErrorLog("Lookup table requires a signed 16-bit index");
                return false;
            }

            var tableByteLength = activation.EntryCount * activation.EntryByteLength;
            // Tables sit in the last 2 KB of sharedBuffer in 256-byte slots. Example for 48 KB:
            // slot 2 starts at 49152 - 2048 + 512 = 47616. A 512-entry table of 2048 bytes fits
            // only from slot 0, and a 1024-byte table only from slots 0 to 4.
            var tableOffset = (long)(SharedBufferSizeInKilobytes * 1024 - LutAreaBytes) + lutIndex * LutSlotBytes;

            if(tableOffset + tableByteLength > sharedBuffer.Length)
            {
                this.ErrorLog("Lookup table {0} exceeds the shared buffer lookup area", lutIndex);
                return false;
            }

            activation.TableOffset = (int)tableOffset;
            (activation.LookupMinimum, activation.LookupMaximum) = GetActivationRange(inputByteLength, inputSigned);

            return true;
        }

        /// <summary>
        /// Selects the function for one value. None and any other kind return the value unchanged.
        /// </summary>
        private long ApplyActivation(in FusedActivation activation, long value)
        {
            return activation.Function switch
            {
                ActivationKind.Tanh => EvaluateTanh(value),
                ActivationKind.Sigmoid => EvaluateSigmoid(value),
                ActivationKind.Lut => LookupActivationTable(activation, value),
                _ => value
            };
        }

        /// <summary>
        /// Stage order: add the OFM zero point, clip before a table lookup, apply the function,
        /// clip after other functions narrower than 32 bits, and finally clamp to the OFM type.
        /// Example: 10 plus zero point 3 with clip 0..6 gives 6 for an int8 output.
        /// </summary>
        private long ActivationStage(long value, in FusedActivation activation)
        {
            value += activation.OutputZeroPoint;

            if(activation.Function == ActivationKind.Lut)
            {
                value = Math.Clamp(value, activation.ClipMinimum, activation.ClipMaximum);
            }

            value = ApplyActivation(activation, value);

            if(activation.Function != ActivationKind.Lut && activation.InputByteLength < 4)
            {
                value = Math.Clamp(value, activation.ClipMinimum, activation.ClipMaximum);
            }

            return Math.Clamp(value, activation.OutputMinimum, activation.OutputMaximum);
        }

        private long LookupActivationTable(in FusedActivation activation, long index)
        {
            // The index is clamped to the table's index type first, so the computed offset cannot
            // leave the table.
            index = Math.Clamp(index, activation.LookupMinimum, activation.LookupMaximum);

            if(activation.EntryCount == 512)
            {
                // 512 signed 16-bit entries are stored as 256 packed 32-bit base/slope pairs.
                var packed = (uint)ReadValue(sharedBuffer, activation.TableOffset + (int)(((index - short.MinValue) >> 7) * 4), 4, signed: false);
                // (index + 32768) >> 7 picks one of 512 four-byte words, whose low half is a base
                // sample and high half a slope. The low 7 index bits weight the slope. Example:
                // index 130 reads word 257 with fraction 2, giving base * 128 + slope * 2, which
                // is rounded back by 7 bits unless the 32-bit output keeps it.
                var lowerSample = (short)packed;
                var upperSample = (short)(packed >> 16);
                var fraction = index & 0x7F;
                var interpolated = lowerSample * (1L << 7) + upperSample * fraction;
                return activation.PreserveInterpolation ? interpolated : (short)((interpolated + (1L << 6)) >> 7);
            }

            // The index is shifted to start at 0: a signed index -128 reads entry 0 and -1 reads
            // entry 127.
            var offset = activation.TableOffset + (int)(index - (activation.InputSigned ? sbyte.MinValue : byte.MinValue)) * activation.EntryByteLength;
            return ReadValue(sharedBuffer, offset, activation.EntryByteLength, activation.SignedEntries);
        }

        /// <summary>
        /// Builds the pre-scaled ADD/SUB sum for 8 and 16-bit inputs. The IFM scaling mode in
        /// precision bits 8-9 chooses the method. Mode 0 multiplies each operand by its global
        /// scale. Mode 1 rescales A with OPA's scale and shift and lifts B by 19 bits (8-bit) or 14
        /// bits (16-bit). Mode 2 does the reverse, using the OPA scale on B. sign is +1 for ADD and
        /// -1 for SUB.
        /// </summary>
        private long ScaleAddSubOperands(long operandA, long operandB, int sign)
        {
            var ifmScaling = (commandRegisters.IfmPrecision >> 8) & 0x3;
            var rounding = GetRoundingMode(FeatureMap.Ifm);
            var rightShift = GetElementByteLength(FeatureMap.Ifm) == 1 ? 19 : 14;

            switch(ifmScaling)
            {
            case 0: // global
                return checked(operandA * commandRegisters.OpaScale + sign * operandB * commandRegisters.OpbScale);
            case 1: // local IFM1
                operandA = Math.Clamp(
                    RoundedShiftRight(checked(operandA * commandRegisters.OpaScale), commandRegisters.OpaScaleShift, rounding),
                    int.MinValue, int.MaxValue);
                operandB <<= rightShift;
                break;
            case 2: // local IFM2
                operandA <<= rightShift;
                operandB = Math.Clamp(
                    RoundedShiftRight(checked(operandB * commandRegisters.OpaScale), commandRegisters.OpaScaleShift, rounding),
                    int.MinValue, int.MaxValue);
                break;
            default:
                throw new InvalidOperationException($"Invalid IFM scale mode: {ifmScaling}");
            }

            return checked(operandA + sign * operandB);
        }

        /// <summary>
        /// Each stride is 1 plus a 3-bit value: the low bit is in bit 0 (x) or bit 1 (y), and the
        /// high two bits are in bits 6-7 (x) or 9-10 (y). Example: KernelStride 0x41 gives x = (1
        /// &lt;&lt; 1 | 1) + 1 = 4 and y = 1. Bits 2 to 5 hold other flags read elsewhere.
        /// </summary>
        private (int StrideX, int StrideY) GetKernelStrides()
        {
            var strideX0 = BitHelper.GetValue(commandRegisters.KernelStride, 0, 1);
            var strideY0 = BitHelper.GetValue(commandRegisters.KernelStride, 1, 1);
            var strideX1 = BitHelper.GetValue(commandRegisters.KernelStride, 6, 2);
            var strideY1 = BitHelper.GetValue(commandRegisters.KernelStride, 9, 2);

            return
            (
                (int)((strideX1 << 1) | strideX0) + 1,
                (int)((strideY1 << 1) | strideY0) + 1
            );
        }

        /// <summary>
        /// Pooling over the stripe. Parameter 0 is max, 1 average and 2 a sum over all input
        /// channels at the same pixel. Max and average walk the kernel window with stride,
        /// dilation, padding and optional 2x upscale. Taps outside the input are skipped and not
        /// counted. Each output goes through WriteAccumulator, and the OFM is then flushed.
        /// </summary>
        private bool ExecutePool(ushort parameter)
        {
            var mode = parameter switch
            {
                0 => PoolMode.Max,
                1 => PoolMode.Average,
                2 => PoolMode.ReduceSum,
                _ => (PoolMode?)null
            };

            if(mode == null)
            {
                this.Log(LogLevel.Error, "Invalid OP_POOL mode: {0}", parameter);
                return false;
            }

            if(!TryPrepareActivation(out var activation))
            {
                this.ErrorLog("Pooling activation {0} is invalid", commandRegisters.Activation);
                return false;
            }

            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }

            if(!ValidateOperationRegisters(elementwise: false, useIfm2: false) || !TryGetAccumulatorBits(out var accumulatorBits))
            {
                return false;
            }

            // Dilation flags are bits 3 (x) and 4 (y) of KernelStride. The kernel size counts
            // taps, not the dilated extent. Example: KernelWidthM1 4 with x dilation gives 4 / 2 +
            // 1 = 3 taps spanning 5 columns.
            var dilationX = BitHelper.GetBits(commandRegisters.KernelStride)[3] ? 2 : 1;
            var dilationY = BitHelper.GetBits(commandRegisters.KernelStride)[4] ? 2 : 1;
            var kernelWidth = commandRegisters.KernelWidthM1 / dilationX + 1;
            var kernelHeight = commandRegisters.KernelHeightM1 / dilationY + 1;
            var (strideX, strideY) = GetKernelStrides();

            if(mode == PoolMode.ReduceSum)
            {
                if(upscale != IfmUpscaleMode.None)
                {
                    this.ErrorLog("Channel reduction does not support IFM upscale");
                    return false;
                }
            }
            else
            {
                if(upscale == IfmUpscaleMode.InsertZeros && mode == PoolMode.Max)
                {
                    this.ErrorLog("Max pooling only supports nearest-neighbor IFM upscale");
                    return false;
                }

                if(upscale != IfmUpscaleMode.None && (strideX != 1 || strideY != 1))
                {
                    this.ErrorLog("A 2x2 IFM upscale requires a stride of 1x1");
                    return false;
                }
            }

            var (ifmWidth, ifmHeight, ifmDepth) = GetTensorDimensions(FeatureMap.Ifm);
            var (ofmWidth, ofmHeight, ofmDepth) = GetOfmStripeDimensions();
            // Tap coordinates are checked against the upscaled extent, and
            // GetUpscaledFeatureMapValue maps them back to the stored map.
            var upscaleFactor = upscale == IfmUpscaleMode.None ? 1 : 2;
            var upscaledWidth = ifmWidth * upscaleFactor;
            var upscaledHeight = ifmHeight * upscaleFactor;

            if(!TryReadFeatureMap(FeatureMap.Ifm, ifmWidth, ifmHeight, ifmDepth, out var ifm)
                || !TryReadFeatureMap(FeatureMap.Ofm, ofmWidth, ofmHeight, ofmDepth, out var ofm))
            {
                return false;
            }

            // Top and left padding use 15 bits, bottom and right 16. Bottom and right only decide
            // whether the pool counts as padded.
            var ifmPadTop = BitHelper.GetValue(commandRegisters.IfmPadTop, 0, 15);
            var ifmPadLeft = BitHelper.GetValue(commandRegisters.IfmPadLeft, 0, 15);
            var ifmPadBottom = BitHelper.GetValue(commandRegisters.IfmPadBottom, 0, 16);
            var ifmPadRight = BitHelper.GetValue(commandRegisters.IfmPadRight, 0, 16);
            var ifmPadded = ifmPadTop != 0 || ifmPadLeft != 0 || ifmPadBottom != 0 || ifmPadRight != 0;

            // 40-bit accumulators are refused for max pooling and for padded average pooling.
            if(accumulatorBits == 40 && (mode == PoolMode.Max || (mode == PoolMode.Average && ifmPadded)))
            {
                this.ErrorLog("A 40-bit accumulator is not supported for {0} pooling", mode);
                return false;
            }

            // Padded averages divide by their own valid-tap count. Unpadded averages rely on the
            // configured scale. Channel sums only shift.
            var rescaleMode = mode switch
            {
                PoolMode.Max => RescaleMode.None,
                PoolMode.Average => ifmPadded ? RescaleMode.AveragePool : RescaleMode.Normal,
                PoolMode.ReduceSum => RescaleMode.ShiftOnly,
                _ => throw new System.Diagnostics.UnreachableException()
            };

            // The bias/scale stream is read only when normal or shift-only rescaling uses
            // per-channel values.
            if((rescaleMode == RescaleMode.Normal || rescaleMode == RescaleMode.ShiftOnly) && (commandRegisters.OfmPrecision & 0x0100) == 0
                && !TryUpdateBiasScaleShiftStream())
            {
                return false;
            }

            this.Log(LogLevel.Debug, "POOL configuration: kernel={0}x{1}, stride={2}x{3}, dilation={4}x{5}, output={6}x{7}x{8}, pad={9},{10},{11},{12}, mode={13}",
                kernelWidth, kernelHeight, strideX, strideY, dilationX, dilationY, ofmWidth, ofmHeight, ofmDepth, ifmPadTop, ifmPadLeft, ifmPadBottom, ifmPadRight, mode);

            // Decoded input values (minus the input zero point) in NHWC order, shared across kernel taps.
            var reusableInput = mode != PoolMode.ReduceSum && upscale == IfmUpscaleMode.None && ifmDepth == ofmDepth
                ? DecodeInputForReuseIfBeneficial(ifm, (double)ofmHeight * ofmWidth * ofmDepth * kernelHeight
                    * kernelWidth) : null;

            for(int row = 0; row < ofmHeight; row++)
            {
                for(int column = 0; column < ofmWidth; column++)
                {
                    for(int channel = 0; channel < ofmDepth; channel++)
                    {
                        // Max starts at int.MinValue, so a window whose taps all fall outside the
                        // input still yields that value to the rescale and activation stages.
                        var accumulator = mode == PoolMode.Max ? int.MinValue : 0L;
                        var validCount = 0;

                        if(mode == PoolMode.ReduceSum)
                        {
                            // The channel sum reads the output row and column directly, with no
                            // kernel window.
                            for(int inputChannel = 0; inputChannel < ifmDepth; inputChannel++)
                            {
                                accumulator += GetFeatureMapValue(ifm, row, column, inputChannel);
                            }
                        }
                        else
                        {
                            for(int kernelY = 0; kernelY < kernelHeight; kernelY++)
                            {
                                for(int kernelX = 0; kernelX < kernelWidth; kernelX++)
                                {
                                    var inputColumn = -ifmPadLeft + column * strideX + kernelX * dilationX;
                                    var inputRow = -ifmPadTop + row * strideY + kernelY * dilationY;
                                    var inputChannel = channel;

                                    if(inputRow < 0 || inputColumn < 0 || inputRow >= upscaledHeight || inputColumn >= upscaledWidth)
                                    {
                                        continue;
                                    }

                                    ++validCount;

                                    var elementValue = reusableInput != null ? reusableInput[(inputRow * ifmWidth + inputColumn) * ifmDepth + inputChannel]
                                        : GetUpscaledFeatureMapValue(ifm, inputRow, inputColumn, inputChannel, upscale);
                                    if(mode == PoolMode.Max)
                                    {
                                        accumulator = Math.Max(accumulator, elementValue);
                                    }
                                    else
                                    {
                                        accumulator += elementValue;
                                    }
                                }
                            }
                        }

                        if(mode != PoolMode.Max)
                        {
                            // Wraps or limits the sum to the configured accumulator width. Max
                            // pooling skips this.
                            accumulator = Accumulate(0, accumulator, accumulatorBits);
                        }

                        if(!WriteAccumulator(ofm, row, column, channel, accumulator, rescaleMode, activation, validCount))
                        {
                            return false;
                        }
                    }
                }
            }

            return WriteFeatureMap(ofm);
        }

        /// <summary>
        /// Convolution or depthwise convolution. Sizes come from the M1 registers, and the IFM
        /// extent is derived from the OFM size, stride, kernel and padding. The IFM and OFM are
        /// read, weights and per-channel scaling are decoded, then every output channel, row and
        /// column accumulates input times weight over the dilated kernel. The result is rescaled
        /// and activated through WriteAccumulator, and the OFM is flushed.
        /// </summary>
        private bool ExecuteConv(bool isDepthwise)
        {
            var ofmDepth = commandRegisters.OfmDepthM1 + 1;
            var kernelHeight = commandRegisters.KernelHeightM1 + 1;
            var kernelWidth = commandRegisters.KernelWidthM1 + 1;
            var ofmHeight = commandRegisters.OfmHeightM1 + 1;
            var ofmWidth = commandRegisters.OfmWidthM1 + 1;

            var (strideX, strideY) = GetKernelStrides();
            var dilationY = BitHelper.GetValue(commandRegisters.KernelStride, 4, 1) + 1;
            var dilationX = BitHelper.GetValue(commandRegisters.KernelStride, 3, 1) + 1;

            var ifmPadTop = BitHelper.GetValue(commandRegisters.IfmPadTop, 0, 7);
            var ifmPadLeft = BitHelper.GetValue(commandRegisters.IfmPadLeft, 0, 7);
            var ifmPadBottom = BitHelper.GetValue(commandRegisters.IfmPadBottom, 0, 8);
            var ifmPadRight = BitHelper.GetValue(commandRegisters.IfmPadRight, 0, 8);

            var verticalPad = ifmPadTop + ifmPadBottom;
            var horizontalPad = ifmPadLeft + ifmPadRight;

            // Kernel height and width here are the dilated extents. Example: 8 output rows (M1 7),
            // stride 1, kernel 3 and padding 1+1 give 7 + 3 - 2 = 8 input rows.
            var inputHeight = commandRegisters.OfmHeightM1 * strideY + kernelHeight - verticalPad;
            var inputWidth = commandRegisters.OfmWidthM1 * strideX + kernelWidth - horizontalPad;
            var inputDepth = isDepthwise ? ofmDepth : commandRegisters.IfmDepthM1 + 1;

            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, output: false);
            var (ofmSigned, ofmByteLength) = DecodeActivationType(commandRegisters.OfmPrecision, output: true);

            // Unsigned types only at 8 bits, and no 32-bit IFM for convolution.
            if(ifmByteLength == 0 || ofmByteLength == 0
                || (!ifmSigned && ifmByteLength != 1) || (!ofmSigned && ofmByteLength != 1)
                || ifmByteLength == 4)
            {
                this.ErrorLog($"Invalid precision: IFM=0x{commandRegisters.IfmPrecision:X4}, OFM=0x{commandRegisters.OfmPrecision:X4}");
                return false;
            }

            if(!HasValidLayout(FeatureMap.Ifm) || !HasValidLayout(FeatureMap.Ofm))
            {
                this.ErrorLog("Invalid feature map layout");
                return false;
            }

            // The first check fails only when both sides exceed 64. Example: a 65x64 kernel passes
            // it, while 65x65 fails.
            if(!ValidateParameter(kernelHeight <= 64 || !(kernelWidth > 64), "Both kernel height and width higher than 64")
                || !ValidateParameter(kernelWidth * kernelHeight <= 64 * 64, "Dilated kernel surface higher than 64*64")
                || !ValidateParameter(inputHeight >= 1, "Input height lower than 1")
                || !ValidateParameter(inputWidth >= 1, "Input width lower than 1"))
            {
                return false;
            }

            if(!TryPrepareActivation(out var activation))
            {
                this.ErrorLog("Activation {0} is invalid", commandRegisters.Activation);
                return false;
            }

            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }

            // Upscaling is accepted only with a 1x1 stride.
            if(upscale != IfmUpscaleMode.None)
            {
                if(strideX > 1 || strideY > 1)
                {
                    return false;
                }
            }

            var upscaleFactor = upscale == IfmUpscaleMode.None ? 1 : 2;
            // The stored IFM is half the derived extent in each direction when upscaled.
            if(!TryReadFeatureMap(FeatureMap.Ifm, inputWidth / upscaleFactor, inputHeight / upscaleFactor,
                    inputDepth, out var ifm) || !TryReadFeatureMap(FeatureMap.Ofm, ofmWidth, ofmHeight, ofmDepth, out var ofm))
            {
                return false;
            }

            // The shared-buffer layout and accumulator format are checked after both maps have
            // been read from the bus.
            if(!ValidateOperationRegisters(elementwise: false) || !TryGetAccumulatorBits(out var accumulatorBits))
            {
                return false;
            }

            if(!TryUpdateWeights(isDepthwise))
            {
                return false;
            }

            // Per-channel bias, scale and shift are loaded only when OFM precision bit 8 selects
            // them.
            if(((commandRegisters.OfmPrecision >> 8) & 1) == 0 && !TryUpdateBiasScaleShiftStream())
            {
                return false;
            }

            this.Log(LogLevel.Debug, "Conv2D configuration: kernel={0}x{1}, stride={2}x{3}, dilation={4}x{5}, output={6}x{7}x{8}",
                kernelWidth, kernelHeight, strideX, strideY, dilationX, dilationY, ofmWidth, ofmHeight, ofmDepth);

            // Taps actually stored per axis, ceil(extent / dilation). Example: extent 5 with
            // dilation 2 gives 3. Each filter is laid out as [kernel row][kernel column][input
            // channel], with 1 channel for depthwise.
            var decodedKernelHeight = (kernelHeight + dilationY - 1) / dilationY;
            var decodedKernelWidth = (kernelWidth + dilationX - 1) / dilationX;
            var decodedDepth = isDepthwise ? 1 : inputDepth;
            var weightsPerFilter = decodedKernelWidth * decodedDepth;
            var filterSize = decodedKernelHeight * weightsPerFilter;

            var reusableInput = upscale == IfmUpscaleMode.None
                ? DecodeInputForReuseIfBeneficial(ifm, (double)ofmHeight * ofmWidth * ofmDepth
                    * (isDepthwise ? 1 : inputDepth) * decodedKernelHeight * decodedKernelWidth) : null;

            for(int outputChannel = 0; outputChannel < ofmDepth; outputChannel++)
            {
                // One contiguous filter per output channel, in the layout TryGenerateWeightTensor
                // writes.
                var outputFilter = weights.AsSpan(outputChannel * filterSize, filterSize);

                for(int row = 0; row < ofmHeight; row++)
                {
                    for(int column = 0; column < ofmWidth; column++)
                    {
                        var accumulator = 0L;

                        // Stepping by dilation while kernelY * dilationY stays below the extent
                        // visits exactly the decoded kernel taps.
                        for(int kernelY = 0; kernelY * dilationY < kernelHeight; kernelY++)
                        {
                            for(int kernelX = 0; kernelX * dilationX < kernelWidth; kernelX++)
                            {
                                var inputRow = -ifmPadTop + row * strideY + kernelY * dilationY;
                                var inputColumn = -ifmPadLeft + column * strideX + kernelX * dilationX;

                                if(inputRow < 0 || inputColumn < 0 || inputRow >= inputHeight || inputColumn >= inputWidth)
                                {
                                    continue;
                                }

                                var elementBase = reusableInput != null
                                    ? (inputRow * inputWidth + inputColumn) * inputDepth : 0;
                                var weightOffset = kernelY * weightsPerFilter + kernelX * decodedDepth;

                                if(isDepthwise)
                                {
                                    // Depthwise pairs each output channel with the same input
                                    // channel and a single weight per tap.
                                    var elementValue = reusableInput != null ? reusableInput[elementBase + outputChannel]
                                        : GetUpscaledFeatureMapValue(ifm, inputRow, inputColumn, outputChannel, upscale);

                                    var weight = outputFilter[weightOffset];

                                    accumulator += elementValue * weight;
                                }
                                else
                                {
                                    var inputFilter = outputFilter.Slice(weightOffset, decodedDepth);

                                    if(reusableInput != null)
                                    {
                                        // Four partial sums are summed together with the tail, so
                                        // the result is the same as a single running sum. Example:
                                        // depth 10 runs channels 0-7 in the unrolled loop and 8-9
                                        // in the tail.
                                        var decodedChannels = reusableInput.AsSpan(elementBase, decodedDepth);
                                        var firstProduct = 0L;
                                        var secondProduct = 0L;
                                        var thirdProduct = 0L;
                                        var fourthProduct = 0L;
                                        var unroll = 0;
                                        for(; unroll <= decodedChannels.Length - 4; unroll += 4)
                                        {
                                            firstProduct += decodedChannels[unroll] * inputFilter[unroll];
                                            secondProduct += decodedChannels[unroll + 1] * inputFilter[unroll + 1];
                                            thirdProduct += decodedChannels[unroll + 2] * inputFilter[unroll + 2];
                                            fourthProduct += decodedChannels[unroll + 3] * inputFilter[unroll + 3];
                                        }

                                        accumulator += firstProduct + secondProduct + thirdProduct + fourthProduct;
                                        for(; unroll < decodedChannels.Length; unroll++)
                                        {
                                            accumulator += decodedChannels[unroll] * inputFilter[unroll];
                                        }
                                    }
                                    else
                                    {
                                        for(int inputChannel = 0; inputChannel < inputFilter.Length; inputChannel++)
                                        {
                                            var elementValue = GetUpscaledFeatureMapValue(ifm, inputRow, inputColumn, inputChannel, upscale);
                                            accumulator += elementValue * inputFilter[inputChannel];
                                        }
                                    }
                                }
                            }
                        }

                        // Reduces the sum to the configured accumulator width before Normal
                        // rescaling adds bias and scale.
                        accumulator = Accumulate(0, accumulator, accumulatorBits);

                        if(!WriteAccumulator(ofm, row, column, outputChannel, accumulator, RescaleMode.Normal, activation))
                        {
                            return false;
                        }
                    }
                }
            }

            return WriteFeatureMap(ofm);
        }

        /// <summary>
        /// Logs a failed check and returns the condition unchanged, so checks can be chained with
        /// ||.
        /// </summary>
        private bool ValidateParameter(bool result, string errorMessage)
        {
            if(!result)
            {
                this.ErrorLog("Parameters set for CONV operation are invalid: {0}", errorMessage);
            }

            return result;
        }
        #region Registers

        /// <summary>
        /// Builds the register map. Status bits mirror the fields the command decoder sets. Command
        /// bits clear interrupts and history or start the stream. Queue and base-pointer registers
        /// hold the addresses the decoder reads. Config reports the shared-buffer size and MAC
        /// count chosen at construction.
        /// </summary>
        protected override void DefineRegisters()
        {
            Registers.Id.Define(this, Identifier);

            // Every status field is read-only. The reset_status flag always reads 0, and bits
            // 16-31 show the history mask accumulated by OpStop and OpIrq.
            Registers.Status.Define(this)
                .WithValueField(16, 16, out irqHistoryMask, FieldMode.Read, name: "irq_history_mask")
                .WithTag("faulting_channel", 12, 4)
                .WithTag("faulting_interface", 11, 1)
                .WithReservedBits(9, 2)
                .WithTaggedFlag("ecc_fault", 8)
                .WithTaggedFlag("wd_fault", 7)
                .WithTaggedFlag("pmu_irq_raised", 6)
                .WithFlag(5, out commandEndReached, FieldMode.Read, name: "cmd_end_reached")
                .WithFlag(4, out commandParseError, FieldMode.Read, name: "cmd_parse_error")
                .WithFlag(3, FieldMode.Read, valueProviderCallback: _ => false, name: "reset_status")
                .WithFlag(2, out busStatus, FieldMode.Read, name: "bus_status")
                .WithFlag(1, out irqRaised, FieldMode.Read, name: "irq_raised")
                .WithFlag(0, out isRunning, FieldMode.Read, name: "state");

            // Writing bits 16-31 clears those history bits. Example: 0x00050000 clears history
            // bits 0 and 2.
            Registers.Command.Define(this, 0xC)
                .WithValueField(16, 16, FieldMode.Read | FieldMode.Write, writeCallback: (_, value) => irqHistoryMask.Value &= ~value, name: "clear_irq_history")
                .WithReservedBits(4, 12)
                .WithFlag(3, FieldMode.Read | FieldMode.Write, name: "power_q_enable")
                .WithFlag(2, FieldMode.Read | FieldMode.Write, name: "clock_q_enable")
                .WithFlag(1, FieldMode.Read | FieldMode.Write,
                    writeCallback: (_, value) =>
                    {
                        if(value)
                        {
                            irqRaised.Value = false;
                            UpdateInterrupts();
                        }
                    }, name: "clear_irq")
                .WithFlag(0, FieldMode.Read | FieldMode.Write,
                    writeCallback: (_, value) =>
                    {
                        // The whole stream runs inside this write callback, before the bus write
                        // returns.
                        if(value)
                        {
                            ExecuteCommandStream();
                        }
                    }, name: "transition_to_running_state");

            // Any write, whatever its value, triggers SoftReset after the pending level fields are
            // stored.
            Registers.Reset.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField<DoubleWordRegister, SecurityLevel>(1, 1, out pendingSecurityLevel, FieldMode.Read | FieldMode.Write, name: "pending_CSL")
                .WithEnumField<DoubleWordRegister, PrivilegeLevel>(0, 1, out pendingPrivilegeLevel, FieldMode.Read | FieldMode.Write, name: "pending_CPL")
                .WithWriteCallback((_, _) => SoftReset());

            // Both QBASE halves and QSIZE notify QueueUpdated on every write.
            Registers.QueueBase0.Define(this)
                .WithValueField(0, 32, out queueBase0, FieldMode.Read | FieldMode.Write, writeCallback: (_, _) => QueueUpdated(), name: "QBASE0");

            Registers.QueueBase1.Define(this)
                .WithValueField(0, 32, out queueBase1, FieldMode.Read | FieldMode.Write, writeCallback: (_, _) => QueueUpdated(), name: "QBASE1");

            // Read-only view of queueReadOffset, the byte offset of the command being decoded.
            Registers.QueueRead.Define(this)
                .WithValueField(0, 32, out queueReadOffset, FieldMode.Read, name: "QREAD");

            Registers.QueueConfig.Define(this)
                .WithValueField(0, 32, FieldMode.Read | FieldMode.Write, name: "QCONFIG");

            Registers.QueueSize.Define(this)
                .WithValueField(0, 32, out queueSize, FieldMode.Read | FieldMode.Write, writeCallback: (_, _) => QueueUpdated(), name: "QSIZE");

            Registers.Protection.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField<DoubleWordRegister, SecurityLevel>(1, 1, out activeSecurityLevel, FieldMode.Read, name: "active_CSL")
                .WithEnumField<DoubleWordRegister, PrivilegeLevel>(0, 1, out activePrivilegeLevel, FieldMode.Read, name: "active_CPL");

            Registers.Config.Define(this)
                .WithValueField(28, 4, FieldMode.Read, name: "product")
                .WithFlag(27, FieldMode.Read, name: "custom_dma")
                .WithReservedBits(16, 11)
                .WithValueField(8, 8, FieldMode.Read, valueProviderCallback: _ => SharedBufferSizeInKilobytes, name: "shram_size")
                .WithValueField(4, 4, FieldMode.Read, name: "cmd_stream_version")
                .WithValueField(0, 4, FieldMode.Read, valueProviderCallback: _ => (ulong)(macsPerCycle == 128 ? 7 : 8), name: "macs_per_cc");

            // A non-zero lock value can be replaced only by writing 0 first. WriteLock restores it
            // otherwise.
            Registers.Lock.Define(this)
                .WithValueField(0, 32, out lockValue, FieldMode.Read | FieldMode.Write, writeCallback: WriteLock, name: "LOCK");

            Registers.PeripheralId4.Define(this, 0x04);

            Registers.PeripheralId5.Define(this);

            Registers.PeripheralId6.Define(this);

            Registers.PeripheralId7.Define(this);

            Registers.PeripheralId0.Define(this, 0x80);

            Registers.PeripheralId1.Define(this, 0xB5);

            Registers.PeripheralId2.Define(this, 0x0B);

            Registers.PeripheralId3.Define(this);

            Registers.ComponentId0.Define(this, 0x0D);

            Registers.ComponentId1.Define(this, 0xF0);

            Registers.ComponentId2.Define(this, 0x05);

            Registers.ComponentId3.Define(this, 0xB1);

            // Sixteen read/write base-pointer registers, BASEP0 to BASEP15.
            Registers.BasePointer0.DefineMany(this, 16, (reg, i) => reg
                .WithValueField(0, 32, out basePointers[i], FieldMode.Read | FieldMode.Write, name: $"BASEP{i}"));
        }

        /// <summary>
        /// Runs after the new value is stored. Example: with lock 5, writing 7 restores 5, writing
        /// 0 clears it, and a following write of 7 sticks.
        /// </summary>
        private void WriteLock(ulong oldValue, ulong value)
        {
            if(value != 0 && oldValue != 0)
            {
                lockValue.Value = oldValue;
            }
        }

        #endregion

        #region Weights

        /// <summary>
        /// Fetches the encoded weights, looks them up in the cache, and otherwise decodes them into
        /// the int tensor that ExecuteConv slices per output channel. On success, the weights field
        /// holds the tensor for the current operation.
        /// </summary>
        private bool TryUpdateWeights(bool isDepthwise)
        {
            var weightLength = commandRegisters.WeightLength;
            if(!TryGetBufferAddress(commandRegisters.WeightRegion, commandRegisters.WeightBase, out var weightAddress, "weight", commandRegisters.WeightLength))
            {
                return false;
            }

            var encodedWeights = sysbus.ReadBytes(weightAddress, (int)weightLength);
            // The key holds the address, the length and every register that shapes the decoded
            // tensor. The encoded bytes themselves are compared on lookup, so changed memory at
            // the same address is decoded again.
            var key = new WeightCacheKey(weightAddress, weightLength, isDepthwise, commandRegisters.KernelHeightM1, commandRegisters.KernelWidthM1,
                commandRegisters.KernelStride, commandRegisters.IfmDepthM1, commandRegisters.IfmPrecision, commandRegisters.OfmDepthM1, commandRegisters.OfmBlkDepthM1);

            if(TryGetCachedWeights(key, encodedWeights, out var cachedWeights))
            {
                weights = cachedWeights;
                return true;
            }

            if(!TryParseWeightStream(new BitStreamReader(encodedWeights), out var weightStream))
            {
                this.ErrorLog("Weight stream decoding aborted");
                return false;
            }

            if(!TryGenerateWeightTensor(weightStream, isDepthwise, out weights))
            {
                this.ErrorLog("Weight stream to weight tensor conversion aborted");
                return false;
            }

            CacheWeights(key, encodedWeights, weights);
            return true;
        }

        /// <summary>
        /// Decodes slices until a zDiv of 7, which also skips to the next 128-bit boundary. zDiv
        /// 0-3 interleaves zero runs with weights, zDiv 6 has weights only, and 4 and 5 are
        /// rejected. Each slice header gives its length, wDiv, a truncate flag and optionally a new
        /// palette. Decoded values are appended in stream order as signed weights.
        /// </summary>
        private bool TryParseWeightStream(BitStreamReader encodedStream, out List<int> weightStream)
        {
            weightStream = new List<int>();
            var endOfStream = false;
            var palette = new List<uint>();
            uint paletteSize = 0;
            uint paletteBits = 0;
            uint directOffset = 0;

            try
            {
                while(!endOfStream)
                {
                    var zDiv = encodedStream.ReadAsByte(3);
                    if(zDiv == 7)
                    {
                        encodedStream.AlignTo(128);
                        endOfStream = true;
                    }
                    else if(zDiv < 4 || zDiv == 6)
                    {
                        // The slice length is stored minus one in 15 bits, so a slice holds 1 to
                        // 32768 weights.
                        var sliceLength = encodedStream.ReadAsUInt32(15) + 1;
                        var wDiv = encodedStream.ReadAsByte(3);
                        if(wDiv == 6)
                        {
                            this.ErrorLog("Received invalid wDiv value: {0}", wDiv);
                            return false;
                        }

                        var wTruncate = encodedStream.ReadAsBool();
                        var newPalette = encodedStream.ReadAsBool();

                        if(newPalette)
                        {
                            // The palette header holds a 5-bit direct offset, a 5-bit size (0
                            // means no palette, otherwise the size is the value plus 1, 2 to 32)
                            // and a 3-bit entry width plus 2 (2 to 9 bits).
                            directOffset = encodedStream.ReadAsByte(5);
                            paletteSize = encodedStream.ReadAsByte(5);
                            paletteSize = paletteSize == 0 ? 0 : paletteSize + 1;
                            paletteBits = encodedStream.ReadAsByte(3) + 2u;
                            palette.Clear();
                            for(int entry = 0; entry < paletteSize; entry++)
                            {
                                palette.Add(encodedStream.ReadAsUInt32(paletteBits));
                            }
                        }
                        else if(weightStream.Count == 0)
                        {
                            this.ErrorLog("Newpal must be set for the first slice");
                            return false;
                        }

                        var decodedCount = 0;
                        while(decodedCount < sliceLength)
                        {
                            if(!TryParseWeightChunk(encodedStream, zDiv, wDiv, paletteSize, paletteBits, sliceLength, newPalette, wTruncate, out var weightIndices, out var zRuns))
                            {
                                return false;
                            }

                            if(zDiv >= 4)
                            {
                                if(zRuns.Count > 0)
                                {
                                    this.ErrorLog("Weights chunk got decoded in non alternating mode, yet zRuns got populated");
                                    return false;
                                }
                            }
                            else if(zRuns.Count == 0)
                            {
                                this.ErrorLog("Weights chunk got decoded in alternating mode, yet zRuns didn't get populated");
                                return false;
                            }

                            // With a new palette there is one extra zero run, which comes before
                            // the first weight. The run after weight i is then at i + 1, otherwise
                            // at i.
                            if(zRuns.Count > 0 && newPalette)
                            {
                                weightStream.AddRange(Enumerable.Repeat(0, (int)zRuns[0]));
                            }

                            for(int position = 0; position < weightIndices.Count; position++)
                            {
                                var index = weightIndices[position];
                                ulong value;
                                // Indices below the palette size pick a palette entry. Larger ones
                                // encode directly as index - paletteSize + directOffset.
                                if(index < paletteSize)
                                {
                                    value = palette[(int)index];
                                }
                                else
                                {
                                    value = index - paletteSize + directOffset;
                                }

                                // The low bit is the sign and the rest the magnitude. Example:
                                // value 5 gives -2 and value 4 gives 2.
                                var weight = (value & 1) == 1 ? -(int)(value >> 1) : (int)(value >> 1);
                                weightStream.Add(weight);

                                if(zRuns.Count > 0)
                                {
                                    weightStream.AddRange(Enumerable.Repeat(0, (int)zRuns[position + (newPalette ? 1 : 0)]));
                                }
                            }

                            decodedCount += weightIndices.Count;
                        }
                    }
                    else
                    {
                        this.ErrorLog("Received invalid zDiv {0}", zDiv);
                        return false;
                    }
                }
            }
            catch(ArgumentOutOfRangeException e)
            {
                this.ErrorLog("Ran out of buffer while reading stream: {0}", e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decodes one slice of weight indices and, in alternating mode, zero runs. Each value is a
        /// unary-coded quotient followed by fixed-width remainder bits. A pass reads weight unary
        /// bits, then zero-run unary bits, then the weights' extra bits. Remainders for what the
        /// previous pass decoded come last. The loop therefore ends one pass after the final
        /// quotients.
        /// </summary>
        private bool TryParseWeightChunk(BitStreamReader encodedStream, uint zDiv, uint wDiv, uint paletteSize, uint paletteBits, uint sliceLength, bool newPalette, bool wTruncate, out List<uint> weightIndices, out List<uint> zRuns)
        {
            var weightCount = sliceLength;
            long zRunCount = sliceLength + (newPalette ? 1 : 0);
            weightIndices = new List<uint>((int)weightCount);
            zRuns = new List<uint>((int)zRunCount);

            // Zero-run quotients come in 12-bit chunks for zDiv 0-2 and 8-bit chunks for zDiv 3.
            var zRunChunkBits = (uint)(zDiv < 3 ? 12 : 8);
            var alternating = zDiv < 4;
            var uncompressedWeights = wDiv == 7;
            // Uncompressed weights (wDiv 7) carry their whole index as a remainder of indexBits,
            // which is log2 of the palette size rounded up, or the palette entry width without a
            // palette.
            var indexBits = paletteSize > 0 ? (uint)Math.Ceiling(Math.Log2(paletteSize)) : paletteBits;
            var remainderBits = uncompressedWeights ? indexBits : wDiv;
            var uncompressedChunkSize = indexBits <= 5 ? 12 : 8;

            uint weightQuotient = 0;
            var weightPosition = 0;
            var weightRemainderPosition = 0;
            uint zeroRun = 0;
            var zRunPosition = 0;
            var zRunRemainderPosition = 0;
            var readWeightRemainders = false;
            var readZRunRemainders = false;
            var weightRemainderEnd = 0;
            var zRunRemainderEnd = 0;
            uint weightUnary = 0;

            do
            {
                var lead = weightPosition - zRunPosition;
                // In alternating mode weights may run at most 7 ahead of zero runs, and zero runs
                // are decoded only while not ahead of weights.
                var decodeWeights = (weightPosition - zRunPosition < 8 || !alternating) && weightPosition < weightCount;
                var decodeZRuns = lead >= 0 && alternating && zRunPosition < zRunCount;

                if(decodeWeights && !uncompressedWeights)
                {
                    weightUnary = encodedStream.ReadAsUInt32(12);
                }

                if(decodeZRuns)
                {
                    var zRunUnary = encodedStream.ReadAsUInt32(zRunChunkBits);
                    for(int bit = 0; bit < zRunChunkBits; bit++)
                    {
                        // Each 1 bit extends the current run and each 0 bit ends it, storing run
                        // << zDiv. The remainder adds the low bits later. A run still open at the
                        // chunk end carries into the next chunk, and runs past zRunCount are
                        // dropped.
                        if(((zRunUnary >> bit) & 1) == 1)
                        {
                            zeroRun++;
                        }
                        else
                        {
                            if(zRunPosition < zRunCount)
                            {
                                zRuns.Add(zeroRun << (int)zDiv);
                            }

                            zRunPosition++;
                            zeroRun = 0;
                        }
                    }
                }

                if(decodeWeights && !uncompressedWeights)
                {
                    uint setBits = 0;
                    for(int bit = 0; bit < 12; bit++)
                    {
                        if(((weightUnary >> bit) & 1) == 1)
                        {
                            setBits++;
                        }
                    }

                    // One extra bit is read per set unary bit. A set bit adds 1 plus its extra
                    // bit, and a clear bit adds 0.
                    var extraBits = encodedStream.ReadAsUInt32(setBits);
                    var extraBitPosition = 0;
                    for(int bit = 0; bit < 12 && weightPosition < weightCount; bit++)
                    {
                        uint increment = 0;
                        if(((weightUnary >> bit) & 1) == 1)
                        {
                            increment = 1 + ((extraBits >> extraBitPosition) & 1);
                            extraBitPosition++;
                        }

                        weightQuotient += increment;
                        // An increment of 2 continues the quotient unless truncation is on, and 0
                        // or 1 ends it. Example: bit 1 with extra 1, then bit 0, gives quotient 2,
                        // while bit 1 with extra 0 gives 1. Quotients of 32 or more are rejected.
                        if(increment < 2 || wTruncate)
                        {
                            if(weightQuotient >= 32)
                            {
                                this.ErrorLog("Invalid weight chunk decode, wq larger than 32");
                                return false;
                            }

                            weightIndices.Add(weightQuotient << (int)wDiv);
                            weightPosition++;
                            weightQuotient = 0;
                        }
                    }
                }

                if(decodeWeights && uncompressedWeights)
                {
                    // Uncompressed weights get zero quotients, 12 per pass for index widths up to
                    // 5 bits and 8 for wider ones. The remainders fill in the values.
                    for(int count = 0; count < uncompressedChunkSize && weightPosition < weightCount; weightPosition++, count++)
                    {
                        weightIndices.Add(0);
                    }
                }

                if(readWeightRemainders)
                {
                    while(weightRemainderPosition < weightRemainderEnd && weightRemainderPosition < weightCount)
                    {
                        // Adds the low bits to the quotients decoded by the previous pass, up to
                        // weightRemainderEnd.
                        weightIndices[weightRemainderPosition++] += encodedStream.ReadAsUInt32(remainderBits);
                    }
                }

                if(readZRunRemainders)
                {
                    while(zRunRemainderPosition < zRunRemainderEnd && zRunRemainderPosition < zRunCount)
                    {
                        zRuns[zRunRemainderPosition++] += encodedStream.ReadAsUInt32(zDiv);
                    }
                }

                // Marks what this pass decoded, so the next pass reads its remainders. A pass that
                // decoded nothing ends the loop after that.
                readWeightRemainders = decodeWeights;
                weightRemainderEnd = weightPosition;
                readZRunRemainders = decodeZRuns;
                zRunRemainderEnd = zRunPosition;
            }
            while(readWeightRemainders || readZRunRemainders);

            return true;
        }

        /// <summary>
        /// Reorders the flat decoded stream into the [output channel][kernel row][kernel
        /// column][input channel] tensor. The stream is walked in its blocked order: OFM blocks of
        /// OfmBlkDepthM1 + 1, IFM blocks of 16 or 32, sub-kernels, 8-channel OFM groups, then
        /// elements and 8x8 channel pairs. Positions outside the kernel or the channel counts must
        /// hold 0.
        /// </summary>
        private bool TryGenerateWeightTensor(List<int> weightStream, bool isDepthwise, out int[] weightTensor)
        {
            var partKernelFirst = BitHelper.GetValue(commandRegisters.KernelStride, 2, 1) == 1;
            var kernelHeightM1 = commandRegisters.KernelHeightM1;
            var kernelWidthM1 = commandRegisters.KernelWidthM1;
            var dilationY = BitHelper.GetValue(commandRegisters.KernelStride, 4, 1);
            var dilationX = BitHelper.GetValue(commandRegisters.KernelStride, 3, 1);
            // Tap counts per axis, ceil((M1 + 1) / 2^dilation). Example: KernelWidthM1 4 with
            // dilation gives (4 + 2) >> 1 = 3.
            var kernelHeight = (kernelHeightM1 + (1 << dilationY)) >> dilationY;
            var kernelWidth = (kernelWidthM1 + (1 << dilationX)) >> dilationX;
            var ofmDepth = commandRegisters.OfmDepthM1 + 1;
            var ifmDepth = commandRegisters.IfmDepthM1 + 1;
            var ofmBlockDepth = commandRegisters.OfmBlkDepthM1 + 1;
            // Bit 5 selects 4x4 sub-kernels instead of 8x8, halved along a dilated axis.
            var subKernelSize = BitHelper.GetValue(commandRegisters.KernelStride, 5, 1) == 1 ? 4 : 8;
            var subKernelWidth = subKernelSize >> dilationX;
            var subKernelHeight = subKernelSize >> dilationY;
            var tensorDepth = isDepthwise ? 1 : ifmDepth;

            weightTensor = new int[checked(ofmDepth * kernelHeight * kernelWidth * tensorDepth)];

            // IFM precision bits 2-3: 2 is rejected, 0 means 8-bit, and every other value is
            // treated as 16-bit.
            int ifmBits = BitHelper.GetValue(commandRegisters.IfmPrecision, 2, 2);
            if(ifmBits == 2)
            {
                this.ErrorLog("32 bit precision is unsupported for weight stream");
                return false;
            }

            ifmBits = ifmBits == 0 ? 8 : 16;
            // Part-kernel-first order or 16-bit inputs use IFM blocks of 16, and 8-bit depth-first
            // order uses 32.
            var ifmBlockDepth = partKernelFirst || ifmBits == 16 ? 16 : 32;
            var streamPosition = 0;

            for(int ofmBlock = 0; ofmBlock < ofmDepth; ofmBlock += ofmBlockDepth)
            {
                for(int ifmBlock = 0; ifmBlock < (isDepthwise ? 1 : ifmDepth); ifmBlock += ifmBlockDepth)
                {
                    for(int subKernelY = 0; subKernelY < kernelHeight; subKernelY += subKernelHeight)
                    {
                        var currentSubKernelHeight = Math.Min(kernelHeight - subKernelY, subKernelHeight);

                        for(int subKernelX = 0; subKernelX < kernelWidth; subKernelX += subKernelWidth)
                        {
                            var currentSubKernelWidth = Math.Min(kernelWidth - subKernelX, subKernelWidth);
                            var subKernelElements = currentSubKernelWidth * currentSubKernelHeight;

                            // Element counts are padded to whole groups, 2 for 16-bit or 4 for
                            // 8-bit part-kernel-first and 4 for depthwise. Example: a 3x3
                            // depthwise sub-kernel uses 12 elements, and elements 9-11 fall on row
                            // 3 and must be zero.
                            if(partKernelFirst)
                            {
                                if(ifmBits == 16)
                                {
                                    subKernelElements = (subKernelElements + 1) / 2 * 2;
                                }
                                else if(ifmBits == 8)
                                {
                                    subKernelElements = (subKernelElements + 3) / 4 * 4;
                                }
                            }
                            else if(isDepthwise)
                            {
                                subKernelElements = (subKernelElements + 3) / 4 * 4;
                            }

                            var ifmBlockRemaining = Math.Min(16, ifmDepth - ifmBlock);

                            for(int ifmSubBlock = 0; ifmSubBlock < (!partKernelFirst || isDepthwise ? 1 : ifmBlockRemaining); ifmSubBlock += 8)
                            {
                                for(int ofmBlockRemaining = Math.Min(ofmBlockDepth, ofmDepth - ofmBlock), ofmSubBlock = 0; ofmSubBlock < ofmBlockRemaining; ofmSubBlock += 8)
                                {
                                    for(int element = 0; element < subKernelElements; element++)
                                    {
                                        var elementX = element % currentSubKernelWidth;
                                        var elementY = element / currentSubKernelWidth;

                                        for(int ifmDepthBlock = 0; ifmDepthBlock < (partKernelFirst || isDepthwise ? 1 : ifmBlockDepth); ifmDepthBlock += 8)
                                        {
                                            var ifmOffset = partKernelFirst ? ifmSubBlock : ifmDepthBlock;

                                            for(int ofmOffset = 0; ofmOffset < 8; ofmOffset++)
                                            {
                                                for(int ifmInner = 0; ifmInner < (isDepthwise ? 1 : 8); ifmInner++)
                                                {
                                                    var column = subKernelX + elementX;
                                                    var row = subKernelY + elementY;
                                                    var inputChannel = ifmBlock + ifmOffset + ifmInner;
                                                    var outputChannel = ofmBlock + ofmSubBlock + ofmOffset;

                                                    // Padding positions consume a stream value that must
                                                    // be 0. Example: 20 input channels in a 32-channel
                                                    // depth-first block leave channels 20-31 as zeros.
                                                    if(elementY >= currentSubKernelHeight || inputChannel >= ifmDepth || outputChannel >= ofmDepth)
                                                    {
                                                        if(weightStream[streamPosition++] != 0)
                                                        {
                                                            this.ErrorLog("Read different value than 0 from out of bounds weight stream coordinates.");
                                                            return false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The same layout ExecuteConv indexes, so filter
                                                        // offsets there match this index formula.
                                                        weightTensor[((outputChannel * kernelHeight + row) * kernelWidth + column) * tensorDepth + inputChannel] = weightStream[streamPosition++];
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The lists are replaced before the address lookup, so a failed load leaves them empty
        /// rather than holding an earlier operation's values.
        /// </summary>
        private bool TryUpdateBiasScaleShiftStream()
        {
            biasStream = new List<long>();
            scaleStream = new List<long>();
            shiftStream = new List<int>();

            if(!TryGetBufferAddress(commandRegisters.ScaleRegion, commandRegisters.ScaleBase, out var scaleAddress, "bias, scale, shift", commandRegisters.ScaleLength))
            {
                return false;
            }

            var encodedStream = sysbus.ReadBytes(scaleAddress, (int)commandRegisters.ScaleLength);
            if(!TryParseBiasScaleShiftStream(new BitStreamReader(encodedStream)))
            {
                this.ErrorLog("Bias, scale, shift stream decoding aborted");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each output channel takes 80 bits: a 40-bit signed bias, a 32-bit scale, a 6-bit shift
        /// and 2 reserved bits. Example: 16 channels need 160 bytes of stream.
        /// </summary>
        private bool TryParseBiasScaleShiftStream(BitStreamReader encodedStream)
        {
            var ofmDepth = commandRegisters.OfmDepthM1 + 1;

            try
            {
                for(int channel = 0; channel < ofmDepth; channel++)
                {
                    biasStream.Add((long)BitHelper.SignExtend(encodedStream.ReadAsUInt64(40), 40));
                    scaleStream.Add(encodedStream.ReadAsUInt32(32));
                    shiftStream.Add(encodedStream.ReadAsByte(6));
                    ValidateReserved(encodedStream.ReadAsUInt64(2));
                }
            }
            catch(ArgumentOutOfRangeException e)
            {
                this.ErrorLog("Run out of buffer while reading stream: {0}", e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set reserved bits only produce a warning. Decoding continues.
        /// </summary>
        private void ValidateReserved(ulong reserved)
        {
            if(reserved > 0)
            {
                this.WarningLog("Received 1 when reading reserved sequence");
            }
        }

        /// <summary>
        /// Searches for the key, moving a hit to the end as the most recently used entry. When the
        /// key matches but the encoded bytes differ, the stale entry is removed and the lookup
        /// misses. Together with CacheWeights this keeps at most one entry per key.
        /// </summary>
        private bool TryGetCachedWeights(WeightCacheKey key, byte[] encodedBuffer, out int[] tensor)
        {
            // The cache is [Transient], so it may be null and is created on first use.
            if(weightCache == null)
            {
                weightCache = new List<WeightCacheEntry>();
            }

            for(int i = 0; i < weightCache.Count; i++)
            {
                var entry = weightCache[i];
                if(entry.Key != key)
                {
                    continue;
                }

                if(encodedBuffer.AsSpan().SequenceEqual(entry.Encoded))
                {
                    tensor = entry.Tensor;
                    weightCache.RemoveAt(i);
                    weightCache.Add(entry);
                    return true;
                }

                weightCacheBytes -= entry.Size;
                weightCache.RemoveAt(i);
                break;
            }

            tensor = null;
            return false;
        }

        /// <summary>
        /// Entries larger than the byte limit on their own are not cached. Otherwise the oldest
        /// entries at index 0 are evicted until fewer than 64 remain and the new entry fits within
        /// 128 MiB.
        /// </summary>
        private void CacheWeights(WeightCacheKey key, byte[] encodedBuffer, int[] tensor)
        {
            var entry = new WeightCacheEntry(key, encodedBuffer, tensor);
            if(entry.Size > WeightCacheByteLimit)
            {
                return;
            }

            while(weightCache.Count >= WeightCacheEntryLimit || weightCacheBytes + entry.Size > WeightCacheByteLimit)
            {
                weightCacheBytes -= weightCache[0].Size;
                weightCache.RemoveAt(0);
            }

            weightCache.Add(entry);
            weightCacheBytes += entry.Size;
        }

        /// <summary>
        /// Setting the list to null lets TryGetCachedWeights rebuild it lazily, and the byte count
        /// restarts from 0.
        /// </summary>
        private void ClearWeightCache()
        {
            weightCache = null;
            weightCacheBytes = 0;
        }

        #endregion

        private const uint Identifier = 0x1010_4201;

        /// <summary>
        /// Width at which CMD1 addresses and strides are extended or sign-extended.
        /// </summary>
        private const int AddressBits = 48;
        /// <summary>
        /// Caps both QSIZE and the byte span of each feature-map tile.
        /// </summary>
        private const long MaximumFeatureMapBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Lookup tables occupy the last 2 KB of sharedBuffer, as eight 256-byte slots.
        /// </summary>
        private const int LutAreaBytes = 2 * 1024;
        private const int LutSlotBytes = 256;

        /// <summary>
        /// Filled by SetRegister and SetPayloadRegister, read by the operations, and replaced on
        /// every NPU reset.
        /// </summary>
        private U55CommandRegisterState commandRegisters = new U55CommandRegisterState();
        private IValueRegisterField lockValue;

        #region State

        /// <summary>
        /// Sized by SetConfig. Written by internal DMA and read by LookupActivationTable.
        /// </summary>
        private byte[] sharedBuffer;
        [Transient]
        private List<WeightCacheEntry> weightCache;
        [Transient]
        private long weightCacheBytes;
        /// <summary>
        /// Indexed by output channel. Filled per operation by TryUpdateBiasScaleShiftStream.
        /// </summary>
        private List<long> biasStream;
        private List<long> scaleStream;
        private List<int> shiftStream;
        /// <summary>
        /// Decoded weight tensor of the current convolution. It may be the same array held by a
        /// cache entry.
        /// </summary>
        private int[] weights;

        private const long WeightCacheByteLimit = 128 * 1024 * 1024;
        private const int WeightCacheEntryLimit = 64;

        /// <summary>
        /// 24 or 48, the value reported by the Config register and used in the shared-buffer
        /// checks.
        /// </summary>
        private uint SharedBufferSizeInKilobytes => (uint)(sharedBuffer.Length / 1024);

        #endregion

        /// <summary>
        /// Command-register fields that exist only on this NPU, kept beside the shared ones the
        /// base reads.
        /// </summary>
        private class U55CommandRegisterState : SharedCommandRegisterState
        {
            public ushort IfmIbEnd;
            public ushort ParallelMode;
            public ushort AbStart;
            public ushort Ifm2Scalar;
            public ushort Ifm2IbStart;
            public uint OpaScale;
            public byte OpaScaleShift;
            public uint OpbScale;
            public ulong Dma0Skip0;
            public ulong Dma0Skip1;
            public ulong Scale1Base;
            public uint Scale1Length;
        }

        /// <summary>
        /// A feature map split into up to four tiles. Width0, Height0 and Height1 set the split.
        /// Each used tile has the bus address of its buffer's first byte and the tensor offset of
        /// that byte, zero or negative. Unused tiles keep null buffers.
        /// </summary>
        private class FeatureMapTiles
        {
            public FeatureMap Map;
            public long Width;
            public long Height;
            public long Depth;
            public long Width0;
            public long Height0;
            public long Height1;
            public readonly ulong[] Addresses = new ulong[4];
            public readonly long[] BufferOffsets = new long[4];
            public readonly byte[][] Buffers = new byte[4][];

            public (int Tile2x2, long TileRow, long TileColumn) GetTileCoordinates(long row, long column)
            {
                return SelectTile2x2(row, column, Width0, Height0, Height1);
            }
        }

        /// <summary>
        /// Record struct with value equality, so the != in TryGetCachedWeights compares every
        /// field.
        /// </summary>
        private readonly record struct WeightCacheKey(
            ulong Address,
            uint Length,
            bool IsDepthwise,
            ushort KernelHeightM1,
            ushort KernelWidthM1,
            ushort KernelStride,
            ushort InputDepthM1,
            ushort InputPrecision,
            ushort OutputDepthM1,
            ushort OutputBlockDepthM1);

        private sealed class WeightCacheEntry
        {
            public readonly WeightCacheKey Key;
            public readonly byte[] Encoded;
            public readonly int[] Tensor;

            public WeightCacheEntry(WeightCacheKey key, byte[] encoded, int[] tensor)
            {
                Key = key;
                Encoded = encoded;
                Tensor = tensor;
            }

            /// <summary>
            /// Counts encoded bytes plus 4 bytes per tensor element. Example: 1000 encoded bytes
            /// and 2304 weights give 10216.
            /// </summary>
            public long Size => Encoded.Length + Tensor.Length * (long)sizeof(int);
        }

        #region Enums

        /// <summary>
        /// Values are the 10-bit CMD0 opcodes. From 0x100 upward they only set registers, and below
        /// that they are operations.
        /// </summary>
        private enum CommandOpcode : ushort
        {
            OpStop = 0x000,
            OpIrq = 0x001,
            OpConv = 0x002,
            OpDepthwise = 0x003,
            OpPool = 0x005,
            OpElementwise = 0x006,
            OpDmaStart = 0x010,
            OpDmaWait = 0x011,
            OpKernelWait = 0x012,
            OpPmuMask = 0x013,
            SetIfmPadTop = 0x100,
            SetIfmPadLeft = 0x101,
            SetIfmPadRight = 0x102,
            SetIfmPadBottom = 0x103,
            SetIfmDepthM1 = 0x104,
            SetIfmPrecision = 0x105,
            SetIfmUpscale = 0x107,
            SetIfmZeroPoint = 0x109,
            SetIfmWidth0M1 = 0x10A,
            SetIfmHeight0M1 = 0x10B,
            SetIfmHeight1M1 = 0x10C,
            SetIfmIbEnd = 0x10D,
            SetIfmRegion = 0x10F,
            SetOfmWidthM1 = 0x111,
            SetOfmHeightM1 = 0x112,
            SetOfmDepthM1 = 0x113,
            SetOfmPrecision = 0x114,
            SetOfmBlkWidthM1 = 0x115,
            SetOfmBlkHeightM1 = 0x116,
            SetOfmBlkDepthM1 = 0x117,
            SetOfmZeroPoint = 0x118,
            SetOfmWidth0M1 = 0x11A,
            SetOfmHeight0M1 = 0x11B,
            SetOfmHeight1M1 = 0x11C,
            SetOfmRegion = 0x11F,
            SetKernelWidthM1 = 0x120,
            SetKernelHeightM1 = 0x121,
            SetKernelStride = 0x122,
            SetParallelMode = 0x123,
            SetAccFormat = 0x124,
            SetActivation = 0x125,
            SetActivationMin = 0x126,
            SetActivationMax = 0x127,
            SetWeightRegion = 0x128,
            SetScaleRegion = 0x129,
            SetAbStart = 0x12D,
            SetBlockdep = 0x12F,
            SetDma0SrcRegion = 0x130,
            SetDma0DstRegion = 0x131,
            SetIfm2Broadcast = 0x180,
            SetIfm2Scalar = 0x181,
            SetIfm2Precision = 0x185,
            SetIfm2ZeroPoint = 0x189,
            SetIfm2Width0M1 = 0x18A,
            SetIfm2Height0M1 = 0x18B,
            SetIfm2Height1M1 = 0x18C,
            SetIfm2IbStart = 0x18D,
            SetIfm2Region = 0x18F
        }

        /// <summary>
        /// Opcodes of two-word CMD1 commands, whose second word is the payload.
        /// </summary>
        private enum PayloadCommandOpcode : ushort
        {
            SetIfmBase0 = 0x000,
            SetIfmBase1 = 0x001,
            SetIfmBase2 = 0x002,
            SetIfmBase3 = 0x003,
            SetIfmStrideX = 0x004,
            SetIfmStrideY = 0x005,
            SetIfmStrideC = 0x006,
            SetOfmBase0 = 0x010,
            SetOfmBase1 = 0x011,
            SetOfmBase2 = 0x012,
            SetOfmBase3 = 0x013,
            SetOfmStrideX = 0x014,
            SetOfmStrideY = 0x015,
            SetOfmStrideC = 0x016,
            SetWeightBase = 0x020,
            SetWeightLength = 0x021,
            SetScaleBase = 0x022,
            SetScaleLength = 0x023,
            SetOfmScale = 0x024,
            SetOpaScale = 0x025,
            SetOpbScale = 0x026,
            SetDma0Src = 0x030,
            SetDma0Dst = 0x031,
            SetDma0Len = 0x032,
            SetDma0Skip0 = 0x033,
            SetDma0Skip1 = 0x034,
            SetIfm2Base0 = 0x080,
            SetIfm2Base1 = 0x081,
            SetIfm2Base2 = 0x082,
            SetIfm2Base3 = 0x083,
            SetIfm2StrideX = 0x084,
            SetIfm2StrideY = 0x085,
            SetIfm2StrideC = 0x086,
            SetWeight1Base = 0x090,
            SetWeight1Length = 0x091,
            SetScale1Base = 0x092,
            SetScale1Length = 0x093
        }

        /// <summary>
        /// Byte offsets in the 0x1000 register window.
        /// </summary>
        private enum Registers : long
        {
            Id = 0x0,
            Status = 0x4,
            Command = 0x8,
            Reset = 0xC,
            QueueBase0 = 0x10,
            QueueBase1 = 0x14,
            QueueRead = 0x18,
            QueueConfig = 0x1C,
            QueueSize = 0x20,
            Protection = 0x24,
            Config = 0x28,
            Lock = 0x2C,
            RegionConfig = 0x3C,
            AxiLimit0 = 0x40,
            AxiLimit1 = 0x44,
            AxiLimit2 = 0x48,
            AxiLimit3 = 0x4C,
            BasePointer0 = 0x80,
            BasePointer1 = 0x84,
            BasePointer2 = 0x88,
            BasePointer3 = 0x8C,
            BasePointer4 = 0x90,
            BasePointer5 = 0x94,
            BasePointer6 = 0x98,
            BasePointer7 = 0x9c,
            BasePointer8 = 0xa0,
            BasePointer9 = 0xa4,
            BasePointer10 = 0xa8,
            BasePointer11 = 0xaC,
            BasePointer12 = 0xb0,
            BasePointer13 = 0xb4,
            BasePointer14 = 0xb8,
            BasePointer15 = 0xbc,
            PeripheralId4 = 0xFD0,
            PeripheralId5 = 0xFD4,
            PeripheralId6 = 0xFD8,
            PeripheralId7 = 0xFDC,
            PeripheralId0 = 0xFE0,
            PeripheralId1 = 0xFE4,
            PeripheralId2 = 0xFE8,
            PeripheralId3 = 0xFEC,
            ComponentId0 = 0xFF0,
            ComponentId1 = 0xFF4,
            ComponentId2 = 0xFF8,
            ComponentId3 = 0xFFC
        }

        /// <summary>
        /// Numbered to match the OP_POOL parameter values 0 to 2.
        /// </summary>
        private enum PoolMode
        {
            Max,
            Average,
            ReduceSum
        }

        /// <summary>
        /// Member order matters, because ExecuteElementwise casts the parameter 0 to 9 directly to
        /// this enum.
        /// </summary>
        private enum ElementwiseMode
        {
            Mul,
            Add,
            Sub,
            Min,
            Max,
            LeakyRelu,
            Abs,
            Clz,
            Shr,
            Shl
        }

        /// <summary>
        /// Reserved marks an unsupported function code during decoding and is never stored in a
        /// prepared activation.
        /// </summary>
        private enum ActivationKind
        {
            None,
            Tanh,
            Sigmoid,
            Lut,
            Reserved
        }

        /// <summary>
        /// Everything ActivationStage needs per value, decoded once per operation by
        /// TryPrepareActivation. The table fields are set only for lookup-table activations.
        /// </summary>
        private struct FusedActivation
        {
            public ActivationKind Function;
            public int InputByteLength;
            public bool InputSigned;
            public long OutputZeroPoint;
            public long ClipMinimum;
            public long ClipMaximum;
            public long OutputMinimum;
            public long OutputMaximum;
            public long LookupMinimum;
            public long LookupMaximum;
            public int TableOffset;
            public int EntryByteLength;
            public int EntryCount;
            public bool SignedEntries;
            public bool PreserveInterpolation;
        }

        /// <summary>
        /// None passes values through. Normal applies bias and scale. AveragePool divides by the
        /// tap count. ShiftOnly shifts without multiplying.
        /// </summary>
        private enum RescaleMode
        {
            None,
            Normal,
            AveragePool,
            ShiftOnly
        }

        #endregion
    }
}
