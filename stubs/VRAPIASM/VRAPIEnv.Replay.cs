// Stand-in for VRAPIASM: replays a capture file (classic libpcap; Ethernet, IPv4, UDP) into the
// callbacks at the file's own pace: SIP calls by Call-ID on the first free channel, their RTP
// (PCMU, PCMA) written to 16-bit 8 kHz mono WAV (an .mp3 name: encoded by lame) with an XML beside
// it, RFC 2833 digits as DTMF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace VRAPIASM
{
    public static partial class VRAPIEnv
    {
        class Call
        {
            public int Ch, Dir, Reason = 200, DtmfPT = -1, Codec;
            public string Id, UniqueID, File, CallerIP, CalleeIP, Caller, Callee, Uri, Contact, Dtmf = "";
            public string CallerMedia, CalleeMedia, CallerPT = "", CalleePT = "";
            public uint Start, Connect;
            public double T0, A0 = -1;
            public long LastDtmf = -1;
            public FileStream Wav;
        }

        /// <summary>The calls in progress, by Call-ID.</summary>
        static readonly Dictionary<string, Call> calls = new Dictionary<string, Call>();

        public static void SetChannelType(int ch, int type, string value, IntPtr reserved)
        {
            Keep("SetChannelType/" + ch + "/" + type, value);
            Call c = calls.Values.FirstOrDefault(x => x.Ch == ch);
            if (c == null) return;
            if (type == 0) c.Caller = value;
            else if (type == 1) c.Callee = value;
            else if (type == 2) c.Dir = Convert.ToInt32(value);
        }

        static void Replay(string file)
        {
            BinaryReader r;
            bool swap, nano;
            try
            {
                r = new BinaryReader(File.OpenRead(file));
                uint magic = r.ReadUInt32();
                swap = magic == 0xd4c3b2a1 || magic == 0x4d3cb2a1;
                nano = magic == 0xa1b23c4d || magic == 0x4d3cb2a1;
                if (!swap && !nano && magic != 0xa1b2c3d4) { r.Close(); throw new InvalidDataException("not a libpcap file"); }
                r.ReadBytes(20);
            }
            catch (Exception e)
            {
                Log(1, "VRAPIEnv: cannot open capture file " + file + ": " + e.Message);
                FatalError?.Invoke(1, 1, -1, "Cannot open capture file " + file + ": " + e.Message, 0);
                return;
            }
            Log(4, "VRAPIEnv: replaying " + file);
            calls.Clear();
            object port = Setting("SetPort");
            int sipPort = port == null ? 5060 : (ushort)port;
            DateTime start = DateTime.Now;
            double first = -1;
            using (r)
            {
                while (!captureStopping && r.BaseStream.Position + 16 <= r.BaseStream.Length)
                {
                    uint sec = U32(r, swap), frac = U32(r, swap), len = U32(r, swap);
                    U32(r, swap);
                    byte[] p = r.ReadBytes((int)len);
                    double ts = sec + frac / (nano ? 1e9 : 1e6);
                    if (first < 0) first = ts;
                    while (!captureStopping && (DateTime.Now - start).TotalSeconds < ts - first) Thread.Sleep(10);
                    // Ethernet type IPv4, protocol UDP, not a fragment
                    if (p.Length < 42 || p[12] != 8 || p[13] != 0 || p[23] != 17 || ((p[20] & 0x3f) | p[21]) != 0) continue;
                    int u = 14 + (p[14] & 15) * 4, off = u + 8;
                    int n = Math.Min(p.Length, 14 + (p[16] << 8 | p[17])) - off;
                    string src = string.Join(".", p.Skip(26).Take(4)), dst = string.Join(".", p.Skip(30).Take(4));
                    int sport = p[u] << 8 | p[u + 1], dport = p[u + 2] << 8 | p[u + 3];
                    try
                    {
                        if (sport == sipPort || dport == sipPort) Sip(Encoding.UTF8.GetString(p, off, n), src, dst, ts);
                        else Rtp(p, off, n, src + ":" + sport, dst + ":" + dport, ts);
                    }
                    catch (Exception e) { Log(1, "VRAPIEnv: " + e); }
                }
            }
            Log(4, "VRAPIEnv: end of " + file);
        }

        static uint U32(BinaryReader r, bool swap)
        {
            uint v = r.ReadUInt32();
            return swap ? (v >> 24) | ((v >> 8) & 0xff00) | ((v << 8) & 0xff0000) | (v << 24) : v;
        }

        static uint Now() { return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        static string Header(string msg, string name, string compact)
        {
            foreach (string line in msg.Split('\n'))
            {
                int i = line.IndexOf(':');
                if (line.Trim().Length == 0) break;
                if (i < 0) continue;
                string h = line.Substring(0, i).Trim();
                if (h.Equals(name, StringComparison.OrdinalIgnoreCase) || h == compact) return line.Substring(i + 1).Trim();
            }
            return "";
        }

        /// <summary>The audio address ("ip:port") and first payload type of an SDP body; its telephone-event type.</summary>
        static string Sdp(string msg, ref string pt, ref int dtmfPT)
        {
            string ip = "", port = "";
            int b = msg.IndexOf("\r\n\r\n");
            foreach (string line in (b < 0 ? "" : msg.Substring(b + 4)).Split('\n'))
            {
                string[] w = line.Trim().Split(' ');
                if (w[0] == "c=IN" && w.Length > 2) ip = w[2].Split('/')[0];
                else if (w[0] == "m=audio" && w.Length > 3) { port = w[1]; pt = w[3]; }
                else if (w[0].StartsWith("a=rtpmap:") && w.Length > 1 && w[1].StartsWith("telephone-event")) dtmfPT = Convert.ToInt32(w[0].Substring(9));
            }
            return ip + ":" + port;
        }

        static string Codecs(Call c) { return c.CallerPT + " " + c.CalleePT + " " + c.CallerMedia + " " + c.CalleeMedia; }

        static void SipInfo(Call c, string s1, string s2, string msg)
        {
            CallSIPInfo?.Invoke(c.Ch, c.CallerIP, c.Caller, c.CalleeIP, c.Callee, c.UniqueID, c.Uri, c.Contact, s1, s2, c.Id, msg);
        }

        static void Sip(string msg, string src, string dst, double ts)
        {
            string line = msg.Split('\r', '\n')[0], id = Header(msg, "Call-ID", "i");
            Call c;
            calls.TryGetValue(id, out c);
            if (line.StartsWith("SIP/2.0 "))
            {
                if (c == null || c.Connect != 0 || !Header(msg, "CSeq", "").EndsWith("INVITE")) return;
                int code = Convert.ToInt32(line.Substring(8, 3));
                if (code == 200)
                {
                    c.CalleeMedia = Sdp(msg, ref c.CalleePT, ref c.DtmfPT);
                    c.Connect = Now();
                    chanStatus[c.Ch] = 2;
                    successfulCallCount++;
                    SipInfo(c, "CALL CONNECTED", Codecs(c), msg);
                    CallConnected?.Invoke(c.Ch, c.CallerIP, c.Caller, c.CalleeIP, c.Callee, c.Start, c.Connect, c.UniqueID, c.File, c.Dir);
                }
                else if (code >= 400)
                {
                    if (c.Reason == 200) c.Reason = code;
                    End(c, msg);
                }
            }
            else if (c == null)
            {
                if (!line.StartsWith("INVITE ")) return;
                int ch = Array.IndexOf(chanStatus, 0);
                if (ch < 0) { Log(1, "VRAPIEnv: no free channel for call " + id); return; }
                c = calls[id] = new Call { Ch = ch, Id = id, UniqueID = Guid.NewGuid().ToString("N"), CallerIP = src, CalleeIP = dst, Caller = Header(msg, "From", "f"),
                    Callee = Header(msg, "To", "t"), Uri = line.Split(' ')[1], Contact = Header(msg, "Contact", "m"), Start = Now(), T0 = ts };
                c.CallerMedia = Sdp(msg, ref c.CallerPT, ref c.DtmfPT);
                if (GetWavFileName != null) c.File = GetWavFileName(ch, c.UniqueID, c.Caller, c.Callee);
                else c.File = Setting("SetAudioRootFolder") + "\\" + DateTime.Now.ToString(@"yyyy\\MM\\dd\\") + c.UniqueID + ".wav";
                chanStatus[ch] = 1;
                totalCallCount++;
                // the channel is named as it takes the call; the offered call resets the channel
                // record, so the INVITE's text follows it
                SetChanName?.Invoke(ch, "VoIP " + (ch + 1));
                CallOffered?.Invoke(ch, c.CallerIP, c.Caller, c.CalleeIP, c.Callee, c.Start, c.UniqueID, c.File, c.Dir);
                SipInfo(c, "NEW CALL", "", msg);
            }
            else if (line.StartsWith("INVITE ") && c.Connect != 0) CallInfo?.Invoke(c.Ch, c.CallerIP, c.Caller, c.CalleeIP, c.Callee, c.UniqueID, c.File, c.Dir);
            else if (line.StartsWith("CANCEL ")) c.Reason = 999999;
            else if (line.StartsWith("BYE ")) End(c, msg);
        }

        static void End(Call c, string msg)
        {
            calls.Remove(c.Id);
            uint end = Now();
            if (c.Wav != null)
            {
                WavHeader(c.Wav, (int)c.Wav.Length - 44);
                c.Wav.Close();
                if (c.File.EndsWith(".mp3"))
                {
                    // an .mp3 name (SetAudioFileFormat 1): Debian's lame encodes what was recorded
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("lame",
                        "--quiet --preset phone \"" + (c.File + ".wav\" \"" + c.File).Replace('\\', '/') + "\"") { UseShellExecute = false }).WaitForExit();
                    File.Delete(c.File + ".wav");
                }
                if (!0.Equals(Setting("SetEnableXML")))
                {
                    Func<uint, string> time = t => t == 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    new XElement("CALL", new XElement("CALLER", c.Caller), new XElement("CALLEE", c.Callee), new XElement("DIRECTION", c.Dir),
                        new XElement("START", time(c.Start)), new XElement("CONNECT", time(c.Connect)), new XElement("END", time(end)),
                        new XElement("RECORD", new XElement("PATH", c.File))).Save(Path.ChangeExtension(c.File, ".xml"));
                }
            }
            chanStatus[c.Ch] = 0;
            SipInfo(c, "CALL IDLE", c.Connect != 0 ? Codecs(c) : "", msg);
            CallIdle?.Invoke(c.Ch, c.CallerIP, c.Caller, c.CalleeIP, c.Callee, c.Start, c.Connect, end, c.UniqueID, c.File, c.Wav != null ? 1 : 0, c.Reason, c.Dir, c.Dtmf, c.Codec);
        }

        static void Rtp(byte[] p, int off, int n, string src, string dst, double ts)
        {
            Call c = calls.Values.FirstOrDefault(x => src == x.CallerMedia || src == x.CalleeMedia || dst == x.CallerMedia || dst == x.CalleeMedia);
            if (c == null || n < 12 || (p[off] >> 6) != 2) return;
            int pt = p[off + 1] & 127, h = off + 12 + 4 * (p[off] & 15);
            if ((p[off] & 16) != 0) h += 4 + 4 * (p[h + 2] << 8 | p[h + 3]);
            int len = off + n - h;
            if (pt == c.DtmfPT && len >= 4 && (p[h + 1] & 128) != 0 && p[h] < 16)
            {
                // an event's end is sent several times with the same RTP timestamp
                long rts = (long)p[off + 4] << 24 | (long)p[off + 5] << 16 | (long)p[off + 6] << 8 | p[off + 7];
                if (rts == c.LastDtmf) return;
                c.LastDtmf = rts;
                string key = "0123456789*#ABCD".Substring(p[h], 1);
                c.Dtmf += key;
                CallDTMF?.Invoke(c.Ch, key, c.Dtmf);
                return;
            }
            // never licensed: no audio past the first 30 seconds of a call
            if ((pt != 0 && pt != 8) || 0.Equals(Setting("SetRecording")) || !chanRecording[c.Ch] || ts - c.T0 >= 30 ||
                (true.Equals(Setting("SetRecordOnlyAfterAnswer")) && c.Connect == 0) || string.IsNullOrEmpty(c.File)) return;
            if (c.Wav == null)
            {
                // the file's folders are made here (the recorder's names are lower-cased, and Mono maps only the backslashes)
                Directory.CreateDirectory(c.File.Substring(0, c.File.LastIndexOfAny(new char[] { '\\', '/' }) + 1));
                c.Wav = new FileStream(c.File.EndsWith(".mp3") ? c.File + ".wav" : c.File, FileMode.Create);
                WavHeader(c.Wav, 0);
            }
            // both directions are mixed: each packet goes at its time since the call's first audio
            if (c.A0 < 0) c.A0 = ts;
            long pos = 44 + 2 * (long)Math.Round((ts - c.A0) * 8000);
            byte[] pcm = new byte[len * 2];
            if (pos < c.Wav.Length) { c.Wav.Position = pos; c.Wav.Read(pcm, 0, pcm.Length); }
            for (int i = 0; i < len; i++)
            {
                int s = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) + (pt == 0 ? Ulaw(p[h + i]) : Alaw(p[h + i]));
                s = Math.Max(short.MinValue, Math.Min(short.MaxValue, s));
                pcm[2 * i] = (byte)s;
                pcm[2 * i + 1] = (byte)(s >> 8);
            }
            c.Wav.Position = pos;
            c.Wav.Write(pcm, 0, pcm.Length);
            c.Codec = pt;
        }

        static short Ulaw(byte u)
        {
            u = (byte)~u;
            int t = (((u & 15) << 3) + 0x84) << ((u & 0x70) >> 4);
            return (short)((u & 0x80) != 0 ? 0x84 - t : t - 0x84);
        }

        static short Alaw(byte a)
        {
            a ^= 0x55;
            int t = (a & 15) << 4, seg = (a & 0x70) >> 4;
            t = seg == 0 ? t + 8 : (t + 0x108) << (seg - 1);
            return (short)((a & 0x80) != 0 ? t : -t);
        }

        /// <summary>Writes the 44-byte header of a 16-bit 8 kHz mono WAV holding dataLen bytes, leaving the stream at its end.</summary>
        static void WavHeader(Stream s, int dataLen)
        {
            BinaryWriter w = new BinaryWriter(s);
            s.Position = 0;
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + dataLen);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(16000);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(dataLen);
            w.Flush();
            s.Seek(0, SeekOrigin.End);
        }
    }
}
