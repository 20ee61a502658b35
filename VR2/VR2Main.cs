/*
 * Runs a call-recording service around the capture engine reached through VRAPIEnv. Start reads an
 * XML config into fields, pushes each setting to the engine, registers static callbacks and starts
 * a timer thread that ticks every 200 ms. The callbacks run on engine threads: they correct
 * caller, callee and direction from the TAPI or PBX CDR lists, update the shared Channels slot and
 * enqueue a VR2Event, all under the lock on the instance held in MainObj. timerTick drains that
 * queue, forwards events to the VR2Manager and, for ended calls, sends notices, queues audio
 * conversion and writes the SQL Server call log.
 */
namespace VR2
{
    using System;
    using VRAPIASM;
    using System.IO;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Net;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    using Traysoft.AddTapi;

    /// <summary>
    /// Only one instance is expected. The constructor stores itself in the static MainObj, and
    /// every static callback reaches fields only through that reference, so a second instance would
    /// take over all callbacks.
    /// </summary>
    public class VR2Main
    {
        /// <summary>
        /// Passed to InitCapture and written to every call-log row. The TAPI and CDR corrections in
        /// cbCallOffered, cbCallConnected and cbCallIdle run only when it is 0, and cbCallOffered
        /// and cbCallConnected also queue events only then.
        /// </summary>
        public int VRType = 0;
        /// <summary>
        /// Root of the recording tree. cbGetWavFileName adds year, month and day folders under it,
        /// and then lower-cases the whole resulting path, this root included.
        /// </summary>
        public string AudioRootFolder = Application.StartupPath + "\\Records\\";
        /// <summary>
        /// Name template for recordings. When non-empty, Start registers cbGetWavFileName, which
        /// replaces the lower-case tokens caller, called, datetime and randnum in it; when empty
        /// that callback is not registered at all.
        /// </summary>
        public string AudioFileName = "";
        /// <summary>
        /// Output format code from AudioFileFormat, 0 to 3 in the conversion step of timerTick,
        /// which picks the job type and the renamed file from it. Value 1 also makes
        /// cbGetWavFileName switch .wav names to .mp3.
        /// </summary>
        public int AudioFormat = 0;
        /// <summary>
        /// Read from the EncryptAudioFile node. With 1, the names timerTick gives converted files
        /// end in .wzp or .mzp instead of .wav or .mp3.
        /// </summary>
        public int AudioEncode = 0;
        public string LogFileName = Application.StartupPath + "\\vr2.log";
        /// <summary>
        /// Passed to SetLogLevel in Start. The Log calls in this class use level 1 for errors and 4
        /// for trace detail, with 2 and 3 in a few places.
        /// </summary>
        public short LogLevel = 0;
        /// <summary>
        /// One slot per configured DeviceN node, N from 1 to 10 stored at index N-1. The value -1
        /// marks a slot the config did not fill, and Start skips every negative slot.
        /// </summary>
        public int[] DeviceType = new int[10];
        public string VRLicKey = "";
        public string VRLicMAC = "";
        /// <summary>
        /// Runs the static Run loop with this object as its argument. It is created in the
        /// constructor, started near the end of Start and joined in Stop.
        /// </summary>
        public Thread mainThread;
        /// <summary>
        /// Polled by Run once per pass. Stop sets it and then joins mainThread, so the loop ends
        /// after the tick in progress finishes.
        /// </summary>
        public bool isExiting = false;
        /// <summary>
        /// Receives forwarded events from timerTick. StartManager creates it and StopManager sets
        /// it to null, which is why Stop calls StopManager only after mainThread has ended.
        /// </summary>
        public VR2Manager manager = null;
        public ushort managerPort = 1376;
        /// <summary>
        /// Static route from the static callbacks to the live instance. The same object is the lock
        /// that guards event_queue and Channels; timerTick takes it as this and the callbacks take
        /// it as MainObj.
        /// </summary>
        static public VR2Main MainObj = null;
        /// <summary>
        /// Filled by the callbacks on engine threads and drained by timerTick on mainThread. Every
        /// enqueue and dequeue holds the lock on the owning VR2Main object.
        /// </summary>
        public Queue<VR2Event> event_queue;
        /// <summary>
        /// Converter fed by timerTick when an ended call's audio needs a format change or an
        /// encoded name. Started at the end of Start and stopped in Stop.
        /// </summary>
        public VR2WavWorkProcess wav_work;
        /// <summary>
        /// Receives PBX CDR records into cdrList. It is started only when both the CDR server
        /// address and port are configured, and the object itself is the lock every reader of
        /// cdrList takes.
        /// </summary>
        public SamsungCDRProcess ss_cdr_work;
        /// <summary>
        /// Unix epoch in UTC. UnixTimeToDateTime adds the engine's seconds to it and converts the
        /// result to local time.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Compared case-insensitively with RTP to decide whether the RTP PBX and extension lists
        /// are read from the config and sent in Start.
        /// </summary>
        public string VoIPProtocol = "SIP";
        /// <summary>
        /// 0 means unset: Start calls SetPort only for a positive value.
        /// </summary>
        public ushort VoIPPort = 0;
        /// <summary>
        /// Either a capture file, recognised by .pcap or .cap anywhere in the text, or a NIC index
        /// from 0 to 31. Start ignores it when DumpFileName is set.
        /// </summary>
        public string VoIPNIC = "";
        public string DumpFileName = "";
        public int PromiscuousMode = 1;
		/// <summary>
		/// Requested count sent with SetChannelCount. The count this class works with is
		/// MaxChanNum, read back from the engine after StartCapture.
		/// </summary>
		public int ChannelCount = 0;
        /// <summary>
        /// CDRs built from TAPI line events and searched by CorrectTAPICallInfo. Every reader and
        /// writer locks the list itself, and EveryMinuteProcess purges finished and stale entries.
        /// </summary>
        public List<TAPICDR> TapiCalls;
        /// <summary>
        /// First item of the Filters node. Start sends the filter list only when this is 0, 1 or 2;
        /// ExcludeType below follows the same rule for Excludes.
        /// </summary>
        public int FilterType = 0;
        public string[] Filters = null;
        public int ExcludeType = 0;
        public string[] Excludes = null;
        public int EnableRTSrv = 0;
        /// <summary>
        /// Addresses from the RTP PBXAddr node, sent to the engine by index in Start.
        /// </summary>
        public string[] RTPPBX = null;
        /// <summary>
        /// Name, number and address per configured RTP extension. CorrectTAPICallInfo rewrites a
        /// matched side to Name&lt;sip:Number@IPAddr&gt; using the entry whose Number equals that
        /// side's key.
        /// </summary>
        public RTPPBXExten[] RTPExten = null;
        public bool IgnorePossibleSameCall = false;
        public bool Recording = true;
        public bool RecordCallLegs = false;
        public bool CreateXML = true;
        public bool UsePacketTime;
        /// <summary>
        /// DTMF key string sent with SetPauseDTMFStr when non-empty. RecordPauseOpt below is sent
        /// per channel with SetPauseOption after the channel array exists, and only when non-zero.
        /// </summary>
        public string RecordPauseKey = "";
        public int RecordPauseOpt = 0;
        public bool RecordOnlyAfterAnswer = false;
		public int WriteCallPcapFile = 0;
        public string SIPHeadersInXML = "";
        /// <summary>
        /// Patterns for IsExtension, separated by ';', ',', '|' or space; '?' takes one character
        /// and '*' skips ahead, as PatternMatch describes. Also sent to the engine when non-empty.
        /// </summary>
        public string ExtenPattern = "";
        public bool RecordStereo = false;
        /// <summary>
        /// The field starts at 1, but LoadConfigFromXML sets 0 when the AddDateTimeAnnouncement
        /// node is absent, so after a full load the announcement is on only if configured.
        /// </summary>
        public int AddWavDateTime = 1;
        public string AddWavDateTimeFmt="";

        public int NoAudioSeconds = 0;

        /// <summary>
        /// A positive value is sent with SetMaxDays and also drives CleanUpDB, which deletes
        /// call-log rows that ended more than this many days ago.
        /// </summary>
        public int KeepRecordMaxDays = 0;
        public int FIFOSpaceInMB = 0;

        /// <summary>
        /// Line names, each followed by ';'. A TAPI line is opened and closed only when its name
        /// plus ';' occurs in this text, and an empty text turns TAPI off.
        /// </summary>
        public string TAPIMonitorLines = "";
        /// <summary>
        /// Every this many hours, counted by tapiCount in EveryMinuteProcess, RestartTAPIConnection
        /// is called; 0 turns the count off.
        /// </summary>
        public int TAPIRestartHours = 0;
        /// <summary>
        /// 1 only while CloseTAPIConnection runs. The TAPI line and error handlers skip
        /// RestartTAPIConnection while it is set, since closing lines raises those same events.
        /// </summary>
        public int TAPIIsClosing = 0;

        /// <summary>
        /// Default is 12 hours, 43200 seconds. Start sends it only when it is at least 1800, so
        /// smaller configured values are never sent.
        /// </summary>
        public int MaxWavSeconds = 12*3600;

        public string UserName = "";
        /// <summary>
        /// Filled character by character from the middle item of the Credential node.
        /// </summary>
        public System.Security.SecureString Password = null; 
        public string Domain = "";

        /// <summary>
        /// Each delegate is kept in a field, so it stays reachable for as long as this object lives
        /// while VRAPIEnv holds it. Start registers them all, the file-name one only when
        /// AudioFileName is set.
        /// </summary>
        public VRAPIASM.VRAPIEnv.VR_CB_Call_Offered m_pCallOffered = new VRAPIEnv.VR_CB_Call_Offered(VR2Main.cbCallOffered);
        public VRAPIASM.VRAPIEnv.VR_CB_Call_Connected m_pCallConnected = new VRAPIEnv.VR_CB_Call_Connected(VR2Main.cbCallConnected);
        public VRAPIASM.VRAPIEnv.VR_CB_Call_Idle m_pCallIdle = new VRAPIEnv.VR_CB_Call_Idle(VR2Main.cbCallIdle);
        public VRAPIASM.VRAPIEnv.VR_CB_Call_DTMF m_pCallDTMF = new VRAPIEnv.VR_CB_Call_DTMF(VR2Main.cbCallDTMF);
        public VRAPIASM.VRAPIEnv.VR_CB_Fatal_Error m_pFatalError = new VRAPIEnv.VR_CB_Fatal_Error(VR2Main.cbFatalError);
        public VRAPIASM.VRAPIEnv.VR_CB_Set_ChanName m_pSetChanName = new VRAPIEnv.VR_CB_Set_ChanName(VR2Main.cbSetChanName);
        public VRAPIASM.VRAPIEnv.VR_CB_Call_Info m_pCallInfo = new VRAPIEnv.VR_CB_Call_Info(VR2Main.cbCallInfo);
        public VRAPIASM.VRAPIEnv.VR_CB_Call_SIP_Info m_pCallSIPInfo = new VRAPIEnv.VR_CB_Call_SIP_Info(VR2Main.cbCallSIPInfo);
        /// <summary>
        /// Optional extra handler that cbCallOffered invokes last, with the IDs and direction after
        /// correction.
        /// </summary>
        public VRAPIASM.VRAPIEnv.VR_CB_Call_Offered m_pCallOffered1 = null;
        public VRAPIASM.VRAPIEnv.VR_CB_GetWavFileName m_pGetWavFileName = new VRAPIEnv.VR_CB_GetWavFileName(VR2Main.cbGetWavFileName);

        /// <summary>
        /// 0 until Start reads GetChannelCount after StartCapture. Each callback that touches a
        /// channel bounds-checks ChanIndex against it, so such callbacks arriving before the engine
        /// starts update no slot.
        /// </summary>
        public int MaxChanNum = 0;
        public VR2Channel[] Channels = null;
        /// <summary>
        /// Created only when Database/Enabled is true; while it is null every database step returns
        /// early.
        /// </summary>
        public DBServerSetting db_set = null;
        public EmailServerSetting email_set = new EmailServerSetting();
        /// <summary>
        /// Recipients, all as Bcc, of the system-error mail sent for event 6.
        /// </summary>
        public string[] emails = null;
        /// <summary>
        /// Recipients, all as Bcc, of the per-call mail sent by SendEmailRecordingNotify.
        /// </summary>
        public string[] NotifyRecordingEmails = null;
        public string NotifyRecordingScript = "";
        public string NotifyXMLServiceURI = "";
        /// <summary>
        /// OrgID and RepID pairs that DoIDMapping applies to IDs and display names before they are
        /// stored in the database.
        /// </summary>
        public IDMap[] idMaps = null;

        /// <summary>
        /// Together with the port field below it, turns on the CDR worker and every step that reads
        /// its list; both must be set.
        /// </summary>
        public string SamsungPBXCDRIP = "";
        public UInt16 SamsungPBXCDRPort = 0;
        public string BIBRecordingTrunk = "";
        public string BIBIncomingTrunk = "";
        public string BIBOutgoingTrunk = "";

        /// <summary>
        /// Enables the channel status table: ResetChannelsTable at start and the batched row
        /// updates in Every2SecondsProcess. It also needs db_set to be present.
        /// </summary>
        public bool updateChanStatusToDB = false;
        /// <summary>
        /// Counts 200 ms ticks and resets at 300, about one minute; timerTick runs its periodic
        /// steps at multiples of this count.
        /// </summary>
        public int TimerCount = 0;
        /// <summary>
        /// Counts EveryMinuteProcess calls and resets at 1440, one day of minutes.
        /// </summary>
        public int minuteCount = 0;
        /// <summary>
        /// Counts hours toward TAPIRestartHours and resets when the restart fires.
        /// </summary>
        public int tapiCount = 0;
        /// <summary>
        /// Raised for each offered call in cbCallOffered and lowered again in cbCallIdle when a
        /// call ending with 401 or 407 never connected.
        /// </summary>
        public int totalCallCount = 0;
        /// <summary>
        /// Raised in cbCallIdle for every ended call except an unconnected 401 or 407 one, whether
        /// or not it connected.
        /// </summary>
        public int succCallCount = 0;
        /// <summary>
        /// Raised for each connect event in cbCallConnected.
        /// </summary>
        public int connCallCount = 0;
        /// <summary>
        /// Raised for an ended call that never connected, other than a 401 or 407 one.
        /// </summary>
        public int failedCallCount = 0;

        /// <summary>
        /// Only builds objects and fills defaults; nothing talks to the engine until Start. Setting
        /// the static MainObj here is what connects the static callbacks to this instance.
        /// </summary>
        public VR2Main()
        {
            // -1 marks each device slot as unset until LoadConfigFromXML fills it.
            for (int i = 0; i < 10; i++) {
                DeviceType[i] = -1;
            }

            // The thread is created here but not started; Start starts it with this object as the
            // argument Run casts back.
            mainThread = new Thread(new ParameterizedThreadStart(Run));
            MainObj = this;
            event_queue = new Queue<VR2Event>();
            TapiCalls = new List<TAPICDR>();

            // Creates the temp folder under the program folder. CreateDirectory does nothing when
            // the folder already exists, so repeated starts are harmless.
            System.IO.Directory.CreateDirectory(Application.StartupPath + "\\temp\\");
            wav_work = new VR2WavWorkProcess();
            ss_cdr_work = new SamsungCDRProcess();

            totalCallCount = 0;
            succCallCount = 0;
            connCallCount = 0;
        }

        /// <summary>
        /// Clears the static route when the instance is finalized, so callbacks that test MainObj
        /// for null stop using it.
        /// </summary>
        ~VR2Main()
        {
            MainObj = null;
        }

