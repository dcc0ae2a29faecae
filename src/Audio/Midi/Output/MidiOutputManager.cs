using System;
using System.Collections.Generic;
using System.Linq;
using Audio.Lib;
using Audio.Lib.Users;
using Audio.Instruments;
using Audio.Midi;
using Audio.Midi.Shared;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Recording;
using Veldetro.Core.Tools;
using Veldetro.Midi;
using Veldetro.Midi.Output;
#if UNITY_IOS
using QuaraFen.Services;
#endif
using UnityEngine;
using UnityEngine.Events;

namespace Audio.Midi.Output
{
    /// <summary>
    /// System-wide MIDI-out manager: the one authority for output sinks and port handles.
    /// </summary>
    public class MidiOutputManager : MidiIO<UnityMidiOutputDevice>
    {
        /// <summary>Null until probed.</summary>
        private static bool? _isWindows;

        private IMidiOutputBridge _outputBridge;
        private bool _started, _disposing, _virtualAttempted;
        private string _missingLogged;
        private int _virtualId = -1;    // bridge port id behind the "Chordzy" out source, -1 when none opened

        /// <summary>The name of the app's own virtual port, as opened and listed below.</summary>
        internal const string VirtualPortName = "Chordzy";

        /// <summary>Probed once and cached; a failed probe counts as false.</summary>
        public static bool IsWindows
        {
            get
            {
                if (_isWindows is bool known) return known;
                var probed = ProbeIsWindows();
                _isWindows = probed;
                return probed;
            }
        }

        private static bool ProbeIsWindows()
        {
            try { return Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer; }
            catch (Exception) { return false; }
        }

        public static bool HasWebMidi { get => true; }
        private TuneUnityPrefs Prefs { get => AudioVideo.Prefs; }

        /// <summary>The selected external output; null when sound stays internal.</summary>
        public UnityMidiOutputDevice Current { get; private set; }

        public List<UnityMidiOutputDevice> AvailableDevices =>
            base.AvailableDevices.OrderBy(d => d.DeviceIndex >= 0 ? 1 : 0).ThenBy(d => d.DeviceIndex).ToList();

        public bool IsExternal => MidiOutRouting.IsExternal(Prefs.SoundOutput) && Current != null;

        public bool ForwardsInput =>
#if UNITY_IOS
            iOSServicesManager.MuteFlagForMIDI();
#else
            Prefs.AudioFlags.HasFlag(AudioPrefFlag.ForwardInputToMidiOut);
#endif

        /// <summary>Raised after the device list or the output route changes.</summary>
        public UnityEvent OnDevicesChanged { get; } = new UnityEvent();

        private readonly MidiPortLeases _leases = new MidiPortLeases();

        public MidiOutputManager(MidiManager mgr) : base(mgr) => Prefs.OnValueChanged += OnPreferenceChanged;

        private void InitializePreferences()
        {
            if (Prefs.HasSoundOutputPreference) return;
            if (MidiOutRouting.DefaultForwardsInput(IsWindows))
                Prefs.AudioFlags |= AudioPrefFlag.ForwardInputToMidiOut;

            Prefs.SoundOutput = "";
        }

        /// <summary>True where the bridge opens a virtual "Chordzy" port.</summary>
        private static bool CanOpenVirtualPort => true;

#if UNITY_IOS
        private static IMidiOutputBridge CreateOutputBridge() => new MidiOUTDeviceIOS();
#else
        private static IMidiOutputBridge CreateOutputBridge() => new MidiOUTDeviceSTANDALONE();
#endif
        public UniTask Startup()
        {
            try
            {
                if (!_started)
                {
                    InitializePreferences();
                    var bridge = _outputBridge ?? (_outputBridge = CreateOutputBridge());
                    var wantVirtual = !_virtualAttempted && CanOpenVirtualPort;
                    _virtualAttempted = true;
                    var (started, virtualPort) = MidiOutRouting.TryStart(
                        bridge.Init,
                        wantVirtual ? () => bridge.OpenVirtualPort(VirtualPortName) : null,
                        reason => ZContexts.Information(Log, "{reason}", reason));
                    _started = started;
                    if (wantVirtual) _virtualId = virtualPort;
                }

                return Refresh();
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[MIDI] output routing did not start; using internal sound");
                return UniTask.CompletedTask;
            }
        }

