using System;
using System.Windows.Forms;
using VR2;

namespace VR2ManagerClient
{
    /// <summary>
    /// The manager client's window: connects to a recorder's manager port, asks for its status and
    /// starts or stops recording a channel, and lists every recorder event, reply and telephony
    /// event as a line. Recorder events are raised by the timer on this window's thread; telephony
    /// events come on the SIP engine's thread and are handed over with BeginInvoke.
    /// </summary>
    public class Form1 : Form
    {
        public TextBox Address = new TextBox();
        public Button ConnectButton = new Button();
        public NumericUpDown Channel = new NumericUpDown();
        public Button StatusGeneralButton = new Button();
        public Button StatusChannelButton = new Button();
        public Button StartRecordingButton = new Button();
        public Button StopRecordingButton = new Button();
        public ListBox EventList = new ListBox();

        /// <summary>
        /// Its events are raised only from ProcessEvents, which the timer calls on this window's
        /// thread.
        /// </summary>
        readonly MyVR2Client client = new MyVR2Client();
        readonly Timer timer = new Timer();
        readonly int sipPort;
        MyGTAPIEnv sip;

        public Form1(int sipPort)
        {
            this.sipPort = sipPort;
            Text = "VR2 Manager Client (SIP port " + sipPort + ")";
            Width = 800;
            Height = 500;
            Address.Text = "127.0.0.1:1376";
            Address.Width = 150;
            ConnectButton.Text = "Connect";
            Channel.Width = 50;
            // Minimum stays 0 and DecimalPlaces 0, so the casts to int below always fit.
            Channel.Maximum = 10000;
            StatusGeneralButton.Text = "GetStatus general";
            StatusChannelButton.Text = "GetStatus channel";
            StartRecordingButton.Text = "StartRecording";
            StopRecordingButton.Text = "StopRecording";
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.AutoSize = true;
            foreach (Button b in new Button[] { ConnectButton, StatusGeneralButton, StatusChannelButton, StartRecordingButton, StopRecordingButton })
                b.AutoSize = true;
            bar.Controls.AddRange(new Control[] { Address, ConnectButton, StatusGeneralButton, Channel, StatusChannelButton, StartRecordingButton, StopRecordingButton });
            EventList.Dock = DockStyle.Fill;
            EventList.IntegralHeight = false;
            Controls.Add(EventList);
            Controls.Add(bar);

            ConnectButton.Click += (s, e) =>
            {
                int colon = Address.Text.LastIndexOf(':'), port;
                // Disconnecting first means a failed attempt leaves no earlier connection open.
                client.Disconnect();
                if (colon < 1 || !int.TryParse(Address.Text.Substring(colon + 1), out port) || port < 1 || port > 65535
                    || !client.Connect(Address.Text.Substring(0, colon), port))
                    Add("Cannot connect to " + Address.Text);
            };
            StatusGeneralButton.Click += (s, e) => client.GetStatus("general");
            StatusChannelButton.Click += (s, e) => client.GetStatus("channel " + Channel.Value);
            StartRecordingButton.Click += (s, e) => client.StartRecording((int)Channel.Value, "");
            StopRecordingButton.Click += (s, e) => client.StopRecording((int)Channel.Value);

            // Set before the timer starts in OnLoad, so no event reaches a null form.
            client.mainForm = this;
            timer.Interval = 100;
            timer.Tick += (s, e) => client.ProcessEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Started in OnLoad, after the window handle exists, because Add's BeginInvoke from
            // the engine's thread needs one.
            sip = new MyGTAPIEnv();
            sip.mainForm = this;
            sip.Start(sipPort);
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // sip is set only in OnLoad, so a form that never loaded skips this. Its timer was
            // never started.
            if (disposing && sip != null)
            {
                // The timer goes first so that no tick calls ProcessEvents on a client being
                // disconnected.
                timer.Dispose();
                client.Disconnect();
                sip.Stop();
            }
            base.Dispose(disposing);
        }

