namespace Veldetro.Core.Recording.KeyLights
{
    /// <summary>Which output's key lights to drive, how, on which channel, over which keys.</summary>
    public sealed class KeyLightSettings
    {
        public string Output { get; }
        public string Profile { get; }
        public int Channel { get; }
        public int Low { get; }
        public int High { get; }

        public KeyLightSettings(string output, string profile, int channel, int low, int high)
        {
            Output = output;
            Profile = profile;
            Channel = channel;
            Low = low;
            High = high;
        }

        public static KeyLightSettings Off() => new KeyLightSettings(null, null, 0, 0, 127);

        /// <summary>On when an output is named.</summary>
        public bool IsOn => !string.IsNullOrEmpty(Output);

        /// <summary>The known profile of that name, or null.</summary>
        public KeyLightProfile ProfileInfo => KeyLightProfile.Find(Profile);
    }
}
