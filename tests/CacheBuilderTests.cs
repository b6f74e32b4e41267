/*
 * Checks the cache builder, run as its own program through Machine.Run, and the translators and
 * plugin manager it uses. The switch tests turn sources off and on and must not fetch or build
 * anything; the build tests check which providers reach the saved cache, the requests made and the
 * channel list it leaves. Other tests cover plugin folders, unreadable plugins, version
 * comparison, culture and a failed fetch. Tests that change shared files, the thread culture or
 * the default proxy restore them in finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using TunerFreeMCECore;
using Xunit;

namespace TunerFreeMCE.Tests
{
    public class CacheBuilderTests : MachineTest
    {
        /// <summary>
        /// Path of a cache file that the switch test expects not to exist after it runs.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(Machine.DataFolder, "MelriLio", "TunerFreeMCE", "programList.dat");

        [Fact]
        public void UkAndUsSwitchesTurnTheSourcesOffAndOnWithoutBuilding()
        {
            string output;
            // A quoted "1" is read the same as an unquoted one.
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-ukDir \"1\"", out output));
            Preferences prefs = Machine.Settings();
            // UK set to 1 turns all six UK sources to "0" and bbc_type to WMV, and leaves getHulu
            // at "1".
            Assert.Equal(new[] { "0", "0", "0", "0", "0", "0", "WMV" }, new[] { prefs.getBBC, prefs.getITV, prefs.getC4, prefs.getFive, prefs.bbc_radio, prefs.getMSN, prefs.bbc_type });
            Assert.Equal("1", prefs.getHulu);

            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-ukDir 0", out output));
            prefs = Machine.Settings();
            Assert.Equal(new[] { "1", "1", "1", "1", "1", "1" }, new[] { prefs.getBBC, prefs.getITV, prefs.getC4, prefs.getFive, prefs.bbc_radio, prefs.getMSN });

            // The US switch works the same way on getHulu alone.
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-usDir 1", out output));
            Assert.Equal("0", Machine.Settings().getHulu);
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-usDir 0", out output));
            Assert.Equal("1", Machine.Settings().getHulu);

            // No cache file and an empty request log show that the switches build nothing.
            Assert.False(File.Exists(CacheFile));
            Assert.Equal("", Machine.Requests);
        }

        [Fact]
        public void FirstBuildOnACleanMachineSavesEverySourceAndInstallsThePlugin()
        {
            // The plugin is enabled before the first build so that UKCHANNELS programmes appear
            // beside the seven built-in providers.
            Machine.EnablePlugin();
            string output;
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-nopause", out output));

            string[] providers = Machine.Cache().Select(p => p.ProgramProvider).Distinct().OrderBy(p => p).ToArray();
            Assert.Equal(new[] { "BBC", "BBCRADIO", "C4Flash", "FiveFlash", "HULU", "ITV", "MSN", "UKCHANNELS" }, providers);
            Assert.Contains("added 4, removed 0, total 4", output);
            // MSN shows are read through the ajax address and never through the tag form.
            Assert.Contains("GET http://video.uk.msn.com/browse/tv-shows/show/peep-show?rt=ajax&videocontent=", Machine.Requests);
            Assert.DoesNotContain("show?tag=", Machine.Requests);

            BaseChannelList channels = new BaseChannelList("ALL");
            channels.load("ALL");
            // The plugin's channel follows HULU at the end of the full list and keeps its country.
            Assert.Equal(new[] { "HULU", "dave" }, new[] { channels[channels.Count - 2].ItemCode, channels[channels.Count - 1].ItemCode });
            Assert.Equal("UK", channels[channels.Count - 1].Country);
        }

        [Fact]
        public void PluginFoldersInTheInstalledDirectoryAreEnabledOrMovedToTheAdditionalPlugins()
        {
            string plugins = Path.Combine(Machine.Installed, "plugins");
            // {0} is the folder and channel code, {1} the provider; both plugins share one feed.
            string config = "<plugin name=\"{0}\" provider=\"{1}\" programType=\"FLASH\" country=\"UK\"><programTag>item</programTag><programTitleTag>title</programTitleTag>"
                + "<programIdTag>guid</programIdTag><channel name=\"{1}\" code=\"{0}\" logo=\"logo.png\" feed=\"http://www.uktv.example/feeds/dave.xml\" /></plugin>";
            // yesterdaytv already has a bare config among the additional plugins, so moving must
            // replace it.
            string moved = Path.Combine(new PluginManager().additionalPluginsDirectory, "yesterdaytv");
            try
            {
                Directory.CreateDirectory(moved);
                File.WriteAllText(Path.Combine(moved, "config.xml"), "<plugin name=\"yesterdaytv\" />");
                foreach (string name in new[] { "yesterdaytv", "ukchannels" })
                {
                    Directory.CreateDirectory(Path.Combine(plugins, name));
                    File.WriteAllText(Path.Combine(plugins, name, "config.xml"), string.Format(config, name, name.ToUpper()));
                }
                string output;
                Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-nopause", out output));

                // After the run the installed plugins folder is empty and the replaced config
                // carries the provider from the moved folder.
                Assert.Empty(Directory.GetDirectories(plugins));
                Assert.Contains("provider=\"YESTERDAYTV\"", File.ReadAllText(Path.Combine(moved, "config.xml")));
                Assert.Equal(new[] { "QI", "Taskmaster" }, Machine.Cache().Where(p => p.ProgramProvider == "YESTERDAYTV").Select(p => p.ProgramName).OrderBy(n => n));
                AvailablePlugins listed = new AvailablePlugins();
                listed.loadAvailablePlugins();
                // ukchannels is listed as available and enabled.
                Assert.True(listed.availablePluginChannels.Single().Enabled);
            }
            finally
            {
                // Removes the installed plugins folder even when an assertion fails.
                if (Directory.Exists(plugins))
                    Directory.Delete(plugins, true);
            }
        }

        [Fact]
        public void APluginThatCannotBeReadIsReportedAndTheOthersStillLoad()
        {
            string plugins = new PluginManager().additionalPluginsDirectory;
            string config = "<plugin name=\"{0}\" provider=\"{0}\" programType=\"FLASH\" country=\"UK\"><programTag>item</programTag><programTitleTag>title</programTitleTag>"
                + "<programIdTag>guid</programIdTag><channel name=\"{0}\" code=\"{0}\" logo=\"logo.png\" feed=\"{1}\" /></plugin>";
            // One plugin names a feed file that is never written, one a truncated feed and one a
            // working feed.
            foreach (string[] plugin in new[] { new[] { "MISSING", "missing.xml" }, new[] { "MALFORMED", "feed.xml" }, new[] { "DAVE", "http://www.uktv.example/feeds/dave.xml" } })
            {
                Directory.CreateDirectory(Path.Combine(plugins, plugin[0]));
                File.WriteAllText(Path.Combine(plugins, plugin[0], "config.xml"), string.Format(config, plugin[0], plugin[1]));
            }
            File.WriteAllText(Path.Combine(plugins, "MALFORMED", "feed.xml"), "<rss><channel><item><title>QI</title>");

            using (PluginManager manager = new PluginManager(Machine.Settings()))
            {
                // Parsing continues past the two failures: the manager still counts as loaded and
                // only DAVE's programmes come back.
                TVProgramList list = manager.parsePluginContent(new TVProgramList(), false);
                Assert.True(manager.isLoaded);
                Assert.Equal(new[] { "QI", "Taskmaster" }, list.thePrograms.Select(p => p.ProgramName).OrderBy(n => n));
                // Each failure is reported with the plugin's config path, joined with a backslash.
                Assert.Contains("Failed. " + Path.Combine(plugins, "MISSING") + "\\config.xml: ", manager.ProcessingProgress);
                Assert.Contains("Failed. " + Path.Combine(plugins, "MALFORMED") + "\\config.xml: ", manager.ProcessingProgress);
            }
        }

        [Fact]
        public void APluginIsUpdatedWhenItsVersionIsNewerPartByPart()
        {
            string list = Path.Combine(Machine.Data, "updates.example", "downloads", "plugins", "plugins.xml");
            string original = File.ReadAllText(list);
            try
            {
                // Versions are compared part by part: 1.10 against 1.9 compares 10 with 9 and is
                // newer, though as a decimal number it would be smaller.
                File.WriteAllText(list, original.Replace("<Version>1.0</Version>", "<Version>1.10</Version>"));
                AvailablePlugins plugins = new AvailablePlugins();
                plugins.availablePluginChannels.Add(new AvailablePlugin("UK Channels", "ukchannels", "http://updates.example/downloads/plugins/ukchannels.zip", "1.9", "", "", true));
                plugins.saveAvailablePlugins();
                plugins.downloadLatestPlugins(Machine.Settings());
                // The newer package is downloaded and its config ends up in the plugin's install
                // directory.
                Assert.True(File.Exists(Path.Combine(plugins.availablePluginChannels[0].installDirectory, "config.xml")));
            }
            finally
            {
                File.WriteAllText(list, original);
            }
        }

        [Fact]
        public void TheChannel4DayPagesAndTimesAreReadTheSameUnderAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE uses '.' as its date separator; the quoted '/' in the format below keeps
                // slashes in the day-page address under any culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                TVProgramList list = new C4Translator(Machine.Settings()).loadDatabase(new TVProgramList(), "0");
                Assert.Contains("GET http://www.channel4.com/programmes/4od/episode-list/date/" + DateTime.Now.ToString("yyyy'/'MM'/'dd"), Machine.Requests);
                // Programme 3100101 is expected at 17:00 today whatever the culture.
                Assert.Equal(DateTime.Now.Date.AddHours(17), list.thePrograms.Single(p => p.ProgramId == "3100101").ProgramDate);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AFailedRadioFetchKeepsTheRadioProgrammes()
        {
            TVProgramList list = new TVProgramList();
            list.Add(Machine.Program("The Archers", "Sunday", "BBCRADIO", "bbc_radio_four", "b00archers1", "FLASH", DateTime.Now));
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            try
            {
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9"); // the network is down
                // The radio fetch fails, yet the list keeps the programme already in it.
                new iPlayerTranslator(Machine.Settings()).loadRadioDatabase(list, "0");
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            Assert.Equal("b00archers1", list.thePrograms.Single().ProgramId);
        }

        [Fact]
        public void HiddenRunSavesTheSourcesAndEndsWithoutWaitingForAKey()
        {
            // Hulu and MSN are off, so the hidden run fetches only the other sources.
            Machine.Store("getHulu", "0");
            Machine.Store("getMSN", "0");
            string output;
            Assert.Equal(0, Machine.Run("TunerFreeMCECacheBuilder.exe", "-hidden", out output));
            // Hidden runs do not wait for a key, but the Five and BBC programmes are still saved.
            Assert.DoesNotContain("Press any key", output);
            Assert.Contains(Machine.Cache(), p => p.ProgramProvider == "FiveFlash");
            Assert.Contains(Machine.Cache(), p => p.ProgramId == "b00eastend1");
        }
    }
}
