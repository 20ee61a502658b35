// Stand-in for VRAPIASM: the channel table and capture start and stop of the native engine.
using System;
using System.Threading;

namespace VRAPIASM
{
    public static partial class VRAPIEnv
    {
        /// <summary>Per channel: 0 idle, 1 ringing, 2 connected.</summary>
        static int[] chanStatus = new int[0];
        /// <summary>Per channel: false after StopChanRecording until StartChanRecording.</summary>
        static bool[] chanRecording = new bool[0];
        static int totalCallCount = 0;
        static int successfulCallCount = 0;
        static Thread captureThread = null;
        static volatile bool captureStopping = false;

        public static int GetTotalCallCount() { return totalCallCount; }
        public static int GetSuccessfulCallCount() { return successfulCallCount; }

        public static int GetChanStatus(int ch)
        {
            return (ch >= 0 && ch < chanStatus.Length) ? chanStatus[ch] : 0;
        }

        public static void StartChanRecording(int ch, string fileName)
        {
            Keep("StartChanRecording/" + ch, fileName);
            if (ch >= 0 && ch < chanRecording.Length) chanRecording[ch] = true;
        }

        public static void StopChanRecording(int ch)
        {
            Keep("StopChanRecording/" + ch, true);
            if (ch >= 0 && ch < chanRecording.Length) chanRecording[ch] = false;
        }

        public static void StartCapture()
        {
            chanStatus = new int[channelCount];
            chanRecording = new bool[channelCount];
            for (int i = 0; i < channelCount; i++) chanRecording[i] = true;
            totalCallCount = successfulCallCount = 0;
            string file = (Setting("SetDumpFile") ?? Setting("SetPCAPFile")) as string;
            if (file == null)
            {
                Log(1, "VRAPIEnv: no live capture from a network card in this stand-in; set VoIP/NIC to a capture file");
                return;
            }
            captureStopping = false;
            captureThread = new Thread(() => Replay(file));
            captureThread.IsBackground = true;
            captureThread.Start();
        }

        public static void StopCapture()
        {
            captureStopping = true;
            if (captureThread != null) { captureThread.Join(); captureThread = null; }
        }

        public static void FreeCapture()
        {
            chanStatus = new int[0];
            chanRecording = new bool[0];
        }
    }
}
