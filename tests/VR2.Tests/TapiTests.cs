using System;
using System.IO;
using System.Text.RegularExpressions;
using Traysoft.AddTapi;
using VRAPIASM;
using Xunit;

namespace VR2.Tests
{
    /// <summary>A recorder monitoring Line A of the telephony device, which also has Line B.</summary>
    public class TapiTests : IDisposable
    {
        /// <summary>
        /// Both lines are added to the static TapiApp list before the recorder starts, so it sees
        /// Line B but must leave it closed.
        /// </summary>
        readonly TapiLine lineA = TapiApp.AddLine("Line A"), lineB = TapiApp.AddLine("Line B");
        readonly Recorder r;

        public TapiTests()
        {
            // Only Line A is named under MonitorLines; the first test checks that Line B stays
            // closed.
            r = new Recorder("<TAPI><MonitorLines>Line A;</MonitorLines></TAPI>").Start();
        }

        public void Dispose()
        {
            r.Dispose();
            // The lines are removed from the static list so a later test's recorder does not find
            // them.
            TapiApp.Lines.Remove(lineA);
            TapiApp.Lines.Remove(lineB);
        }

        string Offer(int ch, string caller, string callee)
        {
            VRAPIEnv.CallOffered(ch, "10.0.0.1", caller, "10.0.0.2", callee, 0, "u" + ch, "a.wav", 0);
            // The trailing "|" keeps a wait for channel 1 from matching a line for channel 10.
            return r.Client.WaitFor("CallOffered " + ch + "|");
        }

        [Fact]
        public void TapiCallsCorrectCaptureCalls()
        {
            Assert.True(lineA.IsOpen && lineA.MonitorOnly);
            Assert.Equal(0, lineA.RingsToAnswer);
            Assert.False(lineB.IsOpen);

            TapiApp.RaiseCallEvent("IncomingCall", lineA, new TapiCall { CallerID = "0411222333", Direction = TapiCallDirection.Inbound });
            // On an inbound TAPI call, the capture call reports the TAPI caller ID as caller, the
            // line name as callee, and direction 0.
            Assert.Equal("CallOffered 0|0411222333|Line A|a.wav|0", Offer(0, "sip:0411222333@10.0.0.1", "sip:201@10.0.0.2"));

            TapiApp.RaiseCallEvent("OutgoingCall", lineA, new TapiCall { CallerID = "0299887766", CalledID = "0299887766", Direction = TapiCallDirection.Outbound });
            // On an outbound call, the line name becomes the caller, the called number becomes the
            // callee, and the direction is 1.
            Assert.Equal("CallOffered 1|Line A|0299887766|a.wav|1", Offer(1, "sip:201@10.0.0.2", "sip:0299887766@10.0.0.1"));
        }

        [Fact]
        public void FinishedCallMatchesUntilTwoMinutesPass()
        {
            TapiCall call = new TapiCall { CallerID = "0411222333", Direction = TapiCallDirection.Inbound };
            TapiApp.RaiseCallEvent("IncomingCall", lineA, call);
            TapiApp.RaiseCallEvent("CallDisconnected", lineA, call);
            // A TAPI call that has already disconnected still matches a capture call offered
            // afterwards.
            Assert.Equal("CallOffered 0|0411222333|Line A|a.wav|0", Offer(0, "0411222333", "PBX"));

            // Moving the end time back two minutes makes the minute sweep drop the finished call.
            r.Main.TapiCalls[0].CallEndTime = DateTime.Now.AddMinutes(-2);
            r.Main.EveryMinuteProcess();
            Assert.Empty(r.Main.TapiCalls);
        }

        [Fact]
        public void LineErrorAsksForRestartExceptWhileClosing()
        {
            string log = Path.Combine(r.Dir, "vr2.log");
            TapiApp.RaiseError(lineA, "device gone");
            // While TAPIIsClosing is 1, an error must not log a restart, so exactly one restart
            // line is expected.
            r.Main.TAPIIsClosing = 1;
            TapiApp.RaiseError(lineA, "device gone");
            r.Main.TAPIIsClosing = 0;
            Assert.Single(Regex.Matches(File.ReadAllText(log), "Will call RestartTAPIConnection!"));
        }
    }
}
