using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VRAPIASM;
using Xunit;
using static VR2.Tests.Call;

namespace VR2.Tests
{
    /// <summary>A recorded call as the capture layer ends it, for the conversion and notification tests.</summary>
    public static class Call
    {
        /// <summary>Writes one second of a 440 Hz tone as 8 kHz 16-bit PCM WAV, and its call XML.</summary>
        public static string WriteCall(string dir)
        {
            string wav = Path.Combine(dir, "call.wav");
            using (BinaryWriter w = new BinaryWriter(File.Create(wav)))
            {
                // RIFF size is 36 plus the data size. 8000 samples × 2 bytes = 16000 data bytes.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 16000); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // fmt: 16-byte chunk, PCM, mono, 8000 Hz, 16000 bytes/s, block align 2, 16 bits.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(16000);
                // Amplitude 8000 stays well inside the 16-bit range.
                for (int i = 0; i < 8000; i++) w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 8000)));
            }
            // The XML holds only the path. The tests watch it for the converted file's name.
            File.WriteAllText(Path.Combine(dir, "call.xml"), "<CALL><RECORD><PATH>" + wav + "</PATH></RECORD></CALL>");
            return wav;
        }

        /// <summary>Raises the capture layer's idle callback for a connected call recorded in wav.</summary>
        public static void EndCall(string wav)
        {
            // Started 65 s ago, connected 61 s ago, ended now: 4 s ringing, 61 s talk.
            uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Needs a started recorder so the callback is set. A null delegate here throws
            // NullReferenceException.
            VRAPIEnv.CallIdle(0, "10.0.0.1", "Alice<sip:1001@10.0.0.1>", "10.0.0.2", "Bob<sip:1002@10.0.0.2>", now - 65, now - 61, now, "uid-1", wav, 1, 200, 0, "12#", 0);
        }

        public static bool Until(Func<bool> done)
        {
            // Polls up to 200 × 100 ms, about 20 s, then checks once more so the final state
            // counts.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
            return done();
        }
    }

    public class ConversionTests
    {
        static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(ConversionTests).Assembly.CodeBase).LocalPath);

        /// <summary>Puts lame.exe and sox.exe where the converter starts them, runs a call and returns its wav.</summary>
        static string Convert(Recorder r, string missingTool = null)
        {
            // Overwrites copies left from earlier runs.
            foreach (string exe in new[] { "lame.exe", "sox.exe" })
                File.Copy(Path.Combine(Bin, exe), Path.Combine(Application.StartupPath, exe), true);
            // Removes the tool only after the copy, so exactly that one is absent.
            if (missingTool != null) File.Delete(Path.Combine(Application.StartupPath, missingTool));
            // Started before the call ends so the idle callback is registered.
            r.Start();
            string wav = WriteCall(r.Dir);
            EndCall(wav);
            return wav;
        }

        static string XmlText(Recorder r)
        {
            return File.ReadAllText(Path.Combine(r.Dir, "call.xml"));
        }

        /// <summary>An MPEG audio frame (sync bits 0xFFE) starts the file, as lame writes it.</summary>
        static void AssertMp3(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            // Exactly 0xFFE: the 11 sync bits and a version bit of 0, as an 8 kHz MPEG 2.5 frame
            // has.
            Assert.Equal(0xFFE, (b[0] << 4) | (b[1] >> 4));
        }

        [Fact]
        public void Mp3ByLameReplacesWavAndXmlNamesIt()
        {
            using (Recorder r = new Recorder("<AudioFileFormat>1</AudioFileFormat>"))
            {
                string wav = Convert(r), mp3 = Path.Combine(r.Dir, "call.mp3");
                Assert.True(Until(() => XmlText(r).Contains(mp3)));
                Assert.False(File.Exists(wav));
                AssertMp3(mp3);
            }
        }

        [Fact]
        public void GsmBySoxReplacesWav()
        {
            using (Recorder r = new Recorder("<AudioFileFormat>2</AudioFileFormat>"))
            {
                string wav = Convert(r), gsm = Path.Combine(r.Dir, "call_gsm.wav");
                Assert.True(Until(() => XmlText(r).Contains(gsm)));
                Assert.False(File.Exists(wav));
                // Offset 20 is the WAVE format tag. 0x31 is GSM 6.10.
                Assert.Equal(0x31, BitConverter.ToInt16(File.ReadAllBytes(gsm), 20));
            }
        }

        [Fact]
        public void EncryptLeavesOnlyEncodedCopy()
        {
            using (Recorder r = new Recorder("<EncryptAudioFile>1</EncryptAudioFile>"))
            {
                string wav = Convert(r), wzp = Path.Combine(r.Dir, "call.wzp");
                byte[] original = File.ReadAllBytes(wav);
                Assert.True(Until(() => XmlText(r).Contains(wzp)));
                Assert.False(File.Exists(wav));
                // Encoding keeps the size but changes the bytes.
                Assert.Equal(original.Length, File.ReadAllBytes(wzp).Length);
                Assert.False(original.SequenceEqual(File.ReadAllBytes(wzp)));

                // a name without .wav has no encoded name of its own: it is kept as it is
                string au = Path.Combine(r.Dir, "call.au");
                File.WriteAllBytes(au, original);
                EndCall(au);
                // Waits for the job's log line for the .au file before checking that it is
                // untouched.
                Assert.True(Until(() => File.ReadAllText(Path.Combine(r.Dir, "vr2.log")).Contains("Run 9 " + au)));
                Assert.Equal(original, File.ReadAllBytes(au));
            }
        }

        [Fact]
        public void FailedEncodeDoesNotStopLaterJobs()
        {
            using (Recorder r = new Recorder("<AudioFileFormat>2</AudioFileFormat><EncryptAudioFile>1</EncryptAudioFile>"))
            {
                string wav = Convert(r), bad = Path.Combine(r.Dir, "bad.wav");
                Assert.True(Until(() => XmlText(r).Contains("call_gsm.wzp")));
                // sox cannot read it, so there is no _gsm.wav to encode
                File.WriteAllBytes(bad, new byte[2000]);
                EndCall(bad);
                // The failed job is logged, and the worker then has to go on.
                Assert.True(Until(() => File.ReadAllText(Path.Combine(r.Dir, "vr2.log")).Contains("FileNotFoundException")));
                // WriteCall rewrites call.xml with the plain path, so the wait below sees only
                // this new call's result.
                EndCall(WriteCall(r.Dir));
                Assert.True(Until(() => XmlText(r).Contains("call_gsm.wzp")));
                Assert.False(File.Exists(wav));
            }
        }

        [Fact]
        public void MciConvertWavMP3RunsLameAndWaits()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vr2mci-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string wav = WriteCall(dir);
            // Runs lame from the build folder directly, without a recorder.
            new VR2WavWorkProcess().mciConvertWavMP3(Path.Combine(Bin, "lame.exe"), wav, true);
            AssertMp3(Path.Combine(dir, "call.mp3"));
        }

        [Fact]
        public void ConversionThatCannotStartKeepsWav()
        {
            using (Recorder r = new Recorder("<AudioFileFormat>2</AudioFileFormat>"))
            {
                string wav = Convert(r, "sox.exe"), log = Path.Combine(r.Dir, "vr2.log");
                // Starting a missing executable throws Win32Exception, which the converter logs.
                Assert.True(Until(() => File.ReadAllText(log).Contains("Win32Exception")));
                Assert.True(File.Exists(wav));
                Assert.Contains(wav, XmlText(r));
                Assert.False(File.Exists(Path.Combine(r.Dir, "call_gsm.wav")));
            }
        }
    }
}
