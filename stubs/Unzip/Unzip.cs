// Stand-in for unzip.exe, the outside program shipped in the installed directory: it hands its
// arguments to Debian's unzip.
using System.Diagnostics;

namespace Unzip
{
    public static class Unzip
    {
        public static int Main(string[] args)
        {
            ProcessStartInfo unzip = new ProcessStartInfo("unzip");
            unzip.UseShellExecute = false;
            foreach (string argument in args)
            {
                unzip.Arguments += "\"" + argument + "\" ";
            }
            using (Process process = Process.Start(unzip))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
