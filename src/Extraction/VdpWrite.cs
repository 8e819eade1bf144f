namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// A write to a VDP register.
/// </summary>
/// <param name="Frame">The frame the write happened on.</param>
/// <param name="Register">The register.</param>
/// <param name="Value">What was written.</param>
public readonly record struct VdpWrite(int Frame, int Register, byte Value);
