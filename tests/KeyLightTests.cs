using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Audio.Lib;
using Audio.Midi;
using Audio.Midi.Output;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Veldetro.Core.Recording.KeyLights;
using Xunit;
using static Program.Tests.MidiOutputTests;

namespace Program.Tests
{
    public class KeyLightTests
    {
        /// <summary>Lights on Keys, channel 2, keys 60 (3C) to 64 (40); what the opening resync sent is cleared.</summary>
        private static KeyLightOutput Lights(AudioVideo audio, string profile = "notes")
        {
            // Setting the preference opens the lights and resyncs the range at once. Clearing
            // Received leaves only what the test itself causes.
            audio.Prefs.KeyLights = new KeyLightSettings("Keys", profile, 2, 60, 64);
            var lights = audio.Midi.Output.Lights;
            MidiOUTDeviceSTANDALONE.Received.Clear();
            return lights;
        }

        private static KeyGuide Guide(params int[] keys) => new KeyGuide(keys, KeyGuide.NextEpoch());

        private static void Frames(double seconds, Func<bool> until = null)
        {
            var clock = Stopwatch.StartNew();
            // Runs a frame about every 20 ms until the time is up or until returns true. The
            // do-while always runs at least one frame.
            do { PlayerLoopHelper.RunFrame(); Thread.Sleep(20); }
            while (clock.Elapsed.TotalSeconds < seconds && until?.Invoke() != true);
        }

        [Fact]
        public void ShownGuidesGoOutOncePerFrameAsChanges()
        {
            using var audio = Start("Keys", "Keys", "Synth");
            audio.Prefs.KeyLights = new KeyLightSettings("Keys", "notes", 2, 60, 64);
            var lights = audio.Midi.Output.Lights;
            Assert.Equal(KeyLightStatus.Ready, lights.Status);
            Assert.Equal("823C00 823D00 823E00 823F00 824000", Received("Keys"));

            MidiOUTDeviceSTANDALONE.Received.Clear();
            // Of two guides shown before one frame, only the last goes out. Key 90 lies outside 60
            // to 64, so the frame lights only 60 and 62.
            lights.Show(Guide(60));
            lights.Show(Guide(60, 62, 90));
            Assert.Equal("", Received("Keys"));
            PlayerLoopHelper.RunFrame();
            Assert.Equal("923C7F 923E7F", Received("Keys"));

            MidiOUTDeviceSTANDALONE.Received.Clear();
            // Against lit 60 and 62, the guide 62 and 64 sends only the differences: 60 off and 64
            // on. 62 stays lit and is not resent.
            lights.Show(Guide(62, 64));
            PlayerLoopHelper.RunFrame();
            Assert.Equal("823C00 92407F", Received("Keys"));

            MidiOUTDeviceSTANDALONE.Received.Clear();
            // Clear needs no frame and turns off only the keys still lit, 62 and 64. The second
            // Keys device and the synth get nothing.
            lights.Clear();
            Assert.Equal("823E00 824000", Received("Keys"));
            Assert.Equal("", Received("Keys (2)") + Received("Synth"));
        }

        [Fact]
        public void EchoedLightsAreRefused()
        {
            using var audio = Start("Keys");
            var lights = Lights(audio);
            lights.Show(Guide(60, 61, 62));
            PlayerLoopHelper.RunFrame();
            // Pressing lit keys counts as the device echoing the lights. The third such press
            // switches to Echoing, which turns off all three keys, and later guides are not sent.
            lights.OnInputPressed(60);
            lights.OnInputPressed(61);
            Assert.Equal(KeyLightStatus.Ready, lights.Status);
            lights.OnInputPressed(62);
            Assert.Equal(KeyLightStatus.Echoing, lights.Status);
            Assert.EndsWith("823C00 823D00 823E00", Received("Keys"));
            MidiOUTDeviceSTANDALONE.Received.Clear();
            lights.Show(Guide(63));
            PlayerLoopHelper.RunFrame();
            Assert.Equal("", Received("Keys"));
        }

