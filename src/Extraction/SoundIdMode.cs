/*
 * Defines four sound-id modes, A, HL, DE and BC, for extraction.
 */
namespace Garmetix.MsxAudio.Extraction;

public enum SoundIdMode { A, HL, DE, BC }
