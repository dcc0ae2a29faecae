/*
 * Creates at most one CoreMIDI client per instance under a lock, retrying while the create call
 * reports the busy status, then hands the client to RtMidi and runs RtMidi's Init. The Shared
 * instance wires in the native calls. Its hand-over records the client in an environment variable
 * as "pid:client". At construction it reads that variable back, so a client this process already
 * created is reused and creation is skipped. Each step (create, hand-over, init, back-off) arrives
 * as a delegate, so Attempt's retry and reuse logic does not depend on the native libraries.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Audio.Midi.Shared
{
    /// <summary>
    /// Creates the process's single CoreMIDI client and hands it to RtMidi. A busy CoreMIDI is
    /// retried a few times. The client id is kept in an environment variable keyed by process id,
    /// so later instances in the same process reuse it instead of creating another.
    /// </summary>
    internal sealed class RtMidiCoreMidiClient
    {
        internal const string ProcessClientKey = "CHORDZY_RTMIDI_COREMIDI_CLIENT";
        /// <summary>
        /// Only this status leads to another create call; any other non-zero status ends Attempt at
        /// once with Ok false.
        /// </summary>
        internal const int CoreMidiClientBusy = -304;
        /// <summary>
        /// Counts the first call. With the Shared back-off, the waits between calls are 25, 50 and
        /// 75 ms, and there is no wait after the fourth.
        /// </summary>
        internal const int CoreMidiCreateAttempts = 4;

        private const uint KCFStringEncodingUtf8 = 0x08000100;
        private const string CoreMidi = "/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI";
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        internal delegate int CreateClient(string name, out uint client);

        /// <summary>
        /// Ok is whether RtMidi's Init returned 1. Status is the last create status, or 0 when a
        /// client was created or reused. Attempts is 0 when no create call ran.
        /// </summary>
        internal readonly struct CoreMidiAttempt
        {
            internal bool Ok { get; }
            internal int Status { get; }
            internal bool Created { get; }
            internal int Attempts { get; }

            internal CoreMidiAttempt(bool ok, int status, bool created, int attempts)
            {
                Ok = ok;
                Status = status;
                Created = created;
                Attempts = attempts;
            }
        }

        [DllImport(CoreMidi, EntryPoint = "MIDIClientCreate")]
        private static extern int MIDIClientCreate(nint name, nint notifyProc, nint notifyRefCon, out uint client);

        [DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithCString")]
        private static extern nint CFStringCreateWithCString(nint alloc, string cStr, uint encoding);

        [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
        private static extern void CFRelease(nint cf);

        [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "getpid")]
        private static extern int getpid();

        [DllImport("rtmidi", EntryPoint = "Init")]
        private static extern int Init(string appId);

        [DllImport("rtmidi", EntryPoint = "_Z33RtMidi_setCoreMidiClientSingletonj")]
        private static extern void RtMidi_setCoreMidiClientSingleton(uint client);

        /// <summary>
        /// The starting client is read from the environment variable and is 0 when the variable is
        /// absent or names another process id.
        /// </summary>
        internal static readonly RtMidiCoreMidiClient Shared = new RtMidiCoreMidiClient(
            CreateCoreMidiClient,
            client =>
            {
                // RtMidi receives the client before its id is written to the environment variable.
                RtMidi_setCoreMidiClientSingleton(client);
                Environment.SetEnvironmentVariable(ProcessClientKey, ProcessClientEntry(getpid(), client));
            },
            RtMidiInit,
            ProcessClient(Environment.GetEnvironmentVariable(ProcessClientKey) ?? "", getpid()),
            attempt => Thread.Sleep(25 * attempt));

        private readonly CreateClient _create;
        private readonly Action<uint> _handOver;
        private readonly Func<string, int> _init;
        private readonly Action<int> _afterRefusal;
        /// <summary>
        /// Serialises Attempt so two callers cannot both find the client at 0 and each create one.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// 0 means no client yet. Attempt sets it only after a successful create and hand-over, and
        /// nothing clears it.
        /// </summary>
        private uint _client;

        internal RtMidiCoreMidiClient(CreateClient create, Action<uint> handOver, Func<string, int> init, uint client = 0, Action<int> afterRefusal = null)
        {
            _create = create;
            _handOver = handOver;
            _init = init;
            _client = client;
            _afterRefusal = afterRefusal;
        }

        /// <summary>"pid:client", the form stored in the environment variable.</summary>
        internal static string ProcessClientEntry(int processId, uint client) =>
            processId.ToString(CultureInfo.InvariantCulture) + ":" + client.ToString(CultureInfo.InvariantCulture);

        /// <summary>The stored client when the entry belongs to this process, otherwise 0.</summary>
        internal static uint ProcessClient(string entry, int processId)
        {
            // For processId 412: "412:7" gives 7, "99:7" gives 0, ":7" gives 0 (separator at index
            // 0), and "" gives 0. NumberStyles.None rejects signs and spaces, so "-1:7" and "412:
            // 7" also give 0.
            var separator = entry.IndexOf(':');
            if (separator <= 0) return 0;
            if (!int.TryParse(entry.Substring(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var storedProcess)
                || storedProcess != processId)
                return 0;
            if (!uint.TryParse(entry.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var client))
                return 0;
            return client;
        }

        internal bool Init(string appId, out int osStatus)
        {
            var attempt = Attempt(appId);
            osStatus = attempt.Status;
            return attempt.Ok;
        }

        internal CoreMidiAttempt Attempt(string appId)
        {
            lock (_gate)
            {
                var status = 0;
                var attempts = 0;
                var created = false;
                if (_client == 0)
                {
                    for (var attempt = 1; attempt <= CoreMidiCreateAttempts; attempt++)
                    {
                        attempts = attempt;
                        status = _create(appId, out var client);
                        // A zero status with a zero client is not success. It is not the busy
                        // status either, so the next check returns Ok false with Status 0.
                        if (status == 0 && client != 0)
                        {
                            _handOver(client);
                            _client = client;
                            created = true;
                            status = 0;
                            break;
                        }

                        if (status != CoreMidiClientBusy || attempt == CoreMidiCreateAttempts)
                            return new CoreMidiAttempt(false, status, false, attempts);
                        // Runs only between create calls, never after the final one, which returns
                        // from the check above.
                        _afterRefusal?.Invoke(attempt);
                    }
                }

                // Runs under the same lock after a client exists, whether it was just created or
                // reused.
                return new CoreMidiAttempt(_init(appId) == 1, status, created, attempts);
            }
        }

        private static int CreateCoreMidiClient(string name, out uint client)
        {
            // The CFString is released in finally whether MIDIClientCreate fails or throws. A zero
            // pointer is still passed on but is not released.
            nint cfName = CFStringCreateWithCString(IntPtr.Zero, name, KCFStringEncodingUtf8);
            try
            {
                return MIDIClientCreate(cfName, IntPtr.Zero, IntPtr.Zero, out client);
            }
            finally
            {
                if (cfName != IntPtr.Zero) CFRelease(cfName);
            }
        }

        /// <summary>
        /// Adapts the Init import to the Func&lt;string, int&gt; the constructor expects.
        /// </summary>
        private static int RtMidiInit(string appId) => Init(appId);
    }
}