        public UniTask Refresh()
        {
            try { RefreshPorts(); }
            catch (Exception ex) { ZContexts.Warning(Log, ex, "[MIDI] output scan failed; using internal sound"); }
            return UniTask.CompletedTask;
        }

        // The list tracks hardware: any port, ours included, coming or going rebuilds it from the bridge.
        private void RefreshPorts()
        {
            if (!_started || _outputBridge == null) return;
            var previous = AllDevices.ToDictionary(d => d.DeviceKey);

            if (_virtualId >= 0)
            {
                var virt = AddDevice(-1, VirtualPortName, _ => new UnityMidiOutputDevice(Context, VirtualPortName, _virtualId));
                virt.DeviceIndex = -1;
                virt.DeviceState = Current == virt ? DeviceState.Selected : DeviceState.Unknown;
                previous.Remove(virt.DeviceKey);
            }

            var seen = new Dictionary<string, int>();
            var count = _outputBridge.GetDeviceCount();
            for (var i = 0; i < count; i++)
            {
                var name = _outputBridge.GetDeviceName(i);
                seen.TryGetValue(name, out var prior);
                seen[name] = prior + 1;
                var disambiguator = prior == 0 ? 0 : prior + 1;
                var key = UnityMidiDevice.GetDeviceKey(name, disambiguator);
                if (key == VirtualPortName && _virtualId >= 0) continue;
                var dev = AddDevice(i, key, _ => new UnityMidiOutputDevice(Context, name, -1, disambiguator));
                dev.DeviceIndex = i;
                if (dev != Current) dev.DeviceState = DeviceState.Available;
                previous.Remove(key);
            }

            foreach (var gone in previous.Values)
            {
                if (Current == gone) CloseCurrent();
                gone.DeviceState = DeviceState.Missing;
            }

            ApplySelection();
            OnDevicesChanged.Invoke();
        }

        /// <returns>True when the preference is now applied - internal routing counts as applied.</returns>
        public bool Select(string key)
        {
            key = key == "internal" ? "" : key;
            var target = MidiOutRouting.IsExternal(key) ? GetDevice(key) : null;
            if (MidiOutRouting.IsExternal(key) && (target == null || target.DeviceState == DeviceState.Missing))
                return false;

            Prefs.SoundOutput = key;
            ApplySelection();
            return !MidiOutRouting.IsExternal(key) || IsExternal;
        }

        private void ApplySelection()
        {
            var target = MidiOutRouting.IsExternal(Prefs.SoundOutput) ? GetDevice(Prefs.SoundOutput) : null;
            if (target?.DeviceState == DeviceState.Missing) target = null;
            if (target == null && MidiOutRouting.IsExternal(Prefs.SoundOutput))
            {
                if (_missingLogged != Prefs.SoundOutput)
                    ZContexts.Information(Log, "[MIDI] chosen output {device} missing; using internal sound until it returns", Prefs.SoundOutput);
                _missingLogged = Prefs.SoundOutput;
            }
            else _missingLogged = null;

            if (target == Current) return;

            CloseCurrent();
            if (target != null)
            {
                if (Lease(target) >= 0)
                {
                    target.DeviceState = DeviceState.Selected;
                    Current = target;
                }
                else ZContexts.Information(Log, "[MIDI] output {device} unavailable; using internal sound", target.DeviceKey);
            }

            RefreshInputRoutes();
        }

        private void CloseCurrent()
        {
            if (Current == null) return;
            Reset();
            ReleaseLease(Current);
            Current.DeviceState = DeviceState.Available;
            Current = null;
            RefreshInputRoutes();
        }

        /// <summary>The client's grant on the port, or the existing one. The virtual port has no bridge path.</summary>
        private int Lease(UnityMidiOutputDevice device)
        {
            if (device.DeviceIndex < 0)
            {
                device.SetPortId(_virtualId);
                return _virtualId;
            }

            var id = _leases.Acquire(device.DeviceKey, () => _outputBridge?.ConnectDevice(device.DeviceIndex) ?? -1);
            if (id >= 0) device.SetPortId(id);
            return id;
        }

        private void ReleaseLease(UnityMidiOutputDevice device)
        {
            if (device.DeviceIndex < 0) return;
            _leases.Release(device.DeviceKey, id =>
            {
                try { _outputBridge?.DisconnectDevice(id); }
                catch (Exception ex) { ZContexts.Warning(Log, ex, "[MIDI] closing output {device} failed", device.DeviceKey); }
            });
        }

