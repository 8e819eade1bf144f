// Stand-in for the register interface of the Z80.NET package (Konamiman.Z80dotNet), which no
// package registry here serves; it holds the registers MiniMsx reads and writes.
namespace Konamiman.Z80dotNet;

/// <summary>
/// The registers a caller may read and set between instructions. Pairs are signed 16-bit values,
/// so 0xF380 reads as -3200.
/// </summary>
public interface IZ80Registers
{
    byte A { get; set; }
    byte B { get; set; }
    byte C { get; set; }
    byte E { get; set; }
    byte H { get; set; }
    short BC { get; set; }
    short DE { get; set; }
    short HL { get; set; }
    short IX { get; set; }
    short SP { get; set; }
    ushort PC { get; set; }
}