        /// <summary>
        /// Body of mainThread. Each pass runs one timerTick and then sleeps 200 ms, so ticks come
        /// every 200 ms plus the tick's own run time, and the periodic steps drift later when a
        /// tick runs long.
        /// </summary>
        static void Run(object obj)
        {
            VR2Main vr2main = (VR2Main)obj;

            // The flag is read once per pass, so Stop waits at most one tick plus one sleep.
            while (vr2main.isExiting != true)
            {
                vr2main.timerTick();
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Creates the manager and starts it on managerPort. The CDR worker is handed the manager
        /// only when the engine reports a license.
        /// </summary>
        public void StartManager()
        {
            manager = new VR2Manager(this);
            manager.Start(managerPort, "", 200);

            if (IsLicensed()) {
                ss_cdr_work.vr2m = manager;
            }
        }

        /// <summary>
        /// Must run only after mainThread has ended, because timerTick forwards events with
        /// manager.SendEvent and this sets manager to null.
        /// </summary>
        public void StopManager()
        {
            manager.Stop();
            manager = null;
        }

        /// <summary>
        /// Runs about once a second. When the CDR worker's own isExiting flag is set while this
        /// service is not exiting, the worker is stopped, given 500 ms, and started again.
        /// </summary>
        public void EverySecondProcess()
        {
            if ((SamsungPBXCDRIP.Length > 0) && (SamsungPBXCDRPort > 0)) {
                if (ss_cdr_work.isExiting == true && isExiting != true) { 
                    ss_cdr_work.StopProcess();
                    Thread.Sleep(500);
                    ss_cdr_work.StartProcess();
                }
            }
        }

        /// <summary>
        /// Runs about every five seconds and drops PBX CDR records received more than 60 seconds
        /// ago, so only recent records can correct a call.
        /// </summary>
        public void Every5SecondsProcess()
        {
            if ((SamsungPBXCDRIP.Length > 0) && (SamsungPBXCDRPort > 0)) {
                // Locked on the worker object, the same lock CorrectSamsungCDRCallInfo and the
                // worker use for cdrList.
                lock (ss_cdr_work) {
                    bool removed;
                    do {
                        removed = false;

                        foreach (SamsungCDR cdr in ss_cdr_work.cdrList) {
                            // A List cannot change inside its own foreach, so each removal breaks
                            // out and the scan restarts until a full pass removes nothing.
                            System.TimeSpan span = DateTime.Now - cdr.ReceivedTime;

                            if (span.TotalSeconds > 60) {
                                VRAPIEnv.Log(4, "VR2Main::Every2SecondsProcess remove " +
                                    cdr.EXT + " " +
                                    cdr.FG + " " +
                                    cdr.DIALED_DIGIT + " from Samsung cdr list.");
                                
                                ss_cdr_work.cdrList.Remove(cdr);
                                removed = true;
                                break;
                            }
                        }

                    } while (removed);
                }
            }
        }

        /// <summary>
        /// Runs about every two seconds. It collects one UPDATE per channel marked ModTag and sends
        /// them together as one batch. Holding the lock on this keeps callbacks from changing a
        /// channel while its snapshot is taken. UpdateChannelToDB clears ModTag as each statement
        /// is built, so channels in a failed batch are sent again only after another change marks
        /// them.
        /// </summary>
        public void Every2SecondsProcess()
        {
            // Nothing is sent when the database is off, channel status is off, or the connection
            // is down; this step never reconnects by itself.
            if (db_set == null || updateChanStatusToDB == false) return;
            if (!db_set.IsDBConnected()) return;

            string sqlCmd = "";

            lock (this) {
                for (int i = 0; i < MaxChanNum; i++) {
                    VR2Channel chan = Channels[i];
                    if (chan.ModTag == true && updateChanStatusToDB == true) {
                        try {
                            sqlCmd += UpdateChannelToDB(chan);
                        }
                        catch (Exception e) {
                            VRAPIEnv.Log(1, e.ToString());
                        }
                    }
                }

                if (sqlCmd.Length > 0) {
                    try {
                        // The whole batch runs as one command with a three-second limit; on any
                        // error the SQL text and exception are logged and nothing is retried.
                        SqlCommand cmdUpdate = db_set.myConn.CreateCommand();
                        cmdUpdate.CommandTimeout = 3;                    
                        cmdUpdate.CommandText = sqlCmd;
                        cmdUpdate.ExecuteNonQuery();
                    }
                    catch (Exception ex) {
                        VRAPIEnv.Log(1, "SQL:" + sqlCmd);
                        VRAPIEnv.Log(1, ex.ToString());
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs about once a minute. Hourly it forces a full garbage collection and counts toward
        /// TAPIRestartHours, daily it runs CleanUpDB, and on every call it purges TapiCalls.
        /// </summary>
        public void EveryMinuteProcess()
        {
            minuteCount++;

            // True at minuteCount 60, 120 and so on, once an hour. Example: with TAPIRestartHours
            // 3, tapiCount reaches 3 at the third hour, resets, and the restart fires again at
            // hours 6 and 9.
            if (minuteCount % 60 == 0) {
                VRAPIEnv.Log(4, "Memory used before collection: " + GC.GetTotalMemory(false));
                GC.Collect();
                VRAPIEnv.Log(4, "Memory used after full collection: " + GC.GetTotalMemory(false));

                if (this.TAPIRestartHours > 0) {
                    tapiCount++;

                    if (tapiCount == TAPIRestartHours) {
                        tapiCount = 0;
                        RestartTAPIConnection();
                    }
                }
            }

            // Reached at minuteCount 1440, so the first cleanup comes about a day after start, not
            // at start. Resetting to 0 here keeps the hourly test aligned, since 1440 is a
            // multiple of 60.
            if (minuteCount % 1440 == 0) {
                VRAPIEnv.Log(4, "VR2Main::EveryMinuteProcess everyday enter");

                CleanUpDB();

                minuteCount = 0;

                VRAPIEnv.Log(4, "VR2Main::EveryMinuteProcess everyday leave");
            }

            // Finished calls stay two minutes after CallEndTime, so a late engine event can still
            // match them in the second round of CorrectTAPICallInfo. Unfinished ones go after 12
            // hours; their CallEndTime is set at creation and changed only on disconnect, so that
            // is 12 hours after creation.
            lock (TapiCalls) {
                bool removed;
                // Same restart-after-removal pattern as Every5SecondsProcess: each removal breaks
                // the foreach and the scan begins again.
                do {
                    removed = false;

                    foreach (TAPICDR cdr in TapiCalls) {
                        System.TimeSpan span = DateTime.Now - cdr.CallEndTime;
     
                        if (cdr.CallDone) {
                            if (span.TotalMinutes >= 2) {
                                VRAPIEnv.Log(4, "VR2Main::EveryMinuteProcess remove " +
                                    cdr.CallerID + " " +
                                    cdr.CalledID + " " +
                                    cdr.UniqueID + " from TAPI cdr list.");
                                                
                                TapiCalls.Remove(cdr);
                                removed = true; 
                                break;
                            }
                        }
                        else {
                            if (span.TotalHours >= 12) {
                                VRAPIEnv.Log(1, "VR2Main::EveryMinuteProcess remove " +
                                    cdr.CallerID + " " +
                                    cdr.CalledID + " " +
                                    cdr.UniqueID + " from TAPI cdr list because it has been 12 hours in list.");

                                TapiCalls.Remove(cdr);
                                removed = true;
                                break;
                            }
                        }
                    }

                } while (removed);

                VRAPIEnv.Log(4, "VR2Main::EveryMinuteProcess TAPI List Size: " + TapiCalls.Count);
            }
        }

        /// <summary>
        /// Parses seconds since the Unix epoch with the invariant culture, so fractional text such
        /// as 12.5 reads the same on any locale, and returns local time. Text that is not a number
        /// throws FormatException to the caller.
        /// </summary>
        public static DateTime UnixTimeToDateTime(string text)
        {
            double seconds = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            return Epoch.AddSeconds(seconds).ToLocalTime();
        }

        /// <summary>
        /// Matches text against a pattern where '?' takes any one character and '*' skips text up
        /// to the character after it, with no backtracking. Example: "1*5" against "1245" takes
        /// '1', skips '2' and '4', then takes '5' and returns true. Against "1256" the '5' is taken
        /// at the third character, the pattern ends with '6' still unread, so it returns false. An
        /// empty pattern matches only empty text.
        /// </summary>
        public bool PatternMatch(string pattern, string text)
        {
            int patternIndex = 0;
            int textIndex = 0;

            // The loop stops as soon as either string is used up. The check after the loop then
            // requires both to be fully consumed, or the pattern to have only a trailing '*' left.
            for (textIndex = 0; textIndex < text.Length && patternIndex < pattern.Length; textIndex++) {
                // A '*' with a character after it consumes both pattern characters at once when
                // the text reaches that character; a '*' that is the last pattern character
                // returns true at once, whatever text remains.
                if (pattern[patternIndex] == '*') {
                    if (patternIndex < (pattern.Length-1)) {
                        if (text[textIndex] == pattern[patternIndex+1]) patternIndex+=2;
                    }
                    else {
                        return true;
                    }
                }
                else if (pattern[patternIndex] == '?') {
                    // '?' consumes one text character without comparing it.
                    patternIndex++;
                }
                else {
                    if (text[textIndex] != pattern[patternIndex]) return false;
                    else patternIndex++;
                }
            }

            // A trailing '*' reached only after the input is exhausted matches the empty rest.
            // Example: "12*" against "12" returns true.
            if (textIndex == text.Length && (patternIndex == pattern.Length || pattern.Substring(patternIndex) == "*")) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reduces addr to a bare number and returns true when any ExtenPattern entry matches it.
        /// The literal PBX is never an extension; a SIP address gives its URI user part, empty when
        /// it has no '@'; a prefix "DCS Line " of nine characters is cut off; anything else is used
        /// as it is.
        /// </summary>
        public bool IsExtension(string addr)
        {
            string number = "";

            if (addr == "PBX") {
                return false;
            }
            else if (addr.Contains("sip:")) {
                number = GetSIPAddressInfo(1, addr);
            }
            else if (addr.IndexOf("DCS Line ") == 0) {
                number = addr.Substring(9);
            }
            else {
                number = addr;
            }

            // Split without dropping empty items, and an empty item matches only an empty number.
            // Example: with ExtenPattern "1???;2*", the numbers 1001 and 2500 match while 3001
            // does not.
            string[] patternList = ExtenPattern.Split(';',',','|',' ');

            foreach (string pattern in patternList) {
                if (PatternMatch(pattern, number)) {
                    return true;
                }
            }

            return false;
        }

        public bool CorrectSamsungCDRCallInfo(
            int evt,
            int ChanIndex,
            ref string CallerIP,
            ref string CallerID,
            ref string CalleeIP,
            ref string CalleeID,
            string UniqueID,
            ref int CallDir)
        {
            bool matchedFound = false;

            if ((SamsungPBXCDRIP.Length > 0) && (SamsungPBXCDRPort > 0)) {
                lock (ss_cdr_work) {
                    // The list is read under the worker's lock, so records cannot be added or
                    // purged during the scan.
                    if (ss_cdr_work.cdrList.Count > 0) {
                        for (int i=ss_cdr_work.cdrList.Count-1; i>=0; i--) {
                            SamsungCDR cdr = ss_cdr_work.cdrList[i];

                            // The first character of FG selects the case. 'I' or 'A' gives an
                            // incoming call (direction 0, caller becomes CLIP_NUMBER). 'O' gives
                            // an outgoing call (direction 1, callee becomes DIALED_DIGIT). A record
                            // with an empty FG cannot correct a call and is skipped.
                            if (cdr.FG.Length == 0) continue;
                            if ((cdr.FG[0] == 'I') || (cdr.FG[0] == 'A')) {
                                if (cdr.EXT == CallerID) {
                                    CallerID = cdr.CLIP_NUMBER;
                                    CalleeID = cdr.EXT;
                                    CallDir = 0;
                                    matchedFound = true;
                                    VRAPIEnv.Log(4, "CorrectSamsungCDRCallInfo corrected incoming call1:" +
                                        CallerID + " " + CalleeID);
                                    break;
                                }
                                else if (cdr.EXT == CalleeID) {
                                    CallerID = cdr.CLIP_NUMBER;
                                    CalleeID = cdr.EXT;
                                    CallDir = 0;
                                    matchedFound = true;
                                    VRAPIEnv.Log(4, "CorrectSamsungCDRCallInfo corrected incoming call2:" +
                                        CallerID + " " + CalleeID);
                                    break;
                                }
                            }
                            else if (cdr.FG[0] == 'O') {
                                if (cdr.EXT == CallerID) {
                                    CallerID = cdr.EXT;
                                    CalleeID = cdr.DIALED_DIGIT;
                                    CallDir = 1;
                                    matchedFound = true;
                                    VRAPIEnv.Log(4, "CorrectSamsungCDRCallInfo corrected outgoing call1:" +
                                        CallerID + " " + CalleeID);
                                    break;
                                }
                                else if (cdr.EXT == CalleeID) {
                                    CallerID = cdr.EXT;
                                    CalleeID = cdr.DIALED_DIGIT;
                                    CallDir = 1;
                                    matchedFound = true;
                                    VRAPIEnv.Log(4, "CorrectSamsungCDRCallInfo corrected outgoing call2:" +
                                        CallerID + " " + CalleeID);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return matchedFound;
        }

        /// <summary>
        /// Finds the TapiCalls entry for an engine call and copies its caller, callee and direction
        /// back through the ref parameters. Round 0 searches only unfinished entries, round 1 all
        /// entries; each round tries an exact UniqueID match, then an entry containing callerKey,
        /// then one containing calleeKey. A key match stamps the engine's UniqueID onto the entry,
        /// so later events for the same call hit the first search.
        /// </summary>
        public bool CorrectTAPICallInfo(int evt, 
            int ChanIndex, 
            ref string CallerIP, 
            ref string CallerID, 
            ref string CalleeIP, 
            ref string CalleeID,
            string UniqueID, 
            ref int CallDir)
        {
            bool matchedFound = false;
            RTPPBXExten callerExten = null, calleeExten = null;
            string callerKey = "", calleeKey = "";

            // "PBX" marks the side the capture layer could not name. The other side becomes the
            // lookup key.
            if (CallerID == "PBX" && CalleeID != "PBX") {
                calleeKey = CalleeID;
            }

            if (CallerID != "PBX" && CalleeID == "PBX") {
                callerKey = CallerID;
            }

            // A SIP address always sets its side's key to the URI user part, replacing any value
            // from the PBX rule above. Example: CallerID PBX and CalleeID <sip:1001@pbx> give
            // callerKey empty and calleeKey 1001.
            if (CallerID.Contains("sip:")) {
                callerKey = GetSIPAddressInfo(1, CallerID);
            }

            if (CalleeID.Contains("sip:")) {
                calleeKey = GetSIPAddressInfo(1, CalleeID);
            }
            
            VRAPIEnv.Log(4, "CorrectTAPICallInfo keyInfo1: " + callerKey + " keyInfo2: " + calleeKey);

            // With no key, for example when both IDs are plain numbers, nothing is searched and
            // false returns, even if some entry carries the same UniqueID.
            if (callerKey == "" && calleeKey == "") {
                return matchedFound;
            }

            // This looks for the configured RTP extensions with the key numbers, one for the caller
            // side and one for the callee side, wherever they are in the array.
            if (RTPExten != null) {
                // Because of the else, an entry whose Number equals both keys is kept only for the
                // caller side.
                foreach (RTPPBXExten rtpe in RTPExten) {
                    if (rtpe.Number == callerKey) {
                        callerExten = rtpe;
                    }
                    else if (rtpe.Number == calleeKey) {
                        calleeExten = rtpe;
                    }
                }
            }

            // doRound 0 is the first pass and 1 the second; the check at the end of the loop body
            // stops after a match or after round 1.
            int doRound = 0;
            bool foundDone = false;

            // TapiCalls stays locked for the whole search because the TAPI handlers below add and
            // change entries under the same lock.
            lock (TapiCalls) {
                VRAPIEnv.Log(4, "CorrectTAPICallInfo TapiCalls.Count: " + TapiCalls.Count);

                do {
                    foreach (TAPICDR cdr in TapiCalls) {
                        VRAPIEnv.Log(4, "CorrectTAPICallInfo cdr: uniqueid(" + cdr.UniqueID + ") guid(" + cdr.CallGuid + ") CallerID(" + cdr.CallerID + ") CalledID(" + cdr.CalledID + ") done:" + cdr.CallDone);

                        if (doRound == 0 && cdr.CallDone == true) {
                            // only want uncompleted calls in the first round
                            continue;
                        }

                        // On a UniqueID match only the ref values change: IDs that are empty or
                        // "Unavail" on the entry leave the current value, and the entry itself is
                        // not written.
                        if (cdr.UniqueID == UniqueID) {
                            if (cdr.CallerID.Length > 0 && cdr.CallerID != "Unavail") {
                                CallerID = cdr.CallerID;
                            }

                            if (cdr.CalledID.Length > 0 && cdr.CalledID != "Unavail") {
                                CalleeID = cdr.CalledID;
                            }
                            
                            // Direction 2 when both final IDs pass IsExtension; otherwise the
                            // entry's own direction, 0 inbound or 1 outbound as the TAPI handlers
                            // set it.
                            if (IsExtension(CallerID) && IsExtension(CalleeID)) {
                                CallDir = 2;   // internal call
                            }
                            else {
                                CallDir = cdr.CallDir;
                            }

                            VRAPIEnv.Log(4, "Matched Call Corrected: " + 
                                CallerID + " " + 
                                CalleeID + " " + 
                                CallDir.ToString() +
                                " event id: " + evt.ToString());

                            matchedFound = foundDone = true;
                            break;
                        }
                    }

                    if (!foundDone && (callerKey.Length > 0)) {
                        foreach (TAPICDR cdr in TapiCalls) {
                            if (doRound == 0 && cdr.CallDone == true) {
                                // only want uncompleted calls in the first round
                                continue;
                            }

                            TimeSpan spanConn = DateTime.Now - cdr.CallConnectedTime;
                            TimeSpan spanInit = DateTime.Now - cdr.CallStartTime;
                        
                            // Contains is a substring test, so key 100 also matches an entry whose
                            // caller is 1001; the first such entry in list order is taken.
                            if (cdr.CallerID.Contains(callerKey) ||
                                cdr.CalledID.Contains(callerKey)) {
                                cdr.UniqueID = UniqueID;

                                if (cdr.CallerID.Contains(callerKey)) {
                                    // With a configured extension for the key, this side is
                                    // rewritten as name<sip:number@address> and saved to the
                                    // entry, so the next lookup finds the same text. Example: Name
                                    // Desk, Number 1001, IPAddr pbx gives Desk<sip:1001@pbx>.
                                    if (callerExten != null) {
                                        CallerID = callerExten.Name + "<sip:" +
                                            callerExten.Number + "@" +
                                            callerExten.IPAddr + ">";

                                        VRAPIEnv.Log(4, "TAPI CDR Caller ID updated from " + cdr.CallerID + " to " + CallerID + " in event id: " + evt.ToString());
                                        cdr.CallerID = CallerID;
                                    }
                                    else if (cdr.CallerID.Length > 0 && cdr.CallerID != "Unavail") {
                                        CallerID = cdr.CallerID;
                                    }
                                }
                                else if (cdr.CallerID.Length > 0 && cdr.CallerID != "Unavail") {
                                    CallerID = cdr.CallerID;
                                }

                                if (cdr.CalledID.Contains(callerKey)) {
                                    if (callerExten != null) {
                                        CalleeID = callerExten.Name + "<sip:" +
                                            callerExten.Number + "@" +
                                            callerExten.IPAddr + ">";

                                        VRAPIEnv.Log(4, "TAPI CDR Callee ID updated from " + cdr.CalledID + " to " + CalleeID + " in event id: " + evt.ToString());
                                        cdr.CalledID = CalleeID;
                                    }
                                    else if (cdr.CalledID.Length > 0 && cdr.CalledID != "Unavail") {
                                        CalleeID = cdr.CalledID;
                                    }
                                }
                                else if (cdr.CalledID.Length > 0 && cdr.CalledID != "Unavail") {
                                    CalleeID = cdr.CalledID;
                                }

                                if (IsExtension(CallerID) && IsExtension(CalleeID)) {
                                    CallDir = 2;   // internal call
                                }
                                else {
                                    CallDir = cdr.CallDir;
                                }

                                VRAPIEnv.Log(4, "Found Call Corrected: " + 
                                    CallerID + " " + 
                                    CalleeID + " " + 
                                    CallDir.ToString() +
                                    " event id: " + evt.ToString());
                                matchedFound = foundDone = true;
                                break;
                            }
                        }
                    }

                    // Same steps as the callerKey search, keyed on the callee side and using
                    // calleeExten for the rewrite.
                    if (!foundDone && (calleeKey.Length > 0)) {
                        foreach (TAPICDR cdr in TapiCalls) {
                            if (doRound == 0 && cdr.CallDone == true) {
                                // only want uncompleted calls in the first round
                                continue;
                            }

                            TimeSpan spanConn = DateTime.Now - cdr.CallConnectedTime;
                            TimeSpan spanInit = DateTime.Now - cdr.CallStartTime;
                        
                            if (cdr.CallerID.Contains(calleeKey) ||
                                cdr.CalledID.Contains(calleeKey)) {
                                cdr.UniqueID = UniqueID;

                                if (cdr.CallerID.Contains(calleeKey)) {
                                    if (calleeExten != null) {
                                        CallerID = calleeExten.Name + "<sip:" +
                                            calleeExten.Number + "@" +
                                            calleeExten.IPAddr + ">";

                                        VRAPIEnv.Log(4, "TAPI CDR Caller ID updated from " + cdr.CallerID + " to " + CallerID + " in event id: " + evt.ToString());
                                        cdr.CallerID = CallerID;
                                    }
                                    else if (cdr.CallerID.Length > 0 && cdr.CallerID != "Unavail") {
                                        CallerID = cdr.CallerID;
                                    }
                                }
                                else if (cdr.CallerID.Length > 0 && cdr.CallerID != "Unavail") {
                                    CallerID = cdr.CallerID;
                                }

                                if (cdr.CalledID.Contains(calleeKey)) {
                                    if (calleeExten != null) {
                                        CalleeID = calleeExten.Name + "<sip:" +
                                            calleeExten.Number + "@" +
                                            calleeExten.IPAddr + ">";

                                        VRAPIEnv.Log(4, "TAPI CDR Called ID updated from " + cdr.CalledID + " to " + CalleeID + " in event id: " + evt.ToString());
                                        cdr.CalledID = CalleeID;
                                    }
                                    else if (cdr.CalledID.Length > 0 && cdr.CalledID != "Unavail") {
                                        CalleeID = cdr.CalledID;
                                    }
                                }
                                else if (cdr.CalledID.Length > 0 && cdr.CalledID != "Unavail") {
                                    CalleeID = cdr.CalledID;
                                }

                                if (IsExtension(CallerID) && IsExtension(CalleeID)) {
                                    CallDir = 2;   // internal call
                                }
                                else {
                                    CallDir = cdr.CallDir;
                                }

                                VRAPIEnv.Log(4, "Found Call Corrected: " + 
                                    CallerID + " " + 
                                    CalleeID + " " + 
                                    CallDir.ToString() +
                                    " in event id: " + evt.ToString());
                                matchedFound = foundDone = true;
                                break;
                            }
                        }
                    }
                    
                    // Stops after a match in either round, or after round 1; otherwise runs round
                    // 1 exactly once.
                    if (doRound > 0 || foundDone) break;
                    doRound = 1;
                } while (true);
            }

            return matchedFound;
        }

        /// <summary>
        /// Posts the document's OuterXml as UTF-8 with a 60-second timeout and returns the body
        /// when the status is 200. A non-error status other than 200, such as 201, gives null.
        /// HttpWebRequest throws WebException for error statuses and timeouts, and that reaches the
        /// caller.
        /// </summary>
        public string postXMLData(string destinationUrl, System.Xml.XmlDocument Sendingxml)
        {
            // Create a request using a URL that can receive a post.

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);

            // The bytes are made first so ContentLength equals the exact UTF-8 length written
            // below.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Sendingxml.OuterXml);

            // Set the ContentType property of the WebRequest.

            request.ContentType = "text/xml; encoding=utf-8";

            // Set the ContentLength property of the WebRequest.

            request.ContentLength = bytes.Length;

            // Set the method type

            request.Method = "POST";

            // Set timeout period to 60 seconds

            request.Timeout = 60000;

            // Get the request stream.

            Stream dataStream = request.GetRequestStream();

            // Write the data to the request stream.

            dataStream.Write(bytes, 0, bytes.Length);

            // Close the Stream object.

            dataStream.Close();

            // Get the response.

            // Disposing the response closes its stream and frees the connection.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {

                // Get the stream containing content returned by the server.

                if (response.StatusCode == HttpStatusCode.OK) {
                    StreamReader streamReader = new StreamReader(response.GetResponseStream());
                    return (streamReader.ReadToEnd());
                }
                else {
                    return null;
                }
            }
        }

        /// <summary>
        /// Uploads one call as multipart form data: the audio file as part audio, caller, called,
        /// time and duration as text parts, and the XML file as part xml, each file part named
        /// after its file. Both files are read whole before the request, so a missing file throws
        /// out of this method. The call blocks on Result until the reply arrives, and a non-2xx
        /// status is logged rather than thrown.
        /// </summary>
        public static void postXMLAndAudioFile(string destinationUrl, 
            string audioFilePath,
            string caller,
            string called,
            string dateOfCall,
            int duration,
            string xmlFilePath) {

            // Disposing the form also disposes the parts added to it; the client is built and
            // dropped for each upload.
            using (var httpClient = new System.Net.Http.HttpClient()) {
                using (var form = new System.Net.Http.MultipartFormDataContent()) {
                    // Audio file content
                    var fileBytes = File.ReadAllBytes(audioFilePath);
                    var fileContent = new System.Net.Http.ByteArrayContent(fileBytes);
                    form.Add(fileContent, "audio", Path.GetFileName(audioFilePath));

                    // Additional fields
                    form.Add(new System.Net.Http.StringContent(caller), "caller");
                    form.Add(new System.Net.Http.StringContent(called), "called");
                    form.Add(new System.Net.Http.StringContent(dateOfCall), "time");
                    form.Add(new System.Net.Http.StringContent(duration.ToString()), "duration");

                    // XML content
                    var xmlBytes = File.ReadAllBytes(xmlFilePath);
                    var xmlContent = new System.Net.Http.ByteArrayContent(xmlBytes);
                    form.Add(xmlContent, "xml", Path.GetFileName(xmlFilePath));

                    // EnsureSuccessStatusCode throws HttpRequestException for a non-2xx status,
                    // which the catch below logs with the URL.
                    try {
                        var response = httpClient.PostAsync(destinationUrl, form).Result;
                        response.EnsureSuccessStatusCode(); // Throws if not 2xx

                        var result = response.Content.ReadAsStringAsync().Result;
                        VRAPIEnv.Log(4, "Post[" + destinationUrl + "] Response: " + result);
                    }
                    catch (System.Net.Http.HttpRequestException ex) {
                        VRAPIEnv.Log(1, destinationUrl + " failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prepares a value for a double-quoted command-line argument: double quotes are removed so
        /// it cannot end the quoting, and trailing backslashes are trimmed so none sits just before
        /// the closing quote, where it would escape it. Null gives an empty string. Example: 12"34\
        /// becomes 1234.
        /// </summary>
        private static string ArgSafe(string s)
        {
            if (s == null) return "";
            return s.Replace("\"", "").TrimEnd('\\');
        }
 
        /// <summary>
        /// This sends the per-call notices: email, external script, then HTTP upload. Each runs
        /// only when configured, and each has its own try/catch so one failing does not stop the
        /// next. When waitForFiles is 1, each waits for its files with up to three 2-second pauses.
        /// </summary>
        public void SendEmailRecordingNotify(VR2Channel chan, int waitForFiles)
        {
            VRAPIEnv.Log(4, "Notification URI:[" + this.NotifyXMLServiceURI + "] Notification Script:[" + this.NotifyRecordingScript + "]");

            // Mail goes from emailAddr to itself with every NotifyRecordingEmails address as Bcc,
            // so recipients do not see each other. SendAsync returns at once and
            // SendCompletedCallback releases the message later.
            if (email_set.emailAddr.Length > 0 &&
                email_set.emailServer.Length > 0 &&
                NotifyRecordingEmails != null &&
                NotifyRecordingEmails.Length > 0) {
                try {
                    System.Net.Mail.MailMessage mailobj = new System.Net.Mail.MailMessage(email_set.emailAddr,
                        email_set.emailAddr);

                    mailobj.Subject = "VoIP Recorder V2 Recording Notification";
                    mailobj.Body = "Caller: " + chan.CallerID + "\r\n";
                    mailobj.Body += "Called: " + chan.CalleeID + "\r\n";
                    mailobj.Body += "Start: " + chan.InitTime.ToString() + "\r\n";
                    mailobj.Body += "Connect: " + chan.ConnectTime.ToString() + "\r\n";
                    mailobj.Body += "End: " + chan.EndTime.ToString() + "\r\n";
                    mailobj.Body += "DTMF: " + chan.DTMFStr + "\r\n";

                    for (int i = 0; i < NotifyRecordingEmails.Length; i++) {
                        System.Net.Mail.MailAddress bcc = new System.Net.Mail.MailAddress(NotifyRecordingEmails[i]);
                        mailobj.Bcc.Add(bcc);
                    }

                    // timerTick passes 1 only after it has seen the audio file, so this wait
                    // normally ends at once; with 0 it is skipped.
                    if (waitForFiles == 1) {
                        for (int x = 0; (!System.IO.File.Exists(chan.AudioFile)) && x < 3; x++) {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }

                    if (System.IO.File.Exists(chan.AudioFile)) {
                        System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(chan.AudioFile);
                        mailobj.Attachments.Add(attachment);
                    }

                    System.Net.Mail.SmtpClient SMTPServer = new System.Net.Mail.SmtpClient(email_set.emailServer, (int)email_set.emailPort);
                    SMTPServer.UseDefaultCredentials = false;
                    SMTPServer.Credentials = new System.Net.NetworkCredential(email_set.emailAddr, email_set.emailPassword);
                    SMTPServer.EnableSsl = email_set.emailSSL;
                    SMTPServer.SendCompleted += new System.Net.Mail.SendCompletedEventHandler(SendCompletedCallback);
                    SMTPServer.SendAsync(mailobj, mailobj);
                }
                catch (Exception exc) {
                    VRAPIEnv.Log(1, exc.Message);
                }
            }

            if (this.NotifyRecordingScript.Length > 0) {
                if (waitForFiles == 1) {
                    for (int x = 0; (!System.IO.File.Exists(chan.AudioFile)) && x < 3; x++) {
                        System.Threading.Thread.Sleep(2000);
                    }
                }

                string xmlFilePath = "";

                // The XML path is the audio path with its audio extension replaced, tested in the
                // order .wav, .mp3, .raw, .au; any other name gets .xml appended. Example:
                // call.wav gives call.xml, and call.gsm gives call.gsm.xml.
                try {
                    if (chan.AudioFile.Contains(".wav")) {
                        xmlFilePath = chan.AudioFile.Replace(".wav", ".xml");
                    }
                    else if (chan.AudioFile.Contains(".mp3")) {
                        xmlFilePath = chan.AudioFile.Replace(".mp3", ".xml");
                    }
                    else if (chan.AudioFile.Contains(".raw")) {
                        xmlFilePath = chan.AudioFile.Replace(".raw", ".xml");
                    }
                    else if (chan.AudioFile.Contains(".au")) {
                        xmlFilePath = chan.AudioFile.Replace(".au", ".xml");
                    }
                    else {
                        xmlFilePath = chan.AudioFile + ".xml";
                    }

                    // When the XML file has not appeared, this waits up to three times two
                    // seconds; an XML file that never appears still leaves its path in the
                    // arguments.
                    if (waitForFiles == 1) {
                        for (int x = 0; (!System.IO.File.Exists(xmlFilePath)) && x < 3; x++) {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }

                    // The file extension picks an interpreter started by name, with the script
                    // path as the first quoted argument; .exe, .bat, .vbs, .ps1 and any other
                    // extension are started directly as the file itself.
                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                    bool wrapCommand = false;

                    if (this.NotifyRecordingScript.ToLower().EndsWith(".py")) {
                        startInfo.FileName = "python.exe";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".php")) {
                        startInfo.FileName = "php";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".pl")) {
                        startInfo.FileName = "perl";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".js")) {
                        startInfo.FileName = "node";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".rb")) {
                        startInfo.FileName = "ruby";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".lua")) {
                        startInfo.FileName = "lua";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".tcl")) {
                        startInfo.FileName = "tclsh";
                        wrapCommand = true;
                    }
                    else if (this.NotifyRecordingScript.ToLower().EndsWith(".exe") ||
                             this.NotifyRecordingScript.ToLower().EndsWith(".bat") ||
                             this.NotifyRecordingScript.ToLower().EndsWith(".vbs") ||
                             this.NotifyRecordingScript.ToLower().EndsWith(".ps1")) {
                        startInfo.FileName = this.NotifyRecordingScript;
                        wrapCommand = false;
                    }
                    else {
                        startInfo.FileName = this.NotifyRecordingScript;
                        wrapCommand = false;
                    }

                    // Arguments in order: the script when wrapped, caller user part, callee user
                    // part, connect time, end time, audio path, XML path, each in double quotes.
                    // Example: a caller <sip:1001@pbx> appears as "1001", and times are written as
                    // yyyy-MM-dd HH:mm:ss.
                    if (wrapCommand) {
                        startInfo.Arguments = "\"" +
                            this.NotifyRecordingScript + "\" \"" +
                            ArgSafe(GetSIPAddressInfo(1, chan.CallerID)) + "\" \"" +
			                ArgSafe(GetSIPAddressInfo(1, chan.CalleeID)) + "\" \"" +
                            chan.ConnectTime.ToString("yyyy-MM-dd HH:mm:ss") + "\" \"" +
                            chan.EndTime.ToString("yyyy-MM-dd HH:mm:ss") + "\" \"" +
                            chan.AudioFile + "\" \"" +
                            xmlFilePath + "\"";
                    }
                    else {
                        startInfo.Arguments = "\"" +
                            ArgSafe(GetSIPAddressInfo(1, chan.CallerID)) + "\" \"" +
			                ArgSafe(GetSIPAddressInfo(1, chan.CalleeID)) + "\" \"" +
                            chan.ConnectTime.ToString("yyyy-MM-dd HH:mm:ss") + "\" \"" +
                            chan.EndTime.ToString("yyyy-MM-dd HH:mm:ss") + "\" \"" +
                            chan.AudioFile + "\" \"" +
                            xmlFilePath + "\"";
                    }

                    // UseShellExecute must be false for the output and error redirects below to be
                    // allowed.
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    p.StartInfo = startInfo;
                    p.Start();

                    // Both output streams are read to the end before WaitForExit, the error stream
                    // alongside, so a script that fills either pipe is not left waiting. This thread
                    // stays blocked until the script exits.
                    System.Threading.Tasks.Task<string> errorRead = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    string error = errorRead.Result;
                    
                    p.WaitForExit();
                    
                    VRAPIEnv.Log(4, "Running Script Output:" + output);
                    
                    if (!String.IsNullOrEmpty(error)) {
                        VRAPIEnv.Log(1, "Error:" + error);
                    }
                }
                catch (Exception exc) {
                    VRAPIEnv.Log(1, exc.Message);
                }
            }

            if (this.NotifyXMLServiceURI.Length > 0) {
                if (waitForFiles == 1) {
                    for (int x = 0; (!System.IO.File.Exists(chan.AudioFile)) && x < 3; x++) {
                        System.Threading.Thread.Sleep(2000);
                    }
                }

                string xmlFilePath = "";

                try {
                    if (chan.AudioFile.Contains(".wav")) {
                        xmlFilePath = chan.AudioFile.Replace(".wav", ".xml");
                    }
                    else if (chan.AudioFile.Contains(".mp3")) {
                        xmlFilePath = chan.AudioFile.Replace(".mp3", ".xml");
                    }
                    else if (chan.AudioFile.Contains(".raw")) {
                        xmlFilePath = chan.AudioFile.Replace(".raw", ".xml");
                    }
                    else if (chan.AudioFile.Contains(".au")) {
                        xmlFilePath = chan.AudioFile.Replace(".au", ".xml");
                    }
                    else {
                        xmlFilePath = chan.AudioFile + ".xml";
                    }

                    // Duration is cut to whole seconds here: a span of 12.9 s posts as 12, while
                    // SaveCallDataToDB rounds the same span to 13.
                    TimeSpan span = chan.EndTime - chan.ConnectTime;
                    int duration = (int)span.TotalSeconds;

                    if (waitForFiles == 1) {
                        for (int x = 0; (!System.IO.File.Exists(xmlFilePath)) && x < 3; x++) {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }

                    postXMLAndAudioFile(this.NotifyXMLServiceURI,
                        chan.AudioFile,
                        chan.CallerID,
                        chan.CalleeID,
                        chan.ConnectTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        duration,
                        xmlFilePath);
                }
                catch (Exception exc) {
                    VRAPIEnv.Log(1, exc.Message);
                }
            }
        }

        /// <summary>
        /// One 200 ms tick on mainThread. Periodic steps run by tick count: every 5 ticks about 1
        /// s, 10 about 2 s, 25 about 5 s, and 300 about a minute, after which the count restarts.
        /// Because 300 is a multiple of 5, 10 and 25, the reset keeps every cadence aligned. The
        /// event queue is drained last.
        /// </summary>
        public void timerTick()
        {
            // The manager's own processing runs first on every tick, before the periodic steps and
            // event draining.
            if (manager != null) manager.ProcessEvents();

            TimerCount++;

            if ((TimerCount % 5) == 0) {
                EverySecondProcess();
            }

            if ((TimerCount % 10) == 0) {
                Every2SecondsProcess();
            }

            if ((TimerCount % 25) == 0) {
                Every5SecondsProcess();
            }

            if ((TimerCount % 300) == 0) {
                EveryMinuteProcess();
                TimerCount = 0;
            }

            VR2Event e = null;
            string eventStr = "";

            // The queue is drained under the same lock the native callbacks enqueue with. All
            // event work runs with the lock held, except a finished call's notification and
            // conversion, so email, script and upload do not block the callbacks.
            lock (this) {
                // The count is re-read after each event, so events queued by callbacks while the
                // lock was released for an ended call are handled in this same pass.
                while (event_queue.Count > 0) {
                    e = event_queue.Dequeue();

                    if (e == null) continue;

                    switch (e.EventID) {
                    case 1:
                        // Events to the manager are the channel index followed by each parameter,
                        // every item followed by '|'. An offered call sends the eight parameters
                        // cbCallOffered filled.
                        eventStr = e.ChanID.ToString() + "|";

                        for (int i=0; i<8; i++) {
                            eventStr += e.Params[i] + "|";
                        }

                        manager.SendEvent(System.IntPtr.Zero, "CallOffered", eventStr);

                        break;

                    case 2:
                        eventStr = e.ChanID.ToString() + "|";

                        for (int i = 0; i < 9; i++) {
                            eventStr += e.Params[i] + "|";
                        }

                        manager.SendEvent(System.IntPtr.Zero, "CallConnected", eventStr);
                        break;

                    case 3:
                        eventStr = e.ChanID.ToString() + "|";

                        // Only the first 13 parameters, up to the DTMF string, go to the manager;
                        // the connected flag and codec at 13 and 14 stay local.
                        for (int i = 0; i < 13; i++) {
                            eventStr += e.Params[i] + "|";
                        }

                        manager.SendEvent(System.IntPtr.Zero, "CallIdle", eventStr);
                        // A detached record of the ended call is built from the event, not from
                        // the live slot, so the next call on the same channel cannot change it
                        // while the lock is released below. SIP details the event does not carry
                        // are copied from the slot at this moment.
                        VR2Channel chan = new VR2Channel();

                        chan.ChanIndex = e.ChanID;
                        chan.CallerIP = e.Params[0];
                        chan.CallerID = e.Params[1];
                        chan.CalleeIP = e.Params[2];
                        chan.CalleeID = e.Params[3];

                        try {
                            // Times come as engine seconds since the epoch. If either start time
                            // fails to parse, the rest of this block is skipped and the times stay
                            // as a new VR2Channel holds them.
                            chan.InitTime = UnixTimeToDateTime(e.Params[4]);
                            chan.ConnectTime = UnixTimeToDateTime(e.Params[5]);

                            try {
                                // An end time of 0 means none was recorded, so the end is taken as
                                // the start time, giving a zero duration; an unparsable end does
                                // the same.
                                if (Convert.ToInt32(e.Params[6]) == 0) {
                                    chan.EndTime = chan.InitTime;
                                }
                                else {
                                    chan.EndTime = UnixTimeToDateTime(e.Params[6]);
                                }
                            }
                            catch (System.Exception) {
                                chan.EndTime = chan.InitTime;
                            }
                        }
                        catch (System.Exception ex) {
                            VRAPIEnv.Log(1, "Exception in CallIdle event: " + ex.ToString());
                        }

                        chan.UniqueID = e.Params[7];
                        chan.AudioFile = e.Params[8];

                        try {
                            chan.AudioFileNum = Convert.ToInt32(e.Params[9]);
                        }
                        catch (System.Exception) {
                            chan.AudioFileNum = 0;
                        }

                        try {
                            chan.Reason = Convert.ToInt32(e.Params[10]);
                        }
                        catch (System.Exception ) {
                            chan.Reason = 0;
                        }

                        try {
                            chan.CallDir = Convert.ToInt32(e.Params[11]);
                        }
                        catch (System.Exception ) {
                            chan.CallDir = 0;
                        }

                        chan.DTMFStr = e.Params[12];
                        // Index 13 is "1" when the live slot had seen a connect; cbCallIdle sets
                        // it under the lock.
                        chan.CallConnected = (e.Params[13] == "1") ? true : false;
                        // ChanIndex comes from the queued event, and the callback that queued it
                        // already checked it against MaxChanNum.
                        chan.ChanName = Channels[chan.ChanIndex].ChanName;
                        chan.OrgSIPInvite = Channels[chan.ChanIndex].OrgSIPInvite;
                        chan.OrgSIPResponse = Channels[chan.ChanIndex].OrgSIPResponse;
                        chan.ExtraSIPHeaders = Channels[chan.ChanIndex].ExtraSIPHeaders;
                        chan.SIPCallID = Channels[chan.ChanIndex].SIPCallID;
                        chan.CallerAudioCodec = Channels[chan.ChanIndex].CallerAudioCodec;
                        chan.CalleeAudioCodec = Channels[chan.ChanIndex].CalleeAudioCodec;
                        chan.CallerRTPAddr = Channels[chan.ChanIndex].CallerRTPAddr;
                        chan.CalleeRTPAddr = Channels[chan.ChanIndex].CalleeRTPAddr;
                        
                        // Releases the monitor that the surrounding lock statement holds, so slow
                        // notice and file work does not hold off callbacks. It must be entered
                        // again before that statement ends, because the statement exits the
                        // monitor on its own. Channels and event_queue must not be touched until
                        // then.
                        System.Threading.Monitor.Exit(this);
                        try {
                            // The full path, with waiting and conversion, needs a reason other
                            // than the SIP authentication challenges 401 and 407 and an audio file
                            // that exists. Otherwise notices are still sent without waiting and no
                            // conversion is queued.
                            if (chan.Reason != 401 && chan.Reason != 407 && chan.AudioFile.Length > 0 && System.IO.File.Exists(chan.AudioFile)) {
                                
                                // Notification runs before conversion is queued, so it sees the
                                // original audio path. waitForFiles 1 lets it wait up to 6 s per
                                // file for the audio and XML to appear.
                                SendEmailRecordingNotify(chan, 1);
                                
                                FileInfo wavFile = new FileInfo(chan.AudioFile);

                                if (wavFile != null) {
                                    // Files of 100 bytes or less are not converted. Mapping:
                                    // format 0 with encoding 1 turns .wav into .wzp; format 1
                                    // turns .mp3 into .mzp with encoding, or .wav into .mzp with
                                    // encoding 1 and .mp3 with 0; format 2 turns .wav into
                                    // _gsm.wzp or _gsm.wav; format 3 turns .wav into .wzp, queued
                                    // with encoding 0.
                                    if (wavFile.Length > 100) {
                                        if ((AudioFormat == 0) && (AudioEncode == 1)) {
                                            wav_work.AddJob(chan.AudioFile, 0, AudioEncode);
                                            // The path is renamed right after queuing, so the
                                            // database row gets the output name while the notices
                                            // above already used the original path.
                                            chan.AudioFile = chan.AudioFile.Replace(".wav", ".wzp");
                                        }
                                        else if ((AudioFormat == 1) && (chan.AudioFile.Contains(".mp3"))
                                            && (AudioEncode == 1)) {
                                            wav_work.AddJob(chan.AudioFile, 1, AudioEncode);
                                            chan.AudioFile = chan.AudioFile.Replace(".mp3", ".mzp");
                                        }
                                        else if ((AudioFormat == 1) && (chan.AudioFile.Contains(".wav"))) {
                                            wav_work.AddJob(chan.AudioFile, 1, AudioEncode);
                                            if (AudioEncode == 1) {
                                                chan.AudioFile = chan.AudioFile.Replace(".wav", ".mzp");
                                            }
                                            else {
                                                chan.AudioFile = chan.AudioFile.Replace(".wav", ".mp3");
                                            }
                                        }
                                        else if ((AudioFormat == 2) && (chan.AudioFile.Contains(".wav"))) {
                                            wav_work.AddJob(chan.AudioFile, 2, AudioEncode);
                                            if (AudioEncode == 1) {
                                                chan.AudioFile = chan.AudioFile.Replace(".wav", "_gsm.wzp");
                                            }
                                            else {
                                                chan.AudioFile = chan.AudioFile.Replace(".wav", "_gsm.wav");
                                            }
                                        }
                                        else if ((AudioFormat == 3) && (chan.AudioFile.Contains(".wav"))) {
                                            wav_work.AddJob(chan.AudioFile, 3, 0);
                                            chan.AudioFile = chan.AudioFile.Replace(".wav", ".wzp");
                                        }
                                    }
                                }
                            }
                            else {
                                SendEmailRecordingNotify(chan, 0);
                            }
                        }
                        catch (System.Exception ex) {
                            VRAPIEnv.Log(1, ex.ToString());
                        }
                        // Entered again before any further Channels or queue access and before the
                        // lock statement's own exit.
                        System.Threading.Monitor.Enter(this);

                        try {
                            // Only the reasons 401 and 407 keep a call out of the call log.
                            if (chan.Reason != 401 && chan.Reason != 407) {
                                SaveCallDataToDB(chan);
                            }
                        }
                        catch (System.Exception ex) {
                            VRAPIEnv.Log(1, ex.ToString());
                        }

                        break;

                    case 4:
                        // Example: a DTMF event on channel 2 with key 5 and digits 125 is sent as
                        // 2|5|125|.
                        eventStr = e.ChanID.ToString() + "|";

                        for (int i = 0; i < 2; i++) {
                            eventStr += e.Params[i] + "|";
                        }

                        manager.SendEvent(System.IntPtr.Zero, "CallDTMF", eventStr);
                        break;

                    case 5:
                        eventStr = e.ChanID.ToString() + "|";

                        for (int i = 0; i < 7; i++) {
                            eventStr += e.Params[i] + "|";
                        }

                        manager.SendEvent(System.IntPtr.Zero, "CallInfo", eventStr);
                        break;

                    case 6:
                        // The system-error mail needs the SMTP server, the sender address and the
                        // emails list; its body holds only the error code and message.
                        if (email_set.emailAddr.Length > 0 && email_set.emailServer.Length > 0 && emails != null && emails.Length > 0) {
                            int ChanIndex;
                            int ErrorLevel = 0;
                            int ErrorCode = 0;
                            string ErrorMsg;
                            int reserved;

                            ChanIndex = e.ChanID;

                            try {
                                ErrorLevel = Convert.ToInt32(e.Params[0]);
                            }
                            catch (System.Exception) {
                                ErrorLevel = 0;
                            }

                            try {
                                ErrorCode = Convert.ToInt32(e.Params[1]);
                            }
                            catch (System.Exception) {
                                ErrorCode = 0;
                            }

                            ErrorMsg = e.Params[2];

                            try {
                                reserved = Convert.ToInt32(e.Params[3]);
                            }
                            catch (System.Exception) {
                                reserved = 0;
                            }

                            try {
                                System.Net.Mail.MailMessage mailobj = new System.Net.Mail.MailMessage(email_set.emailAddr,
                                    email_set.emailAddr);

                                mailobj.Subject = "VoiceRecorder V2 System Error Notification";
                                mailobj.Body = "Error Code: " + ErrorCode.ToString() + "\r\n";
                                mailobj.Body += "Error Message: " + ErrorMsg + "\r\n";

                                for (int i = 0; i < emails.Length; i++) {
                                    System.Net.Mail.MailAddress bcc = new System.Net.Mail.MailAddress(emails[i]);
                                    mailobj.Bcc.Add(bcc);
                                }

                                System.Net.Mail.SmtpClient SMTPServer = new System.Net.Mail.SmtpClient(email_set.emailServer, (int)email_set.emailPort);
                                SMTPServer.UseDefaultCredentials = false;
                                SMTPServer.Credentials = new System.Net.NetworkCredential(email_set.emailAddr, email_set.emailPassword);
                                SMTPServer.EnableSsl = email_set.emailSSL;
                                SMTPServer.SendCompleted += new System.Net.Mail.SendCompletedEventHandler(SendCompletedCallback);
                                // SendAsync returns at once; SendCompletedCallback logs the
                                // result and disposes the SmtpClient and message.
                                SMTPServer.SendAsync(mailobj, mailobj);
                            }
                            catch (Exception exc) {
                                VRAPIEnv.Log(1, exc.Message);
                            }
                        }
                        break;

                    // Events 16 to 19 are only logged; the channel fields they carry were already
                    // stored by cbCallSIPInfo when they were queued.
                    case 16:
                        VRAPIEnv.Log(4, "VR2Main::timerTick Received SIP Text:[" + e.Params[6] + "]");
                        break;

                    case 17:
                        VRAPIEnv.Log(4, "VR2Main::timerTick Received SIP INVITE Additional Headers:" + e.Params[8]);
                        break;

                    case 18:
                        VRAPIEnv.Log(4, "VR2Main::timerTick Received SIP OK Additional Headers:" + e.Params[8]);
                        break;

                    case 19:
                        VRAPIEnv.Log(4, "VR2Main::timerTick Received SIP BYE Additional Headers:" + e.Params[8]);
                        break;
                    }
                }
            }
        }
       
        /// <summary>
        /// Runs when a SendAsync started in this class finishes; UserState is the MailMessage
        /// passed as the token, and sender is the SmtpClient. Any exception here is swallowed,
        /// since no caller is waiting for the result.
        /// </summary>
        static void SendCompletedCallback(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try {
                if (e.Cancelled) {
                    VRAPIEnv.Log(1, "Email Notification Send canceled.");
                }
                if (e.Error != null) {
                    VRAPIEnv.Log(1, "Email Notification Send Error:" + e.Error.ToString());
                }
                else {
                    VRAPIEnv.Log(4, "Email Notification Send Succeeded!");
                }
                // The message, with any attached audio file, and the client are released once
                // the send has ended. Mono's MailMessage.Dispose leaves the attachments open, so
                // they are disposed first.
                ((System.Net.Mail.MailMessage)e.UserState).Attachments.Dispose();
                ((System.Net.Mail.MailMessage)e.UserState).Dispose();
                ((System.Net.Mail.SmtpClient)sender).Dispose();
            }
            catch (System.Exception) {
                ;
            }
        }

        /// <summary>
        /// True only for "true" in any case or "1", after trimming; anything else, including an
        /// empty node, "yes" or a missing node, is false.
        /// </summary>
        public static bool GetBooleanFromXMLNode(System.Xml.XmlNode tmpNode)
        {
            if (tmpNode != null) {
                if (tmpNode.InnerText.Trim().ToUpper() == "TRUE") return true;
                if (tmpNode.InnerText.Trim() == "1") return true;
                return false;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Copies the SMTPServer settings into email_set. Missing nodes leave earlier values, an
        /// unparsable port becomes 0, SSL is on only for true or 1. Errors are logged and the
        /// result is always true.
        /// </summary>
        public bool LoadEmailNetConfigFromXML(System.Xml.XmlDocument xmlDoc)
        {
            System.Xml.XmlElement root = xmlDoc.DocumentElement;
            System.Xml.XmlNode tmpNode;

            try {
                tmpNode = root.SelectSingleNode("//VoiceRecorder/SMTPServer/Server");

                if (tmpNode != null) {
                    email_set.emailServer = tmpNode.InnerText;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/SMTPServer/Port");

                if (tmpNode != null) {
                    try {
                        this.email_set.emailPort = Convert.ToUInt16(tmpNode.InnerText);
                    }
                    catch (System.Exception) {
                        this.email_set.emailPort = 0;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/SMTPServer/EmailAddr");

                if (tmpNode != null) {
                    email_set.emailAddr = tmpNode.InnerText;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/SMTPServer/Password");

                if (tmpNode != null) {
                    email_set.emailPassword = tmpNode.InnerText;
                }

                this.email_set.emailSSL = GetBooleanFromXMLNode(root.SelectSingleNode("//VoiceRecorder/SMTPServer/SSL"));
            }
            catch (System.Exception e1) {
                VRAPIEnv.Log(1, e1.ToString());
            }

            return true;
        }

        /// <summary>
        /// Loads the config file a second time and sends CDR settings straight to the engine: port,
        /// protocol, trunk IDs and the four position pairs. Returns 0 when the file will not load
        /// or a step throws, else 1.
        /// </summary>
        public int LoadAvayaConfigFromXML(string xmlFileName)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            try {
                doc.Load(xmlFileName);
            }
            catch (System.Exception) {
                return 0;
            }

            System.Xml.XmlElement root = doc.DocumentElement;
            System.Xml.XmlNode tmpNode;

            try {
                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/CDRPort");

                if (tmpNode != null) {
                    // An unparsable port throws here and ends the method with 0, so none of the
                    // later settings are sent.
                    VRAPIEnv.VR_SetAvayaCDRPort(Convert.ToUInt16(tmpNode.InnerText.Trim()));
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/CDRPortType");

                if (tmpNode != null) {
                    // TCP in any case selects protocol 0; any other text selects 1.
                    if (tmpNode.InnerText.Trim().ToUpper() == "TCP") {
                        VRAPIEnv.VR_SetAvayaCDRProtocol(0);
                    }
                    else {
                        VRAPIEnv.VR_SetAvayaCDRProtocol(1);
                    }
                }

                int sipTrunkIndex;

                // Trunks are read as Trunk0, Trunk1 and so on up to Trunk79 and must be numbered
                // without gaps, because the first missing number ends the list. Example: Trunk0,
                // Trunk1 and Trunk3 give a count of 2 and Trunk3 is never sent.
                for (sipTrunkIndex = 0; sipTrunkIndex < 80; sipTrunkIndex++) {
                    string trunkPath = "//VoiceRecorder/AvayaCDR/Trunks/Trunk" + sipTrunkIndex.ToString();

                    tmpNode = root.SelectSingleNode(trunkPath);

                    if (tmpNode == null) {
                        break;
                    }

                    VRAPIEnv.VR_SetAvayaSIPTrunkID(sipTrunkIndex, tmpNode.InnerText.Trim());
                }

                VRAPIEnv.VR_SetAvayaSIPTrunkCount(sipTrunkIndex);

                int TimePos1, TimePos2;
                int CondPos1, CondPos2;
                int CallerPos1, CallerPos2;
                int CalleePos1, CalleePos2;

                // Defaults used for each position whose node is missing, blank or not an integer;
                // the four pairs are sent together after all are read.
                TimePos1 = 1;
                TimePos2 = 4;
                CondPos1 = 11;
                CondPos2 = 11;
                CallerPos1 = 37;
                CallerPos2 = 41;
                CalleePos1 = 21;
                CalleePos2 = 35;

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/TimePos1");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            TimePos1 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/TimePos2");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            TimePos2 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/CondPos1");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            CondPos1 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/CondPos2");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            CondPos2 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/CallerPos1");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            CallerPos1 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/CallerPos2");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            CallerPos2 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/CalleePos1");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            CalleePos1 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AvayaCDR/Pos/CalleePos2");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            CalleePos2 = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (Exception) { }
                    }
                }

                VRAPIEnv.VR_SetAvayaCDRFormat(TimePos1, TimePos2,
                    CondPos1, CondPos2,
                    CallerPos1, CallerPos2,
                    CalleePos1, CalleePos2);
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Reads every setting of the VoiceRecorder XML into fields; nothing reaches the engine
        /// until Start. Returns 0 when the file cannot be loaded or a step throws outside its own
        /// try; fields read before that keep their new values and the rest keep their defaults.
        /// LogLevel, VoIP Port and AddDateTimeAnnouncement have no local try, so a bad value there
        /// ends the whole load.
        /// </summary>
        public int LoadConfigFromXML(string xmlFileName)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            try {
                doc.Load(xmlFileName);
            }
            catch (System.Exception) {
                return 0;
            }

            System.Xml.XmlElement root = doc.DocumentElement;
            System.Xml.XmlNode tmpNode;

            try {
                tmpNode = root.SelectSingleNode("//VoiceRecorder/Type");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            VRType = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (System.Exception ex2) {
                            VRAPIEnv.Log(1, ex2.ToString());
                        }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AudioRootFolder");

                if (tmpNode != null) {
                    AudioRootFolder = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AudioFileName");

                if (tmpNode != null) {
                    AudioFileName = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/AudioFileFormat");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            AudioFormat = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (System.Exception ex2) {
                            VRAPIEnv.Log(1, ex2.ToString());
                        }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/EncryptAudioFile");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            AudioEncode = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (System.Exception ex2) {
                            VRAPIEnv.Log(1, ex2.ToString());
                        }
                    }
                }

                // Credential must be exactly three items split on ';' or ',': user, password,
                // domain. Any other count leaves all three fields as they were. Example: u;p;d
                // sets UserName u and Domain d.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/Credential");

                if (tmpNode != null) {
                    try {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';', ',' };

                            string[] words = s.Split(delimiterChars);

                            if (words.Length == 3) {
                                UserName = words[0];
                                Password = new System.Security.SecureString();
                                for (int i=0; i<words[1].Length; i++) {
                                    Password.AppendChar(words[1][i]);
                                }
                                Domain = words[2];
                            }
                        }
                    }
                    catch (System.Exception) {
                        ;
                    }
                }

                // The first item is the filter type and the rest are filter values, so at least
                // two items are needed. Example: 1;1001;1002 gives FilterType 1 and Filters 1001
                // and 1002. A bad type is logged and the earlier type kept while Filters is still
                // replaced.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/Filters");

                if (tmpNode != null) {
                    try {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';', ',' };

                            string[] words = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                            if (words.Length >= 2) {
                                try {
                                    FilterType = Convert.ToInt32(words[0]);
                                }
                                catch (System.Exception ex2) {
                                    VRAPIEnv.Log(1, ex2.ToString());
                                }

                                Filters = new string[words.Length - 1];

                                for (int i = 1; i < words.Length; i++) {
                                    Filters[i - 1] = words[i];
                                }
                            }
                        }
                    }
                    catch (System.Exception) {
                        ;
                    }
                }

                // Same layout and rules as Filters, stored in ExcludeType and Excludes.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/Excludes");

                if (tmpNode != null) {
                    try {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';', ',' };

                            string[] words = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                            if (words.Length >= 2) {
                                try {
                                    ExcludeType = Convert.ToInt32(words[0]);
                                }
                                catch (System.Exception ex2) {
                                    VRAPIEnv.Log(1, ex2.ToString());
                                }

                                Excludes = new string[words.Length - 1];

                                for (int i = 1; i < words.Length; i++) {
                                    Excludes[i - 1] = words[i];
                                }
                            }
                        }
                    }
                    catch (System.Exception) {
                        ;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/LogLevel");

                if (tmpNode != null) {
                    // No local try: text that is not a number or lies outside the Int16 range
                    // throws and ends the whole load.
                    LogLevel = Convert.ToInt16(tmpNode.InnerText.Trim());
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/LogFileName");

                if (tmpNode != null) {
                    LogFileName = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/ChannelCount");

                if (tmpNode != null) {
                    try {
                        ChannelCount = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ex2) {
                        VRAPIEnv.Log(1, ex2.ToString());
                    }
                }
                
                tmpNode = root.SelectSingleNode("//VoiceRecorder/LicKey");

                if (tmpNode != null) {
                    VRLicKey = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/LicMAC");

                if (tmpNode != null) {
                    VRLicMAC = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/ManagerPort");

                if (tmpNode != null) {
                    try {
                        managerPort = Convert.ToUInt16(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ) {
                        managerPort = 1376;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/KeepRecordMaxDays");

                if (tmpNode != null) {
                    try {
                        KeepRecordMaxDays = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ) {
                        KeepRecordMaxDays = 0;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/FIFOSpaceInMB");

                if (tmpNode != null) {
                    try {
                        FIFOSpaceInMB = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ) {
                        FIFOSpaceInMB = 0;
                    }
                }

                // Device1 to Device10 land in DeviceType[0] to DeviceType[9]; the first missing
                // DeviceN ends the scan, so a gap hides every later device.
                for (int i = 1; i <= 10; i++) {
                    string devicePath = "//VoiceRecorder/OptiLogix/Devices/Device" + i.ToString();

                    tmpNode = root.SelectSingleNode(devicePath);

                    if (tmpNode == null) break;

                    devicePath += "/DeviceType";
                    tmpNode = root.SelectSingleNode(devicePath);

                    if (tmpNode != null) {
                        if (tmpNode.InnerText.Trim().Length > 0) {
                            try {
                                DeviceType[i-1] = Convert.ToInt32(tmpNode.InnerText.Trim());
                            }
                            catch (System.Exception ex2) {
                                VRAPIEnv.Log(1, ex2.ToString());
                            }
                        }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/EnableRTSrv");

                if (tmpNode != null) {
                    try {
                        EnableRTSrv = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ) {
                        EnableRTSrv = 0;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/MaxWavLengthInSeconds");

                if (tmpNode != null) {
                    try {
                        MaxWavSeconds = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ) {
                        MaxWavSeconds = 12*3600;
                    }
                }

                // The database settings object exists only when Enabled is true; without it every
                // database step in this class is skipped.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/Enabled");

                if (tmpNode != null) {
                    if (GetBooleanFromXMLNode(tmpNode) == true) {
                        db_set = new DBServerSetting();
                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/DBType");

                        if (tmpNode != null) {
                            try {
                                db_set.dbType = Convert.ToInt32(tmpNode.InnerText);
                            }
                    	    catch (System.Exception ex3) 
                            {
                                VRAPIEnv.Log(1, ex3.ToString());
                            }
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/DBServer");

                        if (tmpNode != null) {
                            db_set.sDBServer = tmpNode.InnerText;
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/DBName");

                        if (tmpNode != null) {
                            db_set.sDBName = tmpNode.InnerText;
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/AuthType");

                        if (tmpNode != null) {
                            try {
                                db_set.authType = Convert.ToInt32(tmpNode.InnerText);
                            }
                    	    catch (System.Exception ex3) 
                            {
                                VRAPIEnv.Log(1, ex3.ToString());
                            }
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/UserName");

                        if (tmpNode != null) {
                            db_set.sUserName = tmpNode.InnerText;
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/Password");

                        if (tmpNode != null) {
                            db_set.sPassword = tmpNode.InnerText;
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/CallLogTableName");

                        if (tmpNode != null) {
                            if (tmpNode.InnerText.Length > 0) {
                                db_set.CallLogTableName = tmpNode.InnerText;
                            }
                        }

                        tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/ChannelStatusTableName");

                        if (tmpNode != null) {
                            if (tmpNode.InnerText.Length > 0) {
                                db_set.ChannelStatusTableName = tmpNode.InnerText;
                            }
                        }
                    }
                }

                // Read even when the database is disabled; every use of it also needs db_set.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/Database/UpdateChannelStatusToDB");

                if (tmpNode != null) {
                    if (GetBooleanFromXMLNode(tmpNode) == true) {
                        updateChanStatusToDB = true;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/Protocol");

                if (tmpNode != null) {
                    VoIPProtocol = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/Port");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        // No local try here either, so a bad port ends the load.
                        VoIPPort = Convert.ToUInt16(tmpNode.InnerText.Trim());
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/NIC");

                if (tmpNode != null) {
                    VoIPNIC = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/DumpFile");

                if (tmpNode != null) {
                    DumpFileName = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/PromiscuousMode");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            PromiscuousMode = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (System.Exception ex2) {
                            VRAPIEnv.Log(1, ex2.ToString());
                        }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/WriteCallPcapFile");

                if (tmpNode != null) {
                    if (tmpNode.InnerText.Trim().Length > 0) {
                        try {
                            WriteCallPcapFile = Convert.ToInt32(tmpNode.InnerText.Trim());
                        }
                        catch (System.Exception ex2) {
                            VRAPIEnv.Log(1, ex2.ToString());
                        }
                    }
                }

                // RTP lists are read only for the RTP protocol. PBXAddr items split on ';' or ',';
                // ExtenAddr entries split on ';', each holding name, number and address split on
                // ','.
                if (VoIPProtocol.ToUpper() == "RTP") {
                    tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RTP/PBXAddr");

                    if (tmpNode != null) {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';', ',' };

                            string[] words = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                            if (words.Length >= 1) {
                                RTPPBX = new string[words.Length];

                                for (int i = 0; i < words.Length; i++) {
                                    RTPPBX[i] = words[i];
                                }
                            }
                        }
                    }

                    tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RTP/ExtenAddr");

                    if (tmpNode != null) {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';' };

                            string[] words = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                            if (words.Length >= 1) {
                                RTPExten = new RTPPBXExten[words.Length];

                                for (int i = 0; i < words.Length; i++) {
                                    RTPExten[i] = new RTPPBXExten();

                                    char[] wordSep = { ',' };
                                    string[] wordItems = words[i].Split(wordSep, StringSplitOptions.RemoveEmptyEntries);

                                    // An entry with fewer than three items stays as a blank entry,
                                    // so positions still match the indexes Start sends. Example:
                                    // Desk,1001,pbx;bad gives two entries, the second blank.
                                    if (wordItems.Length >= 3) {
                                        RTPExten[i].Name = wordItems[0];
                                        RTPExten[i].Number = wordItems[1];
                                        RTPExten[i].IPAddr = wordItems[2];
                                    }
                                    else {
                                        RTPExten[i].Name = "";
                                        RTPExten[i].Number = "";
                                        RTPExten[i].IPAddr = "";
                                    }
                                }
                            }
                        }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/IgnorePossibleSameCall");

                if (tmpNode != null) {
                    if (GetBooleanFromXMLNode(tmpNode) == true) {
                        IgnorePossibleSameCall = true;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/Recording");

                if (tmpNode != null) {
                    // Recording and, below, XMLCallInfo default to true: an absent node keeps them
                    // on, but a present node that is not true or 1, empty included, turns them
                    // off.
                    if (GetBooleanFromXMLNode(tmpNode) == false) {
                        Recording = false;
                    }
                    else {
                        Recording = true;
                    }
                }
                else {
                    Recording = true;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RecordCallLegs");

                if (tmpNode != null) {
                    RecordCallLegs = GetBooleanFromXMLNode(tmpNode);
                }
                else {
                    RecordCallLegs = false;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RecordStereo");

                if (tmpNode != null) {
                    RecordStereo = GetBooleanFromXMLNode(tmpNode);
                }
                else {
                    RecordStereo = false;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/XMLCallInfo");

                if (tmpNode != null) {
                    if (GetBooleanFromXMLNode(tmpNode) == false) {
                        CreateXML = false;
                    }
                    else {
                        CreateXML = true;
                    }
                }
                else {
                    CreateXML = true;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/UsePacketTime");

                if (tmpNode != null) {
                    if (GetBooleanFromXMLNode(tmpNode) == false) {
                        this.UsePacketTime = false;
                    }
                    else {
                        this.UsePacketTime = true;
                    }
                }
                else {
                    this.UsePacketTime = false;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RecordPauseDTMFKey");

                if (tmpNode != null) {
                    RecordPauseKey = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RecordPauseOption");

                if (tmpNode != null) {
                    string s = tmpNode.InnerText.Trim();

                    if (s.Length > 0) {
                        try {
                            RecordPauseOpt = Convert.ToInt32(s);
                        }
                        catch (System.Exception ex2) {
                            VRAPIEnv.Log(1, ex2.ToString());
                        }
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/SIPHeadersInXML");

                if (tmpNode != null) {
                    SIPHeadersInXML = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/ExtenPattern");

                if (tmpNode != null) {
                    ExtenPattern = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/RecordOnlyAfterAnswer");

                if (tmpNode != null) {
                    if (GetBooleanFromXMLNode(tmpNode) == false) {
                        RecordOnlyAfterAnswer = false;
                    }
                    else {
                        RecordOnlyAfterAnswer = true;
                    }
                }
                else {
                    RecordOnlyAfterAnswer = false;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/NoAudioSeconds");

                if (tmpNode != null) {
                    try {
                        NoAudioSeconds = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (System.Exception ex2) {
                        VRAPIEnv.Log(1, ex2.ToString());
                    }
                }

                TAPIMonitorLines = "";

                tmpNode = root.SelectSingleNode("//VoiceRecorder/TAPI/MonitorLines");

                if (tmpNode != null) {
                    try {
                        TAPIMonitorLines = tmpNode.InnerText.Trim();
                    }
                    catch (Exception) { }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/AddDateTimeAnnouncement");

                if (tmpNode != null) {
                    // An absent node turns the announcement off even though the field default is
                    // 1; text that is not a number throws and ends the load.
                    AddWavDateTime = Convert.ToInt32(tmpNode.InnerText.Trim());
                }
                else {
                    AddWavDateTime = 0;
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/VoIP/AddDateTimeAnnouncementFmt");

                if (tmpNode != null) {
                    AddWavDateTimeFmt = tmpNode.InnerText.Trim();
                }
                else {
                    AddWavDateTimeFmt = "";
                }

                TAPIRestartHours = 0;

                tmpNode = root.SelectSingleNode("//VoiceRecorder/TAPI/RestartHours");

                if (tmpNode != null) {
                    try {
                        TAPIRestartHours = Convert.ToInt32(tmpNode.InnerText.Trim());
                    }
                    catch (Exception ex) {
                        VRAPIEnv.Log(1, ex.ToString());
                    }
                }

                LoadEmailNetConfigFromXML(doc);

                tmpNode = root.SelectSingleNode("//VoiceRecorder/NotifyEmails");

                if (tmpNode != null) {
                    try {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';', ',' };
                            emails = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                    catch (System.Exception ex2) {
                        VRAPIEnv.Log(1, ex2.ToString());
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/NotifyRecordingEmails");

                if (tmpNode != null) {
                    try {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';', ',' };
                            NotifyRecordingEmails = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                    catch (System.Exception ex2) {
                        VRAPIEnv.Log(1, ex2.ToString());
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/NotifyRecordingScript");

                if (tmpNode != null) {
                    try {
                        this.NotifyRecordingScript = tmpNode.InnerText.Trim();
                    }
                    catch (System.Exception ex2) {
                        VRAPIEnv.Log(1, ex2.ToString());
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/NotifyXMLServiceURI");

                if (tmpNode != null) {
                    try {
                        this.NotifyXMLServiceURI = tmpNode.InnerText.Trim();
                    }
                    catch (System.Exception ex2) {
                        VRAPIEnv.Log(1, ex2.ToString());
                    }
                }

                // Pairs split on ';', original and replacement split on ','. Example:
                // 100,Reception;200,Sales maps ID 100 to Reception and 200 to Sales. An item
                // without exactly two parts leaves its IDMap unfilled.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/IDMaps");

                if (tmpNode != null) {
                    try {
                        string s = tmpNode.InnerText.Trim();

                        if (s.Length > 0) {
                            char[] delimiterChars = { ';' };

                            string[] idMapsStr = s.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                            if (idMapsStr.Length > 0) {
                                idMaps = new IDMap[idMapsStr.Length];

                                for (int i = 0; i < idMapsStr.Length; i++) {
                                    idMaps[i] = new IDMap();

                                    char[] idMapItemSeps = { ',' };
                                    string[] idMapItemStr = idMapsStr[i].Split(idMapItemSeps, StringSplitOptions.RemoveEmptyEntries);

                                    if (idMapItemStr.Length == 2) {
                                        idMaps[i].OrgID = idMapItemStr[0];
                                        idMaps[i].RepID = idMapItemStr[1];
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception) {
                        ;
                    }
                }

                // Both the address and the port must be set for any CDR step to run; an unparsable
                // port becomes 0, which turns them all off.
                tmpNode = root.SelectSingleNode("//VoiceRecorder/SamsungCDR/ServerIPAddr");

                if (tmpNode != null) {
                    try {
                        SamsungPBXCDRIP = tmpNode.InnerText.Trim();
                    }
                    catch (Exception ) {
                        SamsungPBXCDRIP = "";
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/SamsungCDR/ServerPort");

                if (tmpNode != null) {
                    try {
                        SamsungPBXCDRPort = Convert.ToUInt16(tmpNode.InnerText.Trim());
                    }
                    catch (Exception ) {
                        SamsungPBXCDRPort = 0;
                    }
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/CiscoBIB/RecordingTrunk");

                if (tmpNode != null) {
                    BIBRecordingTrunk = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/CiscoBIB/IncomingTrunk");

                if (tmpNode != null) {
                    BIBIncomingTrunk = tmpNode.InnerText.Trim();
                }

                tmpNode = root.SelectSingleNode("//VoiceRecorder/CiscoBIB/OutgoingTrunk");

                if (tmpNode != null) {
                    BIBOutgoingTrunk = tmpNode.InnerText.Trim();
                }

            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Called by the engine when a call starts. IDs and direction are corrected, pushed back to
        /// the engine with SetChannelType selectors 0, 1 and 2, then queued as event 1 and written
        /// to the channel slot under the MainObj lock. Corrections and queuing happen only when
        /// VRType is 0. Always returns 0.
        /// </summary>
        public static int cbCallOffered(
            int ChanIndex,
            string CallerIP,
            string CallerID,
            string CalleeIP,
            string CalleeID,
            uint CallTime,
            string UniqueID,
            string AudioFile,
            int CallDir)
        {
            try {
                // The lookups take the TapiCalls and CDR list locks, not the MainObj lock, so they
                // run before the channel lock is taken.
                if (MainObj != null && MainObj.VRType == 0) {
                    bool tapiFound, samsungFound;

                    // Both lookups run, in this order, and the CDR list result overrides the TAPI
                    // one for every field it sets, since both write the same ref variables.
                    tapiFound = MainObj.CorrectTAPICallInfo(0, ChanIndex, 
                        ref CallerIP, 
                        ref CallerID, 
                        ref CalleeIP, 
                        ref CalleeID, 
                        UniqueID,
                        ref CallDir);
                    
                    samsungFound = MainObj.CorrectSamsungCDRCallInfo(0, ChanIndex, 
                        ref CallerIP, 
                        ref CallerID, 
                        ref CalleeIP, 
                        ref CalleeID, 
                        UniqueID,
                        ref CallDir);

                    if (tapiFound || samsungFound) {
                        // Nothing is pushed back when neither lookup matched.
                        VRAPIEnv.SetChannelType(ChanIndex, 0, CallerID, System.IntPtr.Zero);
                        VRAPIEnv.SetChannelType(ChanIndex, 1, CalleeID, System.IntPtr.Zero);
                        VRAPIEnv.SetChannelType(ChanIndex, 2, CallDir.ToString(), System.IntPtr.Zero);
                    }

                    if (ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                        VR2Event evt = new VR2Event();

                        evt.EventID = 1;
                        evt.ChanID = ChanIndex;
                        evt.Params[0] = CallerIP;
                        evt.Params[1] = CallerID;
                        evt.Params[2] = CalleeIP;
                        evt.Params[3] = CalleeID;
                        evt.Params[4] = CallTime.ToString();
                        evt.Params[5] = UniqueID;
                        evt.Params[6] = AudioFile;
                        evt.Params[7] = CallDir.ToString();

                        // The event and the slot change under one lock, so timerTick never sees
                        // the event before the slot holds the same call.
                        lock (MainObj) {
                            MainObj.event_queue.Enqueue(evt);

                            VR2Channel chan = MainObj.Channels[ChanIndex];

                            // The slot is reset before the new call's fields are written, and
                            // ModTag marks it for the next status batch.
                            chan.Reset();

                            chan.CallerIP = CallerIP;
                            chan.CallerID = CallerID;
                            chan.CalleeIP = CalleeIP;
                            chan.CalleeID = CalleeID;
                            chan.InitTime = System.DateTime.Now;
                            chan.UniqueID = UniqueID;
                            chan.AudioFile = AudioFile;
                            chan.CallDir = CallDir;
                            chan.ChanStatus = 1;
                            chan.ModTag = true;
                            MainObj.totalCallCount++;
                        }
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }

            // Runs outside the try and for any VRType, so the extra handler sees every offer, with
            // corrected values whenever correction ran.
            if (MainObj.m_pCallOffered1 != null) {
                MainObj.m_pCallOffered1.Invoke(ChanIndex, CallerIP, CallerID, CalleeIP, CalleeID, CallTime, UniqueID, AudioFile, CallDir);
            }

            return 0;
        }

        /// <summary>
        /// Same correction and push-back as cbCallOffered, then event 2 with both engine
        /// timestamps, and the slot is marked connected with status 2.
        /// </summary>
        public static void cbCallConnected(
            int ChanIndex,
            string CallerIP,
            string CallerID,
            string CalleeIP,
            string CalleeID,
            uint InitTime,
            uint ConnectTime,
            string UniqueID,
            string AudioFile,
            int CallDir)
        {
            try {
                if (MainObj != null && MainObj.VRType == 0) {
                    bool tapiFound, samsungFound;

                    tapiFound = MainObj.CorrectTAPICallInfo(1, ChanIndex,
                        ref CallerIP, 
                        ref CallerID, 
                        ref CalleeIP, 
                        ref CalleeID, 
                        UniqueID,
                        ref CallDir);

                    samsungFound = MainObj.CorrectSamsungCDRCallInfo(0, ChanIndex,
                        ref CallerIP, 
                        ref CallerID, 
                        ref CalleeIP, 
                        ref CalleeID, 
                        UniqueID,
                        ref CallDir);
                        
                    if (tapiFound || samsungFound) {
                        VRAPIEnv.SetChannelType(ChanIndex, 0, CallerID, System.IntPtr.Zero);
                        VRAPIEnv.SetChannelType(ChanIndex, 1, CalleeID, System.IntPtr.Zero);
                        VRAPIEnv.SetChannelType(ChanIndex, 2, CallDir.ToString(), System.IntPtr.Zero);
                    }

                    if (ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                        VR2Event evt = new VR2Event();

                        evt.EventID = 2;
                        evt.ChanID = ChanIndex;
                        evt.Params[0] = CallerIP;
                        evt.Params[1] = CallerID;
                        evt.Params[2] = CalleeIP;
                        evt.Params[3] = CalleeID;
                        evt.Params[4] = InitTime.ToString();
                        evt.Params[5] = ConnectTime.ToString();
                        evt.Params[6] = UniqueID;
                        evt.Params[7] = AudioFile;
                        evt.Params[8] = CallDir.ToString();

                        lock (MainObj) {
                            MainObj.event_queue.Enqueue(evt);

                            VR2Channel chan = MainObj.Channels[ChanIndex];

                            chan.CallerIP = CallerIP;
                            chan.CallerID = CallerID;
                            chan.CalleeIP = CalleeIP;
                            chan.CalleeID = CalleeID;
                            chan.ConnectTime = System.DateTime.Now;

                            // Equal engine init and connect times also reset InitTime to now, so
                            // the slot shows no setup time.
                            if (InitTime == ConnectTime) {
                                chan.InitTime = System.DateTime.Now;
                            }

                            chan.UniqueID = UniqueID;
                            chan.AudioFile = AudioFile;
                            chan.CallDir = CallDir;
                            chan.ChanStatus = 2;
                            chan.CallConnected = true;
                            chan.ModTag = true;
                            MainObj.connCallCount++;
                        }
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
        }

        /// <summary>
        /// Called when a call ends. Correction runs as for the other call events, the audio path is
        /// checked, then event 3 is queued and the slot updated. Unlike cbCallOffered and
        /// cbCallConnected, the event is queued for any VRType.
        /// </summary>
        public static void cbCallIdle(
            int ChanIndex,
            string CallerIP,
            string CallerID,
            string CalleeIP,
            string CalleeID,
            uint InitTime,
            uint ConnectTime,
            uint EndTime,
            string UniqueID,
            string AudioFile,
            int AudioFileNum,
            int Reason,
            int CallDir,
            string DTMFStr,
            int Codec)
        {
            if (MainObj != null && MainObj.VRType == 0) {
                bool tapiFound, samsungFound;

                tapiFound = MainObj.CorrectTAPICallInfo(2, ChanIndex,
                    ref CallerIP,
                    ref CallerID, 
                    ref CalleeIP, 
                    ref CalleeID, 
                    UniqueID,
                    ref CallDir);

                samsungFound = MainObj.CorrectSamsungCDRCallInfo(0, ChanIndex,
                    ref CallerIP,
                    ref CallerID, 
                    ref CalleeIP, 
                    ref CalleeID, 
                    UniqueID,
                    ref CallDir);

                if (tapiFound || samsungFound) {
                    VRAPIEnv.SetChannelType(ChanIndex, 0, CallerID, System.IntPtr.Zero);
                    VRAPIEnv.SetChannelType(ChanIndex, 1, CalleeID, System.IntPtr.Zero);
                    VRAPIEnv.SetChannelType(ChanIndex, 2, CallDir.ToString(), System.IntPtr.Zero);
                }
            }

            string msgStr;

            msgStr = "cbCallIdle ";
            msgStr += "CH:" + ChanIndex.ToString() + " ";
            msgStr += "CallerIP:" + CallerIP + " ";
            msgStr += "CallerID:" + CallerID + " ";
            msgStr += "CalleeIP:" + CalleeIP + " ";
            msgStr += "CalleeID:" + CalleeID + " ";
            msgStr += "UniqueID:" + UniqueID + " ";
            msgStr += "AudioFile:" + AudioFile + " ";

            // 999999 is the reason logged as caller cancel here and stored as CALLER CANCEL by
            // SaveCallDataToDB.
            if (Reason == 999999) {
                msgStr += "Reason: CALLER CANCEL ";
            }
            else {
                msgStr += "Reason:" + Reason.ToString() + " ";
            }

            msgStr += "CallDir:" + CallDir.ToString() + " ";
            msgStr += "DTMFStr:" + DTMFStr + " ";

            VRAPIEnv.Log(4, msgStr);

            // A missing file, or one under 200 bytes which is also deleted, clears the path and
            // count before the event is built, so timerTick sends notices without waiting and
            // queues no conversion.
            if (AudioFile.Length > 0) {
                if (System.IO.File.Exists(AudioFile) == false) {
                    VRAPIEnv.Log(1, AudioFile + " does not exist! Reset the audio filename to empty string!");
                    AudioFile = "";
                    AudioFileNum = 0;
                }
                else {
                    FileInfo fi = new FileInfo(AudioFile);

                    if (fi.Length < 200) {
                        VRAPIEnv.Log(1, AudioFile + " size < 200 bytes! Reset the audio filename to empty string and delete the file!");
                        System.IO.File.Delete(AudioFile);
                        AudioFile = "";
                        AudioFileNum = 0;
                    }
                }
            }

            try {
                if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                    VR2Event evt = new VR2Event();

                    // timerTick reads these back by index: 0 to 3 parties, 4 to 6 times, 7
                    // UniqueID, 8 audio path, 9 file count, 10 reason, 11 direction, 12 DTMF, 13
                    // connected flag, 14 codec.
                    evt.EventID = 3;
                    evt.ChanID = ChanIndex;
                    evt.Params[0] = CallerIP;
                    evt.Params[1] = CallerID;
                    evt.Params[2] = CalleeIP;
                    evt.Params[3] = CalleeID;
                    evt.Params[4] = InitTime.ToString();
                    evt.Params[5] = ConnectTime.ToString();
                    evt.Params[6] = EndTime.ToString();
                    evt.Params[7] = UniqueID;
                    evt.Params[8] = AudioFile;
                    evt.Params[9] = AudioFileNum.ToString();
                    evt.Params[10] = Reason.ToString();
                    evt.Params[11] = CallDir.ToString();
                    evt.Params[12] = DTMFStr;
                    evt.Params[14] = Codec.ToString();

                    lock (MainObj) {
                        VR2Channel chan = MainObj.Channels[ChanIndex];

                        // Filled under the lock because the connected flag lives on the shared
                        // slot, set earlier by cbCallConnected.
                        evt.Params[13] = (chan.CallConnected == true) ? "1" : "0";

                        MainObj.event_queue.Enqueue(evt);

                        chan.CallerIP = CallerIP;
                        chan.CallerID = CallerID;
                        chan.CalleeIP = CalleeIP;
                        chan.CalleeID = CalleeID;
                        chan.EndTime = System.DateTime.Now;
                        chan.UniqueID = UniqueID;
                        chan.AudioFile = AudioFile;
                        chan.AudioFileNum = AudioFileNum;
                        chan.CallDir = CallDir;
                        chan.ChanStatus = 0;
                        chan.DTMFStr = DTMFStr;
                        chan.ModTag = true;

                        // Counter rule: an unconnected 401 or 407 call undoes its offer count;
                        // every other ended call counts in succCallCount, and an unconnected one
                        // also in failedCallCount.
                        if (Reason == 401 || Reason == 407) {
                            if (chan.CallConnected == false) {
                                MainObj.totalCallCount--;
                            }
                            else {
                                MainObj.succCallCount++;
                            }
                        }
                        else {
                            MainObj.succCallCount++;

                            if (chan.CallConnected == false) {
                                MainObj.failedCallCount++;
                            }
                        }
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
        }

        /// <summary>
        /// Queues event 4 with the key just pressed and the digit string so far, and stores the
        /// string on the slot for the status table and call log.
        /// </summary>
        public static void cbCallDTMF(int ChanIndex, string KeyPressed, string DTMFStr)
        {
            try {
                if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                    VR2Event evt = new VR2Event();

                    evt.EventID = 4;
                    evt.ChanID = ChanIndex;
                    evt.Params[0] = KeyPressed;
                    evt.Params[1] = DTMFStr;

                    lock (MainObj) {
                        MainObj.event_queue.Enqueue(evt);
                        VR2Channel chan = MainObj.Channels[ChanIndex];

                        chan.DTMFStr = DTMFStr;
                        chan.ModTag = true;
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
        }

        /// <summary>
        /// Stores the engine's name for a channel; it reaches the call-log and status rows as
        /// ChanName. No event is queued.
        /// </summary>
        public static void cbSetChanName(int ChanIndex, string ChanName)
        {
            try {
                if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                    lock (MainObj) {
                        VR2Channel chan = MainObj.Channels[ChanIndex];

                        chan.ChanName = ChanName;
                        chan.ModTag = true;
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
        }

        /// <summary>
        /// Keeps digits, characters from 'A' through 'z', '-' and '_', dropping everything else
        /// such as spaces, '+', '(' and '.'. Example: +1 (555) 010 gives 1555010.
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            StringBuilder sb = new StringBuilder();

            for (int i=0; i<str.Length; i++) {
                if ((str[i] >= '0' && str[i] <= '9') ||
                    (((str[i] >= 'A') && (str[i] <= 'z')) ||
                    (str[i] == '-') ||
                    (str[i] == '_'))) {
                    sb.Append(str[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splitting on the invalid characters and joining the pieces removes them. Example: a/b
        /// gives ab here, while ReplaceInvalidCharsForFileName below gives a_b.
        /// </summary>
        public static string RemoveInvalidCharsForFileName(string filename)
        {
            return string.Concat(filename.Split(Path.GetInvalidFileNameChars())); 
        }

        public static string ReplaceInvalidCharsForFileName(string filename)
        {
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Builds the recording path for a new call from the AudioFileName template. Caller and
        /// callee become the SIP user part, stripped to file-safe characters, or UnknownCaller and
        /// UnknownCalled when empty. Example: caller_called_datetime.wav with &lt;sip:1001@pbx&gt;
        /// and &lt;sip:2002@pbx&gt; gives root\yyyy\MM\dd\1001_2002_yyyyMMdd-HHmmss.wav, all
        /// lower-cased. Returns an empty string when there is no template or a step throws.
        /// </summary>
        public static string cbGetWavFileName(int ChanIndex, string UniqueID, string CallerID, string CalleeID)
        {
            string s = "";

            VRAPIEnv.Log(4, "cbGetWavFileName CallerID:" + CallerID + " CalleeID:" + CalleeID);

            try {
                if (MainObj != null && MainObj.AudioFileName.Length > 0) {
                    string sYear = DateTime.Now.Year.ToString();
                    string sMonth = DateTime.Now.Month.ToString("D2");
                    string sDay = DateTime.Now.Day.ToString("D2");
                    string sDateTime = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    bool doesExist;

                    CallerID = GetSIPAddressInfo(1, CallerID);
                    if (CallerID.Length == 0)
                    {
                        CallerID = "UnknownCaller";
                    }
                    else
                    {
                        CallerID = RemoveInvalidCharsForFileName(CallerID);
                        CallerID = RemoveSpecialCharacters(CallerID);
                    }

                    CalleeID = GetSIPAddressInfo(1, CalleeID);
                    if (CalleeID.Length == 0)
                    {
                        CalleeID = "UnknownCalled";
                    }
                    else
                    {
                        CalleeID = RemoveInvalidCharsForFileName(CalleeID);
                        CalleeID = RemoveSpecialCharacters(CalleeID);
                    }

                    s = MainObj.AudioFileName;

                    // A new Random per call gives a six-digit value from 100000 to 999998 for
                    // randnum, since the upper bound of Next is exclusive.
                    Random rand = new Random();

                    // Replace is case-sensitive and runs before lower-casing, so tokens in the
                    // template must be written in lower case to be replaced.
                    s = s.Replace("caller", CallerID);
                    s = s.Replace("called", CalleeID);
                    s = s.Replace("datetime", sDateTime);
                    s = s.Replace("randnum", rand.Next(100000, 999999).ToString());

                    doesExist = System.IO.Directory.Exists(MainObj.AudioRootFolder);

                    if (doesExist == false) {
                        System.IO.Directory.CreateDirectory(MainObj.AudioRootFolder);
                    }

                    doesExist = System.IO.Directory.Exists(MainObj.AudioRootFolder + "\\" + sYear);

                    if (doesExist == false) {
                        System.IO.Directory.CreateDirectory(MainObj.AudioRootFolder + "\\" + sYear);
                    }

                    doesExist = System.IO.Directory.Exists(MainObj.AudioRootFolder + "\\" + sYear + "\\" + sMonth);

                    if (doesExist == false) {
                        System.IO.Directory.CreateDirectory(MainObj.AudioRootFolder + "\\" + sYear + "\\" + sMonth);
                    }

                    doesExist = System.IO.Directory.Exists(MainObj.AudioRootFolder + "\\" + sYear + "\\" + sMonth + "\\" + sDay);

                    if (doesExist == false) {
                        System.IO.Directory.CreateDirectory(MainObj.AudioRootFolder + "\\" + sYear + "\\" + sMonth + "\\" + sDay);
                    }

                    s = MainObj.AudioRootFolder + "\\" + sYear + "\\" + sMonth + "\\" + sDay + "\\" + s;

                    // Lower-casing covers the whole path, root folder included, and also turns
                    // UnknownCaller into unknowncaller.
                    s = s.ToLower();

                    // With AudioFormat 1, every .wav in the path becomes .mp3.
                    if (MainObj.AudioFormat == 1 && s.Contains(".wav")) {
                        s = s.Replace(".wav", ".mp3");
                    }

                    VRAPIEnv.Log(4, "Made filename:" + s);
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
                return "";
            }

            return s;
        }

        /// <summary>
        /// SIP details arrive here keyed by infoType. "SIP MESSAGE TEXT", "NEW CALL", "CALL
        /// CONNECTED" and "CALL IDLE" become events 16 to 19. Any other infoType is ignored.
        /// </summary>
        public static void cbCallSIPInfo(
            int ChanIndex,
            string CallerIP,
            string CallerID,
            string CalleeIP,
            string CalleeID,
            string UniqueID,
            string RequestURI,
            string ContactAddr,
            string infoType,
            string infoText,
            string SIPCallID,
            string SIPMsg)
        {
            if (infoType == "SIP MESSAGE TEXT") {
                try {
                    if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                        VR2Event evt = new VR2Event();

                        evt.EventID = 16;
                        evt.ChanID = ChanIndex;
                        evt.Params[0] = CallerIP;
                        evt.Params[1] = CallerID;
                        evt.Params[2] = CalleeIP;
                        evt.Params[3] = CalleeID;
                        evt.Params[4] = UniqueID;
                        evt.Params[5] = SIPMsg;
                        evt.Params[6] = infoText;

                        lock (MainObj) {
                            MainObj.event_queue.Enqueue(evt);
                        }
                    }
                }
                catch (System.Exception e) {
                    VRAPIEnv.Log(1, e.ToString());
                }
            }
            else if (infoType == "NEW CALL") {
                try {
                    if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                        VR2Event evt = new VR2Event();

                        evt.EventID = 17;
                        evt.ChanID = ChanIndex;
                        evt.Params[0] = CallerIP;
                        evt.Params[1] = CallerID;
                        evt.Params[2] = CalleeIP;
                        evt.Params[3] = CalleeID;
                        evt.Params[4] = UniqueID;
                        evt.Params[5] = RequestURI;
                        evt.Params[6] = ContactAddr;
                        evt.Params[7] = infoType;
                        evt.Params[8] = infoText;
                        evt.Params[9] = SIPCallID;
                        evt.Params[10] = SIPMsg;

                        lock (MainObj) {
                            MainObj.event_queue.Enqueue(evt);

                            VR2Channel chan = MainObj.Channels[ChanIndex];

                            chan.CallerIP = CallerIP;
                            chan.CallerID = CallerID;
                            chan.CalleeIP = CalleeIP;
                            chan.CalleeID = CalleeID;
                            chan.UniqueID = UniqueID;
                            // NEW CALL keeps the raw INVITE and the extra header text on the slot;
                            // timerTick copies them into the ended-call record, and
                            // SaveCallDataToDB reads header values from the INVITE.
                            chan.SIPCallID = SIPCallID;
                            chan.OrgSIPInvite = SIPMsg;
                            chan.ExtraSIPHeaders = infoText;
                            chan.ModTag = true;
                        }
                    }
                }
                catch (System.Exception e) {
                    VRAPIEnv.Log(1, e.ToString());
                }
            }
            else if (infoType == "CALL CONNECTED") {
                try {
                    if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                        VR2Event evt = new VR2Event();

                        evt.EventID = 18;
                        evt.ChanID = ChanIndex;
                        evt.Params[0] = CallerIP;
                        evt.Params[1] = CallerID;
                        evt.Params[2] = CalleeIP;
                        evt.Params[3] = CalleeID;
                        evt.Params[4] = UniqueID;
                        evt.Params[5] = RequestURI;
                        evt.Params[6] = ContactAddr;
                        evt.Params[7] = infoType;
                        evt.Params[8] = infoText;
                        evt.Params[9] = SIPCallID;
                        evt.Params[10] = SIPMsg;

                        lock (MainObj) {
                            MainObj.event_queue.Enqueue(evt);

                            VR2Channel chan = MainObj.Channels[ChanIndex];

                            chan.CallerIP = CallerIP;
                            chan.CallerID = CallerID;
                            chan.CalleeIP = CalleeIP;
                            chan.CalleeID = CalleeID;
                            chan.UniqueID = UniqueID;
                            chan.SIPCallID = SIPCallID;
                            // CALL CONNECTED keeps the raw response, from which SaveCallDataToDB
                            // reads the callee User-Agent.
                            chan.OrgSIPResponse = SIPMsg;

                            // infoText is expected to be "callerCodec calleeCodec callerRTP calleeRTP"
                            // separated by any of ';' ',' '|' or space. A non-numeric codec
                            // throws, and the catch below skips the rest of this update, including
                            // ModTag.
                            char[] delimiterChars = { ';', ',', '|', ' ' };

                            // Empty items are kept, so "0, 8 a b" splits into 0, empty, 8, a and
                            // b, and parsing the empty second item throws.
                            string[] words = infoText.Split(delimiterChars);

                            if (words.Length >= 4) {
                                chan.CallerAudioCodec = Convert.ToInt32(words[0]);
                                chan.CalleeAudioCodec = Convert.ToInt32(words[1]);
                                chan.CallerRTPAddr = words[2];
                                chan.CalleeRTPAddr = words[3];
                            }

                            chan.ModTag = true;
                        }
                    }
                }
                catch (System.Exception e) {
                    VRAPIEnv.Log(1, e.ToString());
                }
            }
            else if (infoType == "CALL IDLE") {
                try {
                    if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                        VR2Event evt = new VR2Event();

                        evt.EventID = 19;
                        evt.ChanID = ChanIndex;
                        evt.Params[0] = CallerIP;
                        evt.Params[1] = CallerID;
                        evt.Params[2] = CalleeIP;
                        evt.Params[3] = CalleeID;
                        evt.Params[4] = UniqueID;
                        evt.Params[5] = RequestURI;
                        evt.Params[6] = ContactAddr;
                        evt.Params[7] = infoType;
                        evt.Params[8] = infoText;
                        evt.Params[9] = SIPCallID;
                        evt.Params[10] = SIPMsg;

                        lock (MainObj) {
                            MainObj.event_queue.Enqueue(evt);

                            VR2Channel chan = MainObj.Channels[ChanIndex];

                            chan.CallerIP = CallerIP;
                            chan.CallerID = CallerID;
                            chan.CalleeIP = CalleeIP;
                            chan.CalleeID = CalleeID;
                            chan.UniqueID = UniqueID;
                            chan.SIPCallID = SIPCallID;

                            // Same codec and RTP parse as CALL CONNECTED, without storing the
                            // message text.
                            char[] delimiterChars = { ';', ',', '|', ' ' };

                            string[] words = infoText.Split(delimiterChars);

                            if (words.Length >= 4) {
                                chan.CallerAudioCodec = Convert.ToInt32(words[0]);
                                chan.CalleeAudioCodec = Convert.ToInt32(words[1]);
                                chan.CallerRTPAddr = words[2];
                                chan.CalleeRTPAddr = words[3];
                            }

                            chan.ModTag = true;
                        }
                    }
                }
                catch (System.Exception e) {
                    VRAPIEnv.Log(1, e.ToString());
                }
            }
        }

        /// <summary>
        /// Queues event 5 and refreshes the slot's parties, UniqueID, audio path and direction,
        /// with no correction step.
        /// </summary>
        public static void cbCallInfo(
            int ChanIndex,
            string CallerIP,
            string CallerID,
            string CalleeIP,
            string CalleeID,
            string UniqueID,
            string AudioFile,
            int CallDir)
        {
            try {
                if (MainObj != null && ChanIndex >= 0 && ChanIndex < MainObj.MaxChanNum) {
                    VR2Event evt = new VR2Event();

                    evt.EventID = 5;
                    evt.ChanID = ChanIndex;
                    evt.Params[0] = CallerIP;
                    evt.Params[1] = CallerID;
                    evt.Params[2] = CalleeIP;
                    evt.Params[3] = CalleeID;
                    evt.Params[4] = UniqueID;
                    evt.Params[5] = AudioFile;
                    evt.Params[6] = CallDir.ToString();

                    lock (MainObj) {
                        MainObj.event_queue.Enqueue(evt);

                        VR2Channel chan = MainObj.Channels[ChanIndex];

                        chan.CallerIP = CallerIP;
                        chan.CallerID = CallerID;
                        chan.CalleeIP = CalleeIP;
                        chan.CalleeID = CalleeID;
                        chan.UniqueID = UniqueID;
                        chan.AudioFile = AudioFile;
                        chan.CallDir = CallDir;
                        chan.ModTag = true;
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
        }

        /// <summary>
        /// Queues event 6 for any channel index, with no bounds check, since no slot is touched;
        /// timerTick mails it when error recipients are configured.
        /// </summary>
        public static void cbFatalError(int ErrorLevel,
            int ErrorCode,
            int ChanIndex,
            string ErrorMsg,
            int reserved)
        {
            try {
                if (MainObj != null) {
                    VR2Event evt = new VR2Event();

                    evt.EventID = 6;
                    evt.ChanID = ChanIndex;
                    evt.Params[0] = ErrorLevel.ToString();
                    evt.Params[1] = ErrorCode.ToString();
                    evt.Params[2] = ErrorMsg.ToString();
                    evt.Params[3] = reserved.ToString();

                    lock (MainObj) {
                        MainObj.event_queue.Enqueue(evt);
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
        }

        /// <summary>
        /// Order matters: configuration is read first, InitCapture precedes the other VRAPIEnv
        /// settings, callbacks are registered before StartCapture, and the channel array is built
        /// only after StartCapture because its size comes from GetChannelCount. The status table
        /// reset needs that array, and mainThread starts after the manager exists, so timerTick
        /// always has both.
        /// </summary>
        public void Start(string xmlConfigFile)
        {
            LoadConfigFromXML(xmlConfigFile);

            VRAPIEnv.InitCapture(VRType);
            VRAPIEnv.SetAudioRootFolder(AudioRootFolder);
            VRAPIEnv.SetAudioFileFormat(AudioFormat);
            VRAPIEnv.SetLogFileName(LogFileName);
            VRAPIEnv.SetLogLevel(LogLevel);

            if (VRLicKey.Length > 0) {
                VRAPIEnv.SetLicenseKey(VRLicKey);
            }
            if (VRLicMAC.Length > 0) {
                VRAPIEnv.SetLicenseMAC(VRLicMAC);
            }
			
			VRAPIEnv.SetChannelCount(ChannelCount);
			VRAPIEnv.SetProtocol(VoIPProtocol);

            if (VoIPPort > 0) {
                VRAPIEnv.SetPort(VoIPPort);
            }

            // A dump file takes precedence over the NIC setting. NIC text containing .pcap or .cap
            // is read as a capture file; any other text must parse as an index from 0 to 31, and
            // other values are ignored or, when not numeric, logged.
            if (DumpFileName.Length > 0) {
                VRAPIEnv.SetDumpFile(DumpFileName);
            }
            else if (VoIPNIC.Length > 0) {
                if (VoIPNIC.Contains(".pcap") || VoIPNIC.Contains(".cap")) {
                    VRAPIEnv.SetPCAPFile(VoIPNIC);
                }
                else {
                    try {
                        Int16 nicIndex = Convert.ToInt16(VoIPNIC);

                        if (nicIndex >= 0 && nicIndex < 32) {
                            VRAPIEnv.SetNIC(nicIndex);
                        }
                    }
                    catch (System.Exception e) {
                        VRAPIEnv.Log(1, e.ToString());
                    }
                }
            }

            VRAPIEnv.SetPromiscuousMode(PromiscuousMode);

            if (Filters != null) {
                // Only types 0, 1 and 2 are sent; the count is sent before the items, which go by
                // index.
                if (FilterType == 0 || FilterType == 1 || FilterType == 2) {
                    VRAPIEnv.SetFilterType(FilterType);
                    VRAPIEnv.SetFilterCount(Filters.Length);

                    for (int i = 0; i < Filters.Length; i++) {
                        VRAPIEnv.SetFilterItem(i, Filters[i]);
                    }
                }
            }

            if (Excludes != null) {
                if (ExcludeType == 0 || ExcludeType == 1 || ExcludeType == 2) {
                    VRAPIEnv.SetExcludeType(ExcludeType);
                    VRAPIEnv.SetExcludeCount(Excludes.Length);

                    for (int i = 0; i < Excludes.Length; i++) {
                        VRAPIEnv.SetExcludeItem(i, Excludes[i]);
                    }
                }
            }

            VRAPIEnv.SetCB_Call_Offered(m_pCallOffered);
            VRAPIEnv.SetCB_Call_Connected(m_pCallConnected);
            VRAPIEnv.SetCB_Call_Idle(m_pCallIdle);
            VRAPIEnv.SetCB_Call_DTMF(m_pCallDTMF);
            VRAPIEnv.SetCB_Fatal_Error(m_pFatalError);
            VRAPIEnv.SetCB_Set_ChanName(m_pSetChanName);
            VRAPIEnv.SetCB_Call_Info(m_pCallInfo);
            VRAPIEnv.SetCB_Call_SIP_Info(m_pCallSIPInfo);

            if (AudioFileName.Length > 0) {
                VRAPIEnv.SetCB_GetWAVFileName(m_pGetWavFileName);
            }

            if (KeepRecordMaxDays > 0) {
                VRAPIEnv.SetMaxDays(KeepRecordMaxDays);
            }

            if (FIFOSpaceInMB > 0) {
                VRAPIEnv.SetFIFOSpace(FIFOSpaceInMB);
            }

            if (EnableRTSrv >= 1) {
                VRAPIEnv.EnableRTSrv(EnableRTSrv);
            }

            // Values under 1800 are not sent.
            if (MaxWavSeconds >= 1800) {
                VRAPIEnv.SetMaxWavSeconds(MaxWavSeconds);
            }

            if (VoIPProtocol.ToUpper() == "RTP") {
                if (RTPPBX != null) {
                    VRAPIEnv.SetRTPPBXCount(RTPPBX.Length);

                    for (int i = 0; i < RTPPBX.Length; i++) {
                        VRAPIEnv.SetRTPPBXAddr(i, RTPPBX[i]);
                    }
                }

                if (RTPExten != null) {
                    VRAPIEnv.SetRTPExtenCount(RTPExten.Length);

                    for (int i = 0; i < RTPExten.Length; i++) {
                        VRAPIEnv.SetRTPExten(i, RTPExten[i].Name, RTPExten[i].Number, RTPExten[i].IPAddr);
                    }
                }
            }

            if (IgnorePossibleSameCall == true) {
                VRAPIEnv.SetIgnorePossibleSameCall(1);
            }

            if (Recording == false) {
                VRAPIEnv.SetRecording(0);
            }

            if (RecordCallLegs == true) {
                VRAPIEnv.SetRecordCallLegs(1);
            }

            if (RecordStereo == true) {
                VRAPIEnv.SetRecordStereo(1);
            }

            VRAPIEnv.EnableAddingDateAndTimeInAudio(AddWavDateTime);
            VRAPIEnv.SetAddingDateAndTimeInAudioText(AddWavDateTimeFmt);

            if (CreateXML == false) {
                VRAPIEnv.SetEnableXML(0);
            }

            if (this.UsePacketTime == true) {
                VRAPIEnv.SetUsePacketTime(1);
            }

            if (RecordPauseKey.Length > 0) {
                VRAPIEnv.SetPauseDTMFStr(RecordPauseKey);
            }

            if (SIPHeadersInXML.Length > 0) {
                VRAPIEnv.RecordSIPHeadersInXML(SIPHeadersInXML);
            }

            if (WriteCallPcapFile > 0) {
                VRAPIEnv.EnableSaveCallPcapFile(WriteCallPcapFile);
            }

            if ((SamsungPBXCDRIP.Length > 0) && (SamsungPBXCDRPort > 0)) {
                ss_cdr_work.SamsungPBXIPAddr = SamsungPBXCDRIP;
                ss_cdr_work.SamsungPBXPort = SamsungPBXCDRPort;

                ss_cdr_work.StartProcess();
            }

            if (ExtenPattern.Length > 0) {
                VRAPIEnv.SetExtenPattern(ExtenPattern);
            }

            if (RecordOnlyAfterAnswer == true) {
                VRAPIEnv.SetRecordOnlyAfterAnswer(true);
            }

            if (NoAudioSeconds > 0) {
                VRAPIEnv.SetNoAudioSeconds(NoAudioSeconds);
            }

            LoadAvayaConfigFromXML(xmlConfigFile);

            if (BIBRecordingTrunk.Length > 0) {
                VRAPIEnv.SetCiscoBIBRecordingTrunkName(BIBRecordingTrunk);
            }

            if (BIBIncomingTrunk.Length > 0) {
                VRAPIEnv.SetCiscoBIBIncomingTrunkName(BIBIncomingTrunk);
            }

            if (BIBOutgoingTrunk.Length > 0) {
                VRAPIEnv.SetCiscoBIBOutgoingTrunkName(BIBOutgoingTrunk);
            }

            // Unset slots, which hold -1, and the device types 8 and 20 are not sent here.
            for (int i = 0; i < 10; i++) {
                if (DeviceType[i] >= 0 && DeviceType[i] != 8 && DeviceType[i] != 20) {
                    VRAPIEnv.SetDeviceType(i, DeviceType[i], "", System.IntPtr.Zero);
                }
            }

            VRAPIEnv.StartCapture();

            // The working channel count comes from the engine once capture has started; each slot
            // gets its index and, when set, the pause option.
            MaxChanNum = VRAPIEnv.GetChannelCount();
            Channels = new VR2Channel[MaxChanNum];

            for (int i = 0; i < MaxChanNum; i++) {
                Channels[i] = new VR2Channel();
                Channels[i].ChanIndex = i;

                if (RecordPauseOpt != 0) {
                    VRAPIEnv.SetPauseOption(i, RecordPauseOpt);
                }
            }

            try {
                if (db_set != null) {
                    // The status table is rebuilt only after a successful connection and table
                    // check; any error is logged and start goes on.
                    if (db_set.ConnectDB()) {
                        db_set.TestTables();
                        ResetChannelsTable();
                    }
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }

            StartManager();

            isExiting = false;

            // The timer thread starts after the manager exists, as timerTick forwards events to
            // it.
            mainThread.Start(this);

            if (VRAPIEnv.IsLicensed() != 0) {
                VRAPIEnv.Log(4, "Licensed Software");
            }
            else {
                VRAPIEnv.Log(1, "NOT Licensed Software. ONLY record first 30 seconds of each call!");
            }

            wav_work.StartConvert();

            StartTAPIConnection();
        }

        public void RestartTAPIConnection()
        {
            VRAPIEnv.Log(1, "Will call RestartTAPIConnection!");
        }

        /// <summary>
        /// Opens each TAPI line named in TAPIMonitorLines for monitoring and hooks every line and
        /// call event. A line is taken when its name followed by ';' appears in the list, so each
        /// listed name must end with ';', the last one included. Does nothing when the list is
        /// empty.
        /// </summary>
        public void StartTAPIConnection()
        {
            TAPIIsClosing = 0;

            if (TAPIMonitorLines.Length > 0) {
                TapiApp.SerialNumber = "YOUR-ADDTAPI-SERIAL-NUMBER";
                TapiApp.Initialize("VR2");

                VRAPIEnv.Log(4, "TapiApp.Initialized!");

                TapiApp.TapiError += new TapiErrorEventHandler(OnTapiError);
                TapiApp.LineAdded += new TapiEventHandler(OnLineAdded);
                TapiApp.LineClosed += new TapiEventHandler(OnLineClosed);
                TapiApp.LineRemoved += new TapiEventHandler(OnLineRemoved);
                TapiApp.IncomingCall += new TapiEventHandler(OnIncomingCall);
                TapiApp.OutgoingCall += new TapiEventHandler(OnOutgoingCall);
                TapiApp.CallConnected += new TapiEventHandler(OnCallConnected);
                TapiApp.CallDisconnected += new TapiEventHandler(OnCallDisconnected);
                TapiApp.LineDeviceState += new TapiLineDeviceStateEventHandler(OnLineDeviceState);

                foreach (TapiLine line in TapiApp.Lines) {
                    if (TAPIMonitorLines.Contains(line.Name + ";")) {
                        if (line.IsOpen) {
                            VRAPIEnv.Log(1, "Already monitoring line " + line.Name);
                        }
                        else {
                            try {
                                line.RingsToAnswer = 0; // Don't answer the phone
                                line.Open(true, null);
                                VRAPIEnv.Log(4, "Started monitoring line " + line.Name);
                            }
                            catch (TapiException tapiException) {
                                VRAPIEnv.Log(1, "TapiException! " + tapiException.Message);
                            }
                            catch (System.Exception e) {
                                VRAPIEnv.Log(1, "Exception! " + e.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any non-zero result from the engine counts as licensed.
        /// </summary>
        public bool IsLicensed()
        {
            return (VRAPIEnv.IsLicensed() != 0) ? true : false;
        }

        /// <summary>
        /// Closes every monitored open line and shuts TAPI down. TAPIIsClosing stays 1 throughout,
        /// so the line and error events that closing raises do not trigger RestartTAPIConnection.
        /// Each step catches its own errors, so the flag is always cleared at the end.
        /// </summary>
        public void CloseTAPIConnection()
        {
            TAPIIsClosing = 1;

            foreach (TapiLine line in TapiApp.Lines) {
                if (TAPIMonitorLines.Contains(line.Name + ";")) {
                    try {
                        if (line.IsOpen) {
                            line.Close();
                        }

                        VRAPIEnv.Log(4, "Stopped monitoring line " + line.Name);
                    }
                    catch (TapiException tapiException) {
                        VRAPIEnv.Log(1, "TapiException! " + tapiException.Message);
                    }
                    catch (System.Exception e) {
                        VRAPIEnv.Log(1, "Exception! " + e.Message);
                    }
                }
            }

            try {
                TapiApp.Shutdown();
                VRAPIEnv.Log(4, "TapiApp.Shutdown!");
            }
            catch (TapiException tapiException) {
                VRAPIEnv.Log(1, "TapiException! " + tapiException.Message);
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, "Exception! " + e.Message);
            }

            TAPIIsClosing = 0;
        }

        /// <summary>
        /// Shutdown order: TAPI first, then the worker threads, then mainThread is joined before
        /// the manager is dropped, since timerTick still uses it; the database connection closes
        /// next and the capture engine is stopped and freed last.
        /// </summary>
        public void Stop()
        {
            CloseTAPIConnection();

            isExiting = true;

            wav_work.StopConvert();

            if ( (SamsungPBXCDRIP.Length > 0) && (SamsungPBXCDRPort > 0) ) {
                ss_cdr_work.StopProcess();
            }

            // Waits for the current tick to finish; Run checks isExiting once per pass.
            mainThread.Join();

            StopManager();

            try {
                if (db_set != null) {
                    db_set.DisconnectDB();
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, e.ToString());
            }
 
            VRAPIEnv.StopCapture();
            VRAPIEnv.FreeCapture();
        }

        /// <summary>
        /// Reads a fixed layout by position: characters 0 to 3 year, 5 to 6 month, 8 to 9 day, 11
        /// to 12 hour, 14 to 15 minute, 17 to 18 second; separators are not checked. A field that
        /// is not a number falls back to year 2000, month 1, day 1, and 1 for hour, minute and
        /// second. Text shorter than 19 characters throws IndexOutOfRangeException, and
        /// out-of-range values throw from the DateTime constructor.
        /// </summary>
        public static DateTime GetDotNetDateTime(string s)
        {
            string ss;

            ss = "";
            ss += s[0];
            ss += s[1];
            ss += s[2];
            ss += s[3];
            int year = 2000;

            try {
                year = Convert.ToInt32(ss);
            }
            catch (System.Exception) { }

            ss = "";
            ss += s[5];
            ss += s[6];
            int month = 1;

            try {
                month = Convert.ToInt32(ss);
            }
            catch (System.Exception) { }

            ss = "";
            ss += s[8];
            ss += s[9];
            int day = 1;

            try {
                day = Convert.ToInt32(ss);
            }
            catch (System.Exception) { }

            ss = "";
            ss += s[11];
            ss += s[12];
            int hour = 1;

            try {
                hour = Convert.ToInt32(ss);
            }
            catch (System.Exception) { }

            ss = "";
            ss += s[14];
            ss += s[15];
            int minute = 1;

            try {
                minute = Convert.ToInt32(ss);
            }
            catch (System.Exception) { }

            ss = "";
            ss += s[17];
            ss += s[18];
            int second = 1;

            try {
                second = Convert.ToInt32(ss);
            }
            catch (System.Exception) { }

            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// Sortable date-time text with a literal T and no fraction, placed inside quoted SQL
        /// literals by the statements below.
        /// </summary>
        public static string GetSQLDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside one quoted SQL string; null gives an
        /// empty string. Example: it's becomes it''s.
        /// </summary>
        private static string SqlEscape(string s)
        {
            return (s == null) ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// Deletes call-log rows whose TimeEnd is more than KeepRecordMaxDays before now.
        /// Reconnects when the connection is down; a failed delete disconnects, so the next
        /// database step reconnects, and returns false. Returns true when cleanup is off.
        /// </summary>
        public bool CleanUpDB()
        {
            if (KeepRecordMaxDays > 0 && db_set != null) {
                DateTime dt = DateTime.Now;

                // Example: with 30 days, a row that ended 31 days ago is deleted and one that
                // ended 29 days ago is kept.
                dt = dt.AddDays(-KeepRecordMaxDays);

                if (!db_set.IsDBConnected()) {
                    if (!db_set.ConnectDB()) return false;
                }

                string sSql = "DELETE FROM " + db_set.CallLogTableName + " WHERE TimeEnd < '" + GetSQLDateTime(dt) + "'";
                
                try {
                    SqlCommand cmd = new SqlCommand(sSql, db_set.myConn);
                    cmd.CommandTimeout = 5;  // Docs say this is in seconds
                    int numUpdated = cmd.ExecuteNonQuery();

                    if (numUpdated > 0) {
                        VRAPIEnv.Log(4, "Deleted " + numUpdated.ToString() + " rows in TABLE: " + db_set.CallLogTableName);
                    }
                }
                catch (System.Exception ex) {
                    VRAPIEnv.Log(1, "SQL:" + sSql);
                    VRAPIEnv.Log(1, ex.ToString());
                    db_set.DisconnectDB();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cuts everything from the last ':'. Example: host:5060 gives host. Text with no colon, or
        /// whose last colon is its first character, comes back unchanged.
        /// </summary>
        public string RemoveIPPort(string s)
        {
            string ss = s;

            if (s.Contains(":")) {
                int i = s.LastIndexOf(":");

                if (i != 0) {
                    ss = s.Substring(0, i);
                }
            }

            return ss;
        }

        /// <summary>
        /// Returns the display text before the last &lt;sip:, trimmed of spaces and double quotes.
        /// Example: "Desk" &lt;sip:1001@pbx&gt; gives Desk. With no &lt;sip:, or &lt;sip: at the
        /// start, it returns an empty string.
        /// </summary>
        public string GetAddrName(string s)
        {
            string ss = "";
            char[] trimChars = { '"', ' ' };

            if (s.Contains("<sip:")) {
                int i = s.LastIndexOf("<sip:");

                if (i != 0) {
                    ss = s.Substring(0, i);
                    ss = ss.Trim();
                    ss = ss.TrimEnd(trimChars);
                    ss = ss.TrimStart(trimChars);
                }
            }

            return ss;
        }

        /// <summary>
        /// Splits a SIP address by part: 0 display name, 1 user part, 2 host, 3 port; any other
        /// part gives an empty string. Example for "Desk" &lt;sip:1001@pbx:5060;transport=udp&gt;:
        /// part 0 gives the raw text before &lt;, quotes and trailing space kept; part 1 gives
        /// 1001; part 2 gives pbx; part 3 gives 5060.
        /// </summary>
        public static string GetSIPAddressInfo(int part, string sipAddr)
        {
            if (sipAddr == null) return "";
            if (sipAddr.Length == 0) return "";

            if (sipAddr.IndexOf("<sip:") == -1) {
                // A sip: URI without angle brackets is wrapped first, so sip:1001@pbx is read as
                // <sip:1001@pbx>.
                if (sipAddr.IndexOf("sip:") >= 0) {
                    int index = sipAddr.IndexOf("sip:");

                    if (index == 0) {
                        sipAddr = "<" + sipAddr + ">";
                    }
                    else {
                        // Text before an unbracketed sip: stays outside the brackets and is read
                        // as the display name.
                        sipAddr = sipAddr.Substring(0, index) + "<" + sipAddr.Substring(index) + ">";
                    }
                }
            }

            int index1, index2;

            index1 = 0;
            index2 = 0;

            if (part == 0) { // DisplayName
                index1 = sipAddr.IndexOf("<sip:");

                if (index1 == -1 || index1 == 0) return "";
                return sipAddr.Substring(0, index1);
            }
            // No '@' after <sip: gives an empty string, so sip:1001 with no host has no user part.
            if (part == 1) { // URI user part
                index1 = sipAddr.IndexOf("<sip:");

                if (index1 == -1) return "";
                index1 += 5;

                index2 = sipAddr.IndexOf('@', index1);

                if (index2 == -1) return "";

                return sipAddr.Substring(index1, index2 - index1);
            }
            // Without '@' the host starts right after <sip:, so <sip:pbx:5060> gives pbx for part
            // 2 and 5060 for part 3.
            if (part == 2) { // Host
                index1 = sipAddr.IndexOf('@');

                if (index1 == -1) {
                    index1 = sipAddr.IndexOf("<sip:");

                    if (index1 == -1) return "";

                    index1 += 5;
                }
                else {
                    index1++;
                }

                index2 = sipAddr.IndexOf('>', index1);

                string s;

                if (index2 == -1) {
                    s = sipAddr.Substring(index1);
                }
                else {
                    s = sipAddr.Substring(index1, index2 - index1);
                }

                index1 = s.IndexOf(';');

                if (index1 != -1) {
                    s = s.Substring(0, index1);
                }

                index1 = s.IndexOf(':');

                if (index1 != -1) {
                    s = s.Substring(0, index1);
                }

                return s;
            }
            if (part == 3) { // Port
                index1 = sipAddr.IndexOf('@');

                if (index1 == -1) {
                    index1 = sipAddr.IndexOf("<sip:");

                    if (index1 == -1) return "";

                    index1 += 5;
                }
                else {
                    index1++;
                }

                index2 = sipAddr.IndexOf('>', index1);

                string s;

                if (index2 == -1) {
                    s = sipAddr.Substring(index1);
                }
                else {
                    s = sipAddr.Substring(index1, index2 - index1);
                }

                index1 = s.IndexOf(';');

                if (index1 != -1) {
                    s = s.Substring(0, index1);
                }

                index1 = s.IndexOf(':');

                // A host part with no colon has no port, returned as an empty string.
                if (index1 == -1) {
                    s = "";
                }
                else {
                    s = s.Substring(index1 + 1);
                }

                return s;
            }

            return "";
        }

        /// <summary>
        /// Returns the RepID of the first entry whose OrgID equals s exactly; otherwise s
        /// unchanged. Example with 100,Reception: 100 gives Reception, while 1001 stays 1001.
        /// </summary>
        public string DoIDMapping(string s)
        {
            if (idMaps != null) {
                if (idMaps.Length > 0) {
                    for (int i = 0; i < idMaps.Length; i++) {
                        if (idMaps[i].OrgID == s) {
                            return idMaps[i].RepID;
                        }
                    }
                }
            }

            return s;
        }

        public string GetIDFromSIPAddr(string s)
        {
            string ss = "";

            try {
                if (s.Contains("sip:")) {
                    string userPart = GetSIPAddressInfo(1, s); // if it is a sip uri, take out the username
                    char[] trimChars = { '-', ' ', '\'', '"' };

                    userPart = userPart.Trim(trimChars);
                    userPart = userPart.Replace('\'', ' ');
                    userPart = DoIDMapping(userPart.Trim());
                    ss = userPart;
                }
                else {
                    ss = DoIDMapping(s);
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, "Get UserName Error From String: " + s);
                VRAPIEnv.Log(1, e.ToString());
                ss = s;
            }

            if (ss.Length > 80) {
                ss = ss.Substring(0, 80);
            }

            return ss;
        }

        /// <summary>
        /// Same steps as GetIDFromSIPAddr applied to the display name. Example: "Desk"
        /// &lt;sip:1001@pbx&gt; gives Desk; a bare sip: URI has no display name and gives an empty
        /// string.
        /// </summary>
        public string GetDisplayNameFromSIPAddr(string s)
        {
            string ss = "";

            try {
                if (s.Contains("sip:")) {
                    string displayName = GetSIPAddressInfo(0, s); // if it is a sip uri, take out the display name
                    char[] trimChars = { '-', ' ', '\'', '"' };

                    displayName = displayName.Trim(trimChars);
                    displayName = displayName.Replace('\'', ' ');
                    displayName = DoIDMapping(displayName.Trim());
                    ss = displayName;
                }
                else {
                    ss = DoIDMapping(s);
                }
            }
            catch (System.Exception e) {
                VRAPIEnv.Log(1, "Get ID Error From String: " + s);
                VRAPIEnv.Log(1, e.ToString());
                ss = s;
            }

            if (ss.Length > 80) {
                ss = ss.Substring(0, 80);
            }

            return ss;
        }

        /// <summary>
        /// Writes one ended call to the call-log table, keyed by UniqueID. An existing row gets its
        /// core columns updated; otherwise a row is inserted and four follow-up updates fill the
        /// SIP header, codec and RTP columns, which are written only on insert. Any failure is
        /// logged, the connection dropped so the next call reconnects, and false returned; a failed
        /// follow-up leaves the new row with only its core columns.
        /// </summary>
        public bool SaveCallDataToDB(VR2Channel call)
        {
            if (db_set == null) {
                VRAPIEnv.Log(3, "SaveCallDataToDB db_set is null!");
                return false;
            }

            if (!db_set.IsDBConnected()) {
                if (!db_set.ConnectDB()) {
                    VRAPIEnv.Log(3, "SaveCallDataToDB connect to DB failed!");
                    return false;
                }
            }

            SqlCommand cmd = null;
            string sSql;

            // The select only tests whether a row already exists for this UniqueID.
            sSql = "SELECT * FROM " + db_set.CallLogTableName + " where UniqueID = '" + SqlEscape(call.UniqueID) + "'";

            string PAssertedIdentity = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "P-Asserted-Identity:");
            string PChargingVector = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "P-Charging-Vector:");
            string RemotePartyID = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "Remote-Party-ID:");
            string SIPReason = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "Reason:");
            string SIPDate = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "Date:");
            string CallerSIPUserAgent = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "User-Agent:");
            string CalledSIPUserAgent = VR2Channel.GetSIPHeaderValue(call.OrgSIPResponse, "User-Agent:");
            string AcceptLanguage = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "Accept-Language:");
            string XCaller = VR2Channel.GetSIPHeaderValue(call.OrgSIPInvite, "x-caller=");
            string LastSIPResponseCode = call.Reason.ToString();

            // 999999 is stored as the text CALLER CANCEL; any other reason as its number.
            if (call.Reason == 999999) {
                LastSIPResponseCode = "CALLER CANCEL";
            }

            int CallerAudioCodec = call.CallerAudioCodec;
            int CalleeAudioCodec = call.CalleeAudioCodec;
            string CallerRTPAddr = call.CallerRTPAddr;
            string CalleeRTPAddr = call.CalleeRTPAddr;

            try {
                cmd = new SqlCommand(sSql, db_set.myConn);
                cmd.CommandTimeout = 3;  // Docs say this is in seconds

                SqlDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows) {
                    // The reader is closed before the same command and connection run the next
                    // statement, since a SqlConnection allows only one open reader unless multiple
                    // active result sets are enabled.
                    reader.Close();

                    // we need to update the DB record
                    VRAPIEnv.Log(4, "Updating DB record");
                    sSql = "UPDATE " + db_set.CallLogTableName + " SET ";
                    // ChanID in the call log is 1-based, while the channel status table uses the
                    // 0-based index.
                    sSql += "ChanID=" + (call.ChanIndex + 1).ToString() + ", ";

                    if (call.CallConnected == true) {
                        sSql += "Succeed=1, ";
                    }
                    else {
                        sSql += "Succeed=0, ";
                    }

                    sSql += "CallerIP='" + SqlEscape(call.CallerIP) + "', ";
                    sSql += "CallerID='" + SqlEscape(GetIDFromSIPAddr(call.CallerID)) + "', ";
                    sSql += "CallerName='', ";
                    sSql += "CalleeIP='" + SqlEscape(call.CalleeIP) + "', ";
                    sSql += "CalleeID='" + SqlEscape(GetIDFromSIPAddr(call.CalleeID)) + "', ";
                    sSql += "CalleeName='', ";
                    sSql += "TimeInit='" + GetSQLDateTime(call.InitTime) + "', ";

                    if (call.CallConnected == true) {
                        sSql += "TimeBegin='" + GetSQLDateTime(call.ConnectTime) + "', ";
                    }
                    else {
                        sSql += "TimeBegin=NULL, ";
                    }

                    sSql += "TimeEnd='" + GetSQLDateTime(call.EndTime) + "', ";

                    if (call.CallConnected == true) {
                        // Convert.ToInt32 rounds to the nearest second with ties to even: 12.5 s
                        // stores 12 and 13.5 s stores 14.
                        TimeSpan span = call.EndTime - call.ConnectTime;
                        Int32 duration = Convert.ToInt32(span.TotalSeconds);

                        sSql += "Duration=" + duration.ToString() + ", ";
                    }
                    else {
                        sSql += "Duration=0, ";
                    }

                    if (call.AudioFile.Length > 0) {
                        if (System.IO.File.Exists(call.AudioFile) == false) {
                            VRAPIEnv.Log(4, call.AudioFile + " doesn't exist!");
                        }
                    }

                    if (call.CallConnected == true) {
                        sSql += "RecordPath='" + SqlEscape(call.AudioFile) + "', ";
                        sSql += "RecordFileNum=" + call.AudioFileNum.ToString() + ", ";
                    }
                    else {
                        sSql += "RecordPath='" + SqlEscape(call.AudioFile) + "', ";
                        sSql += "RecordFileNum=" + call.AudioFileNum.ToString() + ", ";
                    }

                    // A negative direction is clamped to 0 on the call object itself, before it is
                    // written.
                    if (call.CallDir < 0) call.CallDir = 0;

                    sSql += "DIR=" + call.CallDir.ToString() + ", ";
                    sSql += "DTMF='" + SqlEscape(call.DTMFStr) + "', ";
                    sSql += "VRType=" + this.VRType.ToString() + ", ";
                    sSql += "ChanName='" + SqlEscape(call.ChanName) + "' ";
                    sSql += " WHERE UniqueID = '" + SqlEscape(call.UniqueID) + "'";

                    cmd.CommandText = sSql;
                    cmd.ExecuteNonQuery();
                }
                else {
                    reader.Close();

                    // we need to insert a new DB record
                    VRAPIEnv.Log(4, "Inserting DB record");

                    sSql = "INSERT INTO " + db_set.CallLogTableName + "(";
                    sSql += "ChanID, ";
                    sSql += "Succeed, ";
                    sSql += "CallerIP, ";
                    sSql += "CallerID, ";
                    sSql += "CallerName, ";
                    sSql += "CalleeIP, ";
                    sSql += "CalleeID, ";
                    sSql += "CalleeName, ";
                    sSql += "TimeInit, ";
                    sSql += "TimeBegin, ";
                    sSql += "TimeEnd, ";
                    sSql += "Duration, ";
                    sSql += "UniqueID, ";
                    sSql += "RecordPath, ";
                    sSql += "RecordFileNum, ";
                    sSql += "DIR, ";
                    sSql += "DTMF, ";
                    sSql += "VRType, ";
                    sSql += "ChanName) ";
                    sSql += "VALUES(";
                    sSql += (call.ChanIndex + 1).ToString() + ", ";

                    if (call.CallConnected == true) {
                        sSql += "1, ";
                    }
                    else {
                        sSql += "0, ";
                    }

                    sSql += "'" + SqlEscape(call.CallerIP) + "', ";
                    // IDs, display names and the audio path go in as parameters; the remaining
                    // text values are inlined through SqlEscape.
                    sSql += "@Caller, ";
                    sSql += "@CallerName, ";
                    sSql += "'" + SqlEscape(call.CalleeIP) + "', ";
                    sSql += "@Callee, ";
                    sSql += "@CalleeName, ";
                    sSql += "'" + GetSQLDateTime(call.InitTime) + "', ";

                    if (call.CallConnected == true) {
                        sSql += "'" + GetSQLDateTime(call.ConnectTime) + "', ";
                    }
                    else {
                        sSql += "NULL, ";
                    }

                    sSql += "'" + GetSQLDateTime(call.EndTime) + "', ";

                    if (call.CallConnected == true) {
                        TimeSpan span = call.EndTime - call.ConnectTime;

                        Int32 duration = Convert.ToInt32(span.TotalSeconds);

                        sSql += duration.ToString() + ", ";
                    }
                    else {
                        sSql += "0, ";
                    }

                    sSql += "'" + SqlEscape(call.UniqueID) + "', ";

                    if (call.AudioFile.Length > 0) {
                        if (System.IO.File.Exists(call.AudioFile) == false) {
                            VRAPIEnv.Log(4, call.AudioFile + " doesn't exist!");
                        }
                    }

                    if (call.CallConnected == true) {
                        sSql += "@AudioFN, ";
                        sSql += call.AudioFileNum.ToString() + ", ";
                    }
                    else {
                        sSql += "@AudioFN, ";
                        sSql += call.AudioFileNum.ToString() + ", ";
                    }

                    if (call.CallDir < 0) call.CallDir = 0;

                    sSql += call.CallDir.ToString() + ", ";
                    sSql += "'" + SqlEscape(call.DTMFStr) + "', ";
                    sSql += this.VRType.ToString() + ", ";
                    sSql += "'" + SqlEscape(call.ChanName) + "')";

                    cmd.CommandTimeout = 3;  // Docs say this is in seconds
                    cmd.CommandText = sSql;
                    cmd.Parameters.AddWithValue("@Caller", GetIDFromSIPAddr(call.CallerID));
                    cmd.Parameters.AddWithValue("@CallerName", GetDisplayNameFromSIPAddr(call.CallerID));
                    cmd.Parameters.AddWithValue("@Callee", GetIDFromSIPAddr(call.CalleeID));
                    cmd.Parameters.AddWithValue("@CalleeName", GetDisplayNameFromSIPAddr(call.CalleeID));
                    cmd.Parameters.AddWithValue("@AudioFN", call.AudioFile);

                    cmd.ExecuteNonQuery();

                    // The same command is reused and its Parameters are never cleared, so each
                    // later update also carries every earlier parameter; each name is added once,
                    // so no name repeats.
                    try {
                        sSql = "UPDATE " + db_set.CallLogTableName + " SET " +
                            "PAssertedIdentity=@PAssertedIdentity, " +
                            "PChargingVector=@PChargingVector, " +
                            "RemotePartyID=@RemotePartyID " +
                            "WHERE UniqueID='" + SqlEscape(call.UniqueID) + "'";

                        cmd.CommandTimeout = 3;  // Docs say this is in seconds
                        cmd.CommandText = sSql;
                        cmd.Parameters.AddWithValue("@PAssertedIdentity", PAssertedIdentity);
                        cmd.Parameters.AddWithValue("@PChargingVector", PChargingVector);
                        cmd.Parameters.AddWithValue("@RemotePartyID", RemotePartyID);
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception ex) {
                        VRAPIEnv.Log(1, "SQL:" + sSql);
                        VRAPIEnv.Log(1, ex.ToString());
                        db_set.DisconnectDB();
                        return false;
                    }

                    try {
                        sSql = "UPDATE " + db_set.CallLogTableName + " SET " +
                            "SIPReason=@SIPReason, " +
                            "SIPDate=@SIPDate, " +
                            "CallerSIPUserAgent=@CallerSIPUserAgent, " +
                            "CalledSIPUserAgent=@CalledSIPUserAgent, " +
                            "SIPCallID=@SIPCallID " + 
                            " WHERE UniqueID='" + SqlEscape(call.UniqueID) + "'";

                        cmd.CommandTimeout = 3;  // Docs say this is in seconds
                        cmd.CommandText = sSql;
                        cmd.Parameters.AddWithValue("@SIPReason", SIPReason);
                        cmd.Parameters.AddWithValue("@SIPDate", SIPDate);
                        cmd.Parameters.AddWithValue("@CallerSIPUserAgent", CallerSIPUserAgent);
                        cmd.Parameters.AddWithValue("@CalledSIPUserAgent", CalledSIPUserAgent);
                        cmd.Parameters.AddWithValue("@SIPCallID", call.SIPCallID);
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception ex) {
                        VRAPIEnv.Log(1, "SQL:" + sSql);
                        VRAPIEnv.Log(1, ex.ToString());
                        db_set.DisconnectDB();
                        return false;
                    }

                    try {
                        sSql = "UPDATE " + db_set.CallLogTableName + " SET " +
                            "AcceptLanguage=@AcceptLanguage, " +
                            "XCaller=@XCaller, " +
                            "LastSIPResponseCode=@LastSIPResponseCode " +
                            "WHERE UniqueID='" + SqlEscape(call.UniqueID) + "'";

                        cmd.CommandTimeout = 3;  // Docs say this is in seconds
                        cmd.CommandText = sSql;
                        cmd.Parameters.AddWithValue("@AcceptLanguage", AcceptLanguage);
                        cmd.Parameters.AddWithValue("@XCaller", XCaller);
                        cmd.Parameters.AddWithValue("@LastSIPResponseCode", LastSIPResponseCode);
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception ex) {
                        VRAPIEnv.Log(1, "SQL:" + sSql);
                        VRAPIEnv.Log(1, ex.ToString());
                        db_set.DisconnectDB();
                        return false;
                    }

                    try {
                        sSql = "UPDATE " + db_set.CallLogTableName + " SET " +
                            "CallerAudioCodec=@CallerAudioCodec, " +
                            "CalledAudioCodec=@CalledAudioCodec, " +
                            "CallerRTPAddr=@CallerRTPAddr, " +
                            "CalledRTPAddr=@CalledRTPAddr " +
                            "WHERE UniqueID='" + SqlEscape(call.UniqueID) + "'";

                        cmd.CommandTimeout = 3;  // Docs say this is in seconds
                        cmd.CommandText = sSql;
                        cmd.Parameters.AddWithValue("@CallerAudioCodec", CallerAudioCodec);
                        cmd.Parameters.AddWithValue("@CalledAudioCodec", CalleeAudioCodec);
                        cmd.Parameters.AddWithValue("@CallerRTPAddr", CallerRTPAddr);
                        cmd.Parameters.AddWithValue("@CalledRTPAddr", CalleeRTPAddr);
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception ex) {
                        VRAPIEnv.Log(1, "SQL:" + sSql);
                        VRAPIEnv.Log(1, ex.ToString());
                        db_set.DisconnectDB();
                        return false;
                    }
                }
            }
            catch (System.Exception ex) {
                VRAPIEnv.Log(1, "SQL:" + sSql);
                VRAPIEnv.Log(1, ex.ToString());
                db_set.DisconnectDB();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one UPDATE for the status row whose ChanID equals the 0-based channel index,
        /// ending in ';' so Every2SecondsProcess can join several into one batch. Clears ModTag as
        /// a side effect, so the channel is not sent again until a callback marks it. All three
        /// times are written even for calls that never connected.
        /// </summary>
        public string UpdateChannelToDB(VR2Channel chan)
        {
            string sSql;

            sSql = "Update " + db_set.ChannelStatusTableName + " SET ";
            sSql += "CallerIP='" + SqlEscape(chan.CallerIP) + "', ";
            sSql += "CallerID='" + SqlEscape(GetIDFromSIPAddr(chan.CallerID)) + "', ";
            sSql += "CalleeIP='" + SqlEscape(chan.CalleeIP) + "', ";
            sSql += "CalleeID='" + SqlEscape(GetIDFromSIPAddr(chan.CalleeID)) + "', ";
            sSql += "TimeInit='" + GetSQLDateTime(chan.InitTime) + "', ";
            sSql += "TimeBegin='" + GetSQLDateTime(chan.ConnectTime) + "', ";
            sSql += "TimeEnd='" + GetSQLDateTime(chan.EndTime) + "', ";
            sSql += "UniqueID='" + SqlEscape(chan.UniqueID) + "', ";
            sSql += "RecordPath='" + SqlEscape(chan.AudioFile) + "', ";

            if (chan.CallDir < 0) chan.CallDir = 0;

            sSql += "DIR=" + chan.CallDir.ToString() + ", ";

            if (chan.CallConnected == true) {
                sSql += "CallConnected=1, ";
            }
            else {
                sSql += "CallConnected=0, ";
            }

            sSql += "ChanStatus=" + chan.ChanStatus.ToString() + ", ";
            sSql += "ChanName='" + SqlEscape(chan.ChanName) + "' ";
            sSql += " WHERE ChanID=" + chan.ChanIndex.ToString();

            sSql += ";";

            chan.ModTag = false;

            return sSql;
        }

        /// <summary>
        /// Empties the status table and inserts one row per channel with ChanID 0 to MaxChanNum
        /// minus 1, matching the WHERE used by UpdateChannelToDB. Stops at the first failed insert
        /// and returns false, and does nothing unless status updates are enabled.
        /// </summary>
        public bool ResetChannelsTable()
        {
            if (db_set == null || updateChanStatusToDB == false) return false;

            if (!db_set.IsDBConnected()) {
                if (!db_set.ConnectDB()) return false;
            }

            try {
                SqlCommand cmdDel = db_set.myConn.CreateCommand();
                cmdDel.CommandTimeout = 3;
                cmdDel.CommandText = "DELETE FROM " + db_set.ChannelStatusTableName;
                cmdDel.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                VRAPIEnv.Log(1, "SQL: DELETE FROM " + db_set.ChannelStatusTableName);
                VRAPIEnv.Log(1, ex.ToString());
                return false;
            }

            string sSql = "";

            for (int i = 0; i < MaxChanNum; i++) {
                VR2Channel chan = Channels[i];

                sSql = "INSERT INTO " + db_set.ChannelStatusTableName + "(";
                sSql += "ChanID, ";
                sSql += "CallerIP, ";
                sSql += "CallerID, ";
                sSql += "CalleeIP, ";
                sSql += "CalleeID, ";
                sSql += "TimeInit, ";
                sSql += "TimeBegin, ";
                sSql += "TimeEnd, ";
                sSql += "UniqueID, ";
                sSql += "RecordPath, ";
                sSql += "DIR, ";
                sSql += "CallConnected, ";
                sSql += "ChanStatus, ";
                sSql += "ChanName) ";
                sSql += "VALUES(";
                sSql += i.ToString() + ", ";
                sSql += "'" + SqlEscape(chan.CallerIP) + "', ";
                sSql += "'" + SqlEscape(GetIDFromSIPAddr(chan.CallerID)) + "', ";
                sSql += "'" + SqlEscape(chan.CalleeIP) + "', ";
                sSql += "'" + SqlEscape(GetIDFromSIPAddr(chan.CalleeID)) + "', ";
                sSql += "'" + GetSQLDateTime(chan.InitTime) + "', ";
                sSql += "'" + GetSQLDateTime(chan.ConnectTime) + "', ";
                sSql += "'" + GetSQLDateTime(chan.EndTime) + "', ";
                sSql += "'" + SqlEscape(chan.UniqueID) + "', ";
                sSql += "'" + SqlEscape(chan.AudioFile) + "', ";

                if (chan.CallDir < 0) chan.CallDir = 0;

                sSql += chan.CallDir.ToString() + ", ";

                if (chan.CallConnected == true) {
                    sSql += "1, ";
                }
                else {
                    sSql += "0, ";
                }

                sSql += chan.ChanStatus.ToString() + ", ";
                sSql += "'" + SqlEscape(chan.ChanName) + "')";

                try {
                    SqlCommand cmd = db_set.myConn.CreateCommand();
                    cmd.CommandTimeout = 3;
                    cmd.CommandText = sSql;
                    cmd.ExecuteNonQuery();
                }
                catch (System.Exception ex) {
                    VRAPIEnv.Log(1, "SQL:" + sSql);
                    VRAPIEnv.Log(1, ex.ToString());
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes every TapiCalls entry at level 4 under the list lock; the event handlers call it
        /// after their own lock block ends.
        /// </summary>
        private void LogTapiCalls()
        {
            lock (TapiCalls) {
                foreach (TAPICDR cdr in TapiCalls) {
                    string logStr;

                    logStr  = "guid:" + cdr.CallGuid + " ";
                    logStr += "UniqueID:" + cdr.UniqueID + " ";
                    logStr += "CallerID:" + cdr.CallerID + " ";
                    logStr += "CallerIDName:" + cdr.CallerIDName + " ";
                    logStr += "CalledID:" + cdr.CalledID + " ";
                    logStr += "CalledIDName:" + cdr.CalledIDName + " ";
                    logStr += "CallDone:" + cdr.CallDone + " ";
                    logStr += "CallStartTime:" + cdr.CallStartTime + " ";
                    logStr += "CallConnectedTime:" + cdr.CallConnectedTime + " ";
                    logStr += "CallEndTime:" + cdr.CallEndTime + " ";
                    logStr += "CallConnected:" + cdr.CallConnected + " ";
                    
                    VRAPIEnv.Log(4, logStr);
                }
            }
        }

        #region TapiApp delegates
        /// <summary>
        /// Adds an inbound CDR for a TAPI incoming call unless one already exists: same call Guid,
        /// or an unfinished inbound entry from the same caller on the same line started under 2
        /// seconds ago. The line name is stored as the called ID, and start, connect and end times
        /// all begin at now, which the 12-hour purge relies on.
        /// </summary>
        private void OnIncomingCall(object sender, TapiEventArgs args)
        {
            string msg = string.Format(
                "Incoming call from CallerIDName {0} CallerID {1} on line '{2}'.  CalledIDName {3}, CalledID {4}, Guid {5}",
                args.Call.CallerIDName, args.Call.CallerID, args.Line.Name,
                args.Call.CalledIDName, args.Call.CalledID, args.Call.Guid.ToString());

            VRAPIEnv.Log(4, msg);

            lock (TapiCalls) {
                bool found = false;

                foreach (TAPICDR cdr in TapiCalls) {
                    if (cdr.CallGuid.Length > 0) {
                        if (cdr.CallGuid == args.Call.Guid.ToString()) {
                            found = true;
                            break;
                        }
                    }

                    if ((DateTime.Now - cdr.CallStartTime).TotalSeconds < 2 &&
                        cdr.CallerID == args.Call.CallerID &&
                        cdr.CalledID == args.Line.Name && 
                        cdr.CallDone == false && 
                        cdr.CallDir == 0) {
                        found = true;
                        break;
                    }
                }

                if (found == false) {
                    TAPICDR cdr = new TAPICDR();

                    cdr.CallerIDName = args.Call.CallerIDName;
                    cdr.CallerID = args.Call.CallerID;
                    cdr.CalledIDName = args.Call.CalledIDName;
                    cdr.CalledID = args.Line.Name;
                    cdr.CallStartTime = cdr.CallConnectedTime = cdr.CallEndTime = DateTime.Now;
                    cdr.CallDir = 0;
                    cdr.CallDone = false;
                    cdr.CallGuid = args.Call.Guid.ToString();
                    TapiCalls.Add(cdr);
                    VRAPIEnv.Log(4, "Added TAPI call into CDR list");
                }
                else {
                    VRAPIEnv.Log(4, "TAPI call is already in CDR list");
                }
            }

            LogTapiCalls();
        }

        /// <summary>
        /// Adds a CDR for a TAPI outgoing call, deduplicated like OnIncomingCall. If an inbound
        /// entry from the same caller ended within the last second, the call is stored as inbound
        /// with Reversed set; otherwise it is outbound with the line name as caller and the TAPI
        /// call's CallerID as the called ID.
        /// </summary>
        private void OnOutgoingCall(object sender, TapiEventArgs args)
        {
            string msg = string.Format(
                "Outgoing call to CalledID {0} on line '{1}'. CalledIDName {2}, CallerID {3}, CallerIDName {4}, Guid {5}",
                args.Call.CalledID, args.Line.Name, args.Call.CalledIDName, args.Call.CallerID, args.Call.CallerIDName, args.Call.Guid.ToString());

            VRAPIEnv.Log(4, msg);

            lock (TapiCalls) {
                bool found = false;

                foreach (TAPICDR cdr in TapiCalls) {
                    if (cdr.CallGuid.Length > 0) {
                        if (cdr.CallGuid == args.Call.Guid.ToString()) {
                            found = true;
                            break;
                        }
                    }

                    if ((DateTime.Now - cdr.CallStartTime).TotalSeconds < 2 &&
                        cdr.CallerID == args.Line.Name &&
                        cdr.CalledID == args.Call.CalledID &&
                        cdr.CallDone == false &&
                        cdr.CallDir == 1) {
                        found = true;
                        break;
                    }
                }

                if (found == false) {
                    TAPICDR cdr = new TAPICDR();
                    bool foundJustEndedInbound = false;

                    // The scan does not stop at the first hit; any matching ended inbound entry
                    // sets the flag.
                    foreach (TAPICDR tc in TapiCalls) {
                        TimeSpan span = DateTime.Now - tc.CallEndTime;

                        if (tc.CallDone && tc.CallerID == args.Call.CallerID &&
                            span.TotalSeconds <= 1 && tc.CallDir == 0) {
                            foundJustEndedInbound = true;
                        }
                    }

                    if (foundJustEndedInbound) {
                        cdr.CallerIDName = args.Call.CallerIDName;
                        cdr.CallerID = args.Call.CallerID;
                        cdr.CalledIDName = args.Call.CalledIDName;
                        cdr.CalledID = args.Line.Name;
                        cdr.CallDir = 0;
                        cdr.Reversed = true;
                        VRAPIEnv.Log(4, "OnOutgoingCall out2inbound");
                    }
                    else {
                        cdr.CallerIDName = args.Call.CalledIDName;
                        cdr.CallerID = args.Line.Name;
                        cdr.CalledIDName = args.Call.CallerIDName;
                        cdr.CalledID = args.Call.CallerID;
                        cdr.CallDir = 1;
                    }

                    cdr.CallStartTime = cdr.CallConnectedTime = cdr.CallEndTime = DateTime.Now;
                    cdr.CallDone = false;
                    cdr.CallGuid = args.Call.Guid.ToString();
                    TapiCalls.Add(cdr);
                    VRAPIEnv.Log(4, "Added TAPI call into CDR list");
                }
                else {
                    VRAPIEnv.Log(4, "TAPI call is already in CDR list");
                }
            }

            LogTapiCalls();
        }

        /// <summary>
        /// Marks the matching CDR connected and refreshes its IDs. Inbound calls match by Guid or
        /// by an unfinished inbound entry with the same caller and line. Outbound ones match by
        /// Guid or by either caller and called pairing, and the IDs are rewritten in the
        /// orientation the entry was created with, Reversed or not.
        /// </summary>
        private void OnCallConnected(object sender, TapiEventArgs args)
        {
            string msg;

            if (args.Call.Direction == TapiCallDirection.Inbound) {
                msg = string.Format(
                    "Connected incoming call from {0} on line '{1}', CallerIDName {2}, CalledID {3}, CalledIDName {4}, Guid {5}",
                    args.Call.CallerID, args.Line.Name, args.Call.CallerIDName, args.Call.CalledID, args.Call.CalledIDName, args.Call.Guid.ToString());

                VRAPIEnv.Log(4, msg);

                lock (TapiCalls) {
                    bool found = false;

                    foreach (TAPICDR cdr in TapiCalls) {
                        if (cdr.CallGuid.Length > 0) {
                            if (cdr.CallGuid == args.Call.Guid.ToString()) {
                                cdr.CallConnectedTime = System.DateTime.Now;
                                cdr.CallConnected = true;
                                cdr.CallerIDName = args.Call.CallerIDName;
                                cdr.CallerID = args.Call.CallerID;
                                cdr.CalledIDName = args.Call.CalledIDName;
                                cdr.CalledID = args.Line.Name;
                                found = true;
                                VRAPIEnv.Log(4, "Found the call in TAPI cdr list and set it to connected!");
                                break;
                            }
                        }

                        if (cdr.CallDir == 0 && cdr.CallerID == args.Call.CallerID && cdr.CalledID == args.Line.Name && cdr.CallDone == false) {
                            cdr.CallConnectedTime = System.DateTime.Now;
                            cdr.CallConnected = true;
                            cdr.CallerIDName = args.Call.CallerIDName;
                            cdr.CallerID = args.Call.CallerID;
                            cdr.CalledIDName = args.Call.CalledIDName;
                            cdr.CalledID = args.Line.Name;
                            found = true;
                            VRAPIEnv.Log(4, "Found the call in TAPI cdr list and set it to connected!");
                            break;
                        }
                    }
                }
            }
            else {
                msg = string.Format(
                    "Connected outgoing call to args.Call.CalledID '{0}' on line args.Line.Name '{1}', args.Call.CalledIDName {2}, args.Call.CallerIDName {3}, args.Call.CallerID {4}, Guid {5}",
                    args.Call.CalledID, args.Line.Name, args.Call.CalledIDName, args.Call.CallerIDName, args.Call.CallerID, args.Call.Guid.ToString());

                VRAPIEnv.Log(4, msg);

                lock (TapiCalls) {
                    bool found = false;

                    foreach (TAPICDR cdr in TapiCalls) {
                        if (cdr.CallGuid.Length > 0) {
                            if (cdr.CallGuid == args.Call.Guid.ToString()) {
                                cdr.CallConnectedTime = System.DateTime.Now;
                                cdr.CallConnected = true;

                                if (cdr.Reversed) {
                                    cdr.CallerIDName = args.Call.CallerIDName;
                                    cdr.CallerID = args.Call.CallerID;
                                    cdr.CalledIDName = args.Call.CalledIDName;
                                    cdr.CalledID = args.Line.Name;
                                    VRAPIEnv.Log(2, "########*********** TAPI CDR Caller and Called ID switched, ATTENTION! cdr.CallerID:" + cdr.CallerID + 
                                        " cdr.CalledID:" + cdr.CalledID + " guid:" + cdr.CallGuid);
                                }
                                else {
                                    cdr.CallerIDName = args.Call.CalledIDName;
                                    cdr.CallerID = args.Line.Name;
                                    cdr.CalledIDName = args.Call.CallerIDName;
                                    cdr.CalledID = args.Call.CallerID;
                                }

                                // The TAPI called ID fills the entry only when the entry's value
                                // is empty or Unavail; a different existing value is kept and
                                // logged.
                                if (cdr.CalledID == args.Call.CalledID) {
                                    VRAPIEnv.Log(4, "TAPI CDR CalledID is already " + args.Call.CalledID + " guid:" + cdr.CallGuid);
                                }
                                else if (cdr.CalledID == "Unavail" || cdr.CalledID == "") {
                                    cdr.CalledID = args.Call.CalledID;
                                    VRAPIEnv.Log(4, "TAPI CDR CalledID is updated to " + args.Call.CalledID + " guid:" + cdr.CallGuid);
                                }
                                else {
                                    VRAPIEnv.Log(4, "TAPI CDR CalledID is " + cdr.CalledID + " not matching " + args.Call.CalledID + " guid:" + cdr.CallGuid);
                                }

                                found = true;
                                VRAPIEnv.Log(4, "Found the call in TAPI cdr list and set it to connected!");
                                break;
                            }
                        }

                        if ((cdr.CallerID == args.Line.Name && cdr.CalledID == args.Call.CalledID) ||
                            (cdr.CallerID == args.Call.CallerID && cdr.CalledID == args.Line.Name)) {
                            if (cdr.CallDone == false) {
                                cdr.CallConnectedTime = System.DateTime.Now;
                                cdr.CallConnected = true;

                                if (cdr.Reversed) {
                                    cdr.CallerIDName = args.Call.CallerIDName;
                                    cdr.CallerID = args.Call.CallerID;
                                    cdr.CalledIDName = args.Call.CalledIDName;
                                    cdr.CalledID = args.Line.Name;
                                }
                                else {
                                    cdr.CallerIDName = args.Call.CalledIDName;
                                    cdr.CallerID = args.Line.Name;
                                    cdr.CalledIDName = args.Call.CallerIDName;
                                    cdr.CalledID = args.Call.CallerID;
                                }

                                found = true;
                                VRAPIEnv.Log(4, "Found the call in TAPI cdr list and set it to connected!");
                                break;
                            }
                        }
                    }
                }
            }

            LogTapiCalls();
        }

        /// <summary>
        /// Sets CallDone and CallEndTime on the matching CDR, using the same matching rules as
        /// OnCallConnected. From then on CorrectTAPICallInfo finds it only in its second round, and
        /// EveryMinuteProcess drops it two minutes later.
        /// </summary>
        private void OnCallDisconnected(object sender, TapiEventArgs args)
        {
            string msg;

            if (args.Call.Direction == TapiCallDirection.Inbound) {
                msg = string.Format(
                    "Disconnected incoming call from {0} on line '{1}', CallerIDName {2}, CalledID {3}, CalledIDName {4}, Guid {5}",
                    args.Call.CallerID, args.Line.Name, args.Call.CallerIDName, args.Call.CalledID, args.Call.CalledIDName, args.Call.Guid.ToString());

                VRAPIEnv.Log(4, msg);

                lock (TapiCalls) {
                    bool found = false;

                    foreach (TAPICDR cdr in TapiCalls) {
                        if (cdr.CallGuid.Length > 0) {
                            if (cdr.CallGuid == args.Call.Guid.ToString()) {
                                cdr.CallDone = true;
                                cdr.CallEndTime = System.DateTime.Now;
                                found = true;
                                VRAPIEnv.Log(4, "Found incoming call in TAPI cdr list and set it to done!");
                                break;
                            }
                        }

                        if (cdr.CallDir == 0 && cdr.CallerID == args.Call.CallerID && cdr.CalledID == args.Line.Name && cdr.CallDone == false) {
                            cdr.CallDone = true;
                            cdr.CallEndTime = System.DateTime.Now;
                            found = true;

                            VRAPIEnv.Log(4, "Found incoming call in TAPI cdr list and set it to done!");
                            break;
                        }
                    }
                }
            }
            else {
                msg = string.Format(
                    "Disconnected outgoing call to {0} on line '{1}', CalledIDName {2}, CallerIDName {3}, CallerID {4}, Guid {5}",
                    args.Call.CalledID, args.Line.Name, args.Call.CalledIDName, args.Call.CallerIDName, args.Call.CallerID, args.Call.Guid.ToString());

                VRAPIEnv.Log(4, msg);

                lock (TapiCalls) {
                    bool found = false;

                    foreach (TAPICDR cdr in TapiCalls) {
                        if (cdr.CallGuid.Length > 0) {
                            if (cdr.CallGuid == args.Call.Guid.ToString()) {
                                cdr.CallDone = true;
                                cdr.CallEndTime = System.DateTime.Now;
                                if (cdr.CalledID == args.Call.CalledID) {
                                    VRAPIEnv.Log(4, "TAPI CDR CalledID is already " + args.Call.CalledID + " guid:" + cdr.CallGuid);
                                }
                                else if (cdr.CalledID == "Unavail" || cdr.CalledID == "") {
                                    cdr.CalledID = args.Call.CalledID;
                                    VRAPIEnv.Log(4, "TAPI CDR CalledID is updated to " + args.Call.CalledID + " guid:" + cdr.CallGuid);
                                }
                                else {
                                    VRAPIEnv.Log(4, "TAPI CDR CalledID is " + cdr.CalledID + " not matching " + args.Call.CalledID + " guid:" + cdr.CallGuid);
                                }

                                found = true;
                                VRAPIEnv.Log(4, "Found outgoing call in TAPI cdr list and set it to done! guid:" + cdr.CallGuid);
                                break;
                            }
                        }

                        if ((cdr.CallerID == args.Line.Name && cdr.CalledID == args.Call.CalledID) ||
                            (cdr.CallerID == args.Call.CallerID && cdr.CalledID == args.Line.Name)) {
                            if (cdr.CallDone == false) {
                                cdr.CallDone = true;
                                cdr.CallEndTime = System.DateTime.Now;
                                found = true;
                                VRAPIEnv.Log(4, "Found outgoing call in TAPI cdr list and set it to done!");
                                break;
                            }
                        }
                    }
                }
            }

            LogTapiCalls();
        }

        /// <summary>
        /// Logs the error, with the line name when one is given, and calls RestartTAPIConnection
        /// unless CloseTAPIConnection is running.
        /// </summary>
        private void OnTapiError(object sender, TapiErrorEventArgs args)
        {
            string msg;

            if (args.Line != null) {
                msg = string.Format("TapiError event, line '{0}'. {1}", args.Line.Name, args.Message);
            }
            else {
                msg = string.Format("TapiError event. {0}", args.Message);
            }

            VRAPIEnv.Log(1, msg);

            if (TAPIIsClosing == 0) {
                RestartTAPIConnection();
            }
        }

        /// <summary>
        /// A new line is logged, then RestartTAPIConnection is called unless closing is under way.
        /// </summary>
        private void OnLineAdded(object sender, TapiEventArgs args)
        {
            string msg = string.Format("LineAdded Event, line '{0}' was added", args.Line.Name);
            VRAPIEnv.Log(4, msg);

            if (TAPIIsClosing == 0) {
                RestartTAPIConnection();
            }
        }

        /// <summary>
        /// A line closed from outside is logged, then RestartTAPIConnection is called unless
        /// closing is under way; CloseTAPIConnection's own closes are skipped through
        /// TAPIIsClosing.
        /// </summary>
        private void OnLineClosed(object sender, TapiEventArgs args)
        {
            string msg = string.Format("LineClosed event, line '{0}' was forcibly closed by Windows.", args.Line.Name);
            VRAPIEnv.Log(4, msg);

            if (TAPIIsClosing == 0) {
                RestartTAPIConnection();
            }
        }

        /// <summary>
        /// A removed line is logged, then RestartTAPIConnection is called unless closing is under
        /// way.
        /// </summary>
        private void OnLineRemoved(object sender, TapiEventArgs args)
        {
            string msg = string.Format("LineRemoved Event, line '{0}' was removed", args.Line.Name);
            VRAPIEnv.Log(4, msg);

            if (TAPIIsClosing == 0) {
                RestartTAPIConnection();
            }
        }

        /// <summary>
        /// Logs every device state change; the four states tested below also call
        /// RestartTAPIConnection unless closing is under way, and every other state is only logged.
        /// </summary>
        private void OnLineDeviceState(object sender, TapiLineDeviceStateEventArgs args)
        {
            string msg = string.Format("LineDeviceState Event, line '{0}' " + args.LineDeviceState.ToString(), args.Line.Name);
            VRAPIEnv.Log(4, msg);

            // Call any time the telephone device ceases functioning properly, so stop and restart  
            if (args.LineDeviceState == TapiLineDeviceState.OutOfService ||
                args.LineDeviceState == TapiLineDeviceState.InService ||
                args.LineDeviceState == TapiLineDeviceState.Close ||
                args.LineDeviceState == TapiLineDeviceState.Disconnected  ) {

                if (TAPIIsClosing == 0) {
                    RestartTAPIConnection();
                }
            }
        }
        #endregion
    }
}
