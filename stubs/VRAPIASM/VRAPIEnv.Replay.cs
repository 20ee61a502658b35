// Stand-in for VRAPIASM: replays a capture file (libpcap) into the callbacks.
using System;

namespace VRAPIASM
{
    public static partial class VRAPIEnv
    {
        public static void SetChannelType(int ch, int type, string value, IntPtr reserved)
        {
            Keep("SetChannelType/" + ch + "/" + type, value);
        }

        static void Replay(string file)
        {
            Log(1, "VRAPIEnv: replay of " + file + " is not written yet");
        }
    }
}
