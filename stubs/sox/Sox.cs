// Stand-in for sox.exe beside the executable: hands its arguments on to Debian's /usr/bin/sox,
// with the program's backslash paths written with slashes and its -g (GSM) as -e gsm-full-rate.
using System.Diagnostics;
using System.Linq;

static class Sox
{
    static int Main(string[] args)
    {
        Process p = Process.Start(new ProcessStartInfo("/usr/bin/sox", string.Join(" ", args.Select(a => a == "-g" ? "-e gsm-full-rate" : "\"" + a.Replace('\\', '/') + "\""))) { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }
}