        [Fact]
        public void EchoGuardCountsOnlyQuickPressesInARow()
        {
            var guard = new KeyLightEchoGuard();
            // Both keys are sent at 1.0. The press of 61 at 1.5 is too late and breaks the row, so
            // 60 and 61 at 1.02 make only two quick presses. 60 at 1.03 is the third and sets
            // IsEchoing.
            guard.Sent(60, 1.0);
            guard.Sent(61, 1.0);
            guard.Pressed(60, 1.01);
            guard.Pressed(61, 1.5);
            guard.Pressed(60, 1.02);
            guard.Pressed(61, 1.02);
            Assert.False(guard.IsEchoing);
            guard.Pressed(60, 1.03);
            Assert.True(guard.IsEchoing);
            // After Reset, with no key sent since, the same three presses do not count.
            guard.Reset();
            Assert.False(guard.IsEchoing);
            guard.Pressed(60, 1.03);
            guard.Pressed(60, 1.03);
            guard.Pressed(60, 1.03);
            Assert.False(guard.IsEchoing);
        }

        [Fact]
        public void TestLightsTheRangeThenGivesTheGuideBack()
        {
            using var audio = Start("Keys");
            var lights = Lights(audio);
            lights.Show(Guide(61));
            PlayerLoopHelper.RunFrame();
            MidiOUTDeviceSTANDALONE.Received.Clear();
            // The test lights every key in the range that is not already lit, so 61 from the guide
            // is not resent.
            lights.StartTest();
            Assert.Equal(KeyLightStatus.Testing, lights.Status);
            PlayerLoopHelper.RunFrame();
            Assert.Equal("923C7F 923E7F 923F7F 92407F", Received("Keys"));
            MidiOUTDeviceSTANDALONE.Received.Clear();
            // After 3.5 s the test is still running. It ends within the next 2 s, and a short run
            // of frames follows before the check.
            Frames(3.5);
            Assert.Equal(KeyLightStatus.Testing, lights.Status);
            Frames(2, () => lights.Status == KeyLightStatus.Ready);
            Frames(0.05);
            Assert.Equal(KeyLightStatus.Ready, lights.Status);
            // Back in Ready, the whole range is turned off and the guide's key 61 is lit again.
            Assert.Equal("823C00 823D00 823E00 823F00 824000 923D7F", Received("Keys"));
        }

        [Fact]
        public void LightsFollowTheDeviceAndTheFocus()
        {
            using var audio = Start("Keys", "Keys", "Synth");
            var lights = Lights(audio);
            lights.Show(Guide(60));
            PlayerLoopHelper.RunFrame();

            // Removing both Keys devices leaves the lights no device. Inserting one back and
            // refreshing resyncs at once: 60 is relit and the rest turned off.
            MidiOUTDeviceSTANDALONE.AttachedDevices.RemoveAll(d => d == "Keys");
            audio.Midi.Output.Refresh();
            Assert.Equal(KeyLightStatus.Unavailable, lights.Status);
            MidiOUTDeviceSTANDALONE.AttachedDevices.Insert(0, "Keys");
            MidiOUTDeviceSTANDALONE.Received.Clear();
            audio.Midi.Output.Refresh();
            Assert.Equal(KeyLightStatus.Ready, lights.Status);
            Assert.Equal("923C7F 823D00 823E00 823F00 824000", Received("Keys"));

            MidiOUTDeviceSTANDALONE.Received.Clear();
            // Losing focus turns the lit key off at the next frame, and regaining it relights the
            // key. Received is not cleared in between, so the last check holds both.
            Application.SetFocus(false);
            PlayerLoopHelper.RunFrame();
            Assert.Equal("823C00", Received("Keys"));
            Application.SetFocus(true);
            PlayerLoopHelper.RunFrame();
            Assert.Equal("823C00 923C7F", Received("Keys"));
        }

