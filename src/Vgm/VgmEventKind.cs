/*
 * Tags events as Psg or Scc in one byte; the default is Psg.
 */
namespace Garmetix.MsxAudio.Vgm;

public enum VgmEventKind : byte { Psg, Scc }
