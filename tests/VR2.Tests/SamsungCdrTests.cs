using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VRAPIASM;
using Xunit;

namespace VR2.Tests
{
    /// <summary>A loopback SMDR feed and a recorder reading it.</summary>
    public class SamsungCdrTests : IDisposable
    {
        const string Report = "SMDR REPORT FOR 2026/12/13\r\n" +
            "T EXT  AUTH TRK  MM_DD STT_TIME DURATION FG DIALED DIGIT       ACCOUNT CODE MCNT     COST CLIP NUMBER  CLIP NAME\r\n" +
            "==================================================================================================================\r\n";

        readonly TcpListener feed = new TcpListener(IPAddress.Loopback, Recorder.FreePort());
        readonly Recorder r;
        NetworkStream pbx;

        public SamsungCdrTests()
        {
            feed.Start();
            r = new Recorder("<SamsungCDR><ServerIPAddr>127.0.0.1</ServerIPAddr><ServerPort>" +
                ((IPEndPoint)feed.LocalEndpoint).Port + "</ServerPort></SamsungCDR>").Start();
            pbx = Accept();
        }

        public void Dispose()
        {
            r.Dispose();
            feed.Stop();
        }

        NetworkStream Accept()
        {
            var accept = feed.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000));
            return accept.Result.GetStream();
        }

        /// <summary>A record in the report's fixed columns.</summary>
        static string Record(string ext, string fg, string dialed, string clip)
        {
            return "S   " + ext.PadRight(5) + "     7001 12/13 10:20:30 00:01:05 " + fg.PadRight(3) + dialed.PadRight(19) +
                new string(' ', 27) + clip.PadRight(13) + "CALLER NAME\r\n";
        }

        void Send(string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            pbx.Write(b, 0, b.Length);
        }

        /// <summary>Waits until the worker has parsed count records, then raises an offered call.</summary>
        string Offer(int records, int ch, string caller, string callee)
        {
            for (int i = 0; i < 50 && r.Main.ss_cdr_work.cdrList.Count < records; i++) Thread.Sleep(100);
            VRAPIEnv.CallOffered(ch, "10.0.0.1", caller, "10.0.0.2", callee, 0, "u" + ch, "a.wav", 0);
            return r.Client.WaitFor("CallOffered " + ch + "|");
        }

        [Fact]
        public void FeedRecordsCorrectOfferedCalls()
        {
            Send(Report + Record("201", "I", "", "0411222333") + Record("202", "O", "0299887766", ""));
            Assert.Equal("CallOffered 0|0411222333|201|a.wav|0", Offer(2, 0, "PBX", "201"));
            Assert.Equal("CallOffered 1|202|0299887766|a.wav|1", Offer(2, 1, "202", "PBX"));
            // the stand-in is never licensed, so raw lines never reach the clients
            Assert.DoesNotContain(r.Client.Lines, l => l.StartsWith("CDRRawData"));
        }

        [Fact]
        public void ShortRecordIsSkipped()
        {
            Send(Report + Record("201", "I", "", "0411222333") + "S   203       7001 12/13\r\n");
            Assert.Equal("CallOffered 0|0411222333|201|a.wav|0", Offer(2, 0, "PBX", "201"));
        }

        [Fact]
        public void ClosedFeedIsReconnected()
        {
            pbx.Close();
            pbx = Accept();
            Send(Report + Record("201", "I", "", "0411222333"));
            Assert.Equal("CallOffered 0|0411222333|201|a.wav|0", Offer(1, 0, "PBX", "201"));
        }

        [Fact]
        public void RecordSplitAcrossReadsIsKept()
        {
            string rec = Record("201", "I", "", "0411222333");
            Send(Report + rec.Substring(0, 30));
            Thread.Sleep(600);
            Send(rec.Substring(30));
            Assert.Equal("CallOffered 0|0411222333|201|a.wav|0", Offer(1, 0, "PBX", "201"));
        }
    }
}
