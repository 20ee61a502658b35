using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VR2
{
    /// <summary>
    /// One parsed line of the switch's call-detail report; every field stays a trimmed string,
    /// unparsed.
    /// </summary>
    public class SamsungCDR
    {
        public DateTime ReceivedTime;
        public string T;
        public string EXT;
        public string AUTH;
        public string TRK;
        public string MM_DD;
        public string STT_TIME;
        public string DURATION;
        public string FG;
        public string DIALED_DIGIT;
        public string ACCOUNT;
        public string CODE;
        public string MCNT;
        public string COST;
        public string CLIP_NUMBER;
        public string CLIP_NAME;

        public string LogString()
        {
            return ("T:" + T + " "
                + "EXT:" + EXT + " "
                + "AUTH:" + AUTH + " "
                + "TRK:" + TRK + " "
                + "MM_DD:" + MM_DD + " "
                + "STT_TIME:" + STT_TIME + " "
                + "DURATION:" + DURATION + " "
                + "FG:" + FG + " "
                + "DIALED_DIGIT:" + DIALED_DIGIT + " "
                + "ACCOUNT:" + ACCOUNT + " "
                + "CODE:" + CODE + " "
                + "MCNT:" + MCNT + " "
                + "COST:" + COST + " "
                + "CLIP_NUMBER:" + CLIP_NUMBER + " "
                + "CLIP_NAME:" + CLIP_NAME + " "
                );
        }

    }

    public class SamsungCDRProcess
    {
        public string SamsungPBXIPAddr;
        public ushort SamsungPBXPort;

        public Thread workThread;

        public bool isExiting;
        public TcpClient tcpclient;

        public List<SamsungCDR> cdrList;

        public VR2Manager vr2m;

        public SamsungCDRProcess()
        {
            this.isExiting = false;
            this.cdrList = new List<SamsungCDR>();
            this.vr2m = null;
        }

        public void StartProcess()
        {
            this.isExiting = false;
            workThread = new Thread(new ParameterizedThreadStart(Run));
            workThread.Start(this);
        }
        /// <summary>
        /// Blocks until the worker thread sees isExiting, for up to one 200 ms sleep after the last
        /// read. Throws if called before StartProcess.
        /// </summary>
        public void StopProcess()
        {

            this.isExiting = true;
            workThread.Join();
            workThread = null;
        }

        /// <summary>
        /// Returns up to length characters from start, cut short at the end of s; a start past the
        /// end gives an empty string, so short records never throw.
        /// </summary>
        private static string Field(string s, int start, int length)
        {
            if (start >= s.Length)
                return string.Empty;
            return s.Substring(start, Math.Min(length, s.Length - start));
        }

        /// <summary>
        /// Worker thread body: connects once, then polls the stream until StopProcess sets
        /// isExiting or the socket drops. A failed connect logs, sets isExiting and returns without
        /// retrying.
        /// </summary>
        private static void Run(Object obj)
        {
            SamsungCDRProcess sp = (SamsungCDRProcess)obj;
            sp.tcpclient = new TcpClient();
            try
            {
                sp.tcpclient.Connect(sp.SamsungPBXIPAddr, sp.SamsungPBXPort);
            }
            catch (SocketException se)
            {
                VRAPIASM.VRAPIEnv.Log(1, se.ToString());
                sp.tcpclient.Close();
                sp.isExiting = true;
                return;
            }
            VRAPIASM.VRAPIEnv.Log(4, "SamsungCDRProcess connected to " + sp.SamsungPBXIPAddr + ":" + sp.SamsungPBXPort);
            byte[] tmpbuf = new byte[4096];
            string rest = string.Empty;
            NetworkStream stream = sp.tcpclient.GetStream();
            // Connected only reflects the last socket operation, so a socket that is readable with
            // no data available tells that the peer has closed: the loop ends and
            // EverySecondProcess restarts the worker.
            while ((!sp.isExiting) && sp.tcpclient.Connected
                && !(sp.tcpclient.Client.Poll(0, SelectMode.SelectRead) && !stream.DataAvailable))
            {
                // Polling DataAvailable with a 200 ms sleep keeps Read from blocking, so
                // StopProcess can always end the loop.
                if (stream.DataAvailable)
                {
                    string str = string.Empty;
                    try
                    {
                        Int32 l = stream.Read(tmpbuf, 0, tmpbuf.Length);

                        str = rest + System.Text.Encoding.ASCII.GetString(tmpbuf, 0, l);
                        VRAPIASM.VRAPIEnv.Log(4, "Samsung cdr:[" + str + "]");

                        // A read can end mid-record; the text after the last line break is kept
                        // and put before the next read, so a record spanning two reads is parsed
                        // whole. Splitting on both CR and LN leaves empty strings between CRLF
                        // pairs, which the length check skips.
                        string[] lines = (str.Split(new char[2] { '\r', '\n' }));
                        rest = lines[lines.Length - 1];
                        lines[lines.Length - 1] = string.Empty;
                        foreach (string s in lines)
                        {
                            if (s.Length > 0)
                            {
                                if (sp.vr2m != null)
                                {
                                    // Raw lines are forwarded only when a manager is attached and
                                    // the license check returns nonzero; parsing below runs either
                                    // way.
                                    if (VRAPIASM.VRAPIEnv.IsLicensed()!=0)
                                        sp.vr2m.SendEvent(IntPtr.Zero, "CDRRawData", s);
                                }
                                // Skips the report's separator, column header and title lines, and
                                // anything shorter than 20 characters, which cannot reach the
                                // MM_DD column.
                                if (s.Contains("====") == false
                                    && s.Contains("DIALED DIGIT") == false
                                    && s.Contains("SMDR REPORT FOR") == false
                                    && s.Length>=20)
                                {
                                    //T EXT  AUTH  TRK MM_DD STT_TIME DURATION FG DIALED_DIGIT       ACCOUNT CODE MCNT    COST   CLIP_NUMBER  CLIP_NAME
                                    SamsungCDR cdr = new SamsungCDR();
                                    cdr.ReceivedTime = System.DateTime.Now;
                                    // Fixed column layout: each field starts one past the previous
                                    // field's end, matching the header above. Example: EXT covers
                                    // characters 4 to 7 and AUTH starts at 9.
                                    cdr.T = Field(s, 0, 3).Trim();
                                    cdr.EXT = Field(s, 4, 4).Trim();
                                    cdr.AUTH = Field(s, 9, 4).Trim();
                                    cdr.TRK = Field(s, 14, 4).Trim();
                                    cdr.MM_DD = Field(s, 19, 5).Trim();
                                    cdr.STT_TIME = Field(s, 25, 8).Trim();
                                    cdr.DURATION = Field(s, 34, 8).Trim();
                                    cdr.FG = Field(s, 43, 2).Trim();
                                    cdr.DIALED_DIGIT = Field(s, 46, 18).Trim();
                                    cdr.ACCOUNT = Field(s, 65, 7).Trim();
                                    cdr.CODE = Field(s, 73, 4).Trim();
                                    cdr.MCNT = Field(s, 78, 8).Trim();
                                    cdr.COST = Field(s, 87, 4).Trim();
                                    cdr.CLIP_NUMBER = Field(s, 92, 12).Trim();
                                    // CLIP_NAME takes everything from column 105 to the end of the
                                    // line, since it is the last, variable-length column.
                                    cdr.CLIP_NAME = s.Length > 105 ? s.Substring(105) : string.Empty;
                                    cdr.CLIP_NAME = cdr.CLIP_NAME.Trim();

                                    VRAPIASM.VRAPIEnv.Log(4, cdr.LogString());

                                    // cdrList is shared with other threads; any reader must lock
                                    // the same SamsungCDRProcess instance.
                                    lock (sp)
                                    {
                                        sp.cdrList.Add(cdr);
                                    }


                                }
                            }
                        }
                    }
                    catch (System.Net.Sockets.SocketException se)
                    {
                        VRAPIASM.VRAPIEnv.Log(1, se.ToString());
                    }
                    // A connection reset during Read comes as an IOException; the failed read
                    // leaves Connected false, so the loop ends and the worker is restarted.
                    catch (System.IO.IOException ioe)
                    {
                        VRAPIASM.VRAPIEnv.Log(1, ioe.ToString());
                    }
                }
                else
                {
                    Thread.Sleep(200);
                }
            }
            stream.Close();
            sp.tcpclient.Close();
            sp.tcpclient = null;
            sp.isExiting = true;
            VRAPIASM.VRAPIEnv.Log(4, "SamsungCDRProcess Disconnected to " + sp.SamsungPBXIPAddr + ":" + sp.SamsungPBXPort);

        }
    }
}
