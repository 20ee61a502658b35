using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using VRAPIASM;
using static VR2.Tests.Call;

namespace VR2.Tests
{
    public class NotificationTests
    {
        /// <summary>A loopback SMTP server that keeps each session's commands and message as one text.</summary>
        class SmtpSink
        {
            public readonly int Port = Recorder.FreePort();
            public readonly List<string> Mails = new List<string>();

            public SmtpSink()
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, Port);
                l.Start();
                new Thread(() => { try { while (true) using (TcpClient c = l.AcceptTcpClient()) Serve(c.GetStream()); } catch (Exception) { } }) { IsBackground = true }.Start();
            }

            void Serve(Stream s)
            {
                StreamReader r = new StreamReader(s);
                StreamWriter w = new StreamWriter(s) { AutoFlush = true, NewLine = "\r\n" };
                StringBuilder mail = new StringBuilder();
                w.WriteLine("220 sink");
                for (string line; (line = r.ReadLine()) != null && !line.StartsWith("QUIT"); w.WriteLine("250 ok"))
                {
                    mail.AppendLine(line);
                    if (!line.StartsWith("DATA")) continue;
                    w.WriteLine("354 go");
                    while ((line = r.ReadLine()) != ".") mail.AppendLine(line);
                }
                lock (Mails) Mails.Add(mail.ToString());
                w.WriteLine("221 bye");
            }
        }

        /// <summary>A loopback HTTP receiver that keeps each request's content type and body and answers with answer.</summary>
        class HttpSink : IDisposable
        {
            public readonly string Url = "http://127.0.0.1:" + Recorder.FreePort() + "/";
            public readonly List<string> Bodies = new List<string>();
            readonly HttpListener l = new HttpListener();

            public HttpSink(string answer)
            {
                l.Prefixes.Add(Url);
                l.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = l.GetContext();
                            lock (Bodies) Bodies.Add(c.Request.ContentType + "\n" + new StreamReader(c.Request.InputStream).ReadToEnd());
                            byte[] b = Encoding.UTF8.GetBytes(answer);
                            c.Response.OutputStream.Write(b, 0, b.Length);
                            c.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { l.Close(); }
        }

        static string Smtp(SmtpSink smtp)
        {
            return "<SMTPServer><Server>127.0.0.1</Server><Port>" + smtp.Port + "</Port><EmailAddr>rec@example.com</EmailAddr></SMTPServer>";
        }

        [Fact]
        public void CallEndMailsRunsScriptUploadsAndPostXMLDataPostsXml()
        {
            SmtpSink smtp = new SmtpSink();
            string script = Path.GetTempFileName(), args = script + ".args";
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + args + "\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (HttpSink http = new HttpSink("thanks"))
            using (Recorder r = new Recorder(Smtp(smtp) + "<NotifyRecordingEmails>a@example.com;b@example.com</NotifyRecordingEmails>" +
                "<NotifyRecordingScript>" + script + "</NotifyRecordingScript><NotifyXMLServiceURI>" + http.Url + "</NotifyXMLServiceURI>"))
            {
                r.Start();
                string wav = WriteCall(r.Dir), xml = Path.Combine(r.Dir, "call.xml");
                EndCall(wav);

                Assert.True(Until(() => smtp.Mails.Count > 0 && http.Bodies.Count > 0 && File.Exists(args)));
                string mail = smtp.Mails[0];
                foreach (string s in new[] { "MAIL FROM:<rec@example.com>", "RCPT TO:<a@example.com>", "RCPT TO:<b@example.com>",
                    "Caller: Alice<sip:1001@10.0.0.1>", "Called: Bob<sip:1002@10.0.0.2>", "DTMF: 12#", "attachment", "call.wav" })
                    Assert.Contains(s, mail);

                string[] a = File.ReadAllLines(args);
                Assert.Equal(new[] { "1001", "1002" }, new[] { a[0], a[1] });
                Assert.Equal(61, (DateTime.Parse(a[3]) - DateTime.Parse(a[2])).TotalSeconds);
                Assert.Equal(new[] { wav, xml }, new[] { a[4], a[5] });

                string upload = http.Bodies[0];
                Assert.StartsWith("multipart/form-data", upload);
                foreach (string s in new[] { "name=audio; filename=call.wav", "name=caller", "Alice<sip:1001@10.0.0.1>", "name=called",
                    "name=time", "name=duration", "\r\n61\r\n", "name=xml; filename=call.xml", "<RECORD><PATH>" + wav })
                    Assert.Contains(s, upload);

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml("<CALL><RECORD><PATH>x.wav</PATH></RECORD></CALL>");
                Assert.Equal("thanks", r.Main.postXMLData(http.Url, doc));
                Assert.Equal("text/xml; encoding=utf-8\n" + doc.OuterXml, http.Bodies[1]);
            }
        }

        [Fact]
        public void ScriptWithLongErrorOutputNeitherHangsNorHoldsCapture()
        {
            string script = Path.GetTempFileName(), started = script + ".started";
            File.WriteAllText(script, "#!/bin/sh\ntouch " + started + "\nhead -c 100000 /dev/zero | tr '\\0' x >&2\nsleep 2\necho END >&2\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (Recorder r = new Recorder("<NotifyRecordingScript>" + script + "</NotifyRecordingScript>"))
            {
                r.Start();
                EndCall(WriteCall(r.Dir));
                Assert.True(Until(() => File.Exists(started)));
                Stopwatch offered = Stopwatch.StartNew();
                VRAPIEnv.CallOffered(1, "10.0.0.1", "1001", "10.0.0.2", "1002", 0, "u2", "a.wav", 0);
                Assert.True(offered.ElapsedMilliseconds < 1000);
                Assert.True(Until(() => File.ReadAllText(Path.Combine(r.Dir, "vr2.log")).Contains("xEND")));
            }
        }

        [Fact]
        public void FailingNotifiersDoNotStopTheUpload()
        {
            using (HttpSink http = new HttpSink("ok"))
            using (Recorder r = new Recorder(Smtp(new SmtpSink()) + "<NotifyRecordingEmails>not an address</NotifyRecordingEmails>" +
                "<NotifyRecordingScript>/nonexistent/notify.sh</NotifyRecordingScript><NotifyXMLServiceURI>" + http.Url + "</NotifyXMLServiceURI>"))
            {
                r.Start();
                EndCall(WriteCall(r.Dir));
                Assert.True(Until(() => http.Bodies.Count > 0));
            }
        }

        [Fact]
        public void CaptureFatalErrorMailsNotifyEmails()
        {
            SmtpSink smtp = new SmtpSink();
            using (Recorder r = new Recorder(Smtp(smtp) + "<NotifyEmails>ops@example.com</NotifyEmails>"))
            {
                r.Start();
                VRAPIEnv.FatalError(1, 42, 0, "capture stopped", 0);
                Assert.True(Until(() => smtp.Mails.Count > 0));
                foreach (string s in new[] { "MAIL FROM:<rec@example.com>", "RCPT TO:<ops@example.com>", "Error Code: 42", "Error Message: capture stopped" })
                    Assert.Contains(s, smtp.Mails[0]);
            }
        }
    }
}
