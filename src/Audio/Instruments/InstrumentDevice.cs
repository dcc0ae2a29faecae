using Audio.Lib.Users;
using Audio.Midi;
using Veldetro.Core.Recording;

namespace Audio.Instruments
{
    /// <summary>An instrument played through a MIDI input port.</summary>
    public class InstrumentDevice
    {
        private readonly TuneUnityPrefs _prefs;

        public UnityMidiInputDevice MidiInputDevice { get; }

        /// <summary>Whether its notes go on to MIDI out, as the prefs said at the last LoadPrefs.</summary>
        public bool ForwardsToMidiOut { get; private set; }

        public InstrumentDevice(TuneUnityPrefs prefs, UnityMidiInputDevice midiInputDevice)
        {
            _prefs = prefs;
            MidiInputDevice = midiInputDevice;
            LoadPrefs();
        }

        public void LoadPrefs() => ForwardsToMidiOut = _prefs.AudioFlags.HasFlag(AudioPrefFlag.ForwardInputToMidiOut);
    }
}
