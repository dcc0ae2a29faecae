/*
 * Holds both MIDI sides for one AudioVideo and shares its context. AudioVideo is set before Output
 * is built, because the output side reads the prefs through it while it is being built. Dispose
 * tears down output, then input, then the base.
 */
using Audio.Lib;
using Audio.Midi.Output;

namespace Audio.Midi
{
    /// <summary>MIDI in and out of the audio side.</summary>
    public class MidiManager : LogicBase
    {
        public AudioVideo AudioVideo { get; }
        public MidiInputManager Input { get; }
        public MidiOutputManager Output { get; }

        public MidiManager(AudioVideo audioVideo) : base(audioVideo.Context)
        {
            AudioVideo = audioVideo;
            Input = new MidiInputManager(this);
            Output = new MidiOutputManager(this);
        }

        public override void Dispose()
        {
            Output.Dispose();
            Input.Dispose();
            base.Dispose();
        }
    }
}
