using System;
using Veldetro.Core.Recording;
using Veldetro.Core.Recording.KeyLights;

namespace Audio.Lib.Users
{
    /// <summary>The user's audio preferences; each set raises OnValueChanged with the property's name.</summary>
    public class TuneUnityPrefs
    {
        private string _soundOutput;
        private AudioPrefFlag _audioFlags;
        private KeyLightSettings _keyLights = KeyLightSettings.Off();

        public event EventHandler<string> OnValueChanged;

        /// <summary>The chosen output device's key; empty for internal sound, null until chosen.</summary>
        public string SoundOutput
        {
            get => _soundOutput;
            set { _soundOutput = value; OnValueChanged?.Invoke(this, nameof(SoundOutput)); }
        }

        public bool HasSoundOutputPreference => _soundOutput != null;

        public AudioPrefFlag AudioFlags
        {
            get => _audioFlags;
            set { _audioFlags = value; OnValueChanged?.Invoke(this, nameof(AudioFlags)); }
        }

        public KeyLightSettings KeyLights
        {
            get => _keyLights;
            set { _keyLights = value; OnValueChanged?.Invoke(this, nameof(KeyLights)); }
        }
    }
}
