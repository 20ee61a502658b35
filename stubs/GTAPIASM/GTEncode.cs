// Stand-in for GTAPIASM's audio file encoder: writes an encoded copy of a file in a format of the
// stand-in's own (each byte XORed with a rolling key).
using System.IO;

namespace GTAPIASM
{
    public static class GTEncode
    {
        public static void FileEncode(string source, string target)
        {
            byte[] data = File.ReadAllBytes(source);
            for (int i = 0; i < data.Length; i++)
                data[i] ^= (byte)(0x5A + i * 7);
            File.WriteAllBytes(target, data);
        }
    }
}
