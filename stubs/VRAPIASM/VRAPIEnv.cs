// Stand-in for VRAPIASM, the native capture and recording engine (no such engine is served here).
// It keeps every setting it is given (Settings, keyed by the setter's name), keeps the registered
// callbacks, writes the log, and replays a capture file into the callbacks (VRAPIEnv.Replay.cs).
// It is never licensed: IsLicensed() is 0 whatever key or MAC is set.
using System;
using System.Collections.Generic;
using System.IO;

namespace VRAPIASM
{
    public static partial class VRAPIEnv
    {
        public delegate int VR_CB_Call_Offered(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint CallTime, string UniqueID, string AudioFile, int CallDir);
        public delegate void VR_CB_Call_Connected(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, string UniqueID, string AudioFile, int CallDir);
        public delegate void VR_CB_Call_Idle(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint InitTime, uint ConnectTime, uint EndTime, string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr, int Codec);
        public delegate void VR_CB_Call_DTMF(int ChanIndex, string KeyPressed, string DTMFStr);
        public delegate void VR_CB_Fatal_Error(int ErrorLevel, int ErrorCode, int ChanIndex, string ErrorMsg, int reserved);
        public delegate void VR_CB_Set_ChanName(int ChanIndex, string ChanName);
        public delegate void VR_CB_Call_Info(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string AudioFile, int CallDir);
        public delegate void VR_CB_Call_SIP_Info(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string RequestURI, string ContactAddr, string s1, string s2, string SIPCallID, string SIPMsg);
        public delegate string VR_CB_GetWavFileName(int ChanIndex, string UniqueID, string CallerID, string CalleeID);

        /// <summary>Every setting given, by setter name; indexed setters add "/index".</summary>
        public static readonly Dictionary<string, object> Settings = new Dictionary<string, object>();

        public static VR_CB_Call_Offered CallOffered;
        public static VR_CB_Call_Connected CallConnected;
        public static VR_CB_Call_Idle CallIdle;
        public static VR_CB_Call_DTMF CallDTMF;
        public static VR_CB_Fatal_Error FatalError;
        public static VR_CB_Set_ChanName SetChanName;
        public static VR_CB_Call_Info CallInfo;
        public static VR_CB_Call_SIP_Info CallSIPInfo;
        public static VR_CB_GetWavFileName GetWavFileName;

        static string logFileName = "";
        static int logLevel = 0;
        static int channelCount = 0;
        static readonly object logLock = new object();

        static void Keep(string name, object value)
        {
            lock (Settings) { Settings[name] = value; }
        }

        public static object Setting(string name)
        {
            lock (Settings) { object v; return Settings.TryGetValue(name, out v) ? v : null; }
        }

        public static void Log(int level, string text)
        {
            lock (logLock)
            {
                if (logFileName.Length == 0 || level > logLevel) return;
                try { File.AppendAllText(logFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + text + Environment.NewLine); }
                catch (Exception) { }
            }
        }

        public static int IsLicensed() { return 0; }
        public static void SetLicenseKey(string key) { Keep("SetLicenseKey", key); }
        public static void SetLicenseMAC(string mac) { Keep("SetLicenseMAC", mac); }

        public static void InitCapture(int type)
        {
            lock (Settings) { Settings.Clear(); }
            GetWavFileName = null;
            Keep("InitCapture", type);
        }
        public static void SetLogFileName(string fn) { lock (logLock) { logFileName = fn; } Keep("SetLogFileName", fn); }
        public static void SetLogLevel(short level) { lock (logLock) { logLevel = level; } Keep("SetLogLevel", level); }
        public static void SetChannelCount(int count) { channelCount = count; Keep("SetChannelCount", count); }
        public static int GetChannelCount() { return channelCount; }

