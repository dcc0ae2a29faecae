using Audio.Instruments;
using Audio.Lib.Users;
using Audio.Midi;
using IZ.Core.Contexts;

namespace Audio.Lib
{
    /// <summary>The start of the audio side: the prefs, the instruments and MIDI.</summary>
    public class AudioVideo : LogicBase
    {
        public TuneUnityPrefs Prefs { get; }
        public InstrumentManager Instruments { get; }
        public MidiManager Midi { get; }

        /// <summary>In this order: the MIDI output manager reads the prefs as it is built.</summary>
        public AudioVideo(IZContext context) : base(context)
        {
            Prefs = new TuneUnityPrefs();
            Instruments = new InstrumentManager();
            Midi = new MidiManager(this);
        }

        public override void Dispose()
        {
            Midi.Dispose();
            base.Dispose();
        }
    }
}
