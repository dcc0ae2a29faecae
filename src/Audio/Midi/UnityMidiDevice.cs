using Audio.Lib;
using IZ.Core.Contexts;

namespace Audio.Midi
{
    /// <summary>A MIDI port, known by its key: the name, numbered when several share it.</summary>
    public abstract class UnityMidiDevice : LogicBase
    {
        public string DeviceKey { get; }
        /// <summary>The index at the bridge; -1 for a port of this app's own.</summary>
        public int DeviceIndex { get; set; }
        public DeviceState DeviceState { get; set; }

        protected UnityMidiDevice(IZContext context, string name, int disambiguator) : base(context)
            => DeviceKey = GetDeviceKey(name, disambiguator);

        /// <summary>The name alone for 0, else e.g. "Keys (2)".</summary>
        public static string GetDeviceKey(string name, int disambiguator)
            => disambiguator == 0 ? name : name + " (" + disambiguator + ")";
    }
}
