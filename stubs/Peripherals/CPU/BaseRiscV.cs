// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;
using System.Collections.Generic;

using Pelvito.Renode.Core;
using Pelvito.Renode.Logging;

namespace Pelvito.Renode.Peripherals.CPU
{
    /// <summary>
    /// A CPU reduced to its CSR file, which is how peripherals such as local-memory controllers
    /// talk to it. It executes nothing.
    /// </summary>
    public class BaseRiscV : IPeripheral
    {
        public BaseRiscV(IMachine machine, bool andesExtension = false)
        {
            if(andesExtension)
            {
                AndesExtension = new AndesExtension();
                RegisterCSR(MicmCfg, () => AndesExtension.InstructionMemoryConfiguration, null, "micm_cfg");
                RegisterCSR(MdcmCfg, () => AndesExtension.DataMemoryConfiguration, null, "mdcm_cfg");
            }
        }

        /// <summary>
        /// Nothing to reset: the stand-in keeps no architectural state.
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// Lets a peripheral implement a CSR. A null write operation makes it read-only.
        /// </summary>
        public void RegisterCSR(ulong csr, Func<ulong> readOperation, Action<ulong> writeOperation, string name)
        {
            csrs[csr] = (readOperation, writeOperation, name);
        }

        public ulong ReadCSR(ulong csr)
        {
            if(!csrs.TryGetValue(csr, out var entry))
            {
                this.WarningLog("Read from unknown CSR 0x{0:X}", csr);
                return 0;
            }
            return entry.Read();
        }

        public void WriteCSR(ulong csr, ulong value)
        {
            if(!csrs.TryGetValue(csr, out var entry))
            {
                this.WarningLog("Write of 0x{0:X} to unknown CSR 0x{1:X} dropped", value, csr);
                return;
            }
            if(entry.Write == null)
            {
                this.WarningLog("Write of 0x{0:X} to read-only CSR {1} dropped", value, entry.Name);
                return;
            }
            entry.Write(value);
        }

        /// <summary>
        /// Nothing is translated in the stand-in, so there is no cache to clear.
        /// </summary>
        public void RequestTranslationCacheClearing()
        {
        }

        /// <summary>
        /// Null without the Andes extension.
        /// </summary>
        public AndesExtension AndesExtension { get; }

        private const ulong MicmCfg = 0xFC0;
        private const ulong MdcmCfg = 0xFC1;

        private readonly Dictionary<ulong, (Func<ulong> Read, Action<ulong> Write, string Name)> csrs =
            new Dictionary<ulong, (Func<ulong> Read, Action<ulong> Write, string Name)>();
    }
}
