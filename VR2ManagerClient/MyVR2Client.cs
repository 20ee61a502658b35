using VR2;

namespace VR2ManagerClient
{
    /// <summary>
    /// Forwards each recorder event and status reply to mainForm after the base VR2Client handling
    /// runs, as MyGTAPIEnv does for telephony events.
    /// </summary>
    public class MyVR2Client : VR2Client
    {
        /// <summary>
        /// Must be set before the first ProcessEvents; every override dereferences it.
        /// </summary>
        public Form1 mainForm;

        public override void OnCallOffered(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint CallTime, string UniqueID, string AudioFile, int CallDir)
        {
            // The base call runs first, so whatever the base keeps is updated before the window
            // shows the event.
            base.OnCallOffered(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, CallTime, UniqueID, AudioFile, CallDir);
            mainForm.OnCallOffered(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, CallTime, UniqueID, AudioFile, CallDir);
        }
        public override void OnCallConnected(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, string UniqueID, string AudioFile, int CallDir)
        {
            base.OnCallConnected(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, UniqueID, AudioFile, CallDir);
            mainForm.OnCallConnected(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, UniqueID, AudioFile, CallDir);
        }
        public override void OnCallIdle(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, uint EndTime, string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr)
        {
            base.OnCallIdle(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, EndTime, UniqueID, AudioFile, AudioFileNum, Reason, CallDir, DTMFStr);
            mainForm.OnCallIdle(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, EndTime, UniqueID, AudioFile, AudioFileNum, Reason, CallDir, DTMFStr);
        }
        public override void OnCallDTMF(int ChanIndex, string KeyPressed, string DTMFStr)
        {
            base.OnCallDTMF(ChanIndex, KeyPressed, DTMFStr);
            mainForm.OnCallDTMF(ChanIndex, KeyPressed, DTMFStr);
        }
        public override void OnCallInfo(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string AudioFile, int CallDir)
        {
            base.OnCallInfo(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, CallDir);
            mainForm.OnCallInfo(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, CallDir);
        }
        public override void OnStatusGeneral(string[] members)
        {
            base.OnStatusGeneral(members);
            mainForm.OnStatusGeneral(members);
        }
        /// <summary>
        /// The same VR2Channel object is passed on. The form reads its fields at once, when it
        /// formats the line.
        /// </summary>
        public override void OnStatusChannel(VR2Channel chan)
        {
            base.OnStatusChannel(chan);
            mainForm.OnStatusChannel(chan);
        }
        public override void ServerConnected(bool bConnected)
        {
            base.ServerConnected(bConnected);
            mainForm.ServerConnected(bConnected);
        }
        public override void LogoutText(string logInfo)
        {
            base.LogoutText(logInfo);
            mainForm.LogoutText(logInfo);
        }
        public override void CDRRawData(string cdr)
        {
            base.CDRRawData(cdr);
            mainForm.CDRRawData(cdr);
        }
    }
}
