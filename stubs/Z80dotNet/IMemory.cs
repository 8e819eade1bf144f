// Stand-in for the memory interface of the Z80.NET package (Konamiman.Z80dotNet), which no
// package registry here serves; written from MiniMsx's calls and the Z80's documented behaviour.
namespace Konamiman.Z80dotNet;

/// <summary>
/// A space the processor reads and writes byte by byte: the 64 KB memory, or the 256 I/O ports.
/// </summary>
public interface IMemory
{
    /// <summary>How many addresses the space holds.</summary>
    int Size { get; }

    /// <summary>The byte at an address.</summary>
    byte this[int address] { get; set; }

    /// <summary>Writes <paramref name="contents"/> from <paramref name="startIndex"/> on, at <paramref name="startAddress"/>.</summary>
    void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null);

    /// <summary>Reads <paramref name="length"/> bytes from <paramref name="startAddress"/>.</summary>
    byte[] GetContents(int startAddress, int length);
}
