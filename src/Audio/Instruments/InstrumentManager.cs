using System.Collections.Generic;

namespace Audio.Instruments
{
    public class InstrumentManager
    {
        /// <summary>The instruments played through MIDI input, added as their inputs connect.</summary>
        public List<InstrumentDevice> ConnectedMidiDevices { get; } = new List<InstrumentDevice>();
    }
}
