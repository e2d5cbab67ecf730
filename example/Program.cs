/*
 * Builds a machine with 16 MiB of memory, two NPUs and a RISC-V CPU with local memory, then runs a
 * line-based command script against it. The script comes from the file named by the first
 * argument, or from standard input. Each command either writes to or reads from the bus, reads or
 * writes a CPU CSR, reports the two NPU interrupt lines, or resets the machine. Malformed lines
 * and recoverable device errors are reported with their line number. The script still runs to its
 * end, and the exit code shows whether any line failed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using Pelvito.Renode.Core;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Peripherals.ARM_Ethos;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.CPU;
using Pelvito.Renode.Peripherals.Memory;
using Pelvito.Renode.Peripherals.MemoryControllers;

namespace Pelvito.Example
{
    /// <summary>
    /// Does the host's part and no more: builds the platform, resets the machine and runs the
    /// script's commands against the bus and the CPU's CSRs (see README.md).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var machine = new Machine();
            var bus = machine.SystemBus;
            // A 0x100_0000-byte memory at 0x1000_0000, so it spans up to 0x10FF_FFFF.
            bus.Register(new MappedMemory(machine, 0x100_0000), new BusRangeRegistration(0x1000_0000, 0x100_0000));
            var u55 = new ARM_EthosU55(machine, 256);
            bus.Register(u55, new BusRangeRegistration(0x4000_0000, (ulong)u55.Size));
            var u85 = new ARM_EthosU85(machine, 256);
            bus.Register(u85, new BusRangeRegistration(0x4100_0000, (ulong)u85.Size));
            var cpu = new BaseRiscV(machine, andesExtension: true);
            var ilm = new MappedMemory(machine, 0x1_0000);
            var dlm = new MappedMemory(machine, 0x1_0000);
            var systemMemory = new MappedMemory(machine, 0x40_0000, 0x1_0000);
            var localMemory = new AndesLocalMemory(machine, ilm, dlm, cpu, 0x0, 0x20_0000, systemMemory, eccEnabled: false, systemAddress: 0);
            // Known to the bus, so the machine reset reaches them.
            bus.Register(cpu, NullRegistrationPoint.Instance);
            bus.Register(localMemory, NullRegistrationPoint.Instance);
            // Runs after every Register call, so the CPU and local memory, which are registered
            // without an address, are reset too.
            machine.Reset();

            var script = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            var failed = false;
            var lineNumber = 0;
            string line;
            while((line = script.ReadLine()) != null)
            {
                lineNumber++;
                // Text from the first '#' on is dropped, and a null separator splits on whitespace
                // runs. For example, "read 0x10 # x" gives ["read", "0x10"], and a blank or
                // comment-only line gives no words.
                var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if(words.Length == 0)
                {
                    continue;
                }
                try
                {
                    switch(words[0])
                    {
                        case "write":
                            Arguments(words, 2);
                            // Capping the value at uint.MaxValue keeps the cast from truncating,
                            // so "write 0x40000000 0x100000000" fails as a bad number.
                            bus.WriteDoubleWord(Number(words[1]), (uint)Number(words[2], uint.MaxValue));
                            break;
                        case "read":
                            Arguments(words, 1);
                            var address = Number(words[1]);
                            Console.WriteLine("0x{0:X8} = 0x{1:X8}", address, bus.ReadDoubleWord(address));
                            break;
                        case "load":
                            Arguments(words, 2);
                            // Convert.FromHexString throws FormatException on odd-length or
                            // non-hex text, which the catch below reports.
                            bus.WriteBytes(Convert.FromHexString(words[2]), Number(words[1]));
                            break;
                        case "dump":
                            Arguments(words, 2);
                            // The length is capped so the int cast cannot wrap. The bytes are
                            // printed sixteen to a line, and the last line may be shorter.
                            var bytes = bus.ReadBytes(Number(words[1]), (int)Number(words[2], int.MaxValue));
                            foreach(var chunk in bytes.Chunk(16))
                            {
                                Console.WriteLine(string.Join(" ", chunk.Select(value => value.ToString("X2"))));
                            }
                            break;
                        case "csrr":
                            Arguments(words, 1);
                            // CSR numbers have 12 bits, hence the 0xFFF limit.
                            var csr = Number(words[1], 0xFFF);
                            Console.WriteLine("csr 0x{0:X} = 0x{1:X}", csr, cpu.ReadCSR(csr));
                            break;
                        case "csrw":
                            Arguments(words, 2);
                            cpu.WriteCSR(Number(words[1], 0xFFF), Number(words[2]));
                            break;
                        case "irq":
                            Arguments(words, 0);
                            Console.WriteLine("u55 irq {0}, u85 irq {1}", u55.IRQ.IsSet ? 1 : 0, u85.IRQ.IsSet ? 1 : 0);
                            break;
                        case "reset":
                            Arguments(words, 0);
                            machine.Reset();
                            break;
                        default:
                            throw new FormatException($"unknown command '{words[0]}'");
                    }
                }
                catch(Exception e) when(e is FormatException || e is RecoverableException)
                {
                    // Only format and recoverable errors are caught here. Any other exception ends
                    // the program.
                    Console.Error.WriteLine("line {0}: {1}", lineNumber, e.Message);
                    failed = true;
                }
            }
            return failed ? 1 : 0;
        }

        private static void Arguments(string[] words, int count)
        {
            // words[0] is the command itself, so count arguments means count + 1 words.
            if(words.Length != count + 1)
            {
                throw new FormatException($"{words[0]} takes {count} argument(s), got {words.Length - 1}");
            }
        }

        /// <summary>
        /// Hex with 0x, else decimal; no sign, no spaces, nothing above the maximum.
        /// </summary>
        private static ulong Number(string text, ulong maximum = ulong.MaxValue)
        {
            // The prefix is matched case-insensitively, so "0X1f" gives 31. A bare "0x" leaves an
            // empty string, which fails to parse. NumberStyles.None rejects signs and spaces, so
            // "-1" and "+1" fail, and Number("4096", 0xFFF) fails on the maximum.
            var hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if(!ulong.TryParse(hex ? text.Substring(2) : text, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                CultureInfo.InvariantCulture, out var value) || value > maximum)
            {
                throw new FormatException($"bad number '{text}'");
            }
            return value;
        }
    }
}
