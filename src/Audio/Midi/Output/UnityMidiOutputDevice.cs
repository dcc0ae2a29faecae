/*
 * An output port keyed like any UnityMidiDevice, by its name and disambiguator, which also holds
 * the bridge's port id; only SetPortId changes that id after construction.
 */
using IZ.Core.Contexts;

namespace Audio.Midi.Output
{
    public class UnityMidiOutputDevice : UnityMidiDevice
    {
        /// <summary>The bridge's port id while open.</summary>
        public int DeviceId { get; private set; }

        public UnityMidiOutputDevice(IZContext context, string name, int portId, int disambiguator = 0)
            : base(context, name, disambiguator) => DeviceId = portId;

        public void SetPortId(int portId) => DeviceId = portId;
    }
}
