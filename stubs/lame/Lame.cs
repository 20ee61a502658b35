// Stand-in for lame.exe beside the executable: hands its arguments on to Debian's /usr/bin/lame,
// with the program's backslash paths written with slashes. Debian's lame has no --priority (a
// process priority on other systems), so that option and its value are left out.
using System.Diagnostics;
using System.Linq;

static class Lame
{
    static int Main(string[] args)
    {
        var kept = args.Where((a, i) => a != "--priority" && (i == 0 || args[i - 1] != "--priority"));
        Process p = Process.Start(new ProcessStartInfo("/usr/bin/lame", string.Join(" ", kept.Select(a => "\"" + a.Replace('\\', '/') + "\""))) { UseShellExecute = false });
        p.WaitForExit();
        return p.ExitCode;
    }
}
