namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// A contiguous run of written VRAM bytes.
/// </summary>
/// <param name="Frame">The frame the write happened on.</param>
/// <param name="Address">The first VRAM address written.</param>
/// <param name="Count">The number of bytes written.</param>
/// <param name="Caller">The address of the code that wrote them.</param>
public readonly record struct VramSpan(int Frame, int Address, int Count, ushort Caller);