        [Fact]
        public void LightsNeverGoToTheAppsOwnPortOrItsTwins()
        {
            var own = MidiOutputManager.VirtualPortName;
            // Both attached devices carry the app's own virtual port name. The second, keyed with
            // " (2)", is an available sound output but cannot take lights.
            using var audio = Start(own, own);
            Assert.Equal(DeviceState.Available, audio.Midi.Output.GetDevice(own + " (2)").DeviceState);
            audio.Prefs.KeyLights = new KeyLightSettings(own + " (2)", "notes", 0, 60, 64);
            Assert.Equal(KeyLightStatus.Unavailable, audio.Midi.Output.Lights.Status);
        }

        [Fact]
        public void RefreshingProfileSendsTheLitKeysAgain()
        {
            using var audio = Start("Keys");
            var lights = Lights(audio, "notes-refreshed");
            lights.Show(Guide(64));
            PlayerLoopHelper.RunFrame();
            MidiOUTDeviceSTANDALONE.Received.Clear();
            // With the refreshing profile, nothing goes out for 1.5 s. Then the lit key 64 is sent
            // again within 3 more seconds.
            Frames(1.5);
            Assert.Equal("", Received("Keys"));
            Frames(3, () => Received("Keys") != "");
            Assert.Equal("92407F", Received("Keys"));

            // A changed setting while the refresh waits times the next one from its own resync.
            Frames(1);
            // The channel moves to 3, so the resent key arrives as 93407F.
            audio.Prefs.KeyLights = new KeyLightSettings("Keys", "notes-refreshed", 3, 60, 64);
            MidiOUTDeviceSTANDALONE.Received.Clear();
            Frames(2.5, () => Received("Keys") != "");
            Assert.Equal("93407F", Received("Keys"));
        }

        [Fact]
        public void QuitClearsTheLightsAndGivesThePortBack()
        {
            using var audio = Start("Keys");
            var lights = Lights(audio);
            lights.Show(Guide(62));
            PlayerLoopHelper.RunFrame();
            var keys = audio.Midi.Output.GetDevice("Keys");
            // Key 63 goes straight to the device and is not part of the lights' state, so Quit
            // turns off only 62. After Quit the port is released and SendLights fails.
            Assert.True(audio.Midi.Output.SendLights(keys, new byte[] { 0x92, 63, 127 }));
            MidiOUTDeviceSTANDALONE.Received.Clear();
            Application.Quit();
            Assert.Equal("823E00", Received("Keys"));
            Assert.False(audio.Midi.Output.SendLights(keys, new byte[] { 0x92, 63, 127 }));
        }

        [Fact]
        public void StateSendsOnlyItsRangeAndChanges()
        {
            // The range 126 to 130 is cut at 127, the highest MIDI key, so the resync at time 0
            // turns off only 126 and 127 on channel 0.
            var state = new KeyLightState(new KeyLightSettings("Keys", "notes-refreshed", 0, 126, 130));
            string Hex(System.Collections.Generic.IReadOnlyList<byte[]> frames) => string.Join(" ", frames.Select(Convert.ToHexString));
            Assert.Equal("807E00 807F00", Hex(state.Resync(null, 0)));
            // Key 5 is out of range. Showing 127 again changes nothing, and the refresh resends it
            // at time 3 but not at 2.5.
            Assert.Equal("907F7F", Hex(state.Show(Guide(5, 127), 1)));
            Assert.Equal("", Hex(state.Show(Guide(127), 1)));
            Assert.Equal("", Hex(state.Tick(2.5)));
            Assert.Equal("907F7F", Hex(state.Tick(3)));
            // After Forget, Clear sends nothing. The next Show then sends the whole range: 126 on
            // and 127 off.
            state.Forget();
            Assert.Equal("", Hex(state.Clear()));
            Assert.Equal("907E7F 807F00", Hex(state.Show(Guide(126), 4)));
            Assert.Equal("807E00", Hex(state.Clear()));
            Assert.Equal("", Hex(new KeyLightState(KeyLightSettings.Off()).Tick(100)));
        }
    }
}
