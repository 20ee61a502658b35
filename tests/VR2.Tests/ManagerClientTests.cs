using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VR2ManagerClient;
using VRAPIASM;
using Xunit;

namespace VR2.Tests
{
    public class ManagerClientTests
    {
        /// <summary>Pumps the window's messages until a line starting with prefix is listed; returns it or null.</summary>
        static string WaitFor(Form1 form, string prefix)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                foreach (string l in form.EventList.Items)
                    if (l.StartsWith(prefix)) return l;
                Thread.Sleep(20);
            }
            return null;
        }

        static void SendSip(UdpClient phone, int port, string method, string cseq)
        {
            string msg = method + " sip:bob@127.0.0.1:" + port + " SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:" + ((IPEndPoint)phone.Client.LocalEndPoint).Port +
                ";branch=z9hG4bK" + cseq + "\r\nFrom: \"Alice\" <sip:alice@127.0.0.1>;tag=1\r\nTo: <sip:bob@127.0.0.1>\r\nCall-ID: call1\r\nCSeq: " + cseq +
                " " + method + "\r\nContent-Length: 0\r\n\r\n";
            byte[] data = Encoding.ASCII.GetBytes(msg);
            phone.Send(data, data.Length, "127.0.0.1", port);
        }

        [Fact]
        public void SipCallShowsOfferedConnectedAndIdle()
        {
            int port = Recorder.FreePort();
            using (Form1 form = new Form1(port))
            using (UdpClient phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                form.Show();
                SendSip(phone, port, "INVITE", "1");
                string via = "127.0.0.1:" + ((IPEndPoint)phone.Client.LocalEndPoint).Port;
                Assert.Equal("SIP Offered 0|alice|bob|sip:bob@127.0.0.1:" + port + "|" + via + "|" + via, WaitFor(form, "SIP Offered"));
                IPEndPoint from = null;
                Assert.StartsWith("SIP/2.0 180 Ringing", Encoding.ASCII.GetString(phone.Receive(ref from)));
                Assert.StartsWith("SIP/2.0 200 OK", Encoding.ASCII.GetString(phone.Receive(ref from)));
                SendSip(phone, port, "ACK", "1");
                Assert.Equal("SIP Connected 0", WaitFor(form, "SIP Connected"));
                SendSip(phone, port, "BYE", "2");
                Assert.Equal("SIP Idle 0|200|OK", WaitFor(form, "SIP Idle"));
                Assert.StartsWith("SIP/2.0 200 OK", Encoding.ASCII.GetString(phone.Receive(ref from)));
            }
        }

        [Fact]
        public void RecorderStatusAndCallEventsAreListed()
        {
            using (Recorder r = new Recorder().Start())
            using (Form1 form = new Form1(Recorder.FreePort()))
            {
                form.Show();
                // an address that is not host:port with a port from 1 to 65535 is listed as refused
                foreach (string bad in new[] { "", "localhost", "127.0.0.1:abc", "127.0.0.1:99999" })
                {
                    form.Address.Text = bad;
                    form.ConnectButton.PerformClick();
                    Assert.Equal("Cannot connect to " + bad, form.EventList.Items[form.EventList.Items.Count - 1]);
                }
                form.Address.Text = "127.0.0.1:" + r.Port;
                form.ConnectButton.PerformClick();
                Assert.NotNull(WaitFor(form, "Connected True"));
                // the manager registers the client on its next 200 ms tick
                Thread.Sleep(400);
                form.StatusGeneralButton.PerformClick();
                Assert.Equal("StatusGeneral 4|0|0|0|0|0|0|", WaitFor(form, "StatusGeneral"));
                VRAPIEnv.CallOffered(1, "10.0.0.1", "1001", "10.0.0.2", "1002", 1000, "uid1", "", 1);
                Assert.Equal("CallOffered 1|10.0.0.1|1001|10.0.0.2|1002|uid1||1", WaitFor(form, "CallOffered"));
                VRAPIEnv.CallIdle(1, "10.0.0.1", "1001", "10.0.0.2", "1002", 1000, 1001, 1005, "uid1", "", 0, 16, 1, "", 0);
                Assert.Equal("CallIdle 1|10.0.0.1|1001|10.0.0.2|1002|uid1||16|1|", WaitFor(form, "CallIdle"));
            }
        }
    }
}
