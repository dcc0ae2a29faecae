using System;
using System.Collections.Generic;
using Audio.Lib;
using Audio.Lib.Users;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Serilog;
using Veldetro.Core.Recording;
using Veldetro.Core.Recording.KeyLights;
using UnityEngine;
using UnityEngine.Events;

namespace Audio.Midi.Output
{
    /// <summary>
    /// Drives the external device's key LEDs as a pure output sink: the guide it is shown is
    /// composed by the caller.
    /// </summary>
    public sealed class KeyLightOutput : LogicBase
    {
        private readonly MidiOutputManager _manager;
        private readonly KeyLightEchoGuard _echo = new KeyLightEchoGuard();
        private KeyLightSettings _settings = KeyLightSettings.Off();
        /// <summary>
        /// Non-null exactly while lights are on: Open creates it and Close clears it.
        /// </summary>
        private KeyLightState _state;           // null when no profile/output is in use: no silence burst
        private UnityMidiOutputDevice _port;    // leased from the output manager while on
        private KeyGuide _guide;
        private KeyGuide _test;
        private bool _flushQueued, _keepAliveRunning, _background, _sysexDenied, _disposed;
        private long _testRun;                  // a later run, or any reload/close, supersedes a running test

        /// <summary>UI observes this.</summary>
        public KeyLightStatus Status { get; private set; }
        public UnityEvent OnStatusChanged { get; } = new UnityEvent();

        public KeyLightState State => _state;
        public KeyLightSettings Settings => _settings;

        private TuneUnityPrefs Prefs => _manager.AudioVideo.Prefs;
        private static double Now => Time.realtimeSinceStartupAsDouble;

        public KeyLightOutput(MidiOutputManager manager) : base(manager.Context)
        {
            _manager = manager;
            _manager.OnDevicesChanged.AddListener(OnDevicesChanged);
            Application.focusChanged += OnFocusChanged;
            Application.quitting += Dispose;
            Reload();
        }

        /// <summary>Apply the `KeyLights` preference.</summary>
        public void Reload()
        {
            if (_disposed) return;
            var settings = Prefs.KeyLights;
            // Only these fields count as a change; an identical reload while on keeps the port,
            // state and running test.
            if (_state != null && settings.IsOn && settings.Output == _settings.Output && settings.Profile == _settings.Profile
                && settings.Channel == _settings.Channel && settings.Low == _settings.Low && settings.High == _settings.High)
                return;
            // Close runs before the settings swap so the clearing burst goes out under the old
            // settings and port.
            Close();
            _settings = settings;
            _sysexDenied = false;   // a fresh settings object gets a fresh probe
            _echo.Reset();
            Open();
        }

        /// <summary>The single source of true lights. Takes effect at the next end of frame.</summary>
        public void Show(KeyGuide guide)
        {
            _guide = guide;
            QueueFlush();
        }

        public void Clear()
        {
            _guide = null;
            // A running test keeps its lights; the cleared guide takes effect when the test stops.
            if (_test == null) Send(_state?.Clear());
        }

        /// <summary>
        /// Note-on matching a just-sent light command is treated as an echo, never as input -
        /// otherwise a device that forwards its own MIDI-thru would self-advance the guide.
        /// </summary>
        public void OnInputPressed(int pitch)
        {
            // Outside 0..127 the pitch cannot be a MIDI note, and casting to byte would wrap it.
            if (_state == null || pitch < 0 || pitch > 127) return;
            _echo.Pressed((byte)pitch, Now);
            // The warning and clear happen once; later presses while already Echoing change
            // nothing.
            if (!_echo.IsEchoing || Status == KeyLightStatus.Echoing) return;
            ZContexts.Warning(Log, "[LIGHTS] {device} echoes light commands as notes; key lights refused for this setup", _settings.Output);
            Send(_state.Clear());
            SetStatus(KeyLightStatus.Echoing);
        }

        /// <summary>A short manual preview of the lights; stops by itself after a few seconds.</summary>
        public async UniTask StartTest()
        {
            if (_disposed) return;
            // Reload reopens only when settings are on; the null checks below end the test
            // otherwise.
            if (_state == null) Reload();
            if (_settings.ProfileInfo?.RequiresSysEx == true && !await EnsureSysEx()) return;
            if (_state == null || _port == null) return;
            // The run number lets the delayed stop act only if no later test, StopTest or Close
            // intervened.
            var run = ++_testRun;
            _test = KeyLightState.TestGuide(_settings, KeyGuide.NextEpoch());
            SetStatus(KeyLightStatus.Testing);
            QueueFlush();
            await UniTask.Delay(TimeSpan.FromSeconds(4), ignoreTimeScale: true);
            if (run == _testRun) StopTest();
        }

        public void StopTest()
        {
            if (_test == null) return;
            // Bumping the run keeps a pending four-second stop of this test from firing later.
            _testRun++;
            _test = null;
            Send(_state?.Clear());
            if (Status == KeyLightStatus.Testing) SetStatus(KeyLightStatus.Ready);
            // The guide may have arrived while the test ran; hand it the lights.
            if (_guide != null) QueueFlush();
        }

        private async UniTask<bool> EnsureSysEx()
        {
            await UniTask.CompletedTask;
            return true;
        }

