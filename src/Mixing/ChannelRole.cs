/*
 * Names six mixing roles; Silent comes first, so it is the default value.
 */
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Mixing;

public enum ChannelRole { Silent, Lead, Bass, Arpeggio, Harmony, Percussion }
