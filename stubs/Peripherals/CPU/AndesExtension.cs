// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.CPU
{
    /// <summary>
    /// The Andes CSR state a memory controller fills in: the values the CPU answers for
    /// micm_cfg and mdcm_cfg.
    /// </summary>
    public class AndesExtension
    {
        public ulong InstructionMemoryConfiguration { get; set; }
        public ulong DataMemoryConfiguration { get; set; }
    }
}