        /// <summary>The matching output's client, or null when none is attached; release it with ReleaseLights.</summary>
        internal UnityMidiOutputDevice LeaseLights(string key)
        {
            if (string.IsNullOrEmpty(key) || ToolMidi.IsChordzyPort(key) || !_started) return null;
            var device = GetDevice(key);
            if (device == null || device.DeviceState == DeviceState.Missing || device.DeviceIndex < 0) return null;
            try { return Lease(device) >= 0 ? device : null; }
            catch (Exception ex) { ZContexts.Warning(Log, ex, "[LIGHTS] could not open {device}", key); return null; }
        }

        internal void ReleaseLights(UnityMidiOutputDevice device) => ReleaseLease(device);

        /// <summary>Three-byte channel messages go out as short messages, everything else as raw data.</summary>
        internal bool SendLights(UnityMidiOutputDevice device, byte[] frame)
        {
            var bridge = _outputBridge;
            if (bridge == null || device.DeviceState == DeviceState.Missing) return false;
            try
            {
                var result = frame.Length == 3 && frame[0] < 0xF0
                    ? bridge.SendMessage(frame[0], frame[1], frame[2], device.DeviceId)
                    : bridge.SendData(frame, device.DeviceId);
                return result >= 0;
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[LIGHTS] send to {device} failed", device.DeviceKey);
                return false;
            }
        }

        private KeyLightOutput _lights;

        public KeyLightOutput Lights => _lights ??= new KeyLightOutput(this);

        public void Send(MidiMessage message)
        {
            var device = Current;
            if (device != null)
                _outputBridge?.SendMessage(message.CommandAndChannel, message.Data1, message.Data2, device.DeviceId);
        }

        public void Reset()
        {
            foreach (var channel in new[] { 0, 9 })
            {
                Send(MidiOutRouting.AllNotesOff(channel));
                Send(MidiOutRouting.AllSoundOff(channel));
            }
        }

        /// <summary>Live selection change: silence, switch, reuse the existing sink instances.</summary>
        private void OnPreferenceChanged(object sender, string key)
        {
            if (key == "KeyLights")
            {
                _lights?.Reload();
                return;
            }
            if (key != "SoundOutput" && key != "AudioFlags") return;
            try
            {
                Reset();
                ApplySelection();
                RefreshInputRoutes();
                OnDevicesChanged.Invoke();
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[MIDI] output route change failed; using internal sound");
            }
        }

        /// <summary>Applies the prefs as already stored.</summary>
        public void ReapplyPreferences()
        {
            OnPreferenceChanged(this, "SoundOutput");
            _lights?.Reload();
        }

        /// <summary>Reloads each connected instrument's prefs and re-associates its MIDI input.</summary>
        private void RefreshInputRoutes()
        {
            if (_disposing) return;
            foreach (var device in AudioVideo.Instruments.ConnectedMidiDevices)
            {
                device.LoadPrefs();
                if (device.MidiInputDevice != null)
                    Midi.Input.AssociateDevice(device.MidiInputDevice, device);
            }
        }

        public override void Dispose()
        {
            _disposing = true;
            Prefs.OnValueChanged -= OnPreferenceChanged;
            _lights?.Dispose();
            CloseCurrent();
            if (_virtualId >= 0 && _outputBridge != null)
            {
                ZContexts.Information(Log, "[MIDI] output closing virtual port {id}", _virtualId);
                _outputBridge.CloseVirtualPort(_virtualId);
                ZContexts.Information(Log, "[MIDI] output closed virtual port {id}", _virtualId);
                _virtualId = -1;
            }
            _outputBridge?.Dispose();
            base.Dispose();
            ZContexts.Information(Log, "[MIDI] output disposed");
        }
    }
}

namespace Veldetro.Core.Tools
{
    /// <summary>Kept beside the output manager, whose virtual port it tells apart.</summary>
    public static class ToolMidi
    {
        /// <summary>True for the key of the app's own virtual port and its numbered twins ("name (2)").</summary>
        public static bool IsChordzyPort(string key)
        {
            var name = Audio.Midi.Output.MidiOutputManager.VirtualPortName;
            return key == name || key.StartsWith(name + " (", StringComparison.Ordinal) && key.EndsWith(")", StringComparison.Ordinal)
                && int.TryParse(key.Substring(name.Length + 2, key.Length - name.Length - 3), out _);
        }
    }
}
