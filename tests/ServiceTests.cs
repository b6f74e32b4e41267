using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TunerFreeMCE.Tests
{
    public class ServiceTests : MachineTest
    {
        [Fact]
        public void TheServiceRebuildsTheCacheOnItsTimerAndLogsTheCounts()
        {
            string log = Path.Combine(Machine.Data, "..", "service.log");
            File.Delete(log);
            Machine.Store("cacheInterval", "20000");
            Machine.Store("logFile", log);
            Machine.Store("getHulu", "0");
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--debug -l:\"" + log + ".lock\" -d:\"" + Machine.Installed + "\" TunerFreeMCEService.exe");
            start.UseShellExecute = false;
            using (Process service = Process.Start(start))
            {
                try
                {
                    for (int i = 0; i < 1200 && !(File.Exists(log) && File.ReadAllText(log).Contains("Writing to")); i++)
                        Thread.Sleep(100);
                    Thread.Sleep(3000);
                }
                finally
                {
                    service.Kill();
                }
            }
            string written = File.ReadAllText(log);
            Assert.Contains("Loading BBC Radio\nadded 2, removed 0, total 2", written);
            Assert.DoesNotContain("Loading Hulu", written);
            string[] providers = Machine.Cache().Select(p => p.ProgramProvider).Distinct().OrderBy(p => p).ToArray();
            Assert.Equal(new[] { "BBC", "BBCRADIO", "C4Flash", "FiveFlash", "ITV", "MSN" }, providers);
        }
    }
}
