using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// CONV and DEPTHWISE on the Ethos-U55 as a driver runs them: an int8 IFM, a weight stream and
    /// a bias/scale stream in RAM, registers set by the command stream, and the OFM bytes compared
    /// with a plain reference loop. The layer is a 3x3 kernel at unit stride over a 3x4 IFM, padded
    /// top 1, bottom 1, left 0 and right 1, giving a 3x3 OFM of ten channels: two OFM blocks of 8,
    /// so that the weights of the second follow the padding of the first in the stream.
    /// </summary>
    public class U55ConvolutionTests
    {
        /// <summary>
        /// The two weight orders stream the same tensor differently. Depth-first takes 32 input
        /// channels so that its 32-channel IFM block is full.
        /// </summary>
        [Theory]
        [InlineData(false, 32)]
        [InlineData(true, 2)]
        public void ConvolutionMatchesReference(bool partKernelFirst, int inputDepth)
        {
            var weights = MakeWeights(inputDepth, seed: 1);
            var bench = Run(inputDepth, false, partKernelFirst, EncodeWeights(OrderWeights(weights, false, partKernelFirst)));
            Assert.Equal(Done, bench.Status);
            Assert.Equal(Reference(weights, depthwise: false), bench.Dump(OfmAddress, OfmBytes));
        }

        /// <summary>
        /// Output channel c reads input channel c only, and each 3x3 sub-kernel is streamed as 12
        /// elements. These weights are Golomb-Rice coded (wDiv 5) rather than stored.
        /// </summary>
        [Fact]
        public void DepthwiseMatchesReference()
        {
            var weights = MakeWeights(1, seed: 2);
            var bench = Run(Outputs, true, false, EncodeWeights(OrderWeights(weights, true, false), wDiv: 5));
            Assert.Equal(Done, bench.Status);
            Assert.Equal(Reference(weights, depthwise: true), bench.Dump(OfmAddress, OfmBytes));
        }

        /// <summary>
        /// Each stream is valid but for the one field named, so a decoder that let the field
        /// through would finish the convolution instead.
        /// </summary>
        [Theory]
        [InlineData(6, 7, false)] // the first slice loads no palette
        [InlineData(4, 7, true)] // reserved zDiv
        [InlineData(5, 7, true)]
        [InlineData(6, 6, true)] // reserved wDiv
        public void InvalidWeightStreamEndsInParseError(int zDiv, int wDiv, bool newPalette)
        {
            var weights = MakeWeights(2, seed: 3);
            var bench = Run(2, false, true, EncodeWeights(OrderWeights(weights, false, true), zDiv, wDiv, newPalette));
            Assert.Equal(NpuBench.ParseError, bench.Status);
            Assert.All(bench.Dump(OfmAddress, OfmBytes), value => Assert.Equal(Marker, value));
        }

        /// <summary>
        /// Decoded weights are cached by address and length, so other weights written over the
        /// same bytes must be noticed and decoded again.
        /// </summary>
        [Fact]
        public void RewrittenWeightsAreDecodedAgain()
        {
            var first = MakeWeights(2, seed: 1);
            var second = MakeWeights(2, seed: 4);
            var firstStream = EncodeWeights(OrderWeights(first, false, true));
            var secondStream = EncodeWeights(OrderWeights(second, false, true));
            Assert.Equal(firstStream.Length, secondStream.Length);

            var bench = Run(2, false, true, firstStream);
            Assert.Equal(Reference(first, depthwise: false), bench.Dump(OfmAddress, OfmBytes));
            bench.Load(WeightAddress, secondStream);
            bench.Run(Commands(2, false, true, secondStream.Length));
            Assert.Equal(Done, bench.Status);
            Assert.Equal(Reference(second, depthwise: false), bench.Dump(OfmAddress, OfmBytes));
        }

        private static NpuBench Run(int inputDepth, bool depthwise, bool partKernelFirst, byte[] weightStream)
        {
            var bench = NpuBench.U55();
            bench.SetRegions(RegionBases);
            var ifm = new List<byte>();
            for(var row = 0; row < IfmHeight; row++)
            {
                for(var column = 0; column < IfmWidth; column++)
                {
                    for(var channel = 0; channel < inputDepth; channel++)
                    {
                        ifm.Add((byte)Ifm(row, column, channel));
                    }
                }
            }
            bench.Load(RegionBases[1] + IfmOffset, ifm.ToArray());
            bench.Load(OfmAddress, Enumerable.Repeat(Marker, OfmBytes).ToArray());
            bench.Load(WeightAddress, weightStream);
            var scales = new BitWriter();
            for(var channel = 0; channel < Outputs; channel++)
            {
                scales.Write((ulong)Bias(channel), 40);
                scales.Write(Scale(channel), 32);
                scales.Write((ulong)Shift(channel), 6);
                scales.Write(0, 2);
            }
            bench.Load(RegionBases[4] + ScaleOffset, scales.ToArray());
            bench.Run(Commands(inputDepth, depthwise, partKernelFirst, weightStream.Length));
            return bench;
        }

        private static CommandStream Commands(int inputDepth, bool depthwise, bool partKernelFirst, int weightLength)
        {
            return new CommandStream()
                .Cmd0(0x10F, 1).Cmd1(0x000, IfmOffset)                  // IFM_REGION, IFM_BASE0
                .Cmd1(0x004, (uint)inputDepth)                          // IFM_STRIDE_X
                .Cmd1(0x005, (uint)(IfmWidth * inputDepth))             // IFM_STRIDE_Y
                .Cmd1(0x006, 1)                                         // IFM_STRIDE_C
                .Cmd0(0x10A, IfmWidth - 1).Cmd0(0x10B, IfmHeight - 1)   // IFM_WIDTH0_M1, IFM_HEIGHT0_M1
                .Cmd0(0x104, inputDepth - 1)                            // IFM_DEPTH_M1
                .Cmd0(0x105, 0x0001)                                    // IFM_PRECISION: int8 NHWC
                .Cmd0(0x109, IfmZeroPoint & 0xFFFF)                     // IFM_ZERO_POINT
                .Cmd0(0x100, PadTop).Cmd0(0x101, PadLeft)               // IFM_PAD_TOP, IFM_PAD_LEFT
                .Cmd0(0x102, PadRight).Cmd0(0x103, PadBottom)           // IFM_PAD_RIGHT, IFM_PAD_BOTTOM
                .Cmd0(0x11F, 2).Cmd1(0x010, OfmOffset)                  // OFM_REGION, OFM_BASE0
                .Cmd1(0x014, Outputs).Cmd1(0x015, OfmWidth * Outputs)   // OFM_STRIDE_X, OFM_STRIDE_Y
                .Cmd1(0x016, 1)                                         // OFM_STRIDE_C
                .Cmd0(0x111, OfmWidth - 1).Cmd0(0x112, OfmHeight - 1)   // OFM_WIDTH_M1, OFM_HEIGHT_M1
                .Cmd0(0x113, Outputs - 1)                               // OFM_DEPTH_M1
                .Cmd0(0x11A, OfmWidth - 1).Cmd0(0x11B, OfmHeight - 1)   // OFM_WIDTH0_M1, OFM_HEIGHT0_M1
                .Cmd0(0x115, OfmWidth - 1).Cmd0(0x116, OfmHeight - 1)   // OFM_BLK_WIDTH_M1, OFM_BLK_HEIGHT_M1
                .Cmd0(0x117, OfmBlockDepth - 1)                         // OFM_BLK_DEPTH_M1
                // OFM_PRECISION: int8 NHWC, bit 8 clear for per-channel scaling, rounding 2 (natural)
                .Cmd0(0x114, 0x8001)
                .Cmd0(0x118, OfmZeroPoint)                              // OFM_ZERO_POINT
                .Cmd0(0x120, Kernel - 1).Cmd0(0x121, Kernel - 1)        // KERNEL_WIDTH_M1, KERNEL_HEIGHT_M1
                .Cmd0(0x122, partKernelFirst ? 0x4 : 0x0)               // KERNEL_STRIDE: unit, bit 2 weight order
                .Cmd0(0x125, 0).Cmd0(0x126, 0xFF80).Cmd0(0x127, 0x7F)   // ACTIVATION none, clip to int8
                .Cmd0(0x128, 3).Cmd1(0x020, WeightOffset)               // WEIGHT_REGION, WEIGHT_BASE
                .Cmd1(0x021, (uint)weightLength)                        // WEIGHT_LENGTH
                .Cmd0(0x129, 4).Cmd1(0x022, ScaleOffset)                // SCALE_REGION, SCALE_BASE
                .Cmd1(0x023, 10 * Outputs)                              // SCALE_LENGTH: 80 bits a channel
                .Cmd0(0x10D, 16).Cmd0(0x12D, 46)                        // IFM_IB_END, AB_START in KB
                .Cmd0(depthwise ? 0x003 : 0x002)
                .Stop();
        }

        /// <summary>
        /// Streams weights[o, ky, kx, i] in the encoder's order for OFM blocks of 8 and one
        /// sub-kernel: IFM blocks of 32 channels (16 part-kernel-first); in each, depth-first takes
        /// every kernel element with its groups of 8 IFM channels, and part-kernel-first every group
        /// of 8 IFM channels with the kernel elements padded to a multiple of 4, as depthwise pads
        /// them too. Innermost come 8 OFM by 8 IFM channels (1 for depthwise). Padding is zero.
        /// </summary>
        private static List<int> OrderWeights(int[,,,] weights, bool depthwise, bool partKernelFirst)
        {
            var inputDepth = weights.GetLength(3);
            var elements = depthwise || partKernelFirst ? (Kernel * Kernel + 3) / 4 * 4 : Kernel * Kernel;
            var ifmBlockDepth = partKernelFirst ? 16 : 32;
            var groupInputs = depthwise ? 1 : 8;
            var stream = new List<int>();
            for(var ofmBlock = 0; ofmBlock < Outputs; ofmBlock += OfmBlockDepth)
            {
                for(var ifmBlock = 0; ifmBlock < inputDepth; ifmBlock += ifmBlockDepth)
                {
                    var blockDepth = Math.Min(ifmBlockDepth, inputDepth - ifmBlock);
                    for(var outer = 0; outer < (partKernelFirst ? blockDepth : 1); outer += 8)
                    {
                        for(var element = 0; element < elements; element++)
                        {
                            for(var inner = 0; inner < (partKernelFirst ? 1 : blockDepth); inner += 8)
                            {
                                for(var entry = 0; entry < 8 * groupInputs; entry++)
                                {
                                    var output = ofmBlock + entry / groupInputs;
                                    var input = ifmBlock + outer + inner + entry % groupInputs;
                                    var inside = element < Kernel * Kernel && input < inputDepth && output < Outputs;
                                    stream.Add(inside ? weights[output, element / Kernel, element % Kernel, input] : 0);
                                }
                            }
                        }
                    }
                }
            }
            return stream;
        }

        /// <summary>
        /// One slice and the end marker (zDiv 7, then zero bits to a 128-bit boundary). zDiv 6
        /// codes no zero runs. With no palette each weight is a direct value at offset 0: its
        /// magnitude shifted left with the sign in bit 0. wDiv 7 stores the values IndexBits wide;
        /// a smaller wDiv codes each with quotient 0, a clear bit in a 12-bit unary chunk, and the
        /// value as a wDiv-bit remainder written after the next chunk's unary bits. A first slice
        /// that loads no palette has no index width, so its values take no bits.
        /// </summary>
        private static byte[] EncodeWeights(List<int> stream, int zDiv = 6, int wDiv = 7, bool newPalette = true)
        {
            var writer = new BitWriter();
            writer.Write((ulong)zDiv, 3);
            writer.Write((ulong)stream.Count - 1, 15);
            writer.Write((ulong)wDiv, 3);
            writer.Write(0, 1); // no wTruncate
            writer.Write(newPalette ? 1UL : 0UL, 1);
            if(newPalette)
            {
                writer.Write(0, 5); // direct offset
                writer.Write(0, 5); // palette size: none
                writer.Write(IndexBits - 2, 3);
            }
            var values = stream.Select(weight => (ulong)(weight < 0 ? 1 - 2 * weight : 2 * weight)).ToList();
            if(wDiv == 7)
            {
                foreach(var value in values)
                {
                    writer.Write(value, newPalette ? IndexBits : 0);
                }
            }
            else
            {
                for(var chunk = 0; chunk < values.Count + 12; chunk += 12)
                {
                    if(chunk < values.Count)
                    {
                        writer.Write(0, 12);
                    }
                    for(var position = Math.Max(0, chunk - 12); position < Math.Min(chunk, values.Count); position++)
                    {
                        writer.Write(values[position], wDiv);
                    }
                }
            }
            writer.Write(7, 3);
            writer.AlignTo(128);
            return writer.ToArray();
        }

        /// <summary>
        /// Worked out with plain loops: padded taps add nothing, the channel's bias joins the sum,
        /// which is multiplied by the channel's scale and shifted right rounding half up, and the
        /// OFM zero point is added before saturating to int8.
        /// </summary>
        private static byte[] Reference(int[,,,] weights, bool depthwise)
        {
            var ofm = new byte[OfmBytes];
            for(var output = 0; output < Outputs; output++)
            {
                for(var row = 0; row < OfmHeight; row++)
                {
                    for(var column = 0; column < OfmWidth; column++)
                    {
                        var sum = 0L;
                        for(var ky = 0; ky < Kernel; ky++)
                        {
                            for(var kx = 0; kx < Kernel; kx++)
                            {
                                var inputRow = row + ky - PadTop;
                                var inputColumn = column + kx - PadLeft;
                                if(inputRow < 0 || inputRow >= IfmHeight || inputColumn < 0 || inputColumn >= IfmWidth)
                                {
                                    continue;
                                }
                                for(var input = 0; input < weights.GetLength(3); input++)
                                {
                                    var channel = depthwise ? output : input;
                                    sum += (Ifm(inputRow, inputColumn, channel) - IfmZeroPoint) * weights[output, ky, kx, input];
                                }
                            }
                        }
                        var scaled = ((sum + Bias(output)) * Scale(output) + (1L << (Shift(output) - 1))) >> Shift(output);
                        ofm[(row * OfmWidth + column) * Outputs + output] = (byte)Math.Clamp(scaled + OfmZeroPoint, -128, 127);
                    }
                }
            }
            return ofm;
        }

        private static int[,,,] MakeWeights(int inputDepth, int seed)
        {
            var weights = new int[Outputs, Kernel, Kernel, inputDepth];
            for(var index = 0; index < weights.Length; index++)
            {
                weights[index / (Kernel * Kernel * inputDepth), index / (Kernel * inputDepth) % Kernel, index / inputDepth % Kernel, index % inputDepth] =
                    Pick(seed * 1000 + index, 15);
            }
            return weights;
        }

        /// <summary>
        /// Per-channel bias, scale and shift, the bias negative up to channel 3 and the scale
        /// above 2^31 from channel 8.
        /// </summary>
        private static long Bias(int channel)
        {
            return 40 * channel - 150;
        }

        private static uint Scale(int channel)
        {
            return 0x4000_0000u + (uint)channel * 0x0800_0000u;
        }

        private static int Shift(int channel)
        {
            return 33 + channel % 3;
        }

        private static int Ifm(int row, int column, int channel)
        {
            return Pick((row * IfmWidth + column) * 64 + channel, 8);
        }

        /// <summary>
        /// A fixed scattered value in -limit..limit, so that a misplaced element changes the result.
        /// </summary>
        private static int Pick(int index, int limit)
        {
            return (int)(((uint)index + 1) * 2654435761u >> 24) % (2 * limit + 1) - limit;
        }

        private const int IfmHeight = 3;
        private const int IfmWidth = 4;
        private const int OfmHeight = 3;
        private const int OfmWidth = 3;
        private const int Outputs = 10;
        private const int OfmBlockDepth = 8;
        private const int Kernel = 3;
        private const int PadTop = 1;
        private const int PadBottom = 1;
        private const int PadLeft = 0;
        private const int PadRight = 1;
        private const int IfmZeroPoint = -3;
        private const int OfmZeroPoint = 5;
        private const int IndexBits = 6;
        private const int OfmBytes = OfmHeight * OfmWidth * Outputs;
        private const byte Marker = 0xEE;
        private const uint IfmOffset = 0x40;
        private const uint OfmOffset = 0x20;
        private const uint WeightOffset = 0x10;
        private const uint ScaleOffset = 0x30;
        private const uint Done = NpuBench.EndReached | NpuBench.IrqRaised;

        /// <summary>
        /// BASEP for regions 0 to 4: unused, IFM, OFM, weights and bias/scale.
        /// </summary>
        private static readonly ulong[] RegionBases = { 0, NpuBench.RamBase + 0x1000, NpuBench.RamBase + 0x2000, NpuBench.RamBase + 0x3000, NpuBench.RamBase + 0x6000 };
        private static readonly ulong OfmAddress = RegionBases[2] + OfmOffset;
        private static readonly ulong WeightAddress = RegionBases[3] + WeightOffset;
    }
}
