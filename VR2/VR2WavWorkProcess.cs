using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

using VR2;
using VRAPIASM;

namespace VR2
{
    /// <summary>
    /// One queued conversion job. type 2 writes a SoX GSM file ending in _gsm.wav, and type 3
    /// writes a .wzp encoded copy. encode 1 additionally encodes the output.
    /// </summary>
    public class VR2WavProcessWrap
    {
        /// <summary>
        /// 转换文件名
        /// </summary>
        public String fn;

        /// <summary>
        /// wav ==> 0
        /// mp3 ==> 1
        /// 
        /// </summary>
        public int type;


        public int encode;
    }

    /// <summary>
    /// Converts queued recordings one at a time on a single background thread. The thread is
    /// created in the constructor, so StartConvert can be called only once per instance.
    /// </summary>
    public class VR2WavWorkProcess
    {
        public Thread workThread;

        private bool isExiting;

        public Queue<VR2WavProcessWrap> fnList;
        public VR2WavWorkProcess()
        {
            this.fnList = new Queue<VR2WavProcessWrap>();
            this.workThread = new Thread(new ParameterizedThreadStart(Run));
            this.isExiting = false;
        }

        public void StartConvert()
        {
            this.isExiting = false;
            this.workThread.Start(this);
        }
        public void StopConvert()
        {
            this.isExiting = true;
            this.workThread.Join();
        }
        /// <summary>
        /// Can be called from any thread; the queue lock is shared with Run.
        /// </summary>
        public void AddJob(string fn,int type,int encode)
        {
            VR2WavProcessWrap pw = new VR2WavProcessWrap();
            pw.fn = fn;
            pw.type = type;
            pw.encode = encode;
            lock (this.fnList)
            {
                this.fnList.Enqueue(pw);
            }
        }

        /// <summary>
        /// Output name replaces every ".wav" in the path with ".mp3". With waitFlag false it
        /// returns while LAME is still running.
        /// </summary>
        public void mciConvertWavMP3(string lamePath, string fileName, bool waitFlag)
        {
            string targetName = fileName.Replace(".wav", ".mp3");
            string lameCommand = "--priority 0 \"" + fileName + "\" \"" + targetName + "\"";

         

            Process MP3Convert_Process = Process.Start(new ProcessStartInfo()
            {
                FileName = lamePath,
                Arguments = lameCommand,
                WindowStyle = ProcessWindowStyle.Minimized
            });
            if (waitFlag)
            {
                MP3Convert_Process.WaitForExit();
            }
            MP3Convert_Process.Dispose();
        }

        /// <summary>
        /// Example: "C:\rec\a.b.wav" gives "a.b"; only the last extension is removed.
        /// </summary>
        public static string GetFileNameOnly(string sFileName)
        {
            System.IO.FileInfo fi = new FileInfo(sFileName);

            string fileExtention = fi.Extension;
            string nameWithExt = fi.Name;
            string fileOnlyName = "";

            for (int ii = 0; ii < nameWithExt.Length - fileExtention.Length; ii++)
            {
                fileOnlyName = fileOnlyName + nameWithExt[ii];

            }
          

            return fileOnlyName;
        }

