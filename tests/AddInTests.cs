/*
 * Starts the add-in the way its host does and checks where it goes and what it builds: the
 * first-run set-up, the channel list, the player links, compiled snippets and a download. Launch
 * creates the add-in by reflection, calls Initialize and then Launch with the current host, and
 * hands back the page session it navigated with. Several tests check that a second launch, or a
 * launch with caching switched off, goes to the messages page instead of the first-run page. Links
 * and downloads are checked against files in the installed directory and the personal folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Microsoft.MediaCenter.Hosting;
using TunerFreeMCECore;
using Xunit;

namespace TunerFreeMCE.Tests
{
    public class AddInTests : MachineTest
    {
        /// <summary>Starts the add-in as Media Center does, and gives back the page it went to.</summary>
        private static PageSession Launch()
        {
            // The type is looked up by assembly-qualified name and throws if it is absent; the
            // same object is used as the module and then as the entry point.
            object addIn = Activator.CreateInstance(Type.GetType("TunerFreeMCE.MyAddIn, TunerFreeMCE", true));
            ((IAddInModule)addIn).Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
            ((IAddInEntryPoint)addIn).Launch(AddInHost.Current);
            Assert.True(AddInHost.Current.ApplicationContext.SingleInstance);
            // PageSession.Last is the session the add-in navigated with, so the caller can read
            // its page and properties.
            return PageSession.Last;
        }

        [Fact]
        public void FirstLaunchSetsUpAndBuildsTheCacheThenTheNextGoesToTheMessages()
        {
            PageSession session = Launch();
            Assert.Equal("resx://TunerFreeMCE/TunerFreeMCE.Resources/FirstRun", session.CurrentPage);
            // The first run fills in the cache interval; 4.32e7 is the same value the next test
            // stores as the text "43200000".
            Assert.Equal(4.32e7, Machine.Settings().cacheInterval);
            EnormoList list = (EnormoList)session.CurrentProperties["EnormoList"];
            Assert.Equal("plugins information", list.MOTDUI.MOTDMessage);
            Assert.Contains(Machine.Cache(), p => p.ProgramProvider == "HULU");
            // The page's EnormoList already shows the plugin message, the cache holds HULU
            // programmes and no error is shown.
            Assert.False(list.ShowError);

            // The second launch finds the set-up done and goes to the messages page.
            Assert.Equal("resx://TunerFreeMCE/TunerFreeMCE.Resources/MessagesPage", Launch().CurrentPage);
        }

        [Fact]
        public void CachingSwitchedOffIsNotTakenForAFirstRun()
        {
            Machine.Store("cacheInterval", "43200000");
            new AvailablePlugins().downloadLatestPlugins(Machine.Settings());
            PreferencesUI ui = new PreferencesUI(Machine.Settings(), new TunerFreeAddInPageSession());
            // Index 0 turns caching off when saved; the launch must still not be taken for a first
            // run, and the interval is left negative.
            ui.GetFrequency.ChosenIndex = 0;
            ui.savePreferences();

            Assert.Equal("resx://TunerFreeMCE/TunerFreeMCE.Resources/MessagesPage", Launch().CurrentPage);
            Assert.True(Machine.Settings().cacheInterval < 0);
            // A null session is enough to read the setting back, and the negative interval maps
            // back to index 0.
            Assert.Equal(0, new PreferencesUI(Machine.Settings(), null).GetFrequency.ChosenIndex);
        }

        [Fact]
        public void ChannelListHoldsTheEnabledSourcesChannelsThenThePluginChannels()
        {
            // With getC4 at "0" no channel is expected between bbc_radio_cymru and ITV1, yet
            // findChannel and getCountryForChannel still know More4.
            Machine.Store("getC4", "0");
            EnormoList list = new EnormoList(new TunerFreeAddInPageSession());
            Assert.Equal(new[] { "bbc_one", "bbc_two", "bbc_three", "bbc_four", "cbbc", "cbeebies", "bbc_news24", "bbc_hd", "bbc_radio_one" }, Codes(list.TheChannelList).Take(9));
            Assert.Equal(new[] { "bbc_radio_cymru", "ITV1", "ITV2", "ITV3", "ITV4", "Five", "MSN", "HULU" }, Codes(list.TheChannelList).Skip(24));
            Assert.Equal("More4", list.findChannel("More4").ItemCode);
            Assert.Equal("UK", list.getCountryForChannel("More4"));

            Machine.Store("getC4", "1");
            Machine.Store("bbc_radio", "0");
            // With C4 back on, radio off, bbc_alba on and a plugin installed, bbc_alba follows
            // bbc_hd at position 8, and the plugin's dave comes after HULU at the end.
            Machine.Store("bbc_alba", "1");
            Machine.InstallPlugin();
            list = new EnormoList(new TunerFreeAddInPageSession());
            Assert.Equal(new[] { "bbc_hd", "bbc_alba", "ITV1" }, Codes(list.TheChannelList).Skip(7).Take(3));
            Assert.Equal(new[] { "HULU", "dave" }, Codes(list.TheChannelList).Skip(18));
            Assert.Equal("UK", list.getCountryForChannel("dave"));
            Assert.Equal("US", list.findChannel("HULU").Country);
        }

        private static IEnumerable<string> Codes(ChannelList channels)
        {
            return Enumerable.Range(0, channels.Count).Select(i => ((ChannelListData)channels[i]).ItemCode);
        }

        [Fact]
        public void DynamicCodeRunsASnippetOrGivesTheCompilersErrors()
        {
            Environment.CurrentDirectory = Machine.Installed;
            // The extra arguments arrive as Parameters, so 7 gives 7 × 6 = 42.
            Assert.Equal(42, DynamicCode.executeDynamicCode("return (int)Parameters[0] * 6;", 7));
            int loaded = AppDomain.CurrentDomain.GetAssemblies().Length;
            Assert.Equal(48, DynamicCode.executeDynamicCode("return (int)Parameters[0] * 6;", 8));
            // The same snippet run a second time with 8 loads no further assembly into the domain.
            Assert.Equal(loaded, AppDomain.CurrentDomain.GetAssemblies().Length);
            // A failed compile returns text rather than throwing: the error count, a CRLF, then a
            // line for each error that names the bad identifier.
            string errors = (string)DynamicCode.executeDynamicCode("return undefinedName;");
            Assert.StartsWith("1 Errors:\r\nLine: ", errors);
            Assert.Contains("undefinedName", errors);
        }

        [Fact]
        public void PlayLinksNameAPlayerPageOfTheInstalledDirectoryWithTheProgramme()
        {
            Preferences prefs = Machine.Settings();
            var programmes = new[]
            {
                Machine.Program("EastEnders", "11/12/2026", "BBC", "bbc_one", "b00eastend1", "FLASH", DateTime.Now),
                Machine.Program("The Archers", "Sunday", "BBCRADIO", "bbc_radio_four", "b00archers1", "FLASH", DateTime.Now),
                Machine.Program("The Office", "Local Ad", "HULU", "HULU", "60003", "FLASH", DateTime.Now),
                Machine.Program("The Inbetweeners", "Series 1", "C4Flash", "E4", "3100202", "FLASH", DateTime.Now),
            };
            // The expected id below shows the '#' of this link written as "___".
            programmes[3].ProgramLink = "http://www.channel4.com/programmes/the-inbetweeners/4od#3100202";
            EnormoList list = new EnormoList(new TunerFreeAddInPageSession());
            list.setChannel("bbc_one");
            // The fifth link comes from the live entry at index 0 of bbc_one.
            var links = programmes.Select(p => p.getPlayLink(prefs)).Concat(new[] { list.getMyPrograms()[0].getPlayLink(prefs) }).ToArray();

            var pages = new[] { "FlashPlayer.htm", "FlashPlayer.htm", "HuluPlayer.htm", "FlashPlayer.htm", "BBCLive.htm" };
            // Ids are compared after URL decoding; the live entry's id is itself an address with
            // its own query.
            var ids = new[] { "b00eastend1", "b00archers1", "Nb2PLqSP3ctIC7XLqd5-Qg", "http://www.channel4.com/programmes/the-inbetweeners/4od___3100202", "http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=bbc_one_london" };
            var titles = new[] { "EastEnders", "The Archers", "The Office", "The Inbetweeners", "BBC One Live" };
            for (int i = 0; i < links.Length; i++)
            {
                Assert.StartsWith(prefs.installedDirectory + pages[i] + "?", links[i]);
                Assert.True(File.Exists(Path.Combine(Machine.Installed, pages[i])));
                // The query is everything after the first '?', so any '?' inside a value stays in
                // it.
                string query = links[i].Substring(links[i].IndexOf('?') + 1);
                Assert.Equal(ids[i], Value(query, "id"));
                Assert.Equal(titles[i], Value(query, "title"));
            }
            // The focus sound drops its first seven characters and the rest must name an existing
            // file.
            Assert.True(File.Exists(list.FocusSound.Substring(7)));
        }

        [Fact]
        public void ABbcDownloadLandsInThePersonalFolderAndPlays()
        {
            TVProgram programme = Machine.Program("EastEnders", "11/12/2026", "BBC", "bbc_one", "b00eastend1", "WMV", DateTime.Now);
            Machine.WriteCache(programme);
            // The download file name is expected in the personal folder, under a name other than
            // the programme id.
            string personal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "b00eastver1.wmv");
            File.Delete(personal);
            Preferences prefs = Machine.Settings();
            ThumbnailData thumbnail = new ThumbnailData(new EnormoList(new TunerFreeAddInPageSession()), false, new Favorites(prefs), prefs);
            thumbnail.SetProgram(programme, "", prefs);
            Assert.False(thumbnail.downloadExists);

            thumbnail.DownloadFailed = true; // an earlier try that failed
            thumbnail.downloadProgram();
            // Polls up to 100 times at 100 ms, about ten seconds, for the download to finish.
            for (int i = 0; i < 100 && !thumbnail.DownloadCompleted; i++)
                Thread.Sleep(100);
            Assert.False(thumbnail.DownloadFailed);
            Assert.True(File.Exists(personal));
            Assert.True(thumbnail.downloadExists);
            thumbnail.playDownload();
            // Playing the download passes the personal folder and the file name joined with a
            // backslash.
            Assert.Equal("Video: " + Path.GetDirectoryName(personal) + "\\b00eastver1.wmv", AddInHost.Current.MediaCenterEnvironment.MediaPlayed.Single());
            Assert.Equal(1, AddInHost.Current.MediaCenterEnvironment.MediaExperience.FullScreenRequests);
            File.Delete(personal);
        }

        private static string Value(string query, string name)
        {
            // Takes the first name=value pair; for the live link's id the special case below takes
            // over.
            string pair = query.Split('&').First(p => p.StartsWith(name + "="));
            if (name == "id" && query.Contains("epid="))
                pair = query.Substring(query.IndexOf("id=")).Split(new[] { "&title=" }, StringSplitOptions.None)[0];
            return HttpUtility.UrlDecode(pair.Substring(name.Length + 1));
        }
    }
}
