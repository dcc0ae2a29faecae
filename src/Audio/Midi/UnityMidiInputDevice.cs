/*
 * An input port; it adds nothing to UnityMidiDevice's keying by name.
 */
using IZ.Core.Contexts;

namespace Audio.Midi
{
    public class UnityMidiInputDevice : UnityMidiDevice
    {
        public UnityMidiInputDevice(IZContext context, string name, int disambiguator) : base(context, name, disambiguator) { }
    }
}