        /// <summary>
        /// getFileExtention Function
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>fileExtention return string</returns>
        public static string getFileExtension(string fileName)
        {
            System.IO.FileInfo fi = new FileInfo(fileName);
            return fi.Extension;
        }
        /// <summary>
        /// Moves all pending jobs into a local queue under the lock, then processes them without
        /// holding it, so AddJob never waits on a conversion.
        /// </summary>
        private static void Run(Object obj)
        {


            VR2WavProcessWrap pw;
            Queue<VR2WavProcessWrap> pendingJobs = new Queue<VR2WavProcessWrap>();
            VR2WavWorkProcess wp = (VR2WavWorkProcess)obj;
            while (!wp.isExiting)
            {
                lock (wp.fnList)
                {
                    while (wp.fnList.Count > 0)
                    {
                        pendingJobs.Enqueue(wp.fnList.Dequeue());
                    }
                }

                if (pendingJobs.Count == 0)
                {
                    Thread.Sleep(500);
                    continue;
                }
                while (pendingJobs.Count > 0)
                {
                    pw = pendingJobs.Dequeue();
                    try
                    {

                        string dstfn = "";
                        string processCommand = "";
                        // Each job is delayed 500 ms before work starts.
                        Thread.Sleep(500);
                        //不需要进行转换
                        if (pw.type == 0)
                        {
                            dstfn = pw.fn;

                        }

                        //转换成mp3
                        else if (pw.type == 1)
                        {
                            // Replace changes every ".wav" in the path, directory names included; a
                            // path without ".wav" is left unconverted.
                            if (pw.fn.Contains(".wav"))
                            {
                                dstfn = pw.fn.Replace(".wav", ".mp3");
                            }
                            else
                            {
                                dstfn = pw.fn;
                            }

                        }
                        else if (pw.type == 2)
                        {
                            dstfn = pw.fn.Replace(".wav", "_gsm.wav");
                        }
                        else if (pw.type == 3)
                        {
                            dstfn = pw.fn.Replace(".wav", ".wzp");
                        }






                        //转换成mp3
                        if (pw.type == 2 || (pw.type == 1 && pw.fn.Contains(".wav")))
                        {
                            if (pw.type == 1)
                            {
                                #region commentLamePartOfCode

                                processCommand = "--preset phone \"" + pw.fn + "\" \"" + dstfn + "\"";

                                #endregion

                            }
                            else if (pw.type == 2)
                            {
                                processCommand = "\"" + pw.fn + "\" -g \"" + dstfn + "\"";
                            }

                            ProcessStartInfo psInfo = new ProcessStartInfo();

                            if (pw.type == 1)
                                psInfo.FileName = System.Windows.Forms.Application.StartupPath + "\\lame.exe";
                            else if (pw.type == 2)
                                psInfo.FileName = System.Windows.Forms.Application.StartupPath + "\\sox.exe";

                            psInfo.Arguments = processCommand;
                            psInfo.WindowStyle = ProcessWindowStyle.Minimized;

                            if (VR2Main.MainObj.UserName.Length > 0 && VR2Main.MainObj.Password != null)
                            {
                                psInfo.UserName = VR2Main.MainObj.UserName;
                                psInfo.Password = VR2Main.MainObj.Password;
                                psInfo.Domain = VR2Main.MainObj.Domain;
                            }

                            try
                            {
                                Process convertProcess = Process.Start(psInfo);
                                convertProcess.WaitForExit();
                                convertProcess.Dispose();

                            }
                            catch (Exception e)
                            {
                                VRAPIEnv.Log(1, e.ToString());
                                // On a launch failure the job is dropped; the source and its metadata
                                // stay unchanged.
                                continue;
                            }
                        }
                        else if (pw.type == 3)
                        {
                            GTAPIASM.GTEncode.FileEncode(pw.fn, dstfn);
                        }




                        // The intermediate file is deleted after encoding, so only the encoded copy
                        // remains. For type 0 this means the original .wav itself is replaced. A name
                        // without the extension that the encoded name replaces is kept unencoded,
                        // since encoding it would write onto the file and then delete it.
                        if (pw.encode == 1)
                        {
                            if (pw.type == 0 && dstfn.Contains(".wav"))
                            {
                                string encodedfn = dstfn.Replace(".wav", ".wzp");
                                GTAPIASM.GTEncode.FileEncode(dstfn, encodedfn);
                                File.Delete(dstfn);
                                dstfn = encodedfn;
                            }
                            else if (pw.type == 1 && dstfn.Contains(".mp3"))
                            {
                                string encodedfn = dstfn.Replace(".mp3", ".mzp");
                                GTAPIASM.GTEncode.FileEncode(dstfn, encodedfn);
                                File.Delete(dstfn);
                                dstfn = encodedfn;
                            }
                            else if (pw.type == 2)
                            {
                                string encodedfn = dstfn.Replace(".wav", ".wzp");
                                GTAPIASM.GTEncode.FileEncode(dstfn, encodedfn);
                                File.Delete(dstfn);
                                dstfn = encodedfn;
                            }
                        }


                        // The source is deleted only once the target exists; a failed conversion
                        // leaves the original in place.
                        if (File.Exists(dstfn))
                        {
                            VRAPIEnv.Log(1, "VR2WavWorkProcess.Run 9 " + pw.fn + "," + dstfn);
                            //现在经过上边的判断，只有确定的执行转换操作的语音文件才会被删除，没有转换的语音文件依然保留。
                            if (pw.fn != dstfn)
                                File.Delete(pw.fn);

                            if (pw.type == 1 || pw.type == 2 || pw.type == 3 || pw.encode == 1)
                            {
                                try
                                {
                                    // The metadata file sits next to the recording under the same
                                    // name. This waits up to about 2 s for it to appear, then loads
                                    // anyway and logs if it is still missing.
                                    string xml_file_name = pw.fn.Replace(".wav", ".xml");
                                    if (!File.Exists(xml_file_name))
                                    {
                                        System.Threading.Thread.Sleep(500);
                                        if (!File.Exists(xml_file_name))
                                        {
                                            System.Threading.Thread.Sleep(500);
                                            if (!File.Exists(xml_file_name))
                                            {
                                                System.Threading.Thread.Sleep(500);
                                                if (!File.Exists(xml_file_name))
                                                {
                                                    System.Threading.Thread.Sleep(500);
                                                }
                                            }
                                        }
                                    }
                                    System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                                    // A null resolver stops the load from fetching external entities
                                    // or DTDs.
                                    xd.XmlResolver = null;
                                    xd.Load(xml_file_name);
                                    // Points the record's PATH at the final converted file, so
                                    // playback finds it after the source is deleted.
                                    xd.DocumentElement.SelectSingleNode("//CALL/RECORD/PATH").InnerText = dstfn;
                                    xd.Save(xml_file_name);

                                }
                                catch (Exception e)
                                {
                                    VRAPIEnv.Log(1, e.ToString());

                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A job that throws, e.g. encoding a file that the converter did not
                        // write, is logged and dropped, so the jobs after it still run.
                        VRAPIEnv.Log(1, e.ToString());
                    }
                }
            }
        }
    }


}
