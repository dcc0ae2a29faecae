using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Recording.KeyLights
{
    /// <summary>How a kind of keyboard lights its keys.</summary>
    public sealed class KeyLightProfile
    {
        public string Name { get; }
        public bool RequiresSysEx { get; }
        /// <summary>Seconds after which the lit keys are sent again; 0 for none.</summary>
        public double KeepAliveSeconds { get; }

        private KeyLightProfile(string name, bool requiresSysEx, double keepAliveSeconds)
        {
            Name = name;
            RequiresSysEx = requiresSysEx;
            KeepAliveSeconds = keepAliveSeconds;
        }

        public static readonly IReadOnlyList<KeyLightProfile> All = new[]
        {
            new KeyLightProfile("notes", false, 0),
            new KeyLightProfile("notes-refreshed", false, 2)
        };

        public static KeyLightProfile Find(string name) => All.FirstOrDefault(p => p.Name == name);
    }
}
