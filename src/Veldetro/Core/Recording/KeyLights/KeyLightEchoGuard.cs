using System;

namespace Veldetro.Core.Recording.KeyLights
{
    /// <summary>
    /// Tells a device that plays our light commands back as notes: a press of a key whose light was
    /// sent a few hundredths of a second before is an echo, and a few echoes in a row are echoing.
    /// </summary>
    public sealed class KeyLightEchoGuard
    {
        private const double EchoWindowSeconds = 0.05;
        private const int EchoesInARow = 3;

        private readonly double?[] _sent = new double?[128];
        private int _echoes;

        public bool IsEchoing { get; private set; }

        public void Sent(byte key, double now) => _sent[key & 0x7F] = now;

        public void Pressed(byte key, double now)
        {
            var sent = _sent[key & 0x7F];
            if (sent is double at && now - at <= EchoWindowSeconds)
            {
                if (++_echoes >= EchoesInARow) IsEchoing = true;
            }
            else _echoes = 0;
        }

        public void Reset()
        {
            Array.Clear(_sent, 0, _sent.Length);
            _echoes = 0;
            IsEchoing = false;
        }
    }
}
