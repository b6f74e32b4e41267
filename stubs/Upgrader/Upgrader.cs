// Stand-in for TunerFreeMCEUpgrader.exe, the vendor's own separate upgrade program, which
// EnormoList.InstallNewVersion starts from the installed directory. It only records, in
// TunerFreeMCEUpgrader.log beside itself, that it was started.
using System;
using System.IO;

namespace TunerFreeMCEUpgrader
{
    public static class Upgrader
    {
        public static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TunerFreeMCEUpgrader.log");
            File.AppendAllText(log, "started " + DateTime.Now.ToString("o") + Environment.NewLine);
        }
    }
}
