using System;
using System.Collections.Generic;
using System.Linq;
using Audio.Instruments;
using Audio.Lib;
using Audio.Midi;
using Audio.Midi.Output;
using Veldetro.Core.Recording;
using Veldetro.Midi;
using Veldetro.Midi.Output;
using Xunit;

// The device stand-in's lists, the frame queue and Unity's events are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    public class MidiOutputTests
    {
        /// <summary>The audio side as the host starts it, over these attached devices.</summary>
        internal static AudioVideo Start(params string[] devices)
        {
            MidiOUTDeviceSTANDALONE.AttachedDevices.Clear();
            MidiOUTDeviceSTANDALONE.AttachedDevices.AddRange(devices);
            MidiOUTDeviceSTANDALONE.Received.Clear();
            var audio = new AudioVideo(SiteTests.Site());
            audio.Midi.Output.Startup();
            return audio;
        }

        /// <summary>What the device received, as hex, one message a word.</summary>
        internal static string Received(string device)
        {
            // Convert.ToHexString gives upper-case digits with no separators, so the bytes 0x90,
            // 60, 100 read as 903C64.
            var sent = MidiOUTDeviceSTANDALONE.Received.Where(r => r.Device == device).Select(r => Convert.ToHexString(r.Bytes));
            return string.Join(" ", sent);
        }

        [Fact]
        public void StartupListsTheVirtualPortThenTheDevices()
        {
            using var audio = Start("Keys", "Keys", "Synth");
            var output = audio.Midi.Output;
            // The virtual port comes first, and the second device named Keys is keyed "Keys (2)".
            // An empty SoundOutput means the internal sound, so IsExternal is false.
            Assert.Equal(new[] { MidiOutputManager.VirtualPortName, "Keys", "Keys (2)", "Synth" }, output.AvailableDevices.Select(d => d.DeviceKey));
            Assert.Equal("", audio.Prefs.SoundOutput);
            Assert.Equal(MidiOutRouting.DefaultForwardsInput(MidiOutputManager.IsWindows), output.ForwardsInput);
            Assert.False(output.IsExternal);
        }

        [Fact]
        public void SelectRoutesSoundAndSilencesTheOldDevice()
        {
            using var audio = Start("Keys", "Keys", "Synth");
            var output = audio.Midi.Output;
            var input = new UnityMidiInputDevice(audio.Context, "Pads", 0);
            var instrument = new InstrumentDevice(audio.Prefs, input);
            audio.Instruments.ConnectedMidiDevices.Add(instrument);
            // With no audio flags set, the instrument does not forward its input to MIDI out.
            audio.Prefs.AudioFlags = AudioPrefFlag.None;
            Assert.False(instrument.ForwardsToMidiOut);
            Assert.Same(instrument, audio.Midi.Input.Instruments[input]);

            Assert.True(output.Select("Synth"));
            Assert.True(output.IsExternal);
            output.Send(new MidiMessage(0x90, 60, 100));
            Assert.Equal("903C64", Received("Synth"));
            // An unknown key is refused, and the current device stays Synth.
            Assert.False(output.Select("Drums"));
            Assert.Equal("Synth", output.Current.DeviceKey);

            MidiOUTDeviceSTANDALONE.Received.Clear();
            // Leaving Synth sends control change 123 (all notes off) and then 120 (all sound off).
            // The first 27 characters, four six-digit words and three spaces, hold them for
            // channel 0 and then channel 9. Synth goes back to Available.
            Assert.True(output.Select("internal"));
            Assert.False(output.IsExternal);
            Assert.Null(output.Current);
            Assert.Equal("B07B00 B07800 B97B00 B97800", Received("Synth").Substring(0, 27));
            Assert.Equal(DeviceState.Available, output.GetDevice("Synth").DeviceState);

            // Setting the preference selects the device too.
            audio.Prefs.SoundOutput = "Keys (2)";
            Assert.Equal("Keys (2)", output.Current.DeviceKey);
            Assert.Equal(DeviceState.Selected, output.Current.DeviceState);
        }

        [Fact]
        public void UnpluggedOutputFallsBackAndReturns()
        {
            using var audio = Start("Keys", "Keys", "Synth");
            var output = audio.Midi.Output;
            output.Select("Synth");
            var changes = 0;
            output.OnDevicesChanged.AddListener(() => changes++);

            // Unplugging the selected device marks it Missing, drops it from the list, falls back
            // to internal sound and raises one change. It cannot be selected while it is gone.
            MidiOUTDeviceSTANDALONE.AttachedDevices.Remove("Synth");
            output.Refresh();
            Assert.Equal(DeviceState.Missing, output.GetDevice("Synth").DeviceState);
            Assert.DoesNotContain(output.AvailableDevices, d => d.DeviceKey == "Synth");
            Assert.False(output.IsExternal);
            Assert.Equal(1, changes);
            Assert.False(output.Select("Synth"));

            // Plugging it back in selects it again with no Select call.
            MidiOUTDeviceSTANDALONE.AttachedDevices.Add("Synth");
            output.Refresh();
            Assert.True(output.IsExternal);
            Assert.Equal(DeviceState.Selected, output.Current.DeviceState);
            output.Send(new MidiMessage(0x91, 1, 2));
            Assert.EndsWith("910102", Received("Synth"));
        }

        [Fact]
        public void DisposeClosesTheVirtualPortAndTheBridge()
        {
            // There is no using here because Dispose is what is tested. The virtual port takes
            // lights until Dispose; after it, neither port accepts them and no device is current.
            var audio = Start("Synth");
            var output = audio.Midi.Output;
            output.Select("Synth");
            var virtualPort = output.AvailableDevices[0];
            var synth = output.Current;
            Assert.True(output.SendLights(virtualPort, new byte[] { 0x90, 1, 1 }));
            audio.Dispose();
            Assert.False(output.SendLights(virtualPort, new byte[] { 0x90, 1, 1 }));
            Assert.False(output.SendLights(synth, new byte[] { 0x90, 1, 1 }));
            Assert.Null(output.Current);
        }

        [Fact]
        public void LeasesOpenOnceAndCloseAfterTheLastHolder()
        {
            var leases = new MidiPortLeases();
            var opened = new List<int>();
            var closed = new List<int>();
            // A failed open (-1) is not kept, so the next Acquire opens port 7. The third Acquire
            // reuses 7 without calling its open, so 8 never appears.
            Assert.Equal(-1, leases.Acquire("Keys", () => -1));
            Assert.Equal(7, leases.Acquire("Keys", () => { opened.Add(7); return 7; }));
            Assert.Equal(7, leases.Acquire("Keys", () => { opened.Add(8); return 8; }));
            // The first Release leaves one holder and the second closes 7. The third finds no
            // lease and does nothing.
            leases.Release("Keys", closed.Add);
            Assert.Empty(closed);
            leases.Release("Keys", closed.Add);
            leases.Release("Keys", closed.Add);
            Assert.Equal(new[] { 7 }, opened);
            Assert.Equal(new[] { 7 }, closed);
        }

        [Fact]
        public void StartReportsWhatFails()
        {
            var reports = new List<string>();
            // A failed init returns (false, -1) with one report and never calls openVirtual, which
            // would throw.
            Assert.Equal((false, -1), MidiOutRouting.TryStart(() => false, () => throw new InvalidOperationException(), reports.Add));
            Assert.Single(reports);
            // A null openVirtual starts with port -1 and no report. A negative port is reported
            // and returned as it is.
            Assert.Equal((true, -1), MidiOutRouting.TryStart(() => true, null, reports.Add));
            Assert.Single(reports);
            Assert.False(MidiOutRouting.TryStart(() => true, () => -5, reports.Add).Item2 >= 0);
            Assert.Equal(2, reports.Count);
            Assert.Equal((true, 3), MidiOutRouting.TryStart(() => true, () => 3, reports.Add));
        }
    }
}
