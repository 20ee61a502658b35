using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using VRAPIASM;
using Xunit;

namespace VR2.Tests
{
    public class DatabaseTests
    {
        /// <summary>The SQL Server stand-in as a process on a free port over a fresh folder.</summary>
        class StandIn : IDisposable
        {
            public readonly int Port = Recorder.FreePort();
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "vr2db-" + Guid.NewGuid().ToString("N"));
            readonly Process p;

            public StandIn()
            {
                // tests/VR2.Tests/bin/CONFIG/net48 -> stubs/SqlServerStandIn/bin/CONFIG/net48
                DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(DatabaseTests).Assembly.CodeBase).LocalPath));
                string exe = Path.Combine(d.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "SqlServerStandIn", "bin", d.Parent.Name, d.Name, "SqlServerStandIn.exe");
                p = Process.Start(new ProcessStartInfo("mono", exe + " " + Port + " " + Dir) { UseShellExecute = false });
                for (int i = 0; i < 50; i++) {
                    try { new TcpClient("127.0.0.1", Port).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }

            public string Query(string sql)
            {
                ProcessStartInfo psi = new ProcessStartInfo("sqlite3", Path.Combine(Dir, "VR2.db") + " \"" + sql + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                Process q = Process.Start(psi);
                string output = q.StandardOutput.ReadToEnd();
                q.WaitForExit();
                return output.Trim().Replace("\n", ";");
            }

            public void Dispose()
            {
                if (!p.HasExited) p.Kill();
                p.WaitForExit();
            }
        }

        static string DbConfig(int port)
        {
            return "<KeepRecordMaxDays>30</KeepRecordMaxDays><Database><Enabled>true</Enabled><DBType>1</DBType><DBServer>127.0.0.1," + port +
                "</DBServer><DBName>VR2</DBName><UpdateChannelStatusToDB>true</UpdateChannelStatusToDB></Database>";
        }

        static VR2Channel Call(string uniqueID, DateTime init)
        {
            VR2Channel call = new VR2Channel();
            call.ChanIndex = 2;
            call.CallerIP = "10.0.0.1";
            call.CallerID = "\"Alice\" <sip:1001@pbx>";
            call.CalleeIP = "10.0.0.2";
            call.CalleeID = "<sip:2002@pbx>";
            call.InitTime = init;
            call.ConnectTime = init.AddSeconds(5);
            call.EndTime = init.AddSeconds(70);
            call.CallConnected = true;
            call.UniqueID = uniqueID;
            call.AudioFile = "/rec/2026/01/02/it's.wav";
            call.Reason = 200;
            call.SIPCallID = "c1@pbx";
            call.OrgSIPInvite = "INVITE sip:2002@pbx SIP/2.0\r\nP-Asserted-Identity: <sip:1001@pbx>\r\nUser-Agent: PhoneA\r\nAccept-Language: en\r\n\r\n";
            call.OrgSIPResponse = "SIP/2.0 200 OK\r\nUser-Agent: PhoneB\r\n\r\n";
            return call;
        }

        [Fact]
        public void SavedCallIsInsertedWithSipHeadersThenUpdatedBySameUniqueID()
        {
            using (StandIn db = new StandIn())
            using (Recorder r = new Recorder(DbConfig(db.Port)).Start())
            {
                VR2Channel call = Call("u1", new DateTime(2026, 1, 2, 3, 4, 5));
                Assert.True(r.Main.SaveCallDataToDB(call));
                Assert.Equal("3|1|1001|Alice|2002|2026-01-02T03:04:10|2026-01-02T03:05:15|65|/rec/2026/01/02/it's.wav|<sip:1001@pbx>|PhoneA|PhoneB|c1@pbx|en|200",
                    db.Query("SELECT ChanID, Succeed, CallerID, CallerName, CalleeID, TimeBegin, TimeEnd, Duration, RecordPath, PAssertedIdentity, " +
                    "CallerSIPUserAgent, CalledSIPUserAgent, SIPCallID, AcceptLanguage, LastSIPResponseCode FROM calls"));

                call.CalleeID = "<sip:3003@pbx>";
                call.EndTime = call.EndTime.AddSeconds(10);
                Assert.True(r.Main.SaveCallDataToDB(call));
                Assert.Equal("1|3003|75", db.Query("SELECT count(*), CalleeID, Duration FROM calls"));
            }
        }

        [Fact]
        public void StartCreatesTablesAndChannelRowsAndChangesReachThemInOneBatch()
        {
            using (StandIn db = new StandIn())
            using (Recorder r = new Recorder(DbConfig(db.Port)).Start())
            {
                Assert.Equal("calls;channels", db.Query("SELECT name FROM sqlite_master WHERE name NOT LIKE 'sqlite_%' ORDER BY name"));
                Assert.Equal("0:0;1:0;2:0;3:0", db.Query("SELECT ChanID || ':' || ChanStatus FROM channels ORDER BY ChanID"));

                // held, so that the worker sends both changes in the same batch
                lock (r.Main) {
                    VRAPIEnv.CallOffered(1, "10.0.0.1", "<sip:1001@pbx>", "10.0.0.2", "<sip:2002@pbx>", 0, "u1", "", 1);
                    VRAPIEnv.CallOffered(3, "10.0.0.3", "<sip:1003@pbx>", "10.0.0.4", "<sip:2004@pbx>", 0, "u3", "", 2);
                }
                string rows = "";
                for (int i = 0; i < 50 && rows != "1|1001|2002|u1|1|1;3|1003|2004|u3|2|1"; i++) {
                    Thread.Sleep(100);
                    rows = db.Query("SELECT ChanID, CallerID, CalleeID, UniqueID, DIR, ChanStatus FROM channels WHERE ChanStatus = 1 ORDER BY ChanID");
                }
                Assert.Equal("1|1001|2002|u1|1|1;3|1003|2004|u3|2|1", rows);
            }
        }

        [Fact]
        public void CleanUpDBRemovesOnlyRowsOlderThanKeepRecordMaxDays()
        {
            using (StandIn db = new StandIn())
            using (Recorder r = new Recorder(DbConfig(db.Port)).Start())
            {
                Assert.True(r.Main.SaveCallDataToDB(Call("old", DateTime.Now.AddDays(-31))));
                Assert.True(r.Main.SaveCallDataToDB(Call("new", DateTime.Now.AddDays(-29))));
                Assert.True(r.Main.CleanUpDB());
                Assert.Equal("new", db.Query("SELECT UniqueID FROM calls"));
            }
        }

        [Fact]
        public void SaveCallDataToDBFailsWithNoServerListening()
        {
            using (StandIn db = new StandIn())
            using (Recorder r = new Recorder(DbConfig(db.Port)).Start())
            {
                db.Dispose();
                Assert.False(r.Main.SaveCallDataToDB(Call("u1", DateTime.Now)));
            }
        }
    }
}
