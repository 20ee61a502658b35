using System;

namespace VR2
{
    /// <summary>
    /// Live state of one recording channel. ChanIndex -1 means not yet assigned.
    /// </summary>
    public class VR2Channel
    {
        public int ChanIndex;

        public string CallerIP;
        public string CallerID;
        public string CalleeIP;
        public string CalleeID;

        public DateTime InitTime;
        public DateTime ConnectTime;
        public DateTime EndTime;

        public string UniqueID;

        public string AudioFile;
        public int AudioFileNum;

        // Event reason
        public int Reason;

        // 通话方向,0 inward 来电
        public int CallDir;

        // 是否已连通通话
        public bool CallConnected;

        // 通道状态
        public int ChanStatus;

        // 得到的DTMF字符串
        public string DTMFStr;

        // 通道本是的名称
        public string ChanName;

        // 最初的SIP INVITE字符内容
        public string OrgSIPInvite;
        public string OrgSIPResponse;
        public string ExtraSIPHeaders;

        // SIP Call-ID
        public string SIPCallID;

        // Audio编码方式
        public int CallerAudioCodec;
        public int CalleeAudioCodec;

        // 主被叫端的IP地址和端口
        public string CallerRTPAddr;
        public string CalleeRTPAddr;

        // 手工改动的通道
        public bool ModTag;

        public VR2Channel()
        {
            this.ChanIndex = -1;
            this.ChanName = "";
            this.Reset();
        }

        // 复位
        public void Reset()
        {
            this.ChanStatus = 0;
            this.CallerIP = "";
            this.CallerID = "";
            this.CalleeIP = "";
            this.CalleeID = "";
            this.UniqueID = "";
            this.AudioFile = "";
            this.AudioFileNum = 0;
            this.Reason = 0;
            this.CallDir = 0;
            this.CallConnected = false;
            this.ModTag = false;

            this.InitTime = System.DateTime.Now;
            this.ConnectTime = System.DateTime.Now;
            this.EndTime = System.DateTime.Now;
            this.DTMFStr = "";
            this.OrgSIPInvite = "";
            this.OrgSIPResponse = "";
            this.ExtraSIPHeaders = "";
            this.SIPCallID = "";
            this.CallerAudioCodec = 0;
            this.CalleeAudioCodec = 0;
            this.CallerRTPAddr = "";
            this.CalleeRTPAddr = "";
        }

        /// <summary>
        /// Returns the trimmed text after the first occurrence of headerName up to the end of that
        /// line, or empty if absent. The match is case-sensitive and can hit inside another header
        /// or the body, so headerName should include the colon.
        /// </summary>
        public static string GetSIPHeaderValue(string SIPMsg, string headerName)
        {
            string value = "";
            if (SIPMsg.Length == 0)
                return value;

            int headerPos = SIPMsg.IndexOf(headerName);
            if (headerPos >= 0)
            {
                string afterHeader = SIPMsg.Substring(headerPos + headerName.Length);
                for (int ii = 0; ii < afterHeader.Length; ii++)
                {
                    if (afterHeader[ii] == '\r' || afterHeader[ii] == '\n')
                    {
                        break;
                    }
                    value = value + afterHeader[ii];
                }
            }
            return value.Trim();
        }
    }
}
