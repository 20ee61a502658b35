using System;

namespace VR2
{
    /// <summary>
    /// Call record built from telephony events. All three times start as construction time, so an
    /// unset time equals the start time rather than a minimum value.
    /// </summary>
    public class TAPICDR
    {
        public DateTime CallStartTime;
        public DateTime CallConnectedTime;
        public DateTime CallEndTime;
        public string CallerID;
        public string CallerIDName;
        public string CalledID;
        public string CalledIDName;
        public int CallDir;
        public bool CallDone;
        public bool CallConnected;
        public string CallGuid;
        public string UniqueID;
        public bool Reversed;

        public TAPICDR()
        {
            this.CallStartTime = this.CallConnectedTime = this.CallEndTime = System.DateTime.Now;
            this.CallerID = "";
            this.CallerIDName = "";
            this.CalledID = "";
            this.CalledIDName = "";
            this.CallDir = 0;
            this.CallDone = false;
            this.CallConnected = false;
            this.CallGuid = "";
            this.UniqueID = "";
            this.Reversed = false;
        }
    }
}
