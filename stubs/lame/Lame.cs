// Stand-in for lame.exe beside the executable: hands its arguments on to Debian's /usr/bin/lame,
// with the program's backslash paths written with slashes.
using System.Diagnostics;
using System.Linq;

static class Lame
{
    static int Main(string[] args)
    {
        Process p = Process.Start(new ProcessStartInfo("/usr/bin/lame", string.Join(" ", args.Select(a => "\"" + a.Replace('\\', '/') + "\""))) { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }
}
