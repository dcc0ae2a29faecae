using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Recording.KeyLights
{
    /// <summary>
    /// What the device has lit, and the frames that take it to a guide: a light on is a note-on at
    /// velocity 127, a light off a note-off (never a note-on at velocity 0, which would read as a
    /// light). Keys outside Low..High are never sent.
    /// </summary>
    public sealed class KeyLightState
    {
        private readonly KeyLightSettings _settings;
        private readonly SortedSet<int> _lit = new SortedSet<int>();
        private bool _known;
        private double _lastSent;

        public KeyLightState(KeyLightSettings settings) => _settings = settings;

        private IEnumerable<int> Range => KeysOf(_settings);

        /// <summary>Every key of the range, on or off as the guide says (null: all off).</summary>
        public IReadOnlyList<byte[]> Resync(KeyGuide guide, double now)
        {
            _lit.Clear();
            _known = true;
            return Sent(Range.Select(key => Set(key, Wants(guide, key))).ToList(), now);
        }

        /// <summary>Only the keys that change since the last frames; in full after Forget.</summary>
        public IReadOnlyList<byte[]> Show(KeyGuide guide, double now)
        {
            if (!_known) return Resync(guide, now);
            return Sent(Range.Where(key => Wants(guide, key) != _lit.Contains(key))
                .Select(key => Set(key, Wants(guide, key))).ToList(), now);
        }

        /// <summary>Off for each key lit.</summary>
        public IReadOnlyList<byte[]> Clear() => _lit.ToList().Select(key => Set(key, false)).ToList();

        /// <summary>What is lit becomes unknown: the next Show sends in full.</summary>
        public void Forget()
        {
            _lit.Clear();
            _known = false;
        }

        /// <summary>For a profile with a keep-alive, the lit keys again once that period has passed since the last frames.</summary>
        public IReadOnlyList<byte[]> Tick(double now)
        {
            var period = _settings.ProfileInfo?.KeepAliveSeconds ?? 0;
            if (period <= 0 || now - _lastSent < period) return Array.Empty<byte[]>();
            return Sent(_lit.Select(key => Frame(key, true)).ToList(), now);
        }

        /// <summary>A guide of every key in the range.</summary>
        public static KeyGuide TestGuide(KeyLightSettings settings, long epoch)
            => new KeyGuide(KeysOf(settings), epoch);

        /// <summary>The keys from Low to High that are MIDI notes.</summary>
        private static IEnumerable<int> KeysOf(KeyLightSettings settings)
        {
            int low = Math.Max(0, settings.Low), high = Math.Min(127, settings.High);
            return low > high ? Enumerable.Empty<int>() : Enumerable.Range(low, high - low + 1);
        }

        private static bool Wants(KeyGuide guide, int key) => guide?.Keys.Contains(key) == true;

        private byte[] Set(int key, bool on)
        {
            if (on) _lit.Add(key);
            else _lit.Remove(key);
            return Frame(key, on);
        }

        private byte[] Frame(int key, bool on)
        {
            var channel = _settings.Channel & 0x0F;
            return on ? new[] { (byte)(0x90 | channel), (byte)key, (byte)127 } : new[] { (byte)(0x80 | channel), (byte)key, (byte)0 };
        }

        private IReadOnlyList<byte[]> Sent(List<byte[]> frames, double now)
        {
            if (frames.Count > 0) _lastSent = now;
            return frames;
        }
    }
}
