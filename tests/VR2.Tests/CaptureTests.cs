using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace VR2.Tests
{
    public class CaptureTests
    {
        /// <summary>Writes a classic libpcap file of Ethernet/IPv4/UDP packets.</summary>
        class Pcap
        {
            readonly MemoryStream m = new MemoryStream();
            readonly BinaryWriter w;

            public Pcap()
            {
                w = new BinaryWriter(m);
                // Classic pcap global header: magic, version 2.4, zone and sigfigs (8 zero bytes),
                // snaplen 65535, link type 1 (Ethernet). BinaryWriter writes little-endian, and
                // readers take the byte order from the magic.
                w.Write(0xa1b2c3d4); w.Write((short)2); w.Write((short)4); w.Write(0L); w.Write(65535); w.Write(1);
                Udp(0, "10.0.0.9", 9, "10.0.0.8", 9, new byte[1]);  // the replay starts here; calls start after the client is in
            }

            public void Udp(double t, string src, int sport, string dst, int dport, byte[] data)
            {
                // 42 header bytes are 14 Ethernet, 20 IPv4 and 8 UDP. MACs and checksums stay
                // zero.
                byte[] p = new byte[42 + data.Length];
                // EtherType 0x0800, version 4 with a 5-word header, TTL 64, protocol 17 (UDP). The
                // IP length covers 20 IP and 8 UDP bytes plus data, so a 172-byte RTP packet gives
                // 200.
                p[12] = 8; p[14] = 0x45; p[16] = (byte)((28 + data.Length) >> 8); p[17] = (byte)(28 + data.Length); p[22] = 64; p[23] = 17;
                IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 26);
                IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 30);
                p[34] = (byte)(sport >> 8); p[35] = (byte)sport; p[36] = (byte)(dport >> 8); p[37] = (byte)dport;
                p[38] = (byte)((8 + data.Length) >> 8); p[39] = (byte)(8 + data.Length);
                data.CopyTo(p, 42);
                // Times are seconds from the capture start, offset to a fixed epoch base. t=1.5
                // gives ts_sec 1700000001 and ts_usec 500000.
                t += 1700000000;
                // Captured and original lengths are equal, so no packet is truncated.
                w.Write((int)t); w.Write((int)((t % 1) * 1e6)); w.Write(p.Length); w.Write(p.Length); w.Write(p);
            }

            public void Sip(double t, bool fromCaller, string first, string caller, string id, string cseq, string sdp = "")
            {
                // Content-Length is sdp.Length, which equals the byte count because the body is
                // ASCII.
                string msg = first + "\r\nVia: SIP/2.0/UDP 10.0.0.1:5060\r\nFrom: <sip:" + caller + "@10.0.0.1>;tag=1\r\nTo: <sip:2002@10.0.0.2>\r\nCall-ID: " + id +
                    "\r\nCSeq: " + cseq + "\r\nContact: <sip:" + caller + "@10.0.0.1>\r\nContent-Length: " + sdp.Length + "\r\n\r\n" + sdp;
                Udp(t, fromCaller ? "10.0.0.1" : "10.0.0.2", 5060, fromCaller ? "10.0.0.2" : "10.0.0.1", 5060, Encoding.ASCII.GetBytes(msg));
            }

            static string Sdp(string ip, int port)
            {
                // Offers PCMU (0) and telephone-event (101) on the given port, which the RTP below
                // then uses.
                return "v=0\r\no=- 1 1 IN IP4 " + ip + "\r\ns=-\r\nc=IN IP4 " + ip + "\r\nt=0 0\r\nm=audio " + port + " RTP/AVP 0 101\r\na=rtpmap:101 telephone-event/8000\r\n";
            }

            static byte[] Rtp(int pt, int seq, byte[] payload)
            {
                byte[] b = new byte[12 + payload.Length];
                // 0x80 is RTP version 2 with no padding, extension or CSRCs. Only the low byte of
                // the sequence number and timestamp is set, so numbers wrap past 255.
                b[0] = 0x80; b[1] = (byte)pt; b[3] = (byte)seq; b[7] = (byte)seq;
                payload.CopyTo(b, 12);
                return b;
            }

            /// <summary>A call from caller at t: answered, packets of size bytes each way every 20 ms, digit 5 if asked, BYE.</summary>
            public void Call(double t, string caller, string answer = "200 OK", int packets = 0, int size = 160, bool dtmf = false)
            {
                // Call-ID is built from the caller, so two calls in one capture need different
                // caller numbers.
                string id = caller + "@10.0.0.1";
                Sip(t, true, "INVITE sip:2002@10.0.0.2 SIP/2.0", caller, id, "1 INVITE", Sdp("10.0.0.1", 4000));
                Sip(t + 0.05, false, "SIP/2.0 " + answer, caller, id, "1 INVITE", answer == "200 OK" ? Sdp("10.0.0.2", 6000) : "");
                // A refused call has no ACK, RTP or BYE.
                if (answer != "200 OK") return;
                Sip(t + 0.1, true, "ACK sip:2002@10.0.0.2 SIP/2.0", caller, id, "1 ACK");
                byte[] audio = new byte[size];
                // The fixed seed makes every packet and every run carry the same audio.
                new Random(1).NextBytes(audio);
                for (int i = 0; i < packets; i++)
                {
                    Udp(t + 0.1 + i * 0.02, "10.0.0.1", 4000, "10.0.0.2", 6000, Rtp(0, i, audio));
                    Udp(t + 0.1 + i * 0.02, "10.0.0.2", 6000, "10.0.0.1", 4000, Rtp(0, i, audio));
                }
                // digit 5, its end packet three times with the event's timestamp
                for (int i = 0; dtmf && i < 3; i++) Udp(t + 0.15 + i * 0.01, "10.0.0.1", 4000, "10.0.0.2", 6000, Rtp(101, 200, new byte[] { 5, 0x80, 0, 160 }));
                // BYE comes after the last RTP packet. With 50 packets the last is at t+1.08 and
                // the BYE at t+1.2.
                Sip(t + 0.2 + packets * 0.02, true, "BYE sip:2002@10.0.0.2 SIP/2.0", caller, id, "2 BYE");
            }

            public string Save()
            {
                // A unique name per capture keeps tests running side by side apart.
                string fn = Path.Combine(Path.GetTempPath(), "vr2cap-" + Guid.NewGuid().ToString("N") + ".pcap");
                File.WriteAllBytes(fn, m.ToArray());
                return fn;
            }
        }

        static Recorder Start(Pcap pcap)
        {
            // The capture file path is given as the NIC. The name pattern gives names like
            // 1001-2002-123456.wav.
            return new Recorder("<AudioFileName>caller-called-randnum.wav</AudioFileName><VoIP><NIC>" + pcap.Save() + "</NIC></VoIP>").Start();
        }

        /// <summary>
        /// Events are '|'-separated. Index 3 is the audio file, and in CallIdle index 4 is the
        /// reason.
        /// </summary>
        static string Field(string line, int i) { return line.Split('|')[i]; }

        [Fact]
        public void ReplayedCallIsRecordedAndReported()
        {
            Pcap pcap = new Pcap();
            pcap.Call(1.5, "1001", packets: 50, dtmf: true);
            using (Recorder r = Start(pcap))
            {
                string offered = r.Client.WaitFor("CallOffered ");
                string file = Field(offered, 3);
                Assert.Equal("CallOffered 0|<sip:1001@10.0.0.1>;tag=1|<sip:2002@10.0.0.2>|" + file + "|0", offered);
                Assert.Matches(@"\\\d{4}\\\d\d\\\d\d\\1001-2002-\d{6}\.wav$", file);
                Assert.NotNull(r.Client.WaitFor("CallConnected 0|<sip:1001@10.0.0.1>;tag=1|<sip:2002@10.0.0.2>|" + file + "|0"));
                Assert.NotNull(r.Client.WaitFor("CallDTMF 0|5|5"));
                Assert.Equal("CallIdle 0|<sip:1001@10.0.0.1>;tag=1|<sip:2002@10.0.0.2>|" + file + "|200|0|5", r.Client.WaitFor("CallIdle "));
                // 44-byte header plus 320 bytes for each of the 50 packet pairs, that is 16044.
                Assert.Equal(44 + 50 * 320, new FileInfo(file).Length);
                XmlDocument xml = new XmlDocument();
                xml.Load(file.Replace(".wav", ".xml"));
                Assert.Equal(file, xml.SelectSingleNode("/CALL/RECORD/PATH").InnerText);
                Assert.Equal("<sip:1001@10.0.0.1>;tag=1", xml.SelectSingleNode("/CALL/CALLER").InnerText);
            }
        }

        [Fact]
        public void TinyFilesStoppedRecordingAndRefusedCalls()
        {
            Pcap pcap = new Pcap();
            pcap.Call(1.5, "1001", packets: 1, size: 20);
            pcap.Call(1.8, "1003", "407 Proxy Authentication Required");
            pcap.Call(2.0, "1002", packets: 100);
            using (Recorder r = Start(pcap))
            {
                // under 200 bytes: deleted, and the idle event carries no file
                string tiny = Field(r.Client.WaitFor("CallOffered 0|<sip:1001"), 3);
                Assert.Equal("", Field(r.Client.WaitFor("CallIdle 0|<sip:1001"), 3));
                Assert.False(File.Exists(tiny));

                Assert.Equal("407", Field(r.Client.WaitFor("CallIdle 0|<sip:1003"), 4));

                // StopRecording during a call leaves less than the call's 2 s
                Assert.NotNull(r.Client.WaitFor("CallConnected 0|<sip:1002"));
                // About 300 ms into a call of 100 packets × 20 ms = 2 s.
                Thread.Sleep(300);
                r.Client.StopRecording(0);
                string file = Field(r.Client.WaitFor("CallIdle 0|<sip:1002"), 3);
                // At least the 44-byte header and one byte. At most three quarters of the full 44
                // + 32000, that is 24044.
                Assert.InRange(new FileInfo(file).Length, 45, 44 + 100 * 320 * 3 / 4);

                // three calls offered, the one refused with 407 taken off the total
                Assert.Equal(3, VRAPIASM.VRAPIEnv.GetTotalCallCount());
                Assert.Equal(2, r.Main.totalCallCount);
            }
        }
    }
}
