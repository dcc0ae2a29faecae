/*
 * Keeps the input ports, through MidiIO's device list, along with a map from each port to the
 * instrument it plays. AssociateDevice adds or replaces an entry, so a port has one instrument at
 * most.
 */
using System.Collections.Generic;
using Audio.Instruments;

namespace Audio.Midi
{
    /// <summary>MIDI input ports, and the instrument each one plays.</summary>
    public class MidiInputManager : MidiIO<UnityMidiInputDevice>
    {
        private readonly Dictionary<UnityMidiInputDevice, InstrumentDevice> _instruments =
            new Dictionary<UnityMidiInputDevice, InstrumentDevice>();

        public IReadOnlyDictionary<UnityMidiInputDevice, InstrumentDevice> Instruments => _instruments;

        public MidiInputManager(MidiManager midi) : base(midi) { }

        public void AssociateDevice(UnityMidiInputDevice input, InstrumentDevice instrument) => _instruments[input] = instrument;
    }
}
