using System;
using Audio.Midi;

namespace Veldetro.Midi
{
    /// <summary>The rules of routing sound to MIDI out.</summary>
    public static class MidiOutRouting
    {
        /// <summary>An output key names an external device; empty or null is the internal sound.</summary>
        public static bool IsExternal(string output) => !string.IsNullOrEmpty(output);

        /// <summary>Off on Windows, where a port serves one program at a time.</summary>
        public static bool DefaultForwardsInput(bool isWindows) => !isWindows;

        /// <summary>
        /// Initialises the bridge, then opens the virtual port when asked (a null openVirtual gives
        /// port -1). A failure is reported and gives (false, -1) for init, port -1 for the port.
        /// </summary>
        public static (bool Started, int VirtualPort) TryStart(Func<bool> init, Func<int> openVirtual, Action<string> report)
        {
            if (!init())
            {
                report("[MIDI] output bridge did not initialise; using internal sound");
                return (false, -1);
            }
            if (openVirtual == null) return (true, -1);
            var port = openVirtual();
            if (port < 0) report("[MIDI] virtual output port did not open (" + port + ")");
            return (true, port);
        }

        /// <summary>Control change 123 on the channel.</summary>
        public static MidiMessage AllNotesOff(int channel) => new MidiMessage((byte)(0xB0 | channel), 123, 0);

        /// <summary>Control change 120 on the channel.</summary>
        public static MidiMessage AllSoundOff(int channel) => new MidiMessage((byte)(0xB0 | channel), 120, 0);
    }
}
