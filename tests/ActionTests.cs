/*
 * Exercises what the add-in does when the markup calls one of its actions, against the host,
 * session and settings that the tests read back. xUnit builds a new instance for every test, so
 * each test gets its own page session, the current MediaCenterEnvironment and an EnormoList built
 * over a cache of five programmes written in the constructor. The tests then check what the host
 * recorded (pages navigated, media played, dialogs shown, schedule requests) and what was saved to
 * settings or files. Tests that rewrite shared files keep the old text and put it back in finally,
 * so the other tests still see it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.TV.Scheduling;
using TunerFreeMCECore;
using Xunit;

namespace TunerFreeMCE.Tests
{
    /// <summary>What the add-in does with a programme or a setting, as the markup calls it.</summary>
    public class ActionTests : MachineTest
    {
        /// <summary>
        /// Taken once, when the class is first used; every cached programme is dated from it, and
        /// one EastEnders episode is dated a day earlier than the rest.
        /// </summary>
        private static readonly DateTime Today = DateTime.Now.Date;
        private readonly TunerFreeAddInPageSession session = new TunerFreeAddInPageSession();
        private readonly MediaCenterEnvironment host;
        /// <summary>
        /// Not readonly because the version and kill tests build a fresh EnormoList, so that it
        /// reads the settings they have just changed.
        /// </summary>
        private EnormoList list;

        public ActionTests()
        {
            host = AddInHost.Current.MediaCenterEnvironment;
            // Two EastEnders episodes on one channel let playing reach the episode page, while the
            // WMV item and the radio programme cover the two ways media is played.
            Machine.WriteCache(
                Machine.Program("Doctor Who", "The Christmas Star", "BBC", "bbc_one", "b00doctorw1", "FLASH", Today),
                Machine.Program("EastEnders", "Trouble at the Vic", "BBC", "bbc_one", "b00eastend1", "FLASH", Today.AddDays(-1)),
                Machine.Program("EastEnders", "The Square gathers", "BBC", "bbc_one", "b00eastend2", "FLASH", Today),
                Machine.Program("Film Four Feature", "Part 1", "C4Flash", "C4", "c4film", "WMV", Today),
                Machine.Program("Foyle Breakfast", "Monday", "BBCRADIO", "bbc_radio_foyle", "b00foyle001", "FLASH", Today));
            // Built after the cache is written, so the rows it serves come from these five
            // programmes.
            list = new EnormoList(session);
        }

        private ThumbnailData Row(string channel, int index)
        {
            // The channel is switched first, so the index counts within that channel's rows: in
            // the play test index 1 on bbc_one is Doctor Who, while AddInTests shows that index 0
            // there is the channel's live entry.
            list.setChannel(channel);
            return (ThumbnailData)list[index];
        }

        private static string WaitFor(string file)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, for a file written by another
            // process; the extra 200 ms gives the writer time to finish. An empty string means the
            // file never appeared.
            for (int i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        private static string Script(string name, string log)
        {
            string script = Path.Combine(Machine.Data, "..", name);
            // The script appends its own name to the log; echo adds a newline, which is why the
            // kill test expects "vpn-off\n". The call waits for chmod to end, so the path handed
            // back is already runnable.
            File.WriteAllText(script, "#!/bin/sh\necho " + name + " >> '" + log + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x '" + script + "'").WaitForExit();
            return script;
        }

        [Fact]
        public void PlayOpensTheRightPlayerAndRecordsTheWatch()
        {
            Preferences prefs = Machine.Settings();
            list.play(Row("bbc_one", 1));
            // Doctor Who's row navigates straight to the player page, with id, provider, title and
            // episode in the query and spaces written as '+'.
            Assert.Equal("ExtensibilityUrl: " + prefs.installedDirectory + "FlashPlayer.htm?id=b00doctorw1&provider=BBC&title=Doctor+Who&episode=The+Christmas+Star", host.PagesNavigated.Single());

            // The two EastEnders episodes share one row, so playing it opens the episode page with
            // a channel key made of "EPISODES", the title, "C" and the channel, instead of playing
            // anything.
            list.play(Row("bbc_one", 2));
            Assert.Equal("@resx://TunerFreeMCE/TunerFreeMCE.Resources/Episodes", session.CurrentPage);
            Assert.Equal("EPISODES:EastEnders:C:bbc_one", session.CurrentProperties["Channel"]);

            // The WMV item goes to the player as video and the radio programme as audio; only one
            // full-screen request is expected across the two.
            list.play(Row("C4", 0));
            list.play(Row("bbc_radio_foyle", 0));
            Assert.Equal(new[] { "Video: http://www.example.test/c4film", "Audio: http://bbc.co.uk/radio/listen/live/rf.asx" }, host.MediaPlayed);
            Assert.Equal(1, host.MediaExperience.FullScreenRequests);

            // A new Favorites built from settings read again shows that both watches were saved
            // and not only held in memory.
            Favorites favourites = new Favorites(Machine.Settings());
            Assert.True(favourites.wasWatched("Doctor Who", "b00doctorw1"));
            Assert.True(favourites.wasWatched("Film Four Feature", "c4film"));
        }

        [Fact]
        public void AddToPlaylistQueuesAndStartsThePlaylist()
        {
            list.addToPlaylist(Row("C4", 0));
            list.addToPlaylist(Row("bbc_radio_foyle", 0));
            // Both items are queued in order; Assert.Single with a value checks that the playlist
            // start appears exactly once among what the host played, so the second item does not
            // start it again.
            Assert.Equal(new[] { "http://www.example.test/c4film", "http://bbc.co.uk/radio/listen/live/rf.asx" }, list._playlist.Items);
            Assert.True(list._playlist.IsActive);
            Assert.Single(host.MediaPlayed, "Playlist: Microsoft.MediaCenter.MediaCollection");
        }

        [Fact]
        public void RecordSeriesMakesAScheduleRequestForTheTitle()
        {
            // The ampersand in the title is expected to reach the schedule request unchanged.
            list.recordSeries("Tom & Jerry");
            Assert.Equal("Tom & Jerry", EventSchedule.Requests.Single().Title);
        }

        [Fact]
        public void SavingAToggledPluginInstallsItAndParsesItsFeed()
        {
            // A clean machine with an empty cache means only the plugin can add UKCHANNELS
            // programmes.
            Machine.Clean();
            Machine.WriteCache();
            new AvailablePlugins().downloadLatestPlugins(Machine.Settings());
            PreferencesUI ui = new PreferencesUI(Machine.Settings(), session);
            ui.loadPlugins();
            Assert.Equal(new[] { "UK Channels" }, ui.PluginItems.Select(p => p.PluginName));

            // Only saving applies the toggle: after savePreferences the test expects the plugin's
            // config folder and both of its feed programmes in the cache.
            ui.PluginItems[0].EnabledFlag.Value = true;
            ui.savePreferences();
            Assert.True(File.Exists(Path.Combine(Machine.DataFolder, "MillieSoft", "TunerFreeMCE", "plugins", "ukchannels", "config.xml")));
            Assert.Equal(new[] { "QI", "Taskmaster" }, Machine.Cache().Where(p => p.ProgramProvider == "UKCHANNELS").Select(p => p.ProgramName).OrderBy(n => n));
        }

        [Fact]
        public void ANewerVersionOffersTheUpgradeThatCanBeIgnoredPutOffOrInstalled()
        {
            // The version check reads its answer from this file, as "version|installer address".
            string answer = Path.Combine(Machine.Data, "www.vendor.example", "downloads", "current_tunerfree_version.php");
            string original = File.ReadAllText(answer);
            string upgraderLog = Path.Combine(Machine.Installed, "TunerFreeMCEUpgrader.log");
            File.Delete(upgraderLog);
            try
            {
                File.WriteAllText(answer, "1.2.0|http://www.vendor.example/downloads/TunerFreeMCE.msi");
                // With 102 as the dialog answer the test expects the offered version to be stored
                // as ignoreVersion, after which a second check shows no dialog.
                host.NextDialogResult = (DialogResult)102;
                list.checkNewVersion();
                Assert.StartsWith("New Version: You are currently running version 1.0.0 of TunerFree MCE. Version 1.2.0 is now available.", host.DialogsShown.Single());
                Assert.Equal("1.2.0", Machine.Settings().ignoreVersion);
                list.checkNewVersion();
                Assert.Single(host.DialogsShown);

                // A newer 1.3.0 is not covered by the ignored 1.2.0, so a second dialog appears;
                // answer 101 sets remindDate to tomorrow, and a fresh list checking on the same
                // day shows nothing.
                File.WriteAllText(answer, "1.3.0|http://www.vendor.example/downloads/TunerFreeMCE.msi");
                host.NextDialogResult = (DialogResult)101;
                list.checkNewVersion();
                Assert.Equal(2, host.DialogsShown.Count);
                Assert.Equal(DateTime.Now.Date.AddDays(1), Machine.Settings().remindDate);
                list = new EnormoList(session);
                list.checkNewVersion();
                Assert.Equal(2, host.DialogsShown.Count);

                // Moving remindDate to yesterday, in the round-trip "o" format, makes the offer
                // due again; answer 100 is expected to close the application and start the
                // upgrader, seen through its log.
                Machine.Store("remindDate", DateTime.Now.AddDays(-1).ToString("o"));
                list = new EnormoList(session);
                host.NextDialogResult = (DialogResult)100;
                list.checkNewVersion();
                Assert.True(AddInHost.Current.ApplicationContext.Closed);
                Assert.StartsWith("started", WaitFor(upgraderLog));
            }
            finally
            {
                File.WriteAllText(answer, original);
                File.Delete(upgraderLog);
            }
        }

        [Fact]
        public void BuyingLeavesTheLicenceRefusedAndShowsTheError()
        {
            PreferencesUI ui = new PreferencesUI(Machine.Settings(), session);
            ui.buyLicense();
            // The purchase page opens in another process, seen through the browser log, carrying
            // the product, the price and the machine's localGUID followed by "|TF".
            string opened = WaitFor(Machine.BrowserLog);
            Assert.Contains("item_name=TunerFreeMCE", opened);
            Assert.Contains("amount=9.99", opened);
            Assert.Contains("custom=" + Machine.Settings().localGUID + "|TF", opened);
            Assert.True(ui.CompleteButtonVisiblity);

            // The mixed-case address is stored in lower case; the test expects the licence to stay
            // refused, an error to be the last dialog shown and the buy button to be visible
            // again.
            ui.EmailAddress.Value = "Viewer@Example.test";
            ui.confirmPurchase();
            Assert.False(ui.IsLicensed);
            Assert.Equal("viewer@example.test", Machine.Settings().registrationEmail);
            Assert.StartsWith("error: Your license could not be confirmed.", host.DialogsShown.Last());
            Assert.True(ui.BuyButtonVisiblity);
        }

        [Fact]
        public void TheNextMessageOfTheDayFollowsTheFirst()
        {
            MOTDUI messages = list.MOTDUI;
            string first = messages.MOTDTitle;
            messages.nextMessage();
            // The two stored messages may come in either order, so both titles are sorted before
            // comparing.
            Assert.Equal(new[] { "Plug-ins", "Welcome" }, new[] { first, messages.MOTDTitle }.OrderBy(t => t));

            // Only a message of priority 0, then none left to show.
            string motd = Path.Combine(Machine.DataFolder, "MillieSoft", "TunerFreeMCE", "TunerFreeMOTD.dat");
            string only = "<ArrayOfMOTD><MOTD><messageText>Only this</messageText><messageTitle>Notice</messageTitle><imageURL /><priority>0</priority><expiryDate>{0}</expiryDate></MOTD></ArrayOfMOTD>";
            // The "s" format writes the expiry as a sortable date; a message that expires tomorrow
            // stays shown after nextMessage, as the only one there is.
            File.WriteAllText(motd, string.Format(only, DateTime.Now.AddDays(1).ToString("s")));
            messages = new EnormoList(session).MOTDUI;
            messages.nextMessage();
            Assert.Equal("Notice", messages.MOTDTitle);
            // Once that message has expired, a fresh list has nothing to show and the message text
            // is empty.
            File.WriteAllText(motd, string.Format(only, DateTime.Now.AddDays(-1).ToString("s")));
            messages = new EnormoList(session).MOTDUI;
            messages.nextMessage();
            Assert.Equal("", messages.MOTDMessage);
        }

        [Fact]
        public void TheKillCommandRuns()
        {
            string log = Path.Combine(Machine.Data, "..", "vpn.log");
            File.Delete(log);
            Machine.Store("killVPNCommand", Script("vpn-off", log));
            // The stored command is read when an EnormoList is built, hence the new list before
            // the kill button is expected to be visible.
            list = new EnormoList(session);
            Assert.True(list.killVPNVisible);
            list.killVPN();
            Assert.Equal("vpn-off\n", WaitFor(log));
        }

        [Fact]
        public void TheBackgroundPictureComesFromTheTvdb()
        {
            // The title inside the episode key is what the series lookup uses, as the logged
            // request shows.
            list.setChannel("EPISODES:EastEnders:C:bbc_one");
            Assert.Equal("http://www.thetvdb.com/banners/fanart/original/71470-1.jpg", list.BackgroundPicture.Source);
            Assert.Contains("GET http://www.thetvdb.com/api/GetSeries.php?seriesname=EastEnders", Machine.Requests);
            // A title with a space and an ampersand is percent-escaped in the lookup; the tab
            // after it in the expected text means the escaped name must end the logged address.
            list.setBackgroundPicture(Machine.Program("Tom & Jerry", "#1", "C4Flash", "E4", "c4tom", "FLASH", Today));
            Assert.Contains("GetSeries.php?seriesname=Tom%20%26%20Jerry\t", Machine.Requests);
        }
    }
}