        public static void SetAudioRootFolder(string folder) { Keep("SetAudioRootFolder", folder); }
        public static void SetAudioFileFormat(int format) { Keep("SetAudioFileFormat", format); }
        public static void SetProtocol(string protocol) { Keep("SetProtocol", protocol); }
        public static void SetPort(ushort port) { Keep("SetPort", port); }
        public static void SetDumpFile(string fn) { Keep("SetDumpFile", fn); }
        public static void SetPCAPFile(string fn) { Keep("SetPCAPFile", fn); }
        public static void SetNIC(short nic) { Keep("SetNIC", nic); }
        public static void SetPromiscuousMode(int mode) { Keep("SetPromiscuousMode", mode); }
        public static void SetFilterType(int type) { Keep("SetFilterType", type); }
        public static void SetFilterCount(int count) { Keep("SetFilterCount", count); }
        public static void SetFilterItem(int i, string item) { Keep("SetFilterItem/" + i, item); }
        public static void SetExcludeType(int type) { Keep("SetExcludeType", type); }
        public static void SetExcludeCount(int count) { Keep("SetExcludeCount", count); }
        public static void SetExcludeItem(int i, string item) { Keep("SetExcludeItem/" + i, item); }
        public static void SetMaxDays(int days) { Keep("SetMaxDays", days); }
        public static void SetFIFOSpace(int mb) { Keep("SetFIFOSpace", mb); }
        public static void EnableRTSrv(int v) { Keep("EnableRTSrv", v); }
        public static void SetMaxWavSeconds(int s) { Keep("SetMaxWavSeconds", s); }
        public static void SetRTPPBXCount(int count) { Keep("SetRTPPBXCount", count); }
        public static void SetRTPPBXAddr(int i, string addr) { Keep("SetRTPPBXAddr/" + i, addr); }
        public static void SetRTPExtenCount(int count) { Keep("SetRTPExtenCount", count); }
        public static void SetRTPExten(int i, string name, string number, string ip) { Keep("SetRTPExten/" + i, name + "," + number + "," + ip); }
        public static void SetIgnorePossibleSameCall(int v) { Keep("SetIgnorePossibleSameCall", v); }
        public static void SetRecording(int v) { Keep("SetRecording", v); }
        public static void SetRecordCallLegs(int v) { Keep("SetRecordCallLegs", v); }
        public static void SetRecordStereo(int v) { Keep("SetRecordStereo", v); }
        public static void EnableAddingDateAndTimeInAudio(int v) { Keep("EnableAddingDateAndTimeInAudio", v); }
        public static void SetAddingDateAndTimeInAudioText(string fmt) { Keep("SetAddingDateAndTimeInAudioText", fmt); }
        public static void SetEnableXML(int v) { Keep("SetEnableXML", v); }
        public static void SetUsePacketTime(int v) { Keep("SetUsePacketTime", v); }
        public static void SetPauseDTMFStr(string key) { Keep("SetPauseDTMFStr", key); }
        public static void SetPauseOption(int ch, int opt) { Keep("SetPauseOption/" + ch, opt); }
        public static void RecordSIPHeadersInXML(string headers) { Keep("RecordSIPHeadersInXML", headers); }
        public static void EnableSaveCallPcapFile(int v) { Keep("EnableSaveCallPcapFile", v); }
        public static void SetExtenPattern(string pattern) { Keep("SetExtenPattern", pattern); }
        public static void SetRecordOnlyAfterAnswer(bool v) { Keep("SetRecordOnlyAfterAnswer", v); }
        public static void SetNoAudioSeconds(int s) { Keep("SetNoAudioSeconds", s); }
        public static void SetCiscoBIBRecordingTrunkName(string name) { Keep("SetCiscoBIBRecordingTrunkName", name); }
        public static void SetCiscoBIBIncomingTrunkName(string name) { Keep("SetCiscoBIBIncomingTrunkName", name); }
        public static void SetCiscoBIBOutgoingTrunkName(string name) { Keep("SetCiscoBIBOutgoingTrunkName", name); }
        public static void SetDeviceType(int i, int type, string value, IntPtr reserved) { Keep("SetDeviceType/" + i, type); }
        public static void VR_SetAvayaCDRPort(ushort port) { Keep("VR_SetAvayaCDRPort", port); }
        public static void VR_SetAvayaCDRProtocol(int protocol) { Keep("VR_SetAvayaCDRProtocol", protocol); }
        public static void VR_SetAvayaSIPTrunkID(int i, string id) { Keep("VR_SetAvayaSIPTrunkID/" + i, id); }
        public static void VR_SetAvayaSIPTrunkCount(int count) { Keep("VR_SetAvayaSIPTrunkCount", count); }
        public static void VR_SetAvayaCDRFormat(int timePos1, int timePos2, int condPos1, int condPos2, int callerPos1, int callerPos2, int calleePos1, int calleePos2)
        {
            Keep("VR_SetAvayaCDRFormat", string.Join(",", new int[] { timePos1, timePos2, condPos1, condPos2, callerPos1, callerPos2, calleePos1, calleePos2 }));
        }

        public static void SetCB_Call_Offered(VR_CB_Call_Offered cb) { CallOffered = cb; }
        public static void SetCB_Call_Connected(VR_CB_Call_Connected cb) { CallConnected = cb; }
        public static void SetCB_Call_Idle(VR_CB_Call_Idle cb) { CallIdle = cb; }
        public static void SetCB_Call_DTMF(VR_CB_Call_DTMF cb) { CallDTMF = cb; }
        public static void SetCB_Fatal_Error(VR_CB_Fatal_Error cb) { FatalError = cb; }
        public static void SetCB_Set_ChanName(VR_CB_Set_ChanName cb) { SetChanName = cb; }
        public static void SetCB_Call_Info(VR_CB_Call_Info cb) { CallInfo = cb; }
        public static void SetCB_Call_SIP_Info(VR_CB_Call_SIP_Info cb) { CallSIPInfo = cb; }
        public static void SetCB_GetWAVFileName(VR_CB_GetWavFileName cb) { GetWavFileName = cb; }
    }
}
