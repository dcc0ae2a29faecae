/*
 * Drives the CoreMIDI client through fake create, hand-over and init delegates. Each fake logs its
 * step to a list, so a test can compare the exact order of calls, including the waits between busy
 * creates.
 */
using System.Collections.Generic;
using Audio.Midi.Shared;
using Xunit;

namespace Program.Tests
{
    /// <summary>CoreMIDI exists on macOS alone: its rules are driven here through the internal constructor.</summary>
    public class CoreMidiClientTests
    {
        [Fact]
        public void BusyCreateIsRetriedAndTheClientHandedOverBeforeInit()
        {
            var calls = new List<string>();
            // Two busy statuses, then success. Create runs three times, with waits numbered 1 and
            // 2 after the refusals, and only the successful create hands over id 42 before init.
            var statuses = new Queue<int>(new[] { RtMidiCoreMidiClient.CoreMidiClientBusy, RtMidiCoreMidiClient.CoreMidiClientBusy, 0 });
            var client = new RtMidiCoreMidiClient(
                (string name, out uint id) => { calls.Add("create " + name); id = 42; return statuses.Dequeue(); },
                id => calls.Add("hand over " + id),
                app => { calls.Add("init " + app); return 1; },
                afterRefusal: attempt => calls.Add("wait " + attempt));
            var attempt = client.Attempt("app");
            Assert.True(attempt.Ok && attempt.Created);
            Assert.Equal((0, 3), (attempt.Status, attempt.Attempts));
            Assert.Equal(new[] { "create app", "wait 1", "create app", "wait 2", "create app", "hand over 42", "init app" }, calls);

            calls.Clear();
            // Once the attempt has created and handed over the client, Init runs only the init
            // step again, with no new create.
            Assert.True(client.Init("app", out var status));
            Assert.Equal(0, status);
            Assert.Equal(new[] { "init app" }, calls);
        }

        [Fact]
        public void OtherFailuresReturnAtOnceWithoutInit()
        {
            var calls = new List<string>();
            // -50 is neither success nor busy. So there is one create, no wait, no hand-over and
            // no init, and Init returns that status.
            var client = new RtMidiCoreMidiClient(
                (string name, out uint id) => { calls.Add("create"); id = 0; return -50; },
                id => calls.Add("hand over"),
                app => { calls.Add("init"); return 1; });
            Assert.False(client.Init("app", out var status));
            Assert.Equal(-50, status);
            Assert.Equal(new[] { "create" }, calls);

            // A create that is always busy gives up after CoreMidiCreateAttempts tries, and the
            // attempt is not Ok.
            var busy = new RtMidiCoreMidiClient((string name, out uint id) => { id = 0; return RtMidiCoreMidiClient.CoreMidiClientBusy; }, id => { }, app => 1);
            var attempt = busy.Attempt("app");
            Assert.False(attempt.Ok);
            Assert.Equal(RtMidiCoreMidiClient.CoreMidiCreateAttempts, attempt.Attempts);
        }

        [Fact]
        public void RecordedClientSkipsCreation()
        {
            // With client 9 given, the create delegate throws if it is called. Passing shows that
            // creation is skipped: zero attempts, neither Ok nor Created.
            var client = new RtMidiCoreMidiClient((string name, out uint id) => throw new System.InvalidOperationException(), id => { }, app => 0, client: 9);
            var attempt = client.Attempt("app");
            Assert.False(attempt.Ok || attempt.Created);
            Assert.Equal(0, attempt.Attempts);
        }

        [Fact]
        public void ProcessClientReadsOnlyThisProcessEntries()
        {
            // An entry is a process id, a colon and a client id. A different process, a signed or
            // missing part, no colon, a leading space, a non-number or an empty string all read as
            // 0.
            Assert.Equal("12:34", RtMidiCoreMidiClient.ProcessClientEntry(12, 34));
            Assert.Equal(34u, RtMidiCoreMidiClient.ProcessClient("12:34", 12));
            foreach (var entry in new[] { "13:34", ":34", "1234", "-12:34", " 12:34", "12:-34", "12:x", "" })
                Assert.Equal(0u, RtMidiCoreMidiClient.ProcessClient(entry, 12));
        }
    }
}
