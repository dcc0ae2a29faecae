/*
 * Declares the MIDI-out bridge's calls: the id from OpenVirtualPort or ConnectDevice is what the
 * send, close and disconnect calls take.
 */
using System;

namespace Audio.Midi
{
    /// <summary>The native MIDI-out plug-in. A result below 0 is a failure.</summary>
    public interface IMidiOutputBridge : IDisposable
    {
        bool Init();
        int OpenVirtualPort(string name);
        void CloseVirtualPort(int id);
        int GetDeviceCount();
        string GetDeviceName(int index);
        int ConnectDevice(int index);
        void DisconnectDevice(int id);
        /// <summary>
        /// One three-byte message; SendData carries longer data.
        /// </summary>
        int SendMessage(byte commandAndChannel, byte data1, byte data2, int id);
        int SendData(byte[] data, int id);
    }
}
