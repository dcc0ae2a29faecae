using System;
using System.Collections.Generic;
using System.Linq;
using Audio.Lib;

namespace Audio.Midi
{
    /// <summary>One side of MIDI (in or out): its devices, each kept under its device key.</summary>
    public abstract class MidiIO<T> : LogicBase where T : UnityMidiDevice
    {
        private readonly List<T> _devices = new List<T>();

        public MidiManager Midi { get; }
        public AudioVideo AudioVideo => Midi.AudioVideo;

        /// <summary>Every device seen, the missing ones too.</summary>
        public IReadOnlyList<T> AllDevices => _devices;

        public List<T> AvailableDevices => _devices.Where(d => d.DeviceState != DeviceState.Missing).ToList();

        protected MidiIO(MidiManager midi) : base(midi.Context) => Midi = midi;

        /// <summary>The device already under that key, else a new one kept under it.</summary>
        protected T AddDevice(int index, string key, Func<string, T> create)
        {
            var device = GetDevice(key);
            if (device != null) return device;
            device = create(key);
            device.DeviceIndex = index;
            _devices.Add(device);
            return device;
        }

        public T GetDevice(string key) => _devices.FirstOrDefault(d => d.DeviceKey == key);
    }
}
