/*
 * Audio pref bits; InstrumentDevice reads ForwardInputToMidiOut in LoadPrefs.
 */
using System;

namespace Veldetro.Core.Recording
{
    [Flags]
    public enum AudioPrefFlag
    {
        None = 0,
        ForwardInputToMidiOut = 1
    }
}
