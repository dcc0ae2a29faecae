using System.Collections.Generic;
using System.Threading;

namespace Veldetro.Core.Recording.KeyLights
{
    /// <summary>The keys to light, as one version (epoch) of the guide.</summary>
    public sealed class KeyGuide
    {
        private static long _lastEpoch;

        public IReadOnlyCollection<int> Keys { get; }
        public long Epoch { get; }
        public bool IsEmpty => Keys.Count == 0;

        public KeyGuide(IEnumerable<int> keys, long epoch)
        {
            Keys = new HashSet<int>(keys);
            Epoch = epoch;
        }

        /// <summary>A rising number, one per call.</summary>
        public static long NextEpoch() => Interlocked.Increment(ref _lastEpoch);
    }
}
