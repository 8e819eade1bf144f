// Stand-in for the memory interface of the Z80.NET package (Konamiman.Z80dotNet), which no
// package registry here serves; written from MiniMsx's calls and the Z80's documented behaviour.
namespace Konamiman.Z80dotNet;

/// <summary>
/// A space the processor reads and writes byte by byte: the 64 KB memory, or the 256 I/O ports.
/// </summary>
public interface IMemory
{
    /// <summary>The byte at an address.</summary>
    byte this[int address] { get; set; }
}