        /// <summary>Adds a line to the list, on the window's thread.</summary>
        void Add(string line)
        {
            if (InvokeRequired)
            {
                // BeginInvoke does not wait, so the SIP thread is never blocked by the window.
                // Lines keep their posting order.
                BeginInvoke(new Action<string>(Add), line);
                return;
            }
            EventList.Items.Add(line);
            // Keeps the newest line in view.
            EventList.TopIndex = EventList.Items.Count - 1;
        }

        // Recorder events and replies (from MyVR2Client)
        public void OnCallOffered(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint CallTime, string UniqueID, string AudioFile, int CallDir)
        { Add("CallOffered " + ChanIndex + "|" + CallerIP + "|" + CallerID + "|" + CalleeIP + "|" + CalleeID + "|" + UniqueID + "|" + AudioFile + "|" + CallDir); }
        public void OnCallConnected(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, string UniqueID, string AudioFile, int CallDir)
        { Add("CallConnected " + ChanIndex + "|" + CallerIP + "|" + CallerID + "|" + CalleeIP + "|" + CalleeID + "|" + UniqueID + "|" + AudioFile + "|" + CallDir); }
        public void OnCallIdle(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, uint EndTime, string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr)
        { Add("CallIdle " + ChanIndex + "|" + CallerIP + "|" + CallerID + "|" + CalleeIP + "|" + CalleeID + "|" + UniqueID + "|" + AudioFile + "|" + Reason + "|" + CallDir + "|" + DTMFStr); }
        public void OnCallDTMF(int ChanIndex, string KeyPressed, string DTMFStr) { Add("CallDTMF " + ChanIndex + "|" + KeyPressed + "|" + DTMFStr); }
        public void OnCallInfo(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string AudioFile, int CallDir)
        { Add("CallInfo " + ChanIndex + "|" + CallerIP + "|" + CallerID + "|" + CalleeIP + "|" + CalleeID + "|" + UniqueID + "|" + AudioFile + "|" + CallDir); }
        public void OnStatusGeneral(string[] members) { Add("StatusGeneral " + string.Join("|", members)); }
        public void OnStatusChannel(VR2Channel chan)
        { Add("StatusChannel " + chan.ChanIndex + "|" + chan.CallerID + "|" + chan.CalleeID + "|" + chan.UniqueID + "|" + chan.AudioFile + "|" + chan.ChanStatus); }
        public void ServerConnected(bool bConnected) { Add("Connected " + bConnected); }
        public void LogoutText(string logInfo) { Add("Log " + logInfo); }
        public void CDRRawData(string cdr) { Add("CDRRawData " + cdr); }

        // Telephony events (from MyGTAPIEnv, on the SIP engine's thread)
        public void On_RecvConnected(int ch) { Add("SIP Connected " + ch); }
        public void On_RecvOffered(int ch, string sCaller, string sCallee, string sDestAddr, string sViaAddr, string sFromIP, ushort nFromPort)
        { Add("SIP Offered " + ch + "|" + sCaller + "|" + sCallee + "|" + sDestAddr + "|" + sViaAddr + "|" + sFromIP + ":" + nFromPort); }
        public void On_RecvDialing(int ch, string sCaller, string sCallee) { Add("SIP Dialing " + ch + "|" + sCaller + "|" + sCallee); }
        public void On_RecvRinging(int ch) { Add("SIP Ringing " + ch); }
        public void On_RecvIdle(int ch, int code, string desc) { Add("SIP Idle " + ch + "|" + code + "|" + desc); }
        public void On_RecvRegStatus(int user_id, int status, int regtime) { Add("SIP RegStatus " + user_id + "|" + status + "|" + regtime); }
        public void On_RecvHolding(int ch, int hold_on) { Add("SIP Holding " + ch + "|" + hold_on); }
    }
}
