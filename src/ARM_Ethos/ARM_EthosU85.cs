/*
 * Models a neural processing unit's register window and runs its command stream. Writing the run
 * bit in the command register calls ExecuteCommandStream, which copies the queue from system
 * memory and decodes one-word CMD0 and two-word CMD1 commands. SET commands store raw parameters
 * into the shared commandRegisters object. Operation commands (elementwise, resize, DMA, branch,
 * stop, IRQ) read those stored parameters, validate them, then walk their output elements or
 * transfers through the system bus. QREAD tracks the command in progress, STOP and branches move
 * it, and reset replaces the register state and clears the lookup table that DMA can fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;

using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.DMA;
using Pelvito.Renode.Utilities;

namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    // ARM Ethos-U85 register interface and command stream v1 execution model.
    // Unsupported encodings fail visibly rather than being silently ignored.
    public class ARM_EthosU85 : ARM_EthosBase
    {
        /// <summary>
        /// Passes the MAC count to the base class. SetConfig rejects any count without an entry in
        /// Configs, so only 128, 256, 512, 1024 and 2048 are usable.
        /// </summary>
        public ARM_EthosU85(IMachine machine, int macsPerCycle = 256) : base(machine, macsPerCycle)
        {

        }

        /// <summary>
        /// Register window size in bytes; 0x2000 covers the highest defined offset, ComponentId3 at
        /// 0xFFC.
        /// </summary>
        public override long Size => 0x2000;

        protected override void SetConfig()
        {
            // Selects the configuration whose fields the Config register reports. When
            // macsPerCycle is not a Configs key, configs stays unset and construction fails with
            // the exception below.
            if(!Configs.TryGetValue(macsPerCycle, out configs))
            {
                throw new ConstructionException("Ethos-U85 supports 128, 256, 512, 1024, or 2048 MACs per cycle");
            }
        }

        protected override void QueueUpdated()
        {
            base.QueueUpdated();
            // After the base handling of a QBASE or QSIZE write, an idle device drops any pending
            // resume. The next run then starts at offset 0 of the new queue instead of continuing
            // after an earlier STOP.
            if(!isRunning.Value)
            {
                resumeAfterStop = false;
            }
        }

        protected override void ResetNPU()
        {
            base.ResetNPU();
            // The lookup table is written only by DMA transfers whose destination selects it;
            // clearing it here means its contents do not survive a reset.
            Array.Clear(lookupTable);
            // A fresh object discards every parameter set by earlier SET commands, so later
            // operations see default field values.
            commandRegisters = new U85CommandRegisterState();
            // Without this, a run after reset could continue from a stale QREAD left by a STOP
            // before the reset.
            resumeAfterStop = false;
        }

        /// <summary>
        /// Overrides the base-class switch that controls whether a command parse error also raises
        /// the interrupt.
        /// </summary>
        protected override bool RaisesIrqOnParseError => true;

        /// <summary>
        /// Overrides the base-class switch for 8-byte activation types; ExecuteResize has a path
        /// for 8-byte OFM elements that skips the activation stage.
        /// </summary>
        protected override bool Supports64BitActivations => true;

        /// <summary>
        /// Hands the base class the same object this class writes. Because ResetNPU swaps
        /// commandRegisters for a new instance, the property must be read each time rather than
        /// cached.
        /// </summary>
        protected override SharedCommandRegisterState CommonRegisters => commandRegisters;

        /// <summary>
        /// Stores the raw 16-bit parameter of a CMD0 SET command into its field without decoding
        /// it; the operation that later reads the field does the decoding. Any opcode at or above
        /// 0x100 without a case here, such as 0x106, returns false, and ExecuteCommandStream turns
        /// that into a parse error.
        /// </summary>
        private bool SetRegister(CommandOpcode opcode, ushort parameter)
        {
            switch(opcode)
            {
                case CommandOpcode.SetIfmPadTop: commandRegisters.IfmPadTop = parameter; break;
                case CommandOpcode.SetIfmPadLeft: commandRegisters.IfmPadLeft = parameter; break;
                case CommandOpcode.SetIfmPadRight: commandRegisters.IfmPadRight = parameter; break;
                case CommandOpcode.SetIfmPadBottom: commandRegisters.IfmPadBottom = parameter; break;
                case CommandOpcode.SetIfmDepthM1: commandRegisters.IfmDepthM1 = parameter; break;
                case CommandOpcode.SetIfmPrecision: commandRegisters.IfmPrecision = parameter; break;
                case CommandOpcode.SetIfmUpscale: commandRegisters.IfmUpscale = parameter; break;
                case CommandOpcode.SetIfmBroadcast: commandRegisters.IfmBroadcast = parameter; break;
                case CommandOpcode.SetIfmZeroPoint: commandRegisters.IfmZeroPoint = parameter; break;
                case CommandOpcode.SetIfmWidth0M1: commandRegisters.IfmWidth0M1 = parameter; break;
                case CommandOpcode.SetIfmHeight0M1: commandRegisters.IfmHeight0M1 = parameter; break;
                case CommandOpcode.SetIfmHeight1M1: commandRegisters.IfmHeight1M1 = parameter; break;
                case CommandOpcode.SetIfmRegion: commandRegisters.IfmRegion = parameter; break;
                case CommandOpcode.SetOfmWidthM1: commandRegisters.OfmWidthM1 = parameter; break;
                case CommandOpcode.SetOfmHeightM1: commandRegisters.OfmHeightM1 = parameter; break;
                case CommandOpcode.SetOfmDepthM1: commandRegisters.OfmDepthM1 = parameter; break;
                case CommandOpcode.SetOfmPrecision: commandRegisters.OfmPrecision = parameter; break;
                case CommandOpcode.SetOfmBlkWidthM1: commandRegisters.OfmBlkWidthM1 = parameter; break;
                case CommandOpcode.SetOfmBlkHeightM1: commandRegisters.OfmBlkHeightM1 = parameter; break;
                case CommandOpcode.SetOfmBlkDepthM1: commandRegisters.OfmBlkDepthM1 = parameter; break;
                case CommandOpcode.SetOfmZeroPoint: commandRegisters.OfmZeroPoint = parameter; break;
                case CommandOpcode.SetOfmWidth0M1: commandRegisters.OfmWidth0M1 = parameter; break;
                case CommandOpcode.SetOfmHeight0M1: commandRegisters.OfmHeight0M1 = parameter; break;
                case CommandOpcode.SetOfmHeight1M1: commandRegisters.OfmHeight1M1 = parameter; break;
                case CommandOpcode.SetOfmRegion: commandRegisters.OfmRegion = parameter; break;
                case CommandOpcode.SetKernelWidthM1: commandRegisters.KernelWidthM1 = parameter; break;
                case CommandOpcode.SetKernelHeightM1: commandRegisters.KernelHeightM1 = parameter; break;
                case CommandOpcode.SetKernelStride: commandRegisters.KernelStride = parameter; break;
                case CommandOpcode.SetAccFormat: commandRegisters.AccFormat = parameter; break;
                case CommandOpcode.SetActivation: commandRegisters.Activation = parameter; break;
                case CommandOpcode.SetActivationMin: commandRegisters.ActivationMin = parameter; break;
                case CommandOpcode.SetActivationMax: commandRegisters.ActivationMax = parameter; break;
                case CommandOpcode.SetWeightRegion: commandRegisters.WeightRegion = parameter; break;
                case CommandOpcode.SetScaleRegion: commandRegisters.ScaleRegion = parameter; break;
                case CommandOpcode.SetResizeXScaleNM1: commandRegisters.ResizeXScaleNM1 = parameter; break;
                case CommandOpcode.SetResizeYScaleNM1: commandRegisters.ResizeYScaleNM1 = parameter; break;
                case CommandOpcode.SetResizeXOffset: commandRegisters.ResizeXOffset = parameter; break;
                case CommandOpcode.SetResizeYOffset: commandRegisters.ResizeYOffset = parameter; break;
                case CommandOpcode.SetWeightFormat: commandRegisters.WeightFormat = parameter; break;
                case CommandOpcode.SetBlockdep: commandRegisters.Blockdep = parameter; break;
                case CommandOpcode.SetDma0SrcRegion: commandRegisters.Dma0SrcRegion = parameter; break;
                case CommandOpcode.SetDma0DstRegion: commandRegisters.Dma0DstRegion = parameter; break;
                case CommandOpcode.SetDma0Size0: commandRegisters.Dma0Size0 = parameter; break;
                case CommandOpcode.SetDma0Size1: commandRegisters.Dma0Size1 = parameter; break;
                case CommandOpcode.SetDma0IdxRegion: commandRegisters.Dma0IdxRegion = parameter; break;
                case CommandOpcode.SetIfm2Broadcast: commandRegisters.Ifm2Broadcast = parameter; break;
                case CommandOpcode.SetIfm2Precision: commandRegisters.Ifm2Precision = parameter; break;
                case CommandOpcode.SetIfm2ZeroPoint: commandRegisters.Ifm2ZeroPoint = parameter; break;
                case CommandOpcode.SetIfm2Width0M1: commandRegisters.Ifm2Width0M1 = parameter; break;
                case CommandOpcode.SetIfm2Height0M1: commandRegisters.Ifm2Height0M1 = parameter; break;
                case CommandOpcode.SetIfm2Height1M1: commandRegisters.Ifm2Height1M1 = parameter; break;
                case CommandOpcode.SetIfm2Region: commandRegisters.Ifm2Region = parameter; break;
                default: return false;
            }

            // QREAD still points at this command here, because the command loop adds the command
            // length only at the start of the next iteration.
            this.DebugLog("{0} at +0x{1:X}: parameter 0x{2:X4}", opcode, queueReadOffset.Value, parameter);
            return true;
        }

        /// <summary>
        /// Handles CMD1 register setters. Base addresses and strides are built from both the 16-bit
        /// parameter and the 32-bit payload. Lengths take the payload as is. Scale and resize-step
        /// registers are split into bit fields. An opcode without a case returns false, so the
        /// caller reports a parse error.
        /// </summary>
        private bool SetPayloadRegister(PayloadCommandOpcode opcode, uint payload, ushort parameter)
        {
            switch(opcode)
            {
                // Base addresses go through ExtendAddress with the 40-bit AddressBits, while
                // strides use SignExtendAddress, so a negative stride can walk a feature map or
                // DMA block backwards.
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
                // Weight lengths keep the full payload and ignore the parameter.
                case PayloadCommandOpcode.SetWeightLength: commandRegisters.WeightLength = payload; break;
                case PayloadCommandOpcode.SetScaleBase: commandRegisters.ScaleBase = ExtendAddress(parameter, payload, AddressBits); break;
                // Only the low 20 bits of the payload are kept as the scale length.
                case PayloadCommandOpcode.SetScaleLength: commandRegisters.ScaleLength = payload & 0xFFFFF; break;
                // The payload holds a 31-bit multiplier. The parameter packs the shift in bits
                // 0-5, the double-round shift in bits 6-10 and a 3-bit rounding mode in bits
                // 13-15. For example, parameter 0x2050 gives shift 16, double round 1 and rounding
                // mode 1.
                case PayloadCommandOpcode.SetOfmScale:
                    commandRegisters.OfmScale = payload & 0x7FFFFFFF;
                    commandRegisters.OfmScaleShift = (byte)(parameter & 0x3F);
                    commandRegisters.OfmScaleDoubleRound = (byte)((parameter >> 6) & 0x1F);
                    commandRegisters.OfmScaleRoundMode = (byte)((parameter >> 13) & 0x07);
                    break;
                // Same layout as the OFM scale, except that the rounding mode is a single bit.
                // ScaleInput reads that bit as natural rounding when 0 and truncate-to-lower when
                // 1.
                case PayloadCommandOpcode.SetIfmScale:
                    commandRegisters.IfmScale = payload & 0x7FFFFFFF;
                    commandRegisters.IfmScaleShift = (byte)(parameter & 0x3F);
                    commandRegisters.IfmScaleDoubleRound = (byte)((parameter >> 6) & 0x1F);
                    commandRegisters.IfmScaleRoundMode = (byte)((parameter >> 13) & 0x01);
                    break;
                case PayloadCommandOpcode.SetIfm2Scale:
                    commandRegisters.Ifm2Scale = payload & 0x7FFFFFFF;
                    commandRegisters.Ifm2ScaleShift = (byte)(parameter & 0x3F);
                    commandRegisters.Ifm2ScaleDoubleRound = (byte)((parameter >> 6) & 0x1F);
                    commandRegisters.Ifm2ScaleRoundMode = (byte)((parameter >> 13) & 0x01);
                    break;
                // The payload is reinterpreted as a signed 32-bit value, so 0xFFFFFFFF becomes -1.
                // Elementwise operands with scalar broadcast use this value directly, with no zero
                // point removed.
                case PayloadCommandOpcode.SetOpScalar: commandRegisters.OpScalar = unchecked((int)payload); break;
                case PayloadCommandOpcode.SetDma0Src: commandRegisters.Dma0Src = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0Dst: commandRegisters.Dma0Dst = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0Len: commandRegisters.Dma0Len = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0SrcStride0: commandRegisters.Dma0SrcStride0 = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0SrcStride1: commandRegisters.Dma0SrcStride1 = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0DstStride0: commandRegisters.Dma0DstStride0 = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0DstStride1: commandRegisters.Dma0DstStride1 = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetDma0Idx: commandRegisters.Dma0Idx = ExtendAddress(parameter, payload, AddressBits); break;
                // The index ceiling keeps 31 bits; ExecuteDmaStart skips the copy for any fetched
                // index above it.
                case PayloadCommandOpcode.SetDma0IdxMax: commandRegisters.Dma0IdxMax = payload & 0x7FFFFFFF; break;
                case PayloadCommandOpcode.SetDma0IdxSkip1: commandRegisters.Dma0IdxSkip1 = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2Base0: commandRegisters.Ifm2Base0 = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2Base1: commandRegisters.Ifm2Base1 = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2Base2: commandRegisters.Ifm2Base2 = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2Base3: commandRegisters.Ifm2Base3 = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2StrideX: commandRegisters.Ifm2StrideX = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2StrideY: commandRegisters.Ifm2StrideY = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetIfm2StrideC: commandRegisters.Ifm2StrideC = SignExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetWeight1Base: commandRegisters.Weight1Base = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetWeight1Length: commandRegisters.Weight1Length = payload; break;
                case PayloadCommandOpcode.SetWeight2Base: commandRegisters.Weight2Base = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetWeight2Length: commandRegisters.Weight2Length = payload; break;
                case PayloadCommandOpcode.SetWeight3Base: commandRegisters.Weight3Base = ExtendAddress(parameter, payload, AddressBits); break;
                case PayloadCommandOpcode.SetWeight3Length: commandRegisters.Weight3Length = payload; break;
                // Integer steps come from the parameter: one-step in bits 0-3 and block-step in
                // bits 4-14. Modulo steps come from the payload: one-step in bits 0-10 and
                // block-step in bits 16-26. ExecuteResize reads only the one-step values.
                case PayloadCommandOpcode.SetResizeXStep:
                    commandRegisters.ResizeXOneStepInt = (byte)(parameter & 0x0F);
                    commandRegisters.ResizeXBlockStepInt = (ushort)((parameter >> 4) & 0x7FF);
                    commandRegisters.ResizeXOneStepMod = (ushort)(payload & 0x7FF);
                    commandRegisters.ResizeXBlockStepMod = (ushort)((payload >> 16) & 0x7FF);
                    break;
                case PayloadCommandOpcode.SetResizeYStep:
                    commandRegisters.ResizeYOneStepInt = (byte)(parameter & 0x0F);
                    commandRegisters.ResizeYBlockStepInt = (ushort)((parameter >> 4) & 0x7FF);
                    commandRegisters.ResizeYOneStepMod = (ushort)(payload & 0x7FF);
                    commandRegisters.ResizeYBlockStepMod = (ushort)((payload >> 16) & 0x7FF);
                    break;
                default: return false;
            }

            this.DebugLog("{0} at +0x{1:X}: parameter 0x{2:X4}, payload 0x{3:X8}",
                opcode, queueReadOffset.Value, parameter, payload);
            return true;
        }

        /// <summary>
        /// Runs the entire command stream synchronously inside the register write that requested
        /// it. By the time that write returns, the stream has stopped, faulted or reached its end.
        /// A request is dropped while running or while a parse error, bus error or branch fault
        /// flag is set.
        /// </summary>
        private void ExecuteCommandStream()
        {
            if(isRunning.Value)
            {
                this.WarningLog("Ignoring command submission while running");
                return;
            }
            if(commandParseError.Value || busStatus.Value || branchFault.Value)
            {
                this.WarningLog("Ignoring command submission while the NPU is in an error state");
                return;
            }
            // A stopped command stream continues from the address following NPU_OP_STOP.
            if(!resumeAfterStop)
            {
                queueReadOffset.Value = 0;
            }
            resumeAfterStop = false;
            // The device is marked running before QBASE and QSIZE are checked, so failures on them
            // go through ParseError from the same state as errors found mid-stream.
            isRunning.Value = true;

            // Commands are 32-bit words, so a QBASE with either of its two low bits set fails
            // before any memory is read.
            if((QueueBaseAddress & 3) != 0)
            {
                ParseError("QBASE is not four-byte aligned");
                return;
            }
            // QSIZE is a byte count that must be a multiple of four and at most 16 MiB. For
            // example, 0x1002 fails the alignment test and 0x1000004 fails the size test.
            if(queueSize.Value > 16 * 1024 * 1024 || (queueSize.Value & 3) != 0)
            {
                this.WarningLog("QSIZE 0x{0:X} is outside the TRM range", queueSize.Value);
                ParseError("Invalid QSIZE");
                return;
            }
            // The queue is copied once. Writes to the queue memory during this run, including DMA
            // into it, are not seen until the next submission.
            var queue = sysbus.ReadBytes(QueueBaseAddress, (int)queueSize.Value);
            // lastAdvance holds the length of the previous command and is added at the top of each
            // iteration. This keeps QREAD on the command being executed, and a taken branch can
            // set it to zero so the branch target is decoded next.
            uint lastAdvance = 0;
            ulong executedCommands = 0;
            while(queueReadOffset.Value < (ulong)queue.Length)
            {
                // Caps one run at ten million decoded commands, so a branch cycle with no exit
                // ends in a parse error instead of stalling the simulation.
                if(++executedCommands > MaximumExecutedCommands)
                {
                    ParseError("Command limit exceeded, possibly an endless branch loop");
                    return;
                }
                queueReadOffset.Value += lastAdvance;
                // After the last command the advance lands exactly on the queue end; the
                // truncation check below keeps the offset from passing it, so this equality is the
                // normal way the loop ends.
                if((long)queueReadOffset.Value == queue.Length)
                {
                    break;
                }
                var command = BitConverter.ToUInt32(queue.AsSpan((int)queueReadOffset.Value, 4));
                // Bits 10-15 select the form: 0 is a one-word CMD0 and 0x10 is a two-word CMD1
                // followed by a payload word. For example, word 0x00030105 is CMD0 opcode 0x105
                // (IFM precision) with parameter 3, and 0x00004100 begins a CMD1 branch.
                var encoding = BitHelper.GetValue(command, 10, 6);
                if(encoding != 0x00 && encoding != 0x10)
                {
                    ParseError($"Invalid command encoding: 0x{encoding:X}");
                    return;
                }
                var isCmd0 = encoding == 0x00;
                var encodedLength = isCmd0 ? 4u : 8u;
                // A CMD1 whose payload word would lie past QSIZE is rejected before that word is
                // read. A CMD0 always fits, because QSIZE and the offset are both multiples of
                // four.
                if(queueReadOffset.Value + encodedLength > (ulong)queue.Length)
                {
                    ParseError("Truncated CMD1 payload");
                    return;
                }
                lastAdvance = encodedLength;
                // For both forms the opcode is the low 10 bits and the parameter is the high 16
                // bits.
                var rawOpcode = BitHelper.GetValue(command, 0, 10);
                var parameter = (ushort)BitHelper.GetValue(command, 16, 16);
                if(isCmd0)
                {
                    this.NoisyLog("U85 CMD0 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}", queueReadOffset.Value, rawOpcode, parameter);
                    // CMD0 opcodes from 0x100 upward only set registers and never start an
                    // operation.
                    if(rawOpcode >= 0x100)
                    {
                        if(!SetRegister((CommandOpcode)rawOpcode, parameter))
                        {
                            ParseError($"Unknown CMD0 SET opcode +0x{rawOpcode:X}");
                            return;
                        }
                        continue;
                    }
                    switch((CommandOpcode)rawOpcode)
                    {
                        // DMA wait, kernel wait and PMU mask are accepted and have no effect in
                        // this model.
                        case CommandOpcode.OpDmaWait:
                            continue;
                        case CommandOpcode.OpKernelWait:
                            continue;
                        case CommandOpcode.OpPmuMask:
                            continue;
                        // STOP moves past itself before returning, because the loop's deferred
                        // advance will not run. QREAD then points at the following command.
                        // cmd_end_reached is set only when that is the queue end, and
                        // resumeAfterStop makes the next submission continue from there.
                        case CommandOpcode.OpStop:
                            queueReadOffset.Value += encodedLength;
                            commandEndReached.Value = (long)queueReadOffset.Value == queue.Length;
                            resumeAfterStop = true;
                            StopAndRaiseIrq(parameter);
                            return;
                        // IRQ ORs its parameter into irq_history_mask and raises the interrupt
                        // without stopping the stream. The host clears history bits through
                        // clear_irq_history.
                        case CommandOpcode.OpIrq:
                            irqHistoryMask.Value |= parameter;
                            irqRaised.Value = true;
                            UpdateInterrupts();
                            continue;
                        // Operation handlers log their own specific reason and return false; the
                        // stream then adds a generic parse error and is abandoned.
                        case CommandOpcode.OpElementwise:
                            if(!ExecuteElementwise(parameter))
                            {
                                ParseError("Elementwise operation failed");
                                return;
                            }
                            continue;
                        case CommandOpcode.OpDmaStart:
                            if(!ExecuteDmaStart())
                            {
                                ParseError("DMA_START operation failed");
                                return;
                            }
                            continue;
                        case CommandOpcode.OpResize:
                            if(!ExecuteResize(parameter))
                            {
                                ParseError("Resize operation failed");
                                return;
                            }
                            continue;
                        // Convolution, depthwise and pooling operations are not implemented and raise a parse error.
                        case CommandOpcode.OpPool:
                        case CommandOpcode.OpConv:
                        case CommandOpcode.OpDepthwise:
                            ParseError($"opcode +0x{rawOpcode:X} is not implemented");
                            return;
                        default:
                            ParseError($"Unknown CMD0 opcode +0x{rawOpcode:X}");
                            return;
                    }
                }
                // Only CMD1 commands reach this point, since every CMD0 path either continues or
                // returns; the payload is the word after the command word.
                var payload = BitConverter.ToUInt32(queue.AsSpan((int)queueReadOffset.Value + 4, 4));
                this.NoisyLog("U85 CMD1 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}, payload=0x{3:X8}",
                    queueReadOffset.Value, rawOpcode, parameter, payload);
                // OpBranch is 0x100 in the CMD1 opcode space and is handled here rather than in
                // SetPayloadRegister.
                if(rawOpcode == (uint)PayloadCommandOpcode.OpBranch)
                {
                    // On failure, ExecuteBranch has already reported a parse error or a branch
                    // fault, so the stream simply ends.
                    if(!ExecuteBranch(parameter, payload, out var taken))
                    {
                        return;
                    }
                    // A taken branch has already written its target into QREAD. Zeroing the
                    // pending advance makes the next iteration decode the target instead of target
                    // + 8.
                    if(taken)
                    {
                        lastAdvance = 0;
                    }
                }
                else if(!SetPayloadRegister((PayloadCommandOpcode)rawOpcode, payload, parameter))
                {
                    ParseError($"Unknown CMD1 opcode +0x{rawOpcode:X}");
                    return;
                }
            }
            // Running off the end of the queue counts as command end and stops with interrupt
            // parameter 0.
            commandEndReached.Value = true;
            StopAndRaiseIrq(0);
        }

        /// <summary>
        /// Branch targets are byte offsets from the queue start, not bus addresses. Bit 0 of the
        /// parameter makes the branch conditional on the flag that WriteOfmValue sets from a
        /// single-element elementwise or resize result. The range check comes before the condition
        /// test, so a bad target faults even when the branch would not be taken.
        /// </summary>
        private bool ExecuteBranch(ushort parameter, uint branchTarget, out bool taken)
        {
            taken = false;
            var conditional = (parameter & 1) != 0;

            // A misaligned target is a parse error rather than a branch fault.
            if((branchTarget & 3) != 0)
            {
                ParseError($"Branch target 0x{branchTarget:X} is not four-byte aligned");
                return false;
            }
            // With QSIZE 0x100, a target of 0x100 is already outside the queue. This path reports
            // a branch fault through status bit 9 and stops, instead of reporting a parse error.
            if(branchTarget >= queueSize.Value)
            {
                // Out-of-bounds branch targets stop the NPU and signal the host.
                branchFault.Value = true;
                this.ErrorLog("U85 branch fault at +0x{0:X}: target 0x{1:X} is not below QSIZE 0x{2:X}", queueReadOffset.Value, branchTarget, queueSize.Value);
                StopAndRaiseIrq(0);
                return false;
            }
            // An unconditional branch always jumps; a conditional one jumps only when the last
            // single-element result had bit 0 set.
            if(!conditional || conditionResultFlag.Value)
            {
                queueReadOffset.Value = branchTarget;
                taken = true;
            }
            return true;
        }

        /// <summary>
        /// Copies one block of Dma0Len bytes per iteration over up to two loop dimensions. Source
        /// and destination are region-relative addresses plus strides, optionally driven by
        /// per-iteration indices read from memory. All settings come from DMA registers set earlier
        /// in the stream.
        /// </summary>
        private bool ExecuteDmaStart()
        {
            // Linear (1 dim), strided (2 dims) and 3-dimensional DMA transfers are supported.
            var srcRegion = (int)BitHelper.GetValue(commandRegisters.Dma0SrcRegion, 0, 3);
            // Region registers hold the region number in bits 0-2, a lookup-table select in bit 8,
            // the stride mode in bits 9-10 (source only) and the index mode in bit 11.
            var srcOffLut = BitHelper.IsBitSet((uint)commandRegisters.Dma0SrcRegion, 8);
            var srcStrideMode = (DmaStride)BitHelper.GetValue(commandRegisters.Dma0SrcRegion, 9, 2);
            var srcIndexMode = BitHelper.IsBitSet((uint)commandRegisters.Dma0SrcRegion, 11);
            var dstRegion = (int)BitHelper.GetValue(commandRegisters.Dma0DstRegion, 0, 3);
            var dstLut = BitHelper.IsBitSet((uint)commandRegisters.Dma0DstRegion, 8);
            var dstIndexMode = BitHelper.IsBitSet((uint)commandRegisters.Dma0DstRegion, 11);
            var length = commandRegisters.Dma0Len;
            var srcDimension1 = commandRegisters.Dma0Size0;
            var srcDimension2 = commandRegisters.Dma0Size1;
            var srcAddress = commandRegisters.Dma0Src;
            var dstAddress = commandRegisters.Dma0Dst;
            var idxAddress = commandRegisters.Dma0Idx;
            var idxRegion = commandRegisters.Dma0IdxRegion;
            var idxMax = commandRegisters.Dma0IdxMax;
            var srcStride0 = commandRegisters.Dma0SrcStride0;
            var srcStride1 = commandRegisters.Dma0SrcStride1;
            var dstStride0 = commandRegisters.Dma0DstStride0;
            var dstStride1 = commandRegisters.Dma0DstStride1;
            var idxSkip1 = commandRegisters.Dma0IdxSkip1;

            if(srcOffLut)
            {
                this.ErrorLog("Only external source region mode is supported");
                return false;
            }
            if(srcIndexMode && dstIndexMode)
            {
                this.ErrorLog("Source and destination index modes cannot be enabled simultaneously");
                return false;
            }
            // A destination with bit 8 set is redirected to the internal 2048-byte lookupTable.
            // GetDmaPlace recognises -1 as that marker, so the region bits are ignored.
            if(dstLut)
            {
                dstRegion = -1;
            }

            // The loops always run Size1 outer by Size0 inner iterations, so lower stride modes
            // force the unused counts to 1. One-dimensional mode gives a single copy and
            // two-dimensional mode gives Size0 copies. In three-dimensional mode a zero size
            // register gives no copies at all.
            switch(srcStrideMode)
            {
                case DmaStride.Dimensions1:
                    srcDimension1 = 1;
                    srcDimension2 = 1;
                    break;
                case DmaStride.Dimensions2:
                    srcDimension2 = 1;
                    break;
                case DmaStride.Reserved:
                    this.ErrorLog("Invalid {0} value: {1}", nameof(srcStrideMode), srcStrideMode);
                    return false;
            }

            // Delay system bus invalidation until the current tile ends
            // to avoid invalidating the translation caches being actively used.
            using(sysbus.EnterDelayedInvalidationContext())
            {
                // In two-dimensional mode with Size0 = 3 and SrcStride0 = 0x100, copies start at
                // src, src + 0x100 and src + 0x200, each Dma0Len bytes long.
                for(var dimension2 = 0UL; dimension2 < srcDimension2; ++dimension2)
                {
                    for(var dimension1 = 0UL; dimension1 < srcDimension1; ++dimension1)
                    {
                        var indexIsValid = true;
                        var srcIndex = dimension1;
                        var dstIndex = dimension1;
                        // Only one side can be indexed; the other side keeps the inner loop
                        // counter as its element index.
                        if(srcIndexMode || dstIndexMode)
                        {
                            // Each iteration fetches one 32-bit index value from the index buffer.
                            // An index outside 0..DMA0.IDX.MAX skips the copy.
                            if(!TryGetBufferAddress(idxRegion, idxAddress, out var indexBufferAddress, "DMA index read", 1))
                            {
                                return false;
                            }

                            // The index is read as a signed 32-bit value, so 0xFFFFFFFF becomes -1
                            // and is treated as out of range.
                            var index = (int)sysbus.ReadDoubleWord(indexBufferAddress);
                            // The index pointer advances even when the index turns out to be
                            // invalid, so later iterations stay aligned with the index buffer.
                            idxAddress += sizeof(uint);
                            if(index < 0 || (ulong)index > idxMax)
                            {
                                indexIsValid = false;
                            }
                            if(srcIndexMode)
                            {
                                srcIndex = (ulong)index;
                            }
                            else
                            {
                                dstIndex = (ulong)index;
                            }
                        }
                        if(indexIsValid)
                        {
                            // Strides are signed but added as ulong, and two's-complement
                            // wraparound makes a negative stride move the address backwards. The
                            // source may not be the lookup table, but the destination may.
                            var source = GetDmaPlace(srcRegion, srcAddress + (srcIndex * (ulong)srcStride0), "DMA source address", allowLut: false);
                            var destination = GetDmaPlace(dstRegion, dstAddress + (dstIndex * (ulong)dstStride0), "DMA destination address", allowLut: true);
                            if(source is null || destination is null)
                            {
                                return false;
                            }
                            // Each copy is issued as a byte-wide transfer of Dma0Len bytes.
                            var dmaRequest = new Request(source, destination, (int)length, TransferType.Byte, TransferType.Byte);
                            dmaEngine.IssueCopy(dmaRequest);
                        }
                    }
                    // At the end of each dimension 1 loop, add the appropriate stride.
                    srcAddress += (ulong)srcStride1;
                    dstAddress += (ulong)dstStride1;
                    // Idx skip moves the index pointer between outer iterations, in addition to
                    // the four-byte step already taken for each inner iteration.
                    if(srcIndexMode || dstIndexMode)
                    {
                        idxAddress += (ulong)idxSkip1;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves one DMA endpoint. Region -1 maps to the internal lookup table at the given byte
        /// offset, checked against its 2048 bytes. Any other region is resolved through
        /// TryGetBufferAddress. A null return makes ExecuteDmaStart abandon the transfer.
        /// </summary>
        private Place GetDmaPlace(int region, ulong offset, string description, bool allowLut)
        {
            if(region == -1)
            {
                if(!allowLut)
                {
                    this.ErrorLog("LUT access is not allowed for {0}", description);
                    return null;
                }
                if(offset >= (ulong)lookupTable.Length)
                {
                    this.ErrorLog("LUT access at {0} is out of bounds of {1} for {2}",
                        offset, lookupTable.Length, description);
                    return null;
                }
                return new Place(lookupTable, (int)offset);
            }
            return TryGetBufferAddress(region, offset, out var address, description, 1)
                ? new Place(address)
                : null;
        }

        /// <summary>
        /// Returns 0 on any axis whose bit is set in the broadcast mask, so every output position
        /// reads the single stored element along that axis. With mask 5 (height and channel), the
        /// element for row 7, column 3, channel 9 is read from row 0, column 3, channel 0.
        /// </summary>
        private static long BroadcastIndex(int broadcast, long value, int axis)
        {
            return (broadcast & axis) == 0 ? value : 0;
        }

        // Shift operations bypass the output scaling stage.
        private static bool ElementwiseUsesOutputScale(ElementwiseMode mode)
        {
            // Also decides whether OFM precision bit 8 (global scaling) must be set and whether
            // the output rounding fields are validated.
            return mode != ElementwiseMode.Shr &&
                mode != ElementwiseMode.Shl &&
                mode != ElementwiseMode.Lsr;
        }

        /// <summary>
        /// Runs one elementwise operation over the whole OFM stripe. It decodes the mode, validates
        /// broadcast, precision, layout, zero points and rounding, then for each element fetches
        /// operands and computes the result with input scaling where the mode uses it. Each result
        /// is then rescaled, offset by the output zero point, clamped and written. A failure
        /// returns false part way through, leaving earlier OFM elements already written.
        /// </summary>
        private bool ExecuteElementwise(ushort parameter)
        {
            if(!TryDecodeElementwiseMode(parameter, out var mode))
            {
                this.ErrorLog("Unsupported elementwise mode: {0}", parameter);
                return false;
            }

            // Unary modes read no IFM2 tensor and skip its checks, but LeakyRelu still uses the
            // IFM2 scale registers for negative inputs.
            var unaryMode = mode is ElementwiseMode.LeakyRelu or ElementwiseMode.Abs or ElementwiseMode.Clz or ElementwiseMode.Not;
            // Only the low four bits select broadcast. Codes 0-7 combine the height (1), width (2)
            // and channel (4) flags, 8 means scalar, and anything above is reserved. IFM2
            // broadcast is ignored for unary modes.
            var ifmBroadcast = commandRegisters.IfmBroadcast & 0x0F;
            var ifm2Broadcast = commandRegisters.Ifm2Broadcast & 0x0F;
            if(ifmBroadcast > 8 || (!unaryMode && ifm2Broadcast > 8))
            {
                this.ErrorLog("Reserved elementwise broadcast mode: IFM=0x{0:X}, IFM2=0x{1:X}",
                    commandRegisters.IfmBroadcast, commandRegisters.Ifm2Broadcast);
                return false;
            }
            var ifmScalar = ifmBroadcast == (int)BroadcastMode.Scalar;
            var ifm2Scalar = ifm2Broadcast == (int)BroadcastMode.Scalar;
            if(!unaryMode && ifmScalar && ifm2Scalar)
            {
                this.ErrorLog("Both elementwise inputs cannot use scalar broadcast");
                return false;
            }

            // The IFM2 zero point is checked only when IFM2 is a real tensor in a binary
            // operation, because a scalar operand is OpScalar taken with no zero point removed.
            var inputBroadcast = !(unaryMode || ifm2Scalar);
            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }
            if(upscale != IfmUpscaleMode.None)
            {
                this.ErrorLog("Elementwise operations do not support IFM upscale");
                return false;
            }
            if(!ValidateElementwiseConfiguration(mode, unaryMode, ifmScalar, ifm2Scalar))
            {
                return false;
            }
            if(!TryPrepareActivation(out var activation))
            {
                return false;
            }

            var (ofmWidth, ofmHeight, ofmDepth) = GetOfmStripeDimensions();
            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false);
            // The IFM2 zero point is validated against the IFM type, because
            // ValidateElementwiseConfiguration has already required both inputs to have the same
            // sign and width.
            if((!ifmScalar && !ValidateZeroPoint(FeatureMap.Ifm, ifmByteLength, ifmSigned)) ||
                (inputBroadcast && !ValidateZeroPoint(FeatureMap.Ifm2, ifmByteLength, ifmSigned)) ||
                !ValidateOutputZeroPoint(FeatureMap.Ofm, activation))
            {
                return false;
            }
            // Unsigned 16-bit multiply needs zero points of 0x8000. These map a stored 0x8000 to
            // 0, so the inputs span -32768..32767 before multiplying.
            if(mode == ElementwiseMode.Mul && ifmByteLength == 2 && !ifmSigned)
            {
                if(GetZeroPoint(FeatureMap.Ifm, null) != 0x8000 ||
                    GetZeroPoint(FeatureMap.Ifm2, null) != 0x8000)
                {
                    this.ErrorLog("Unsigned 16-bit multiply requires input zero points of 32768");
                    return false;
                }
            }
            if(!ValidateElementwiseRounding(mode, unaryMode, ifmByteLength, ifmSigned))
            {
                return false;
            }

            var opScalar = commandRegisters.OpScalar;
            this.DebugLog("Elementwise {0}: output={1}x{2}x{3}, precision={4}/{5}, ifm broadcast=0x{6:X}, ifm2 broadcast=0x{7:X}, scalar={8}, activation=0x{9:X}",
                mode, ofmWidth, ofmHeight, ofmDepth,
                commandRegisters.IfmPrecision, commandRegisters.OfmPrecision,
                ifmBroadcast, ifm2Broadcast, opScalar, commandRegisters.Activation);

            // Elements are visited by height, then width, then channel; the order only affects
            // which elements are already written when an error stops the loop.
            for(var height = 0L; height < ofmHeight; ++height)
            {
                for(var width = 0L; width < ofmWidth; ++width)
                {
                    for(var depth = 0L; depth < ofmDepth; ++depth)
                    {
                        if(!TryGetElementwiseOperand(FeatureMap.Ifm, ifmBroadcast, height, width, depth, opScalar, out var ifm))
                        {
                            return false;
                        }
                        long ifm2 = 0;
                        if(!unaryMode && !TryGetElementwiseOperand(FeatureMap.Ifm2, ifm2Broadcast, height, width, depth, opScalar, out ifm2))
                        {
                            return false;
                        }
                        // Global means multiply by OfmScale and then shift. The cases below
                        // override it with None for the three shifts and ShiftOnly for wide
                        // multiplies.
                        var rescaleMode = RescaleMode.Global;
                        long result, shifted;
                        switch(mode)
                        {
                        // Multiply uses the zero-point-adjusted operands without input scaling.
                        // For inputs wider than 16 bits, the product skips the OfmScale
                        // multiplication and stays at 64 bits instead of being truncated to 32.
                        case ElementwiseMode.Mul:
                            result = ifm * ifm2;
                            if(ifmByteLength != 1 && ifmByteLength != 2)
                            {
                                rescaleMode = RescaleMode.ShiftOnly;
                            }
                            break;
                        case ElementwiseMode.Add:
                            result = ScaleInput(FeatureMap.Ifm, ifm) + ScaleInput(FeatureMap.Ifm2, ifm2);
                            break;
                        case ElementwiseMode.Sub:
                            result = ScaleInput(FeatureMap.Ifm, ifm) - ScaleInput(FeatureMap.Ifm2, ifm2);
                            break;
                        case ElementwiseMode.Min:
                            result = Math.Min(ScaleInput(FeatureMap.Ifm, ifm), ScaleInput(FeatureMap.Ifm2, ifm2));
                            break;
                        case ElementwiseMode.Max:
                            result = Math.Max(ScaleInput(FeatureMap.Ifm, ifm), ScaleInput(FeatureMap.Ifm2, ifm2));
                            break;
                        // Non-negative inputs use the IFM scale and negative ones the IFM2 scale,
                        // so the IFM2 scale registers set the slope below zero while the IFM2
                        // tensor is never read.
                        case ElementwiseMode.LeakyRelu:
                            result = ifm >= 0 ?
                                ScaleInput(FeatureMap.Ifm, ifm) :
                                ScaleInput(FeatureMap.Ifm2, ifm);
                            break;
                        case ElementwiseMode.Abs:
                            // Absolute value of the scaled IFM; IFM2 is not read for this mode.
                            var abs = ScaleInput(FeatureMap.Ifm, ifm);
                            result = abs < 0 ? -abs : abs;
                            break;
                        case ElementwiseMode.Clz:
                            // Counts the leading zeros of the low 32 bits of the scaled input. For
                            // example, 1 gives 31, 0 gives 32, and any negative input gives 0.
                            result = BitOperations.LeadingZeroCount((uint)ScaleInput(FeatureMap.Ifm, ifm));
                            break;
                        case ElementwiseMode.Shr:
                            // Arithmetic right shift by the low five bits of IFM2, rounded with
                            // the OFM rounding mode and double-round field. The result bypasses
                            // output rescaling, so OfmScale has no effect here.
                            result = RoundedShiftRight(ScaleInput(FeatureMap.Ifm, ifm),
                                (int)(ScaleInput(FeatureMap.Ifm2, ifm2) & 31), GetOfmRoundingMode(), commandRegisters.OfmScaleDoubleRound);
                            rescaleMode = RescaleMode.None;
                            break;
                        case ElementwiseMode.Shl:
                            // Shift in a 64-bit temporary, then narrow to the input width, keeping the sign of a signed IFM.
                            shifted = ScaleInput(FeatureMap.Ifm, ifm) << (int)(ScaleInput(FeatureMap.Ifm2, ifm2) & 31);
                            // For a signed 8-bit IFM, 0x40 shifted left by 1 gives 0x80, which
                            // narrows to -128; for an unsigned IFM the same shift gives 128.
                            result = ifmByteLength switch { 1 => ifmSigned ? (sbyte)shifted : (byte)shifted, 2 => ifmSigned ? (short)shifted : (ushort)shifted, _ => (int)shifted };
                            rescaleMode = RescaleMode.None;
                            break;
                        case ElementwiseMode.Lsr:
                            // Logical shift: the value is masked to the input width first. So a
                            // signed 8-bit -1 becomes 0xFF, and shifting it by 4 gives 0x0F;
                            // 32-bit inputs are shifted as uint.
                            shifted = ScaleInput(FeatureMap.Ifm, ifm);
                            if(ifmByteLength == 1) shifted &= 0xFF;
                            else if(ifmByteLength == 2) shifted &= 0xFFFF;
                            result = (uint)shifted >> (int)(ScaleInput(FeatureMap.Ifm2, ifm2) & 31);
                            rescaleMode = RescaleMode.None;
                            break;
                        case ElementwiseMode.Div:
                            // Division uses the raw operands, because ValidateDivisionRegisters
                            // has required identity scales and zero points. C# integer division
                            // truncates toward zero, so -7 / 2 gives -3. A zero divisor and
                            // int.MinValue / -1 stop the operation with an error instead of
                            // producing a value.
                            if(ifm2 == 0)
                            {
                                this.ErrorLog("Elementwise divide by zero");
                                return false;
                            }
                            if(ifm == int.MinValue && ifm2 == -1)
                            {
                                this.ErrorLog("Elementwise divide overflow");
                                return false;
                            }
                            result = ifm / ifm2;
                            break;
                        case ElementwiseMode.CmpEq:
                            // Comparisons produce -1 (all bits set) for true and 0 for false,
                            // before rescaling.
                            result = ScaleInput(FeatureMap.Ifm, ifm) == ScaleInput(FeatureMap.Ifm2, ifm2) ? -1 : 0;
                            break;
                        case ElementwiseMode.CmpNe:
                            result = ScaleInput(FeatureMap.Ifm, ifm) != ScaleInput(FeatureMap.Ifm2, ifm2) ? -1 : 0;
                            break;
                        case ElementwiseMode.CmpGe:
                            result = ScaleInput(FeatureMap.Ifm, ifm) >= ScaleInput(FeatureMap.Ifm2, ifm2) ? -1 : 0;
                            break;
                        case ElementwiseMode.CmpGt:
                            result = ScaleInput(FeatureMap.Ifm, ifm) > ScaleInput(FeatureMap.Ifm2, ifm2) ? -1 : 0;
                            break;
                        case ElementwiseMode.And:
                            result = ScaleInput(FeatureMap.Ifm, ifm) & ScaleInput(FeatureMap.Ifm2, ifm2);
                            break;
                        case ElementwiseMode.Or:
                            result = ScaleInput(FeatureMap.Ifm, ifm) | ScaleInput(FeatureMap.Ifm2, ifm2);
                            break;
                        case ElementwiseMode.Xor:
                            result = ScaleInput(FeatureMap.Ifm, ifm) ^ ScaleInput(FeatureMap.Ifm2, ifm2);
                            break;
                        case ElementwiseMode.Not:
                            result = ~ScaleInput(FeatureMap.Ifm, ifm);
                            break;
                        case ElementwiseMode.AndNot:
                            result = ScaleInput(FeatureMap.Ifm, ifm) & ~ScaleInput(FeatureMap.Ifm2, ifm2);
                            break;
                        default:
                            throw new UnreachableException();
                        }

                        // Every result except the wide multiply wraps to 32 bits here, so an Add
                        // that gives 0x1_0000_0005 continues as 5.
                        if(rescaleMode != RescaleMode.ShiftOnly)
                        {
                            result = (int)result;
                        }

                        // The rescaled value then has the output zero point added and is clamped
                        // by ActivationStage before being stored.
                        if(!TryRescale(result, rescaleMode, out result))
                        {
                            return false;
                        }

                        result = ActivationStage(result, activation);
                        if(!WriteOfmValue(height, width, depth, result))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns OpScalar for scalar broadcast; otherwise it reads the tensor with each broadcast
        /// axis pinned to index 0.
        /// </summary>
        private bool TryGetElementwiseOperand(FeatureMap map, int broadcast, long row, long column, long channel, int scalar,
            out long value)
        {
            if(broadcast == (int)BroadcastMode.Scalar)
            {
                value = scalar;
                return true;
            }
            return TryGetFeatureMapValue(map, BroadcastIndex(broadcast, row, (int)BroadcastMode.Height), BroadcastIndex(broadcast, column, (int)BroadcastMode.Width),
                BroadcastIndex(broadcast, channel, (int)BroadcastMode.Channel), out value);
        }

        /// <summary>
        /// Accepts exactly the codes that have an ElementwiseMode member: 0-11, 16-19, 33-36 and
        /// 42. The Mul value in the failure branch only fills the out parameter.
        /// </summary>
        private bool TryDecodeElementwiseMode(ushort parameter, out ElementwiseMode mode)
        {
            switch(parameter)
            {
                case 0 or 1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11:
                case 16 or 17 or 18 or 19:
                case 33 or 34 or 35 or 36:
                case 42:
                    mode = (ElementwiseMode)parameter;
                    return true;
                default:
                    mode = ElementwiseMode.Mul;
                    return false;
            }
        }

        /// <summary>
        /// Checks double-round limits only where the field is used. Input fields are checked when
        /// ScaleInput actually scales, which means 8-bit or signed 16-bit inputs in modes other
        /// than Mul and Div. The IFM2 field is also checked for LeakyRelu. Output fields are
        /// checked for modes that rescale, and for Shr, which rounds with them directly. Rejecting
        /// round modes 6 and 7 here keeps GetOfmRoundingMode from throwing during Shr.
        /// </summary>
        private bool ValidateElementwiseRounding(ElementwiseMode mode, bool isUnary,
            int ifmByteLength, bool ifmSigned)
        {
            var checksInputRounding = mode is not (ElementwiseMode.Mul or ElementwiseMode.Div) &&
                (ifmByteLength == 1 || (ifmByteLength == 2 && ifmSigned));
            if(checksInputRounding &&
                (commandRegisters.IfmScaleDoubleRound > 30 ||
                ((!isUnary || mode == ElementwiseMode.LeakyRelu) &&
                commandRegisters.Ifm2ScaleDoubleRound > 30)))
            {
                this.ErrorLog("Invalid input double-round shift");
                return false;
            }
            if(ElementwiseUsesOutputScale(mode) ||
                mode == ElementwiseMode.Shr)
            {
                if(commandRegisters.OfmScaleDoubleRound > 30 ||
                    commandRegisters.OfmScaleRoundMode > 5)
                {
                    this.ErrorLog("Invalid output rounding parameters");
                    return false;
                }
            }
            return true;
        }

        private bool ValidateElementwiseConfiguration(ElementwiseMode mode, bool isUnary,
            bool ifmScalar, bool ifm2Scalar)
        {
            // OFM precision is decoded with the second argument true and the inputs with false; a
            // byte length of 0 marks a precision that cannot be decoded.
            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false);
            var (ofmSigned, ofmByteLength) = DecodeActivationType(commandRegisters.OfmPrecision, true);
            if(ifmByteLength == 0 ||
                ofmByteLength == 0)
            {
                this.ErrorLog("Invalid elementwise precision: IFM=0x{0:X4}, OFM=0x{1:X4}",
                    commandRegisters.IfmPrecision, commandRegisters.OfmPrecision);
                return false;
            }

            // Inputs may be 1, 2 or 4 bytes, and 4-byte inputs must be signed; the OFM may be up
            // to 4 bytes.
            if(ifmByteLength > 4 || (ifmByteLength == 4 && !ifmSigned))
            {
                this.ErrorLog("Unsupported elementwise IFM precision: 0x{0:X4}",
                    commandRegisters.IfmPrecision);
                return false;
            }
            if(ofmByteLength > 4)
            {
                this.ErrorLog("Unsupported elementwise OFM precision: 0x{0:X4}",
                    commandRegisters.OfmPrecision);
                return false;
            }
            if(!isUnary)
            {
                var (ifm2Signed, ifm2ByteLength) = DecodeActivationType(
                    commandRegisters.Ifm2Precision, false);
                // Binary modes require IFM2 to have exactly the IFM sign and width. Later code
                // relies on this when it applies IFM rules and IFM precision to IFM2.
                if(ifm2ByteLength != ifmByteLength || ifm2Signed != ifmSigned)
                {
                    this.ErrorLog("IFM2 precision 0x{0:X4} must match IFM precision 0x{1:X4}",
                        commandRegisters.Ifm2Precision, commandRegisters.IfmPrecision);
                    return false;
                }
            }
            if(!HasValidElementwiseLayout(FeatureMap.Ifm, ifmScalar) ||
                (!isUnary && !HasValidElementwiseLayout(FeatureMap.Ifm2, ifm2Scalar)) ||
                !HasValidElementwiseLayout(FeatureMap.Ofm, false))
            {
                return false;
            }
            // Bit 8 of OFM precision selects global output scaling, which every mode except the
            // three shifts requires.
            if(ElementwiseUsesOutputScale(mode) && (commandRegisters.OfmPrecision & 0x100) == 0)
            {
                this.ErrorLog("Elementwise operations require global output scaling");
                return false;
            }
            if(mode == ElementwiseMode.Div && !ValidateDivisionRegisters())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the precision fields of one feature map. The format in bits 6-7 must be 0 or 1
        /// and the storage in bits 14-15 must not be chained. Scalar inputs need storage None (3)
        /// and tensor inputs need real storage. OFM reverse (bits 9-10) and transpose (bits 11-13)
        /// must be clear. An OFM with storage None passes, and WriteOfmValue then only updates the
        /// condition flag.
        /// </summary>
        private bool HasValidElementwiseLayout(FeatureMap map, bool scalar)
        {
            var precision = GetPrecision(map);
            if(((precision >> 6) & 0x03) > 1)
            {
                this.ErrorLog("Reserved {0} activation format: 0x{1:X4}", map, precision);
                return false;
            }
            var storage = (TileStorage)((precision >> 14) & 0x03);
            if(storage == TileStorage.Chained)
            {
                this.ErrorLog("Chained {0} storage is not implemented", map);
                return false;
            }
            if(scalar && storage != TileStorage.None)
            {
                this.ErrorLog("Scalar {0} requires disabled activation storage", map);
                return false;
            }
            if(map != FeatureMap.Ofm && !scalar && storage == TileStorage.None)
            {
                this.ErrorLog("{0} has no activation storage", map);
                return false;
            }
            if(map == FeatureMap.Ofm)
            {
                if(((precision >> 9) & 0x03) != 0)
                {
                    this.ErrorLog("OFM reverse is not supported for elementwise operations");
                    return false;
                }
                if(((precision >> 11) & 0x07) != 0)
                {
                    this.ErrorLog("OFM transpose is not supported for elementwise operations");
                    return false;
                }
            }
            return true;
        }

        private bool ValidateDivisionRegisters()
        {
            // Division passes only with scale 1, shift 0 and zero point 0 on all three maps, which
            // is what lets ExecuteElementwise divide the raw operands.
            if(commandRegisters.IfmScale == 1 && commandRegisters.IfmScaleShift == 0 &&
                commandRegisters.Ifm2Scale == 1 && commandRegisters.Ifm2ScaleShift == 0 &&
                commandRegisters.OfmScale == 1 && commandRegisters.OfmScaleShift == 0 &&
                GetZeroPoint(FeatureMap.Ifm, null) == 0 &&
                GetZeroPoint(FeatureMap.Ifm2, null) == 0 &&
                GetZeroPoint(FeatureMap.Ofm, null) == 0)
            {
                return true;
            }
            this.ErrorLog("Elementwise divide requires identity scales and zero points");
            return false;
        }

        /// <summary>
        /// Accepted ranges are -128..127 for signed 8-bit and exactly 0 for wider signed types.
        /// Unsigned 8-bit allows 0..255, unsigned 16-bit allows 0 or 0x8000, and unsigned 32-bit
        /// allows only 0. For example, an unsigned 16-bit zero point of 0x100 fails.
        /// </summary>
        private bool ValidateZeroPoint(FeatureMap map, int byteLength, bool signed)
        {
            var zeroPoint = GetZeroPoint(map, signed);
            if(signed)
            {
                if(byteLength == 1 ? (zeroPoint < sbyte.MinValue || zeroPoint > sbyte.MaxValue) : zeroPoint != 0)
                {
                    this.ErrorLog("Invalid {0} zero point: {1}", map, zeroPoint);
                    return false;
                }
            }
            else if(byteLength == 1 ? (zeroPoint < 0 || zeroPoint > byte.MaxValue) :
                byteLength == 2 ? (zeroPoint != 0 && zeroPoint != 0x8000) :
                zeroPoint != 0)
            {
                this.ErrorLog("Invalid {0} zero point: {1}", map, zeroPoint);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The output zero point range depends only on OFM signedness. Signed outputs allow
        /// -128..127 at any width, and unsigned outputs allow up to 255 or exactly 0x8000. So
        /// 0x8000 passes and 0x100 fails.
        /// </summary>
        private bool ValidateOutputZeroPoint(FeatureMap map, FusedActivation activation)
        {
            var zeroPoint = GetZeroPoint(map, activation.OutputSigned);
            if(activation.OutputSigned
                ? (zeroPoint < sbyte.MinValue || zeroPoint > sbyte.MaxValue)
                : zeroPoint > byte.MaxValue && zeroPoint != 0x8000)
            {
                this.ErrorLog("Invalid {0} zero point: {1}", map, zeroPoint);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the per-input multiplier and shift only for 8-bit and signed 16-bit precisions;
        /// other widths are returned untouched. Both maps use IFM precision, which matches IFM2
        /// after validation. The product is computed in a checked context, so overflow throws
        /// OverflowException, and the shifted result is truncated to 32 bits. For value 10, scale 3
        /// and shift 1, the product 30 shifts down to 15.
        /// </summary>
        private long ScaleInput(FeatureMap map, long value)
        {
            var (signed, byteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false);
            if(byteLength != 1 && !(byteLength == 2 && signed))
            {
                return value;
            }
            var scale = map == FeatureMap.Ifm ? commandRegisters.IfmScale : commandRegisters.Ifm2Scale;
            var shift = map == FeatureMap.Ifm ? commandRegisters.IfmScaleShift : commandRegisters.Ifm2ScaleShift;
            var doubleRound = map == FeatureMap.Ifm ? commandRegisters.IfmScaleDoubleRound : commandRegisters.Ifm2ScaleDoubleRound;
            var roundMode = map == FeatureMap.Ifm ? commandRegisters.IfmScaleRoundMode : commandRegisters.Ifm2ScaleRoundMode;
            var mode = roundMode != 0 ?
                RoundingMode.TruncateToLower : RoundingMode.Natural;
            return (int)RoundedShiftRight(checked(value * scale), shift, mode, doubleRound);
        }

        /// <summary>
        /// Maps the 3-bit OFM rounding field to a rounding mode. Values 6 and 7 throw; TryRescale
        /// turns that into an error, and ValidateElementwiseRounding rules them out before Shr uses
        /// this.
        /// </summary>
        private RoundingMode GetOfmRoundingMode() =>
            commandRegisters.OfmScaleRoundMode switch
            {
                0 => RoundingMode.DoubleSymmetric,
                1 => RoundingMode.Natural,
                2 => RoundingMode.DoubleAsymmetric,
                3 => RoundingMode.Symmetric,
                4 => RoundingMode.TruncateToZero,
                5 => RoundingMode.TruncateToLower,
                _ => throw new InvalidOperationException("Reserved OFM rounding mode")
            };

        /// <summary>
        /// Final output scaling. None returns the value unchanged, Global multiplies by OfmScale
        /// and then shifts by OfmScaleShift, and ShiftOnly shifts without multiplying. For Global
        /// with accumulator 100, OfmScale 0x40000000 and shift 31, the product is 100 × 2^30 and
        /// the result is 50. An overflowing product is reported as a failure rather than thrown to
        /// the caller.
        /// </summary>
        private bool TryRescale(long accumulator, RescaleMode mode, out long result)
        {
            result = 0;
            if(mode == RescaleMode.None)
            {
                result = accumulator;
                return true;
            }
            if((commandRegisters.OfmPrecision & 0x100) == 0)
            {
                this.ErrorLog("Elementwise operations require global output scaling");
                return false;
            }
            RoundingMode roundingMode;
            try
            {
                roundingMode = GetOfmRoundingMode();
            }
            catch(InvalidOperationException)
            {
                this.ErrorLog("Reserved OFM rounding mode");
                return false;
            }

            try
            {
                var product = mode == RescaleMode.ShiftOnly ? accumulator :
                    checked(accumulator * commandRegisters.OfmScale);
                result = RoundedShiftRight(
                    product,
                    commandRegisters.OfmScaleShift,
                    roundingMode,
                    commandRegisters.OfmScaleDoubleRound);
                return true;
            }
            catch(OverflowException)
            {
                this.ErrorLog("Scaling product exceeds the signed 64-bit range");
                return false;
            }
        }

        /// <summary>
        /// Decodes the ACTIVATION register: the function is in bits 0-4 and the clip range in bit
        /// 12, where clear means clamp to ActivationMin..ActivationMax. Any set bit outside 0x10FF
        /// is rejected, while bits 5-7 pass that check but are never read. Only function 0 (none)
        /// is accepted; the recognised table and curve functions still fail.
        /// </summary>
        private bool TryPrepareActivation(out FusedActivation activation)
        {
            activation = default;
            var parameter = commandRegisters.Activation;
            var activationValue = parameter & 0x1F;
            var clipRange = ((parameter >> 12) & 0x01) == 0 ? ActivationClipRange.B16 : ActivationClipRange.None;
            if((parameter & ~0x10FF) != 0)
            {
                this.ErrorLog("Invalid activation encoding: 0x{0:X}", parameter);
                return false;
            }
            var kind = activationValue switch
            {
                0 => ActivationKind.None,
                10 => ActivationKind.Tanh,
                11 => ActivationKind.Sigmoid,
                1 => ActivationKind.LutU8U8,
                4 => ActivationKind.LutS8S8,
                5 => ActivationKind.LutS8S16,
                7 => ActivationKind.LutS8S32,
                8 => ActivationKind.LutS16S16,
                9 => ActivationKind.LutS16S32,
                _ => ActivationKind.Reserved
            };
            if(kind == ActivationKind.Reserved)
            {
                this.ErrorLog("Reserved activation function: {0}", activationValue);
                return false;
            }
            if(kind != ActivationKind.None)
            {
                this.ErrorLog("Lookup table activations are not implemented for U85 elementwise operations");
                return false;
            }
            var outputSigned = IsSigned(FeatureMap.Ofm);
            // Clip bounds are reinterpreted by OFM signedness, so a raw 0xFF80 is -128 for a
            // signed OFM but 65408 for an unsigned one.
            activation = new()
            {
                ClipRange = clipRange,
                OutputZeroPoint = GetZeroPoint(FeatureMap.Ofm, outputSigned),
                ClipMinimum = outputSigned ? unchecked((short)commandRegisters.ActivationMin) :
                    commandRegisters.ActivationMin,
                ClipMaximum = outputSigned ? unchecked((short)commandRegisters.ActivationMax) :
                    commandRegisters.ActivationMax,
                OutputSigned = outputSigned
            };
            // Inverted bounds are an error only when clamping is enabled.
            if(clipRange == ActivationClipRange.B16 && activation.ClipMinimum > activation.ClipMaximum)
            {
                this.ErrorLog("Activation minimum exceeds maximum");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the output zero point, wraps to 32 bits and, when clipping is enabled, clamps. For
        /// value 100, zero point -128 and bounds -128..127, the result is -28.
        /// </summary>
        private long ActivationStage(long value, FusedActivation activation)
        {
            value = (int)(value + activation.OutputZeroPoint);
            if(activation.ClipRange == ActivationClipRange.B16)
            {
                value = Math.Clamp(value, activation.ClipMinimum, activation.ClipMaximum);
            }
            return value;
        }

        /// <summary>
        /// Reads one element at its own width and subtracts the map's zero point, so operands reach
        /// the arithmetic centred at zero. A stored 0x85 with zero point 0x80 in an unsigned 8-bit
        /// map yields 5.
        /// </summary>
        private bool TryGetFeatureMapValue(FeatureMap map, long row, long column, long channel, out long value)
        {
            value = 0;
            if(!TryGetElementAddress(map, row, column, channel, out var address))
            {
                return false;
            }
            var (signed, byteLength) = GetElementType(map);
            var bytes = sysbus.ReadBytes(address, byteLength);
            // Apply the source zero-point adjustment.
            value = ReadValue(bytes, 0, byteLength, signed) - GetZeroPoint(map, null);
            return true;
        }

        /// <summary>
        /// Applies only when the OFM has storage and channel reverse. The microblock depth is the
        /// MAC count divided according to accumulator format bits 8-10, with a floor of 16. With
        /// 256 MACs and encoding 0 that is 32, so an OFM depth of 40 leaves a partial microblock.
        /// That is accepted only for NHWC layout with block depth at most 16. Encodings 6 and 7 are
        /// reserved.
        /// </summary>
        private bool ValidateOutputChannelReverse()
        {
            var precision = commandRegisters.OfmPrecision;
            var storage = (TileStorage)((precision >> 14) & 3);
            var reverse = (ActivationReverse)((precision >> 9) & 3);
            if(storage == TileStorage.None || reverse != ActivationReverse.C)
            {
                return true;
            }

            var microblockSize = ((commandRegisters.AccFormat >> 8) & 7) switch
            {
                0 => macsPerCycle / 8,
                1 => macsPerCycle / 16,
                2 or 3 => macsPerCycle / 32,
                4 => macsPerCycle / 64,
                5 => macsPerCycle / 128,
                _ => 0
            };
            if(microblockSize == 0)
            {
                this.ErrorLog("Reserved microblock encoding for OFM channel reverse");
                return false;
            }
            var depthStep = Math.Max(16, microblockSize);
            var (_, _, ofmDepth) = GetOfmStripeDimensions();
            if(ofmDepth % depthStep != 0 && (IsNHCWB16Layout(FeatureMap.Ofm) || commandRegisters.OfmBlkDepthM1 >= 16))
            {
                this.ErrorLog("OFM channel reverse with a partial microblock requires NHWC and block depth at most 16");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one converted OFM element, or only updates the condition flag when the OFM has no
        /// storage.
        /// </summary>
        private bool WriteOfmValue(long row, long column, long channel, long value)
        {
            var ofmPrecision = GetPrecision(FeatureMap.Ofm);
            var (ofmWidth, ofmHeight, ofmDepth) = GetOfmStripeDimensions();
            // A single-element OFM sets the condition flag from bit 0 of the final value, before
            // the storage check, so a conditional branch can test a result that is never stored. A
            // comparison result of -1 sets the flag and 0 clears it.
            if(ofmWidth == 1 && ofmHeight == 1 && ofmDepth == 1)
            {
                conditionResultFlag.Value = (value & 1) != 0;
            }
            if((TileStorage)((ofmPrecision >> 14) & 0x03) == TileStorage.None)
            {
                return true;
            }

            var reverse = (ActivationReverse)((ofmPrecision >> 9) & 0x03);
            // The active reverse mode replaces the selected coordinate with limit - coordinate - 1.
            switch(reverse)
            {
            // With OFM height 4, row 0 is written to row 3 and row 3 to row 0.
            case ActivationReverse.H:
                row = ofmHeight - 1 - row;
                break;
            case ActivationReverse.W:
                column = ofmWidth - 1 - column;
                break;
            case ActivationReverse.C:
                channel = ofmDepth - 1 - channel;
                break;
            }

            if(!TryGetElementAddress(FeatureMap.Ofm, row, column, channel, out var address))
            {
                return false;
            }
            // WriteValue narrows the value into the OFM element width, and the element is written
            // in one bus access.
            var byteLength = GetElementByteLength(FeatureMap.Ofm);
            var bytes = new byte[byteLength];
            WriteValue(bytes, 0, value, byteLength);
            sysbus.WriteBytes(bytes, address);
            return true;
        }


        /// <summary>
        /// Turns a logical coordinate into a bus address. The storage mode picks one of several
        /// tile base addresses and rebases the coordinate into that tile. GetTensorAddress applies
        /// the strides, and the signed offset is added to the tile base with range checks in both
        /// directions.
        /// </summary>
        private bool TryGetElementAddress(FeatureMap map, long row, long column, long channel, out ulong address)
        {
            address = 0;

            var storage = (TileStorage)((GetPrecision(map) >> 14) & 0x03);
            var (tensorWidth, tensorDepth, _) = GetTensorDimensions(map);
            var tileHeight1 = GetTileHeight1(map);
            long tile = 0;
            var tileRow = row;
            var tileColumn = column;

            if(storage == TileStorage.Tile2x2)
            {
                (tile, tileRow, tileColumn) = SelectTile2x2(row, column, tensorWidth, tensorDepth, tileHeight1);
            }
            else if(storage == TileStorage.Tile3x1)
            {
                // Rows at or past the first tile height belong to tile 2 and are rebased to start
                // at 0 within it.
                if(tileRow >= tileHeight1)
                {
                    tileRow -= tileHeight1;
                    tile = 2;
                }
                else if(tileRow >= tensorDepth)
                {
                    tileRow -= tensorDepth;
                    tile = 1;
                }
            }
            else if(storage != TileStorage.None)
            {
                this.ErrorLog("Unsupported {0} storage mode: {1}", map, (int)storage);
                return false;
            }

            if(!TryGetBaseAddress(map, (int)tile, out var baseAddress))
            {
                return false;
            }
            long relative;
            try
            {
                // Stride products can overflow; GetTensorAddress reports that by throwing, and it
                // is turned into a failed lookup.
                relative = GetTensorAddress(map, tileRow, tileColumn, channel);
            }
            catch(OverflowException)
            {
                this.ErrorLog("{0} element address overflow", map);
                return false;
            }

            // Negative offsets come from negative strides. For base 0x1000 and relative -0x20 the
            // address is 0xFE0, while a base smaller than the offset's magnitude is rejected
            // instead of wrapping.
            if(relative >= 0)
            {
                if((ulong)relative > ulong.MaxValue - baseAddress)
                {
                    this.ErrorLog("{0} element address overflow", map);
                    return false;
                }
                address = baseAddress + (ulong)relative;
            }
            else
            {
                var offset = (ulong)-relative;
                if(baseAddress < offset)
                {
                    this.ErrorLog("{0} element address underflow", map);
                    return false;
                }
                address = baseAddress - offset;
            }
            return true;
        }

        /// <summary>
        /// Builds the register map. Fields captured through out parameters are the backing state
        /// that command execution reads and writes.
        /// </summary>
        protected override void DefineRegisters()
        {
            Registers.Id.Define(this, Identifier);

            // Status bits are read-only to the host and set by command execution. IRQ history bits
            // 16-31 are cleared through clear_irq_history in the command register.
            Registers.Status.Define(this)
                .WithValueField(16, 16, out irqHistoryMask, FieldMode.Read, name: "irq_history_mask")
                .WithTag("faulting_channel", 12, 4)
                .WithTag("faulting_interface", 11, 1)
                .WithReservedBits(10, 1)
                .WithFlag(9, out branchFault, FieldMode.Read, name: "branch_fault")
                .WithTaggedFlag("ecc_fault", 8)
                .WithReservedBits(7, 1)
                .WithTaggedFlag("pmu_irq_raised", 6)
                .WithFlag(5, out commandEndReached, FieldMode.Read, name: "cmd_end_reached")
                .WithFlag(4, out commandParseError, FieldMode.Read, name: "cmd_parse_error")
                .WithFlag(3, FieldMode.Read, valueProviderCallback: _ => false, name: "reset_status")
                .WithFlag(2, out busStatus, FieldMode.Read, name: "bus_status")
                .WithFlag(1, out irqRaised, FieldMode.Read, name: "irq_raised")
                .WithFlag(0, out isRunning, FieldMode.Read, name: "state");

            // Reset value 0xC sets the power and clock Q-enable bits. Writing 1 to bit 0 runs the
            // whole command stream inside this write, so the access that starts the device returns
            // only after the stream has stopped.
            Registers.Command.Define(this, 0xC)
                .WithValueField(16, 16, FieldMode.Read | FieldMode.Write, name: "clear_irq_history",
                    writeCallback: (_, value) => irqHistoryMask.Value &= ~value)
                .WithReservedBits(5, 11)
                .WithFlag(4, FieldMode.Read | FieldMode.Write, name: "stop_request",
                    writeCallback: (_, value) =>
                    {
                        // Because a run completes within the write that started it, a later write
                        // does not normally see isRunning set; the request itself has no effect.
                        if(value && isRunning.Value)
                        {
                            this.WarningLog("stop_request while running is not supported");
                        }
                    })
                .WithFlag(3, FieldMode.Read | FieldMode.Write, name: "power_q_enable")
                .WithFlag(2, FieldMode.Read | FieldMode.Write, name: "clock_q_enable")
                .WithFlag(1, FieldMode.Read | FieldMode.Write, name: "clear_irq",
                    writeCallback: (_, value) =>
                    {
                        if(value)
                        {
                            // Clears only the raised flag; IRQ history bits stay until cleared
                            // separately.
                            irqRaised.Value = false;
                            UpdateInterrupts();
                        }
                    })
                .WithFlag(0, FieldMode.Read | FieldMode.Write, name: "transition_to_running_state",
                    writeCallback: (_, value) =>
                    {
                        if(value)
                        {
                            ExecuteCommandStream();
                        }
                    });

            // A write stores the pending security and privilege levels and triggers SoftReset.
            Registers.Reset.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out pendingSecurityLevel, FieldMode.Read | FieldMode.Write, name: "pending_CSL")
                .WithEnumField(0, 1, out pendingPrivilegeLevel, FieldMode.Read | FieldMode.Write, name: "pending_CPL")
                .WithWriteCallback((_, _) => SoftReset());

            // QBASE is a 40-bit address spread over two registers: this one holds bits 0-31 and
            // QueueBase1 holds bits 32-39. Each write calls QueueUpdated.
            Registers.QueueBase0.Define(this)
                .WithValueField(0, 32, out queueBase0, FieldMode.Read | FieldMode.Write, name: "QBASE[31:0]",
                    writeCallback: (_, _) => QueueUpdated());

            Registers.QueueBase1.Define(this)
                .WithReservedBits(8, 24)
                .WithValueField(0, 8, out queueBase1, FieldMode.Read | FieldMode.Write, name: "QBASE[39:32]",
                    writeCallback: (_, _) => QueueUpdated());

            // QREAD exposes the byte offset of the command being executed, or after STOP the
            // offset of the next command.
            Registers.QueueRead.Define(this)
                .WithValueField(0, 32, out queueReadOffset, FieldMode.Read, name: "QREAD");

            Registers.QueueConfig.Define(this)
                .WithReservedBits(2, 30)
                .WithValueField(0, 2, out queueConfig, FieldMode.Read | FieldMode.Write, name: "cmd_region0");

            // QSIZE is validated only when the stream starts, not when it is written.
            Registers.QueueSize.Define(this)
                .WithValueField(0, 32, out queueSize, FieldMode.Read | FieldMode.Write, name: "QSIZE",
                    writeCallback: (_, _) => QueueUpdated());

            Registers.Protection.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out activeSecurityLevel, FieldMode.Read, name: "active_CSL")
                .WithEnumField(0, 1, out activePrivilegeLevel, FieldMode.Read, name: "active_CPL");

            // Config fields come from the Configs entry chosen by the MAC count. For 256 MACs,
            // macs_per_cc reads 8 and num_axi_sram reads 1.
            Registers.Config.Define(this)
                .WithValueField(28, 4, FieldMode.Read, valueProviderCallback: _ => ProductConfiguration, name: "product")
                .WithFlag(27, FieldMode.Read, valueProviderCallback: _ => false, name: "custom_dma")
                .WithReservedBits(14, 13)
                .WithValueField(12, 2, FieldMode.Read, valueProviderCallback: _ => configs.NumWdLog2, name: "num_wd")
                .WithReservedBits(11, 1)
                .WithValueField(10, 1, FieldMode.Read, valueProviderCallback: _ => configs.AxiExtLog2, name: "num_axi_ext")
                .WithValueField(8, 2, FieldMode.Read, valueProviderCallback: _ => configs.AxiSramLog2, name: "num_axi_sram")
                .WithValueField(4, 4, FieldMode.Read, valueProviderCallback: _ => CommandStreamVersion, name: "cmd_stream_version")
                .WithValueField(0, 4, FieldMode.Read, valueProviderCallback: _ => configs.MacsLog2, name: "macs_per_cc");

            // The condition flag is read-only to the host and is set by WriteOfmValue for
            // single-element outputs.
            Registers.ConditionStatus.Define(this)
                .WithReservedBits(1, 31)
                .WithFlag(0, out conditionResultFlag, FieldMode.Read, name: "result_flag");

            Registers.PowerControl.Define(this)
                .WithReservedBits(6, 26)
                .WithValueField(0, 6, FieldMode.Read | FieldMode.Write, name: "mac_step_cycles");

            var regionConfigRegister = Registers.RegionConfig.Define(this)
                .WithReservedBits(16, 16);
            // Eight two-bit region fields fill bits 0-15.
            for(var i = 0; i < RegionCount; ++i)
            {
                regionConfigRegister.WithValueField(i * 2, 2, out regionConfig[i], FieldMode.Read | FieldMode.Write, name: $"region{i}");
            }

            // Defines the four memory attribute registers at consecutive word offsets, all with
            // the same layout.
            Registers.MemoryAttribute0.DefineMany(this, MemoryAttributeCount, (register, index) => register
                .WithReservedBits(8, 24)
                .WithValueField(4, 4, out memoryType[index], FieldMode.Read | FieldMode.Write, name: "memtype")
                .WithReservedBits(3, 1)
                .WithFlag(2, out axiPortExternal[index], FieldMode.Read | FieldMode.Write, name: "axi_port")
                .WithValueField(0, 2, out memoryDomain[index], FieldMode.Read | FieldMode.Write, name: "mem_domain"));

            // Two registers, AXI SRAM and AXI external, share one writable layout.
            Registers.AxiSram.DefineMany(this, 2, (register, index) => register
                .WithReservedBits(18, 14)
                .WithValueField(16, 2, FieldMode.Read | FieldMode.Write, name: "max_beats")
                .WithReservedBits(13, 3)
                .WithValueField(8, 5, FieldMode.Read | FieldMode.Write, name: "max_outstanding_write_m1")
                .WithReservedBits(6, 2)
                .WithValueField(0, 6, FieldMode.Read | FieldMode.Write, name: "max_outstanding_read_m1"));

            // Capability registers are read-only views of fixed pin values. Index 0 uses the SRAM
            // pins and index 1 the external pins, each split into beats (bits 16-17), the write
            // limit (bits 8-12) and the read limit (bits 0-5).
            Registers.ConfigSramCap.DefineMany(this, 2, (register, index) =>
            {
                var pins = index == 0 ? configSramCapPins : configExtCapPins;
                register
                    .WithReservedBits(18, 14)
                    .WithValueField(16, 2, FieldMode.Read, valueProviderCallback: _ => (pins >> 16) & 0x3, name: "max_beats")
                    .WithReservedBits(13, 3)
                    .WithValueField(8, 5, FieldMode.Read, valueProviderCallback: _ => (pins >> 8) & 0x1F, name: "max_outstanding_write_m1")
                    .WithReservedBits(6, 2)
                    .WithValueField(0, 6, FieldMode.Read, valueProviderCallback: _ => pins & 0x3F, name: "max_outstanding_read_m1");
            });

            DefineHashRegisters(Registers.ConfigSramHash0Low, Registers.ConfigSramHash0High, configSramHash0Pins, "CFG_SRAM_HASH0");
            DefineHashRegisters(Registers.ConfigSramHash1Low, Registers.ConfigSramHash1High, configSramHash1Pins, "CFG_SRAM_HASH1");
            DefineHashRegisters(Registers.ConfigExtHash0Low, Registers.ConfigExtHash0High, configExtHash0Pins, "CFG_EXT_HASH0");

            // Sixteen registers form eight 40-bit base pointers. Even indices hold bits 0-31 and
            // odd indices hold bits 32-39, so index 5 is the upper byte of BASEP2.
            Registers.BasePointer0.DefineMany(this, 16, (register, index) =>
            {
                if(index % 2 == 0)
                {
                    register.WithValueField(0, 32, out basePointers[index], FieldMode.Read | FieldMode.Write, name: $"BASEP{index / 2}[31:0]");
                }
                else
                {
                    register
                        .WithReservedBits(8, 24)
                        .WithValueField(0, 8, out basePointers[index], FieldMode.Read | FieldMode.Write, name: $"BASEP{index / 2}[39:32]");
                }
            });

            // Fixed identification values returned on read.
            Registers.PeripheralId4.Define(this, 0x04);
            Registers.PeripheralId5.Define(this, 0x00);
            Registers.PeripheralId6.Define(this, 0x00);
            Registers.PeripheralId7.Define(this, 0x00);
            Registers.PeripheralId0.Define(this, 0x82);
            Registers.PeripheralId1.Define(this, 0xB5);
            Registers.PeripheralId2.Define(this, 0x0B);
            Registers.PeripheralId3.Define(this, 0x00);
            Registers.ComponentId0.Define(this, 0x0D);
            Registers.ComponentId1.Define(this, 0xF0);
            Registers.ComponentId2.Define(this, 0x05);
            Registers.ComponentId3.Define(this, 0xB1);
        }

        /// <summary>
        /// Splits a 40-bit pin value across two read-only registers. The low register shows bits
        /// 6-31 in place, with bits 0-5 reserved. The high register shows bits 32-39 in its low
        /// byte.
        /// </summary>
        private void DefineHashRegisters(Registers low, Registers high, ulong pins, string name)
        {
            low.Define(this)
                .WithValueField(6, 26, FieldMode.Read, valueProviderCallback: _ => (pins >> 6) & 0x3FFFFFF, name: $"{name}[31:6]")
                .WithReservedBits(0, 6);
            high.Define(this)
                .WithReservedBits(8, 24)
                .WithValueField(0, 8, FieldMode.Read, valueProviderCallback: _ => (pins >> 32) & 0xFF, name: $"{name}[39:32]");
        }

        /// <summary>
        /// Accepts 0 (bilinear), 1 (replicate) and 2 (nearest).
        /// </summary>
        private static bool TryDecodeResizeMode(ushort parameter, out ResizeMode mode)
        {
            if(parameter <= (ushort)ResizeMode.Nearest)
            {
                mode = (ResizeMode)parameter;
                return true;
            }
            mode = ResizeMode.Bilinear;
            return false;
        }

        /// <summary>
        /// Resamples the IFM into the OFM stripe. For each output position it keeps an integer
        /// source interval and a fraction in 0..scale-1, and reads up to four neighbouring IFM
        /// elements. It blends them with integer weights that sum to the scale on each axis, and
        /// the OFM shift divides the weighted sum back down. Interval and fraction advance by the
        /// one-step integer and modulo values after each column and each row.
        /// </summary>
        private bool ExecuteResize(ushort parameter)
        {
            if(!TryDecodeResizeMode(parameter, out var mode))
            {
                this.ErrorLog("Unsupported resize mode: {0}", parameter);
                return false;
            }

            var (ofmWidth, ofmHeight, ofmDepth) = GetOfmStripeDimensions();
            // Kernel width and height minus one give the last valid IFM column and row; sampling
            // coordinates are clamped to them.
            var lastRow = commandRegisters.KernelHeightM1;
            var lastColumn = commandRegisters.KernelWidthM1;
            // Scale registers hold N-1 in 11 bits, so a register value of 3 means a scale of 4;
            // offsets are 12-bit signed values.
            var yScale = (commandRegisters.ResizeYScaleNM1 & 0x7FF) + 1;
            var xScale = (commandRegisters.ResizeXScaleNM1 & 0x7FF) + 1;
            var yOffset = SignExtendTruncated(commandRegisters.ResizeYOffset, 12);
            var xOffset = SignExtendTruncated(commandRegisters.ResizeXOffset, 12);
            var yStepModulo = commandRegisters.ResizeYOneStepMod;
            var xStepModulo = commandRegisters.ResizeXOneStepMod;
            var yStepInteger = commandRegisters.ResizeYOneStepInt;
            var xStepInteger = commandRegisters.ResizeXOneStepInt;

            // Offsets must lie within one scale unit on either side of zero; with scale 4, offsets
            // -4..3 are accepted.
            if(yOffset < -yScale || yOffset >= yScale)
            {
                this.ErrorLog("Resize Y offset {0} is outside the range [-{1}, {1})", yOffset, yScale);
                return false;
            }
            if(xOffset < -xScale || xOffset >= xScale)
            {
                this.ErrorLog("Resize X offset {0} is outside the range [-{1}, {1})", xOffset, xScale);
                return false;
            }
            // A modulo step equal to or greater than the scale would need more than one carry per
            // step, and the stepping below carries at most once.
            if(yStepModulo >= yScale)
            {
                this.ErrorLog("Resize Y step modulo {0} must be less than scale {1}", yStepModulo, yScale);
                return false;
            }
            if(xStepModulo >= xScale)
            {
                this.ErrorLog("Resize X step modulo {0} must be less than scale {1}", xStepModulo, xScale);
                return false;
            }
            if(!ValidateResizeConfiguration())
            {
                return false;
            }

            var (_, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false);
            var (_, ofmByteLength) = DecodeActivationType(commandRegisters.OfmPrecision, true);
            // The weighted sum is sign-extended from 31 bits for an 8-bit IFM and from 39 bits
            // otherwise.
            var ifmBits = ifmByteLength == 1 ? 31 : 39;
            FusedActivation activation = default;
            // An 8-byte OFM skips both the activation stage and its zero-point check.
            if(ofmByteLength != sizeof(ulong))
            {
                if(!TryPrepareActivation(out activation))
                {
                    return false;
                }
                if(!ValidateOutputZeroPoint(FeatureMap.Ofm, activation))
                {
                    return false;
                }
            }

            this.DebugLog("Resize {0}: output={1}x{2}x{3}, input={4}x{5}, scale={6}/{7}, offset={8}/{9}, step={10}+{11}/{12}+{13}, IFM precision=0x{14:X4}, OFM precision=0x{15:X4}",
                mode, ofmWidth, ofmHeight, ofmDepth, lastColumn + 1, lastRow + 1,
                xScale, yScale, xOffset, yOffset,
                xStepInteger, xStepModulo, yStepInteger, yStepModulo,
                commandRegisters.IfmPrecision, commandRegisters.OfmPrecision);

            // A negative offset starts one interval before row 0 with the fraction wrapped into
            // range. For scale 4 and offset -2 that is interval -1 and fraction 2, and the clamp
            // below reads row 0 for both neighbours.
            var yInterval = yOffset < 0 ? -1 : 0;
            var yScaleFraction = yOffset < 0 ? yOffset + yScale : yOffset;
            for(var outputRow = 0L; outputRow < ofmHeight; ++outputRow)
            {
                var upperRow = Math.Max(yInterval, 0);
                // Neighbour rows are clamped into 0..lastRow, so edges repeat the border element;
                // only the upper row is checked for running past the IFM.
                var lowerRow = Math.Min(yInterval + 1, (int)lastRow);
                if(upperRow > lastRow)
                {
                    this.ErrorLog("Resize Y coordinate {0} exceeds the IFM height", upperRow);
                    return false;
                }
                var xInterval = xOffset < 0 ? -1 : 0;
                var xScaleFraction = xOffset < 0 ? xOffset + xScale : xOffset;
                for(var outputColumn = 0L; outputColumn < ofmWidth; ++outputColumn)
                {
                    var leftColumn = Math.Max(xInterval, 0);
                    var rightColumn = Math.Min(xInterval + 1, (int)lastColumn);
                    if(leftColumn > lastColumn)
                    {
                        this.ErrorLog("Resize X coordinate {0} exceeds the IFM width", leftColumn);
                        return false;
                    }
                    // At the last OFM column, the stepping must land the right neighbour exactly
                    // on the last IFM column; otherwise the parameters do not cover the input
                    // width.
                    if(outputColumn == ofmWidth - 1 && rightColumn != lastColumn)
                    {
                        this.ErrorLog("Resize X scaling does not map the last OFM column to the last IFM column");
                        return false;
                    }
                    for(var depth = 0L; depth < ofmDepth; ++depth)
                    {
                        if(!TryGetFeatureMapValue(FeatureMap.Ifm, upperRow, leftColumn, depth, out var topLeft))
                        {
                            return false;
                        }
                        long scaled;
                        switch(mode)
                        {
                        case ResizeMode.Bilinear:
                            if(!TryGetFeatureMapValue(FeatureMap.Ifm, upperRow, rightColumn, depth, out var topRight) ||
                                !TryGetFeatureMapValue(FeatureMap.Ifm, lowerRow, leftColumn, depth, out var bottomLeft) ||
                                !TryGetFeatureMapValue(FeatureMap.Ifm, lowerRow, rightColumn, depth, out var bottomRight))
                            {
                                return false;
                            }
                            // Bilinear weighting multiplies the left or upper neighbour by scale
                            // minus fraction and the right or lower neighbour by the fraction.
                            // With both scales 2 and both fractions 1, the sum is topLeft +
                            // topRight + bottomLeft + bottomRight, four times their average.
                            scaled = (yScale - yScaleFraction) * ((xScale - xScaleFraction) * topLeft + xScaleFraction * topRight) +
                                yScaleFraction * ((xScale - xScaleFraction) * bottomLeft + xScaleFraction * bottomRight);
                            break;
                        case ResizeMode.Nearest:
                            // Nearest picks the right or lower neighbour once the fraction reaches
                            // half the scale; with scale 4, a fraction of 2 already picks the
                            // right column.
                            var chosenColumn = 2L * xScaleFraction < xScale ? leftColumn : rightColumn;
                            var chosenRow = 2L * yScaleFraction < yScale ? upperRow : lowerRow;
                            if(!TryGetFeatureMapValue(FeatureMap.Ifm, chosenRow, chosenColumn, depth, out scaled))
                            {
                                return false;
                            }
                            break;
                        case ResizeMode.Replicate:
                            // Replicate always uses the upper-left neighbour.
                            scaled = topLeft;
                            break;
                        default:
                            throw new UnreachableException();
                        }
                        scaled = SignExtendTruncated(scaled, ifmBits);

                        // The sum is moved up 16 bits and shifted down by OfmScaleShift without
                        // multiplying, which is why validation requires a shift of at least 16.
                        // Replicate of 5 with shift 16 gives 5 again, and bilinear with both
                        // scales 2 needs shift 18 to divide the fourfold sum by 4.
                        if(!TryRescale(scaled << 16, RescaleMode.ShiftOnly, out var output))
                        {
                            return false;
                        }
                        if(ofmByteLength != sizeof(ulong))
                        {
                            output = ActivationStage(output, activation);
                        }
                        if(!WriteOfmValue(outputRow, outputColumn, depth, output))
                        {
                            return false;
                        }
                    }

                    // Carry example: with scale 3, modulo 2 and integer step 0, columns 0 to 3 see
                    // interval and fraction (0,0), (0,2), (1,1) and (2,0).
                    xScaleFraction += xStepModulo;
                    xInterval += xStepInteger;
                    if(xScaleFraction >= xScale)
                    {
                        xScaleFraction -= xScale;
                        xInterval++;
                    }
                }
                // Rows advance once per output row with the same carry rule, and the column state
                // is reset at the start of each row.
                yScaleFraction += yStepModulo;
                yInterval += yStepInteger;
                if(yScaleFraction >= yScale)
                {
                    yScaleFraction -= yScale;
                    yInterval++;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates resize settings in a fixed order. Each failure returns at once, so the local
        /// Check logs only the first rule that fails.
        /// </summary>
        private bool ValidateResizeConfiguration()
        {
            bool Check(bool condition, string message)
            {
                if(!condition)
                {
                    this.ErrorLog("Invalid resize configuration: {0}", message);
                }
                return condition;
            }
            var ifmPrecision = commandRegisters.IfmPrecision;
            var ofmPrecision = commandRegisters.OfmPrecision;
            // Precision bits 6-7 select the activation format, and only formats 0 and 1 are
            // allowed for either map.
            if(!Check(((ifmPrecision >> 6) & 0x03) <= 1 && ((ofmPrecision >> 6) & 0x03) <= 1,
                $"reserved activation format: IFM=0x{ifmPrecision:X4}, OFM=0x{ofmPrecision:X4}"))
            {
                return false;
            }
            var ifmStorageMode = (TileStorage)((ifmPrecision >> 14) & 0x03);
            // The IFM must have real, non-chained storage, while the OFM may have no storage and
            // then only drives the condition flag.
            if(!Check(ifmStorageMode != TileStorage.Chained, "chained IFM storage is not supported") ||
                !Check(ifmStorageMode != TileStorage.None, "IFM activation storage is required"))
            {
                return false;
            }
            var ofmStorageMode = (TileStorage)((ofmPrecision >> 14) & 0x03);
            if(!Check(ofmStorageMode != TileStorage.Chained, "chained OFM storage is not supported") ||
                !Check(((ofmPrecision >> 11) & 0x07) == 0, "OFM transposition is not supported"))
            {
                return false;
            }

            var (ifmSigned, ifmByteLength) = DecodeActivationType(ifmPrecision, false);
            // Only 8-bit inputs and signed 16-bit inputs can be resized, which matches the 31- and
            // 39-bit sum widths chosen in ExecuteResize.
            if(!Check(ifmByteLength == 1 || (ifmByteLength == 2 && ifmSigned),
                $"unsupported IFM precision: 0x{ifmPrecision:X4}"))
            {
                return false;
            }
            var (_, ofmByteLength) = DecodeActivationType(ofmPrecision, true);
            var ofmReverse = (ActivationReverse)((ofmPrecision >> 9) & 0x03);
            // Reverse combined with 8-byte OFM elements is refused; without OFM storage the
            // reverse bits do not matter.
            if(!Check(ofmStorageMode == TileStorage.None || ofmReverse == ActivationReverse.None ||
                    ofmByteLength != 8,
                "OFM reverse with 64-bit output is not supported"))
            {
                return false;
            }
            if(!ValidateOutputChannelReverse())
            {
                return false;
            }
            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }
            // The shift lower bound of 16 matches the 16-bit pre-shift in ExecuteResize, and zero
            // input zero points keep the weighted sum free of offsets.
            if(!Check(upscale == IfmUpscaleMode.None, "IFM upscale is not supported") ||
                !Check(commandRegisters.IfmZeroPoint == 0 && commandRegisters.Ifm2ZeroPoint == 0,
                    "IFM and IFM2 zero points must be zero") ||
                !Check((ofmPrecision & 0x100) != 0, "global output scaling is required") ||
                !Check(commandRegisters.OfmScaleShift >= 16, "output scale shift must be at least 16") ||
                !Check(commandRegisters.OfmScaleDoubleRound <= 30 && commandRegisters.OfmScaleRoundMode <= 5,
                    "invalid output rounding parameters"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set by STOP and kept until the next run consumes it, or until reset or an idle
        /// queue-register write clears it; it lets the next submission continue from QREAD.
        /// </summary>
        private bool resumeAfterStop;
        /// <summary>
        /// Entry from Configs for the MAC count, read by the Config register callbacks.
        /// </summary>
        private U85Config configs;
        /// <summary>
        /// Status bit 9, set on an out-of-range branch; ExecuteCommandStream refuses new
        /// submissions while it is set.
        /// </summary>
        private IFlagRegisterField branchFault;
        /// <summary>
        /// Backs CONDITION_STATUS bit 0; written by WriteOfmValue and tested by conditional
        /// branches.
        /// </summary>
        private IFlagRegisterField conditionResultFlag;
        private IValueRegisterField queueConfig;

        /// <summary>
        /// Fixed pin values behind the capability and hash registers, read only by their register
        /// callbacks.
        /// </summary>
        private readonly ulong configSramCapPins;
        private readonly ulong configExtCapPins;
        private readonly ulong configSramHash0Pins;
        private readonly ulong configSramHash1Pins;
        private readonly ulong configExtHash0Pins;

        /// <summary>
        /// Internal table that DMA writes when the destination LUT bit is set; its 2048-byte size
        /// bounds the offsets GetDmaPlace accepts.
        /// </summary>
        private readonly byte[] lookupTable = new byte[2048];
        /// <summary>
        /// Parameters accumulated from SET commands. They persist across operations and runs until
        /// reset, so each operation sees whatever the stream last wrote.
        /// </summary>
        private U85CommandRegisterState commandRegisters = new U85CommandRegisterState();
        /// <summary>
        /// Backing fields for the region and memory attribute registers, held for host reads and
        /// writes.
        /// </summary>
        private readonly IValueRegisterField[] regionConfig = new IValueRegisterField[RegionCount];
        private readonly IValueRegisterField[] memoryType = new IValueRegisterField[MemoryAttributeCount];
        private readonly IFlagRegisterField[] axiPortExternal = new IFlagRegisterField[MemoryAttributeCount];
        private readonly IValueRegisterField[] memoryDomain = new IValueRegisterField[MemoryAttributeCount];

        /// <summary>
        /// Configuration per MAC count as log2 values in the order MacsLog2, AxiSramLog2,
        /// AxiExtLog2, NumWdLog2; for example, 2048 MACs gives 11, 2, 1 and 2.
        /// </summary>
        private static readonly Dictionary<int, U85Config> Configs = new Dictionary<int, U85Config>
        {
            [128] = new U85Config(7, 1, 0, 0),
            [256] = new U85Config(8, 1, 0, 0),
            [512] = new U85Config(9, 1, 0, 1),
            [1024] = new U85Config(10, 1, 1, 2),
            [2048] = new U85Config(11, 2, 1, 2),
        };

        /// <summary>
        /// QBASE and the base pointers carry 40-bit addresses, and the same width is passed when
        /// command-stream addresses and strides are built.
        /// </summary>
        private const int AddressBits = 40;
        /// <summary>
        /// Ten million decoded commands per run before the stream is abandoned.
        /// </summary>
        private const ulong MaximumExecutedCommands = 10000000;
        /// <summary>
        /// Value returned by the ID register.
        /// </summary>
        private const uint Identifier = 0x20007001;
        private const ulong ProductConfiguration = 2;
        /// <summary>
        /// Reported in Config bits 4-7.
        /// </summary>
        private const ulong CommandStreamVersion = 1;
        /// <summary>
        /// Number of two-bit fields in the region configuration register.
        /// </summary>
        private const int RegionCount = 8;
        private const int MemoryAttributeCount = 4;

        /// <summary>
        /// Config register values for one MAC count.
        /// </summary>
        private record U85Config(ulong MacsLog2, ulong AxiSramLog2, ulong AxiExtLog2, ulong NumWdLog2);

        /// <summary>
        /// Adds the fields used only by this model's operations to the shared register state. Most
        /// hold raw register contents; the scale and step fields are split out of the parameter and
        /// payload by SetPayloadRegister.
        /// </summary>
        private class U85CommandRegisterState : SharedCommandRegisterState
        {
            public ushort IfmBroadcast;
            public ushort ResizeXScaleNM1;
            public ushort ResizeYScaleNM1;
            public ushort ResizeXOffset;
            public ushort ResizeYOffset;
            public ushort WeightFormat;
            public ushort Dma0Size0;
            public ushort Dma0Size1;
            public ushort Dma0IdxRegion;
            public byte OfmScaleDoubleRound;
            public byte OfmScaleRoundMode;
            public uint IfmScale;
            public byte IfmScaleShift;
            public byte IfmScaleDoubleRound;
            public byte IfmScaleRoundMode;
            public uint Ifm2Scale;
            public byte Ifm2ScaleShift;
            public byte Ifm2ScaleDoubleRound;
            public byte Ifm2ScaleRoundMode;
            public int OpScalar;
            public long Dma0SrcStride0;
            public long Dma0SrcStride1;
            public long Dma0DstStride0;
            public long Dma0DstStride1;
            public ulong Dma0Idx;
            public uint Dma0IdxMax;
            public long Dma0IdxSkip1;
            public ulong Weight2Base;
            public uint Weight2Length;
            public ulong Weight3Base;
            public uint Weight3Length;
            public byte ResizeXOneStepInt;
            public ushort ResizeXBlockStepInt;
            public ushort ResizeXOneStepMod;
            public ushort ResizeXBlockStepMod;
            public byte ResizeYOneStepInt;
            public ushort ResizeYBlockStepInt;
            public ushort ResizeYOneStepMod;
            public ushort ResizeYBlockStepMod;
        }

        /// <summary>
        /// Output stage settings built once per operation by TryPrepareActivation and applied to
        /// each element by ActivationStage.
        /// </summary>
        private struct FusedActivation
        {
            public ActivationClipRange ClipRange;
            public long OutputZeroPoint;
            public long ClipMinimum;
            public long ClipMaximum;
            public bool OutputSigned;
        }

        /// <summary>
        /// Bit 12 of ACTIVATION: 0 clamps to the 16-bit min and max registers, 1 disables clamping.
        /// </summary>
        private enum ActivationClipRange
        {
            B16 = 0,
            None = 1,
        }

        /// <summary>
        /// Functions selectable in ACTIVATION bits 0-4; only None can be executed.
        /// </summary>
        private enum ActivationKind
        {
            None,
            Tanh,
            Sigmoid,
            LutU8U8,
            LutS8S8,
            LutS8S16,
            LutS8S32,
            LutS16S16,
            LutS16S32,
            Reserved,
        }

        /// <summary>
        /// OFM precision bits 9-10 select which coordinate is mirrored.
        /// </summary>
        private enum ActivationReverse
        {
            None = 0,
            H = 1,
            W = 2,
            C = 3,
        }

        /// <summary>
        /// Height, width and channel are bit flags that combine into values 0-7, while Scalar is a
        /// separate code.
        /// </summary>
        private enum BroadcastMode : ushort
        {
            None = 0,
            Height = 1,
            Width = 2,
            HeightWidth = 3,
            Channel = 4,
            ChannelHeight = 5,
            ChannelWidth = 6,
            ChannelWidthHeight = 7,
            Scalar = 8,
        }

        /// <summary>
        /// CMD0 opcodes: values below 0x100 run operations, and the rest store a register
        /// parameter.
        /// </summary>
        private enum CommandOpcode : ushort
        {
            OpStop = 0x0,
            OpIrq = 0x1,
            OpConv = 0x2,
            OpDepthwise = 0x3,
            OpPool = 0x5,
            OpElementwise = 0x6,
            OpResize = 0x7,
            OpDmaStart = 0x10,
            OpDmaWait = 0x11,
            OpKernelWait = 0x12,
            OpPmuMask = 0x13,
            SetIfmPadTop = 0x100,
            SetIfmPadLeft = 0x101,
            SetIfmPadRight = 0x102,
            SetIfmPadBottom = 0x103,
            SetIfmDepthM1 = 0x104,
            SetIfmPrecision = 0x105,
            SetIfmUpscale = 0x107,
            SetIfmBroadcast = 0x108,
            SetIfmZeroPoint = 0x109,
            SetIfmWidth0M1 = 0x10A,
            SetIfmHeight0M1 = 0x10B,
            SetIfmHeight1M1 = 0x10C,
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
            SetAccFormat = 0x124,
            SetActivation = 0x125,
            SetActivationMin = 0x126,
            SetActivationMax = 0x127,
            SetWeightRegion = 0x128,
            SetScaleRegion = 0x129,
            SetResizeXScaleNM1 = 0x12A,
            SetResizeYScaleNM1 = 0x12B,
            SetResizeXOffset = 0x12C,
            SetResizeYOffset = 0x12D,
            SetWeightFormat = 0x12E,
            SetBlockdep = 0x12F,
            SetDma0SrcRegion = 0x130,
            SetDma0DstRegion = 0x131,
            SetDma0Size0 = 0x132,
            SetDma0Size1 = 0x133,
            SetDma0IdxRegion = 0x134,
            SetIfm2Broadcast = 0x180,
            SetIfm2Precision = 0x185,
            SetIfm2ZeroPoint = 0x189,
            SetIfm2Width0M1 = 0x18A,
            SetIfm2Height0M1 = 0x18B,
            SetIfm2Height1M1 = 0x18C,
            SetIfm2Region = 0x18F,
        }

        /// <summary>
        /// Source region bits 9-10; selects how many loop dimensions the DMA uses.
        /// </summary>
        private enum DmaStride
        {
            Dimensions1 = 0,
            Dimensions2 = 1,
            Dimensions3 = 2,
            Reserved = 3,
        }

        /// <summary>
        /// Each value equals the elementwise command parameter that selects it.
        /// </summary>
        private enum ElementwiseMode : ushort
        {
            Mul = 0,
            Add = 1,
            Sub = 2,
            Min = 3,
            Max = 4,
            LeakyRelu = 5,
            Abs = 6,
            Clz = 7,
            Shr = 8,
            Shl = 9,
            Lsr = 10,
            Div = 11,
            CmpEq = 16,
            CmpNe = 17,
            CmpGe = 18,
            CmpGt = 19,
            And = 33,
            Or = 34,
            Xor = 35,
            Not = 36,
            AndNot = 42,
        }

        /// <summary>
        /// CMD1 opcodes, all register setters except OpBranch.
        /// </summary>
        private enum PayloadCommandOpcode : ushort
        {
            SetIfmBase0 = 0x0,
            SetIfmBase1 = 0x1,
            SetIfmBase2 = 0x2,
            SetIfmBase3 = 0x3,
            SetIfmStrideX = 0x4,
            SetIfmStrideY = 0x5,
            SetIfmStrideC = 0x6,
            SetOfmBase0 = 0x10,
            SetOfmBase1 = 0x11,
            SetOfmBase2 = 0x12,
            SetOfmBase3 = 0x13,
            SetOfmStrideX = 0x14,
            SetOfmStrideY = 0x15,
            SetOfmStrideC = 0x16,
            SetWeightBase = 0x20,
            SetWeightLength = 0x21,
            SetScaleBase = 0x22,
            SetScaleLength = 0x23,
            SetOfmScale = 0x24,
            SetIfmScale = 0x25,
            SetIfm2Scale = 0x26,
            SetOpScalar = 0x27,
            SetDma0Src = 0x30,
            SetDma0Dst = 0x31,
            SetDma0Len = 0x32,
            SetDma0SrcStride0 = 0x33,
            SetDma0SrcStride1 = 0x34,
            SetDma0DstStride0 = 0x35,
            SetDma0DstStride1 = 0x36,
            SetDma0Idx = 0x37,
            SetDma0IdxMax = 0x38,
            SetDma0IdxSkip1 = 0x39,
            SetIfm2Base0 = 0x80,
            SetIfm2Base1 = 0x81,
            SetIfm2Base2 = 0x82,
            SetIfm2Base3 = 0x83,
            SetIfm2StrideX = 0x84,
            SetIfm2StrideY = 0x85,
            SetIfm2StrideC = 0x86,
            SetWeight1Base = 0x90,
            SetWeight1Length = 0x91,
            SetWeight2Base = 0x92,
            SetWeight2Length = 0x93,
            SetWeight3Base = 0x94,
            SetWeight3Length = 0x95,
            SetResizeXStep = 0x96,
            SetResizeYStep = 0x97,
            OpBranch = 0x100,
        }

        /// <summary>
        /// Byte offsets within the register window.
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
            ConditionStatus = 0x30,
            PowerControl = 0x38,
            RegionConfig = 0x3C,
            MemoryAttribute0 = 0x40,
            MemoryAttribute1 = 0x44,
            MemoryAttribute2 = 0x48,
            MemoryAttribute3 = 0x4C,
            AxiSram = 0x50,
            AxiExt = 0x54,
            ConfigSramCap = 0x60,
            ConfigExtCap = 0x64,
            ConfigSramHash0Low = 0x68,
            ConfigSramHash0High = 0x6C,
            ConfigSramHash1Low = 0x70,
            ConfigSramHash1High = 0x74,
            ConfigExtHash0Low = 0x78,
            ConfigExtHash0High = 0x7C,
            BasePointer0 = 0x80,
            BasePointer1 = 0x84,
            BasePointer2 = 0x88,
            BasePointer3 = 0x8C,
            BasePointer4 = 0x90,
            BasePointer5 = 0x94,
            BasePointer6 = 0x98,
            BasePointer7 = 0x9C,
            BasePointer8 = 0xA0,
            BasePointer9 = 0xA4,
            BasePointer10 = 0xA8,
            BasePointer11 = 0xAC,
            BasePointer12 = 0xB0,
            BasePointer13 = 0xB4,
            BasePointer14 = 0xB8,
            BasePointer15 = 0xBC,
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
            ComponentId3 = 0xFFC,
        }

        /// <summary>
        /// How TryRescale treats a value: None passes it through, Global multiplies by OfmScale and
        /// shifts, ShiftOnly only shifts.
        /// </summary>
        private enum RescaleMode
        {
            None = 0,
            Global = 1,
            ShiftOnly = 2,
        }

        /// <summary>
        /// Each value equals the resize command parameter that selects it.
        /// </summary>
        private enum ResizeMode : ushort
        {
            Bilinear = 0,
            Replicate = 1,
            Nearest = 2,
        }

        /// <summary>
        /// Storage mode from precision bits 14-15: 2x2 tiles, 3x1 tiles, chained (refused here) or
        /// no storage.
        /// </summary>
        private enum TileStorage
        {
            Tile2x2 = 0,
            Tile3x1 = 1,
            Chained = 2,
            None = 3,
        }
    }
}
