using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VR2.Tests
{
    /// <summary>A manager client that records every callback as a line.</summary>
    public class LineClient : VR2Client
    {
        public readonly List<string> Lines = new List<string>();
        public VR2Channel LastChannel;

        /// <summary>
        /// Callbacks add under the same lock WaitFor scans under, so the list never changes
        /// mid-scan.
        /// </summary>
        void Add(string s) { lock (Lines) Lines.Add(s); }

        public override void ServerConnected(bool bConnected) { Add("Connected " + bConnected); }
        public override void OnCallOffered(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint CallTime, string UniqueID, string AudioFile, int CallDir)
        { Add("CallOffered " + ChanIndex + "|" + CallerID + "|" + CalleeID + "|" + AudioFile + "|" + CallDir); }
        public override void OnCallConnected(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, string UniqueID, string AudioFile, int CallDir)
        { Add("CallConnected " + ChanIndex + "|" + CallerID + "|" + CalleeID + "|" + AudioFile + "|" + CallDir); }
        public override void OnCallIdle(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, uint EndTime, string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr)
        { Add("CallIdle " + ChanIndex + "|" + CallerID + "|" + CalleeID + "|" + AudioFile + "|" + Reason + "|" + CallDir + "|" + DTMFStr); }
        public override void OnCallDTMF(int ChanIndex, string KeyPressed, string DTMFStr) { Add("CallDTMF " + ChanIndex + "|" + KeyPressed + "|" + DTMFStr); }
        public override void OnCallInfo(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string AudioFile, int CallDir)
        { Add("CallInfo " + ChanIndex + "|" + CallerID + "|" + CalleeID + "|" + CallDir); }
        public override void OnStatusGeneral(string[] members) { Add("StatusGeneral " + string.Join("|", members)); }
        public override void OnStatusChannel(VR2Channel chan) { LastChannel = chan; Add("StatusChannel " + chan.ChanIndex + "|" + chan.CallerID); }
        public override void CDRRawData(string cdr) { Add("CDRRawData " + cdr); }

        /// <summary>Pumps events until a line starting with prefix arrives; returns it or null.</summary>
        public string WaitFor(string prefix, int seconds = 10)
        {
            // Lines is never cleared, so this returns the earliest matching line, even one an
            // earlier wait already returned. Null means nothing matched within the given seconds.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                ProcessEvents();
                lock (Lines)
                    foreach (string l in Lines)
                        if (l.StartsWith(prefix)) return l;
                Thread.Sleep(50);
            }
            return null;
        }
    }

    /// <summary>A folder with a configuration, a started VR2Main and a connected client.</summary>
    public class Recorder : IDisposable
    {
        public readonly string Dir;
        public readonly int Port = FreePort();
        public VR2Main Main;
        public LineClient Client;

        public Recorder(string extraConfig = "", int channels = 4)
        {
            // Each recorder gets its own folder, so logs, audio and configuration never mix
            // between tests.
            Dir = Path.Combine(Path.GetTempPath(), "vr2test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // extraConfig goes inside the VoiceRecorder root. The log is written inside Dir
            // because tests read vr2.log from there.
            File.WriteAllText(ConfigFile, "<VoiceRecorder><Type>0</Type><ChannelCount>" + channels + "</ChannelCount><ManagerPort>" + Port +
                "</ManagerPort><LogLevel>4</LogLevel><LogFileName>" + Path.Combine(Dir, "vr2.log") + "</LogFileName><AudioRootFolder>" +
                Path.Combine(Dir, "Records") + "</AudioRootFolder>" + extraConfig + "</VoiceRecorder>");
        }

        public string ConfigFile { get { return Path.Combine(Dir, "VR2Config.xml"); } }

        /// <summary>
        /// Start returns this so it can be chained onto the constructor.
        /// </summary>
        public Recorder Start()
        {
            Main = new VR2Main();
            Main.Start(ConfigFile);
            Client = new LineClient();
            Assert.True(Client.Connect("127.0.0.1", Port));
            Assert.NotNull(Client.WaitFor("Connected True"));
            // the manager registers the client on its next 200 ms tick
            Thread.Sleep(400);
            return this;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port. The listener is stopped again so the
            // manager can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            if (Client != null) Client.Disconnect();
            if (Main != null) Main.Stop();
            // its finalizer would clear the static MainObj of a later test's recorder
            if (Main != null) GC.SuppressFinalize(Main);
        }
    }
}
