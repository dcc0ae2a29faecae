using System;
using System.Collections.Generic;

namespace Veldetro.Midi.Output
{
    /// <summary>Ports shared by their holders: opened for the first, closed after the last.</summary>
    public class MidiPortLeases
    {
        private readonly Dictionary<string, (int Id, int Holders)> _open = new Dictionary<string, (int, int)>();

        /// <summary>The port's id; a failed open (below 0) is returned and not kept.</summary>
        public int Acquire(string key, Func<int> open)
        {
            if (_open.TryGetValue(key, out var lease))
            {
                _open[key] = (lease.Id, lease.Holders + 1);
                return lease.Id;
            }
            var id = open();
            if (id >= 0) _open[key] = (id, 1);
            return id;
        }

        public void Release(string key, Action<int> close)
        {
            if (!_open.TryGetValue(key, out var lease)) return;
            if (lease.Holders > 1)
            {
                _open[key] = (lease.Id, lease.Holders - 1);
                return;
            }
            _open.Remove(key);
            close(lease.Id);
        }
    }
}
