/*
 * Processor architectures of package files; Any is the zero value and marks files that fit all
 * architectures.
 */
namespace CA.Core.Acap
{
    public enum AcapArchitecture
    {
        Any,
        Mips,
        Cris,
        ArmV6,
        ArmV7,
        ArmV7HF,
        Aarch64,
    }
}