        private void Open()
        {
            if (!_settings.IsOn)
            {
                SetStatus(KeyLightStatus.Off);
                return;
            }
            // State exists even when leasing fails, so OnDevicesChanged can retry the lease later.
            _state = new KeyLightState(_settings);
            _port = _manager.LeaseLights(_settings.Output);
            if (_port == null)
            {
                SetStatus(KeyLightStatus.Unavailable);
                return;
            }
            SetStatus(KeyLightStatus.Ready);
            // The first send is a full resync of the current guide, not a diff.
            Send(_state.Resync(_guide, Now));
            StartKeepAlive();
        }

        private void Close()
        {
            // Bumping the run stops a running test's delayed StopTest from acting after close.
            _testRun++;
            _test = null;
            _keepAliveRunning = false;  // a loop still waiting belongs to the old state and ends when it wakes
            // Clear is sent only with both state and port, since Send needs both.
            if (_state != null && _port != null) Send(_state.Clear());
            if (_port != null) _manager.ReleaseLights(_port);
            _port = null;
            _state = null;
        }

        private void OnDevicesChanged()
        {
            if (_disposed || !_settings.IsOn || _state == null) return;
            if (_port != null && _port.DeviceState == DeviceState.Missing)
            {
                ZContexts.Information(Log, "[LIGHTS] {device} disconnected; lights off until it returns", _settings.Output);
                _manager.ReleaseLights(_port);
                _port = null;
                // Forget drops what the state believes is lit, so the next resync sends everything
                // again.
                _state.Forget();
                SetStatus(KeyLightStatus.Unavailable);
            }
            else if (_port == null && Status != KeyLightStatus.Echoing)
            {
                _port = _manager.LeaseLights(_settings.Output);
                if (_port == null) return;
                ZContexts.Information(Log, "[LIGHTS] {device} reconnected; resynchronising", _settings.Output);
                SetStatus(KeyLightStatus.Ready);
                // In the background nothing is shown; otherwise the test wins over the guide.
                Send(_state.Resync(_background ? null : _test ?? _guide, Now));
                StartKeepAlive();
            }
        }

        private void OnFocusChanged(bool focused)
        {
            _background = !focused;
            if (_background)
            {
                Send(_state?.Clear());
                return;
            }
            QueueFlush();
        }

        /// <summary>Coalesces to exactly one send per frame at the end of update.</summary>
        private void QueueFlush()
        {
            // The flag keeps Show calls in one frame to a single end-of-frame send.
            if (_flushQueued || _disposed) return;
            _flushQueued = true;
            FlushAtEndOfFrame().Forget();
        }

        private async UniTaskVoid FlushAtEndOfFrame()
        {
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
            // Cleared before the checks so a later QueueFlush can schedule again even when this
            // one sends nothing.
            _flushQueued = false;
            if (_state == null || _port == null || _background || Status == KeyLightStatus.Echoing) return;
            var guide = _test ?? _guide;
            // An empty or missing guide turns all lights off rather than sending nothing.
            var frames = guide == null || guide.IsEmpty ? _state.Clear() : _state.Show(guide, Now);
            Send(frames);
            if (Status == KeyLightStatus.Ready || Status == KeyLightStatus.Testing) OnStatusChanged.Invoke();
        }

        private void StartKeepAlive()
        {
            // Only one loop per instance; profiles without a positive keep-alive period get none.
            if (_keepAliveRunning || _settings.ProfileInfo is not { KeepAliveSeconds: > 0 } profile) return;
            _keepAliveRunning = true;
            KeepAlive(_state, profile.KeepAliveSeconds).Forget();
        }

        private async UniTaskVoid KeepAlive(KeyLightState state, double seconds)
        {
            try
            {
                // The loop ends itself once the port is gone or its state is replaced, and the
                // finally lets StartKeepAlive start a new one for the same state.
                while (!_disposed && _state == state && _port != null)
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(seconds), ignoreTimeScale: true);
                    if (_state == state && _port != null && !_background) Send(_state.Tick(Now));
                }
            }
            finally
            {
                if (_state == state) _keepAliveRunning = false;
            }
        }

        /// <summary>A failed send means the port is gone: a missed frame is never resent, the next change folds it in.</summary>
        private void Send(IReadOnlyList<byte[]> frames)
        {
            if (frames == null || frames.Count == 0 || _port == null || _state == null) return;
            foreach (var frame in frames)
            {
                if (_manager.SendLights(_port, frame))
                {
                    // Only note-on light frames are recorded, so matching incoming notes can be
                    // recognised as echoes.
                    if (frame.Length == 3 && (frame[0] & 0xF0) == 0x90) _echo.Sent(frame[1], Now);
                    continue;
                }
                ZContexts.Information(Log, "[LIGHTS] send to {device} failed; lights unavailable", _settings.Output);
                // After the first failed frame the rest are dropped and the lease is returned.
                _state.Forget();
                _manager.ReleaseLights(_port);
                _port = null;
                SetStatus(_sysexDenied ? KeyLightStatus.SysExDenied : KeyLightStatus.Unavailable);
                return;
            }
        }

        private void SetStatus(KeyLightStatus status)
        {
            if (Status == status) return;
            Status = status;
            OnStatusChanged.Invoke();
        }

        public override void Dispose()
        {
            if (_disposed) return;
            // Close runs before _disposed is set; setting it after keeps Reload and QueueFlush
            // from reopening or sending.
            Close();
            _disposed = true;
            _manager.OnDevicesChanged.RemoveListener(OnDevicesChanged);
            Application.focusChanged -= OnFocusChanged;
            Application.quitting -= Dispose;
            base.Dispose();
        }
    }
}
