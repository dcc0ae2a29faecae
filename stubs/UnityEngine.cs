// Stand-in for Unity, the engine that hosts these scripts: it cannot run here and is not rebuilt.
// Only what the scripts call, plus the calls a host makes to play Unity's part (Quit, SetFocus).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer
    }

    public static class Application
    {
        /// <summary>Read from the OS this runs on.</summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static event Action<bool> focusChanged;
        public static event Action quitting;

        /// <summary>The host's quit: raises quitting, as Unity does before it exits.</summary>
        public static void Quit() => quitting?.Invoke();

        /// <summary>The host's window gaining or losing focus.</summary>
        public static void SetFocus(bool focused) => focusChanged?.Invoke(focused);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) => _listeners.Add(call);
        public void RemoveListener(Action call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }
}
