using System.IO;
using System.Linq;
using TunerFreeMCECore;
using Xunit;

namespace TunerFreeMCE.Tests
{
    public class CacheBuilderTests : MachineTest
    {
        private static readonly string CacheFile = Path.Combine(Machine.DataFolder, "MelriLio", "TunerFreeMCE", "programList.dat");

        [Fact]
        public void UkAndUsSwitchesTurnTheSourcesOffAndOnWithoutBuilding()
        {
            string output;
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-ukDir \"1\"", out output));
            Preferences prefs = Machine.Settings();
            Assert.Equal(new[] { "0", "0", "0", "0", "0", "0", "WMV" }, new[] { prefs.getBBC, prefs.getITV, prefs.getC4, prefs.getFive, prefs.bbc_radio, prefs.getMSN, prefs.bbc_type });
            Assert.Equal("1", prefs.getHulu);

            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-ukDir 0", out output));
            prefs = Machine.Settings();
            Assert.Equal(new[] { "1", "1", "1", "1", "1", "1" }, new[] { prefs.getBBC, prefs.getITV, prefs.getC4, prefs.getFive, prefs.bbc_radio, prefs.getMSN });

            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-usDir 1", out output));
            Assert.Equal("0", Machine.Settings().getHulu);
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-usDir 0", out output));
            Assert.Equal("1", Machine.Settings().getHulu);

            Assert.False(File.Exists(CacheFile));
            Assert.Equal("", Machine.Requests);
        }

        [Fact]
        public void FirstBuildOnACleanMachineSavesEverySourceAndInstallsThePlugin()
        {
            Machine.EnablePlugin();
            string output;
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-nopause", out output));

            string[] providers = Machine.Cache().Select(p => p.ProgramProvider).Distinct().OrderBy(p => p).ToArray();
            Assert.Equal(new[] { "BBC", "BBCRADIO", "C4Flash", "FiveFlash", "HULU", "ITV", "MSN", "UKCHANNELS" }, providers);
            Assert.Contains("added 4, removed 0, total 4", output);

            BaseChannelList channels = new BaseChannelList("ALL");
            channels.load("ALL");
            Assert.Equal(new[] { "HULU", "dave" }, new[] { channels[channels.Count - 2].ItemCode, channels[channels.Count - 1].ItemCode });
            Assert.Equal("UK", channels[channels.Count - 1].Country);
        }

        [Fact]
        public void PluginFoldersInTheInstalledDirectoryAreEnabledOrMovedToTheAdditionalPlugins()
        {
            string plugins = Path.Combine(Machine.Installed, "plugins");
            string config = "<plugin name=\"{0}\" provider=\"{1}\" programType=\"FLASH\" country=\"UK\"><programTag>item</programTag><programTitleTag>title</programTitleTag>"
                + "<programIdTag>guid</programIdTag><channel name=\"{1}\" code=\"{0}\" logo=\"logo.png\" feed=\"http://www.uktv.example/feeds/dave.xml\" /></plugin>";
            try
            {
                foreach (string name in new[] { "yesterdaytv", "ukchannels" })
                {
                    Directory.CreateDirectory(Path.Combine(plugins, name));
                    File.WriteAllText(Path.Combine(plugins, name, "config.xml"), string.Format(config, name, name.ToUpper()));
                }
                string output;
                Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-nopause", out output));

                Assert.Empty(Directory.GetDirectories(plugins));
                Assert.True(File.Exists(Path.Combine(new PluginManager().additionalPluginsDirectory, "yesterdaytv", "config.xml")));
                Assert.Equal(new[] { "QI", "Taskmaster" }, Machine.Cache().Where(p => p.ProgramProvider == "YESTERDAYTV").Select(p => p.ProgramName).OrderBy(n => n));
                AvailablePlugins listed = new AvailablePlugins();
                listed.loadAvailablePlugins();
                Assert.True(listed.availablePluginChannels.Single().Enabled);
            }
            finally
            {
                if (Directory.Exists(plugins))
                    Directory.Delete(plugins, true);
            }
        }

        [Fact]
        public void HiddenRunSavesTheSourcesAndEndsWithoutWaitingForAKey()
        {
            Machine.Store("getHulu", "0");
            Machine.Store("getMSN", "0");
            string output;
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-hidden", out output));
            Assert.DoesNotContain("Press any key", output);
            Assert.Contains(Machine.Cache(), p => p.ProgramProvider == "FiveFlash");
            Assert.Contains(Machine.Cache(), p => p.ProgramId == "b00eastend1");
        }
    }
}
