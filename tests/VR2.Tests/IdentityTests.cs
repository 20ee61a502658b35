using Traysoft.AddTapi;
using Xunit;

namespace VR2.Tests
{
    public class IdentityTests
    {
        [Fact]
        public void IdentityRules()
        {
            TapiLine line = TapiApp.AddLine("DCS Line 204");
            string extra = "<VoIP><Protocol>RTP</Protocol><ExtenPattern>2??</ExtenPattern>" +
                "<RTP><ExtenAddr>Bob,202,10.0.0.22;Alice,201,10.0.0.21</ExtenAddr></RTP></VoIP>" +
                "<IDMaps>0411222333,Head Office</IDMaps><TAPI><MonitorLines>DCS Line 204;</MonitorLines></TAPI>";
            using (Recorder r = new Recorder(extra).Start())
            {
                VR2Main m = r.Main;
                Assert.Equal("Head Office", m.GetIDFromSIPAddr("HQ<sip:0411222333@10.0.0.1>"));
                Assert.Equal("04112223330", m.GetIDFromSIPAddr("04112223330"));

                string sip = "Alice<sip:201@10.0.0.21:5060;transport=udp>";
                Assert.Equal(new[] { "Alice", "201", "10.0.0.21", "5060" },
                    new[] { VR2Main.GetSIPAddressInfo(0, sip), VR2Main.GetSIPAddressInfo(1, sip), VR2Main.GetSIPAddressInfo(2, sip), VR2Main.GetSIPAddressInfo(3, sip) });

                Assert.True(m.PatternMatch("12*", "12"));
                Assert.False(m.PatternMatch("12*", "1"));

                // caller side: Alice is listed after the callee's entry; both ends are extensions, so the call is internal
                TapiApp.RaiseCallEvent("IncomingCall", line, new TapiCall { CallerID = "201", Direction = TapiCallDirection.Inbound });
                string callerIP = "10.0.0.21", caller = "sip:201@10.0.0.21", calleeIP = "10.0.0.22", callee = "sip:202@10.0.0.22";
                int dir = 0;
                Assert.True(m.CorrectTAPICallInfo(0, 0, ref callerIP, ref caller, ref calleeIP, ref callee, "u0", ref dir));
                Assert.Equal("Alice<sip:201@10.0.0.21>|DCS Line 204|2", caller + "|" + callee + "|" + dir);

                // callee side
                TapiApp.RaiseCallEvent("OutgoingCall", line, new TapiCall { CallerID = "202", Direction = TapiCallDirection.Outbound });
                caller = "PBX";
                callee = "sip:202@10.0.0.22";
                Assert.True(m.CorrectTAPICallInfo(0, 1, ref callerIP, ref caller, ref calleeIP, ref callee, "u1", ref dir));
                Assert.Equal("DCS Line 204|Bob<sip:202@10.0.0.22>|2", caller + "|" + callee + "|" + dir);
            }
            TapiApp.Lines.Remove(line);
        }
    }
}
