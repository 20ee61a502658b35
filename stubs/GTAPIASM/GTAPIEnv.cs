// Stand-in for GTAPIASM's SIP phone engine (GTAPIEnv): a plain SIP user agent over UDP that answers
// incoming calls (no media). Start(port) listens on every address (5060 by default); each request is
// answered and its event raised on the engine's own thread:
//   INVITE: 180 Ringing, On_RecvOffered, 200 OK; ACK: On_RecvConnected;
//   re-INVITE: 200 OK, On_RecvHolding(ch, 1) when its SDP says sendonly or inactive, else (ch, 0);
//   BYE: 200 OK, On_RecvIdle(ch, 200); CANCEL: 200 OK, 487 for the INVITE, On_RecvIdle(ch, 487).
// It makes no outgoing calls or registrations, so dialing, ringing and registration events never
// come from it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GTAPIASM
{
    public class GTAPIEnv
    {
        /// <summary>Each channel's state, kept by the On_Recv* methods.</summary>
        protected readonly Dictionary<int, string> ChanState = new Dictionary<int, string>();
        readonly Dictionary<string, int> calls = new Dictionary<string, int>();   // Call-ID -> channel
        UdpClient udp;

        public void Start(int port = 5060)
        {
            UdpClient u = udp = new UdpClient(port);
            Thread t = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = u.Receive(ref from);
                        Handle(u, Encoding.UTF8.GetString(data), from);
                    }
                }
                catch (Exception) { }   // closed by Stop
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            if (udp != null) udp.Close();
            udp = null;
        }

        void Handle(UdpClient u, string msg, IPEndPoint from)
        {
            int split = msg.IndexOf("\r\n\r\n");
            string body = split < 0 ? "" : msg.Substring(split + 4);
            string[] lines = (split < 0 ? msg : msg.Substring(0, split)).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            string callID = Header(lines, "Call-ID");
            int ch;
            bool known = calls.TryGetValue(callID, out ch);
            switch (request[0])
            {
                case "INVITE":
                    if (known)
                    {
                        Reply(u, from, lines, "200 OK");
                        On_RecvHolding(ch, body.Contains("a=sendonly") || body.Contains("a=inactive") ? 1 : 0);
                        break;
                    }
                    for (ch = 0; calls.ContainsValue(ch); ch++) ;
                    calls[callID] = ch;
                    Reply(u, from, lines, "180 Ringing");
                    string via = Header(lines, "Via");
                    On_RecvOffered(ch, User(Header(lines, "From")), User(Header(lines, "To")), request[1],
                        via.Substring(via.IndexOf(' ') + 1).Split(';')[0], from.Address.ToString(), (ushort)from.Port);
                    Reply(u, from, lines, "200 OK");
                    break;
                case "ACK":
                    if (known && ChanState[ch] == "Offered") On_RecvConnected(ch);
                    break;
                case "BYE":
                case "CANCEL":
                    Reply(u, from, lines, known ? "200 OK" : "481 Call/Transaction Does Not Exist");
                    if (!known) break;
                    calls.Remove(callID);
                    if (request[0] == "BYE")
                    {
                        On_RecvIdle(ch, 200, "OK");
                        break;
                    }
                    Reply(u, from, Array.ConvertAll(lines, l => l.StartsWith("CSeq:", StringComparison.OrdinalIgnoreCase) ? l.Replace("CANCEL", "INVITE") : l), "487 Request Terminated");
                    On_RecvIdle(ch, 487, "Request Terminated");
                    break;
            }
        }

        /// <summary>Answers with the request's Via, From, To (tagged), Call-ID and CSeq.</summary>
        static void Reply(UdpClient u, IPEndPoint to, string[] lines, string status)
        {
            StringBuilder sb = new StringBuilder("SIP/2.0 " + status + "\r\n");
            string callID = Header(lines, "Call-ID");
            foreach (string l in lines)
            {
                string name = l.Split(':')[0].Trim().ToLower();
                if (name == "via" || name == "from" || name == "call-id" || name == "cseq") sb.Append(l + "\r\n");
                else if (name == "to") sb.Append(l + (l.Contains("tag=") ? "" : ";tag=" + ((uint)callID.GetHashCode()).ToString("x")) + "\r\n");
            }
            sb.Append("Contact: <" + lines[0].Split(' ')[1] + ">\r\nContent-Length: 0\r\n\r\n");
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            u.Send(data, data.Length, to);
        }

        static string Header(string[] lines, string name)
        {
            foreach (string l in lines)
                if (l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return l.Substring(name.Length + 1).Trim();
            return "";
        }

        /// <summary>The user part of a SIP address ("Bob" &lt;sip:bob@host&gt;;tag=1 gives bob).</summary>
        static string User(string addr)
        {
            int s = addr.IndexOf("sip:");
            s = s < 0 ? 0 : s + 4;
            int e = addr.IndexOfAny(new[] { '@', '>', ';' }, s);
            return e < 0 ? addr.Substring(s) : addr.Substring(s, e - s);
        }

        public virtual void On_RecvConnected(int ch) { ChanState[ch] = "Connected"; }
        public virtual void On_RecvOffered(int ch, string sCaller, string sCallee, string sDestAddr, string sViaAddr, string sFromIP, ushort nFromPort) { ChanState[ch] = "Offered"; }
        public virtual void On_RecvDialing(int ch, string sCaller, string sCallee) { ChanState[ch] = "Dialing"; }
        public virtual void On_RecvRinging(int ch) { ChanState[ch] = "Ringing"; }
        public virtual void On_RecvIdle(int ch, int code, string desc) { ChanState[ch] = "Idle"; }
        public virtual void On_RecvRegStatus(int user_id, int status, int regtime) { }
        public virtual void On_RecvHolding(int ch, int hold_on) { ChanState[ch] = hold_on == 1 ? "Holding" : "Connected"; }
    }
}
