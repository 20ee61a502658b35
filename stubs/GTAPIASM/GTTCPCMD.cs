// Stand-in for GTAPIASM's TCP command server and client (GTTCPCMDServer, GTTCPCMDClient).
// Real TCP: connects, received text (whole lines) and closes are queued by the I/O threads and
// raised by ProcessEvents() on the calling thread; Send writes to a connection from any thread.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GTAPIASM
{
    /// <summary>The connections and the event queue that the server and the client share.</summary>
    public abstract class GTTCPCMDBase
    {
        readonly Dictionary<IntPtr, TcpClient> connections = new Dictionary<IntPtr, TcpClient>();
        readonly Queue<KeyValuePair<IntPtr, string>> events = new Queue<KeyValuePair<IntPtr, string>>();
        int lastHandle = 0;

        public virtual void On_ClientAccepted(IntPtr hSocket, IntPtr UserData) { }
        public virtual void On_ClientClosed(IntPtr hSocket, IntPtr UserData) { }
        public virtual void On_RecvCmd(IntPtr hSocket, string CmdStr, int nSize, IntPtr UserData) { }

        /// <summary>Registers a connected socket, queues its accept and starts its reader.</summary>
        protected IntPtr Add(TcpClient client)
        {
            IntPtr h = new IntPtr(Interlocked.Increment(ref lastHandle));
            lock (connections) connections[h] = client;
            Enqueue(h, null);
            Thread reader = new Thread(() => Read(h, client));
            reader.IsBackground = true;
            reader.Start();
            return h;
        }

        void Enqueue(IntPtr h, string text)
        {
            lock (events) events.Enqueue(new KeyValuePair<IntPtr, string>(h, text));
        }

        void Read(IntPtr h, TcpClient client)
        {
            byte[] buf = new byte[4096];
            string pending = "";
            try
            {
                NetworkStream stream = client.GetStream();
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    pending += Encoding.UTF8.GetString(buf, 0, n);
                    int end = pending.LastIndexOf('\n');
                    if (end >= 0)
                    {
                        Enqueue(h, pending.Substring(0, end + 1));
                        pending = pending.Substring(end + 1);
                    }
                }
            }
            catch (Exception) { }
            Close(h);
        }

        void Close(IntPtr h)
        {
            TcpClient client;
            lock (connections)
            {
                if (!connections.TryGetValue(h, out client)) return;
                connections.Remove(h);
            }
            client.Close();
            Enqueue(h, "");
        }

        /// <summary>Raises the queued accepts (text null), received text and closes (text empty).</summary>
        public void ProcessEvents()
        {
            while (true)
            {
                KeyValuePair<IntPtr, string> e;
                lock (events)
                {
                    if (events.Count == 0) return;
                    e = events.Dequeue();
                }
                if (e.Value == null) On_ClientAccepted(e.Key, IntPtr.Zero);
                else if (e.Value.Length == 0) On_ClientClosed(e.Key, IntPtr.Zero);
                else On_RecvCmd(e.Key, e.Value, e.Value.Length, IntPtr.Zero);
            }
        }

        public void Send(IntPtr hSocket, string text, int length)
        {
            TcpClient client;
            lock (connections)
            {
                if (!connections.TryGetValue(hSocket, out client)) return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text.Substring(0, Math.Min(length, text.Length)));
            try
            {
                lock (client) client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                Close(hSocket);
            }
        }

        /// <summary>Closes every connection; their closes are queued.</summary>
        protected void CloseAll()
        {
            List<IntPtr> handles;
            lock (connections) handles = new List<IntPtr>(connections.Keys);
            foreach (IntPtr h in handles) Close(h);
        }
    }

    public class GTTCPCMDServer : GTTCPCMDBase
    {
        TcpListener listener;

        public virtual void On_SendCmd(IntPtr hSocket, string CmdStr, int nSize, IntPtr UserData) { }
        public virtual void On_Exception(IntPtr hSocket, IntPtr UserData) { }

        /// <summary>Listens on port, on every address when address is empty.</summary>
        public void Start(ushort port, string address, int backlog)
        {
            listener = new TcpListener(address.Length == 0 ? IPAddress.Any : IPAddress.Parse(address), port);
            listener.Start(backlog);
            TcpListener l = listener;
            Thread acceptor = new Thread(() =>
            {
                try { while (true) Add(l.AcceptTcpClient()); }
                catch (Exception) { }
            });
            acceptor.IsBackground = true;
            acceptor.Start();
        }

        public void Stop()
        {
            if (listener != null) listener.Stop();
            listener = null;
            CloseAll();
        }
    }

    public class GTTCPCMDClient : GTTCPCMDBase
    {
        /// <summary>Connects to host:port; On_ClientAccepted is raised by the next ProcessEvents.</summary>
        public bool Connect(string host, int port)
        {
            try
            {
                TcpClient client = new TcpClient();
                client.Connect(host, port);
                Add(client);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            CloseAll();
        }
    }
}
