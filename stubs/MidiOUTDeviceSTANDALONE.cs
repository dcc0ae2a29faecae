// Stand-in for the native MIDI-out plug-in and the devices attached to it: no MIDI device exists
// here. The attached devices come from MIDI_OUT_DEVICES ("Keys;Keys;Synth": two devices named Keys
// and one Synth); a host or test may change AttachedDevices and then call
// MidiOutputManager.Refresh(), as a device is plugged in or out. What each port receives is kept in
// Received. The macOS plug-in is what calls RtMidiCoreMidiClient.Shared.Init; this one does not.
using System;
using System.Collections.Generic;

namespace Audio.Midi
{
    public class MidiOUTDeviceSTANDALONE : IMidiOutputBridge
    {
        public static readonly List<string> AttachedDevices = new List<string>(
            (Environment.GetEnvironmentVariable("MIDI_OUT_DEVICES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries));

        /// <summary>Each message sent, with the name of the device (or virtual port) it went to.</summary>
        public static readonly List<(string Device, byte[] Bytes)> Received = new List<(string, byte[])>();

        /// <summary>Open ports by id: the device's name, and whether it is a virtual port of this app.</summary>
        private readonly Dictionary<int, (string Name, bool Virtual)> _ports = new Dictionary<int, (string, bool)>();
        private int _lastId;

        public bool Init() => true;

        public int OpenVirtualPort(string name) => Open(name, true);

        public void CloseVirtualPort(int id) => _ports.Remove(id);

        public int GetDeviceCount() => AttachedDevices.Count;

        public string GetDeviceName(int index) => AttachedDevices[index];

        public int ConnectDevice(int index)
            => index >= 0 && index < AttachedDevices.Count ? Open(AttachedDevices[index], false) : -1;

        public void DisconnectDevice(int id) => _ports.Remove(id);

        public int SendMessage(byte command, byte data1, byte data2, int id) => SendData(new[] { command, data1, data2 }, id);

        public int SendData(byte[] data, int id)
        {
            if (!_ports.TryGetValue(id, out var port) || !port.Virtual && !AttachedDevices.Contains(port.Name)) return -1;
            Received.Add((port.Name, (byte[])data.Clone()));
            return 0;
        }

        public void Dispose() => _ports.Clear();

        private int Open(string name, bool isVirtual)
        {
            _ports[++_lastId] = (name, isVirtual);
            return _lastId;
        }
    }
}
