/*
 * Each test starts on a clean machine and a cache of ten programmes dated relative to today's
 * midnight, then switches an EnormoList with the codes the markup passes to setChannel and the
 * search methods, and reads the names, episodes, ids and links it ends up listing. Entries whose
 * names begin with a space are the live entries listed ahead of a channel's programmes. A test
 * that changes the cache or settings builds a new EnormoList after the change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TunerFreeMCECore;
using Xunit;

namespace TunerFreeMCE.Tests
{
    /// <summary>The ways the add-in lists programmes, through EnormoList as the markup calls it.</summary>
    public class ListingTests : MachineTest
    {
        /// <summary>
        /// Fixed once for the class, so every programme date and every expected date view is
        /// counted from the same midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Now.Date;
        private EnormoList list;

        public ListingTests()
        {
            TVProgram office = Machine.Program("The Office", "Local Ad", "HULU", "HULU", "60003", "FLASH", Today.AddHours(-30));
            office.Categories.Add("Comedy");
            TVProgram house = Machine.Program("House", "Pilot", "HULU", "HULU", "60101", "FLASH", Today.AddHours(-30));
            house.Categories.Add("Drama");
            // The times fall into the date views as follows: Today+1h and Today+2h into D:0,
            // Today-4h into D:1, Today-30h (18:00 two days back) into D:2, Today-3d+20h into D:3,
            // Today-6d+7h into D:6, Today-7d+12h and Today-10d into D:2weeks, and Today-20d into
            // D:1month.
            Machine.WriteCache(
                Machine.Program("Doctor Who", "The Christmas Star", "BBC", "bbc_one", "b00doctorw1", "FLASH", Today.AddHours(1)),
                Machine.Program("EastEnders", "Trouble at the Vic", "BBC", "bbc_one", "b00eastend1", "FLASH", Today.AddHours(-4)),
                Machine.Program("EastEnders", "The Square gathers", "BBC", "bbc_one", "b00eastend2", "FLASH", Today.AddHours(2)),
                Machine.Program("Top Gear", "Series 40", "BBC", "bbc_two", "b00topgear1", "FLASH", Today.AddDays(-3).AddHours(20)),
                Machine.Program("The Archers", "Sunday", "BBCRADIO", "bbc_radio_four", "b00archers1", "FLASH", Today.AddDays(-7).AddHours(12)),
                Machine.Program("Foyle Breakfast", "Monday", "BBCRADIO", "bbc_radio_foyle", "b00foyle001", "FLASH", Today.AddDays(-6).AddHours(7)),
                Machine.Program("Coronation Street", "Roy's cafe", "ITV", "ITV1", "31001", "FLASH", Today.AddDays(-10)),
                Machine.Program("Come Dine With Me", "Brighton", "C4Flash", "C4", "3100101", "FLASH", Today.AddDays(-20)),
                office, house);
            list = new EnormoList(new TunerFreeAddInPageSession());
        }

        /// <summary>
        /// The type picks which menu the list serves: channel, date, category or live, as the last
        /// test reads them.
        /// </summary>
        private static iPlayerList Menu(string type)
        {
            iPlayerList menu = new iPlayerList();
            menu.type = type;
            return menu;
        }

        private string[] Names()
        {
            return list.getMyPrograms().Select(p => p.ProgramName).ToArray();
        }

        /// <summary>
        /// Passing ErrorText as the message makes a failed switch report the list's own error.
        /// </summary>
        private string[] Show(string code)
        {
            list.setChannel(code);
            Assert.False(list.ShowError, list.ErrorText);
            return Names();
        }

        [Fact]
        public void AChannelListsItsProgrammesWithTheLiveEntryFirstAndEpisodesGrouped()
        {
            // The script appends one "uk" line each time it runs, so the file shows how often the
            // list started the switch command.
            string switched = Path.Combine(Machine.Data, "..", "switched.log");
            string script = Path.Combine(Machine.Data, "..", "switch-uk.sh");
            File.WriteAllText(script, "#!/bin/sh\necho uk >> '" + switched + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x '" + script + "'").WaitForExit();
            Machine.Store("defaultCountry", "US");
            Machine.Store("switchUKCommand", script);
            // This local list is built after the settings are stored so it is made with them; it
            // hides the field.
            EnormoList list = new EnormoList(new TunerFreeAddInPageSession());

            list.setChannel("bbc_one");
            Assert.Equal(new[] { " BBC One", "Doctor Who", "EastEnders" }, list.getMyPrograms().Select(p => p.ProgramName));
            TVProgram grouped = list.getMyPrograms()[2];
            // The two EastEnders episodes become one entry whose link reopens them through the
            // EPISODES code, which gives three entries in all.
            Assert.Equal(new[] { "2 episodes", "EPISODES:EastEnders:C:bbc_one", "PROGRAMS" }, new[] { grouped.ProgramEpisode, grouped.ProgramLink, grouped.ProgramProvider });
            Assert.Equal(3, list.Count);
            list.setChannel("bbc_two");
            // The command is polled for up to 50 × 100 ms, then 300 ms more lets any second run
            // append before the read; after both switches the file must hold exactly one line.
            for (int i = 0; i < 50 && !File.Exists(switched); i++)
                Thread.Sleep(100);
            Thread.Sleep(300);
            Assert.Equal("uk\n", File.ReadAllText(switched));
        }

        [Fact]
        public void EveryChannelOfTheChannelMenuOpensItsOwnProgrammes()
        {
            iPlayerList menu = Menu("channel");
            string[] codes = Enumerable.Range(0, menu.Count).Select(i => ((iPlayerListData)menu[i]).ItemCode).ToArray();
            // The cache is replaced with one programme per menu channel, and the list is rebuilt
            // so that it reads that cache.
            Machine.WriteCache(codes.Select(c => Machine.Program("Show on " + c, "Today", "BBC", c, "id" + c, "FLASH", Today)).ToArray());
            list = new EnormoList(new TunerFreeAddInPageSession());
            foreach (string code in codes)
                Assert.Equal(new[] { "Show on " + code }, Show(code).Where(n => !n.StartsWith(" ")));
        }

        [Fact]
        public void RadioFoylesLiveEntryShowsOnItsChannel()
        {
            Assert.Equal(new[] { " Radio Foyle Live", "Foyle Breakfast" }, Show("bbc_radio_foyle"));
        }

        [Fact]
        public void EachDayOfTheCacheIsReachedByOneDateView()
        {
            // With the dates traced in the constructor, each of the ten cached programmes falls
            // into exactly one of these views.
            Assert.Equal(new[] { "Doctor Who", "EastEnders" }, Show("D:0"));
            Assert.Equal(new[] { "EastEnders" }, Show("D:1"));
            Assert.Equal(new[] { "House", "The Office" }, Show("D:2"));
            Assert.Equal(new[] { "Top Gear" }, Show("D:3"));
            // Top Gear was cached at 20:00 three days back, so the only entry's date text ends
            // with that time.
            Assert.EndsWith(", 20:00", ((ThumbnailData)list[0]).ProgramDate);
            Assert.Equal(new[] { "Foyle Breakfast" }, Show("D:6"));
            Assert.Equal(new[] { "Coronation Street", "The Archers" }, Show("D:2weeks"));
            Assert.Equal(new[] { "Come Dine With Me" }, Show("D:1month"));
        }

        [Fact]
        public void AProviderAndAHuluCategoryListOnlyTheirs()
        {
            Assert.Equal(new[] { "Foyle Breakfast", "The Archers" }, Show("PROVIDER:BBCRADIO"));
            // House is Drama, so only The Office is listed under the Comedy category.
            Assert.Equal(new[] { "The Office" }, Show("HULUComedy"));
        }

        [Fact]
        public void SearchInItsThreeModesAndAJumpToALetter()
        {
            // Plain search matches programme names only, so "christmas", which appears only in an
            // episode title, finds nothing until episodes are searched too.
            list.searchPrograms("who");
            Assert.Equal(new[] { "Doctor Who" }, Names());
            list.searchPrograms("christmas");
            Assert.Empty(Names());
            list.searchProgramsWithEpisodes("christmas");
            Assert.Equal(new[] { "Doctor Who" }, Names());
            list.searchProgramsWithEpisodes("about");
            Assert.Empty(Names());

            // Every cached description begins "About", so all ten programmes match, and the two
            // EastEnders episodes are grouped into one entry, which gives nine; the group's link
            // carries the search term rather than a channel.
            list.searchData("about");
            Assert.Equal(9, list.Count);
            Assert.Equal("EPISODES:EastEnders:S:about", list.getMyPrograms()[3].ProgramLink);
            Assert.True(list.SearchCompleted);
            list.setListPosition("D8");
            Assert.Equal(6, list.PressedIndex);
        }

        [Fact]
        public void TheEpisodesOfAProgrammeComeNewestFirst()
        {
            // Episodes are listed newest first, Today+2h before Today-4h, and the S form keeps
            // only episodes matching its term.
            Show("EPISODES:EastEnders:C:bbc_one");
            Assert.Equal(new[] { "The Square gathers", "Trouble at the Vic" }, list.getMyPrograms().Select(p => p.ProgramEpisode));
            Show("EPISODES:EastEnders:S:vic");
            Assert.Equal(new[] { "Trouble at the Vic" }, list.getMyPrograms().Select(p => p.ProgramEpisode));
        }

        [Fact]
        public void FavouritesAddedBlockedWatchedAndFromTheNetwork()
        {
            list.addFavorite("Top Gear");
            list.blockFavorite("Doctor Who");
            new Favorites(Machine.Settings()).addWatched("EastEnders", "b00eastend1");
            list = new EnormoList(new TunerFreeAddInPageSession());

            // Doctor Who is left out after being blocked, and EastEnders is listed after one of
            // its episodes was recorded as watched.
            Assert.Equal(new[] { "EastEnders", "Top Gear" }, Show("FAVORITES"));
            Show("NEWFAVORITES");
            // NEWFAVORITES lists the favourites' episodes not yet watched, so b00eastend1 is left
            // out.
            Assert.Equal(new[] { "b00eastend2", "b00topgear1" }, list.getMyPrograms().Select(p => p.ProgramId));
            Assert.Equal(new[] { "EastEnders", "Top Gear" }, Show("MELRILIO"));
            Assert.Contains("GET http://www.melrilio.example/WatchedReader.php", Machine.Requests);

            Machine.Store("twitterToken", "token9");
            Machine.Store("twitterTokenSecret", "secret9");
            list = new EnormoList(new TunerFreeAddInPageSession());
            Assert.Equal(new[] { "The Archers" }, Show("TWITTER"));
            Assert.True(list.ShowingTwitterFavorites);
        }

        [Fact]
        public void OpeningFavouritesKeepsTheWatchHistory()
        {
            Favorites favourites = new Favorites(Machine.Settings());
            favourites.addAdded("EastEnders");
            favourites.addWatched("EastEnders", "b00eastend1");
            // Working out the favourites must leave the watch history on disk, so a fresh
            // Favorites read after a later write still finds the first entry.
            favourites.calculateFavorites("mine");
            Assert.True(favourites.wasWatched("EastEnders", "b00eastend1"));
            favourites.addWatched("Top Gear", "b00topgear1");
            Assert.True(new Favorites(Machine.Settings()).wasWatched("EastEnders", "b00eastend1"));
        }

        [Fact]
        public void UnreadableHistoryAndPluginListsAreKeptAsideBeforeTheyAreWrittenOver()
        {
            string history = Path.Combine(Machine.DataFolder, "MelriLio", "TunerFreeMCE", "watchedPrograms.dat");
            string plugins = Path.Combine(Machine.DataFolder, "MillieSoft", "TunerFreeMCE", "availablePlugins.dat");
            // Clean deletes both data folders, so the plug-ins folder is made before its
            // unreadable list is written.
            Directory.CreateDirectory(Path.GetDirectoryName(plugins));
            File.WriteAllText(history, "<ArrayOfWatchedProgram><WatchedProgram>");
            File.WriteAllText(plugins, "<ArrayOfAvailablePlugin><AvailablePlugin>");

            new Favorites(Machine.Settings()).addWatched("Top Gear", "b00topgear1");
            new AvailablePlugins().downloadLatestPlugins(Machine.Settings());
            // Each unreadable file is moved aside unchanged to a .bad file before being written
            // over, and the new history can be read back.
            Assert.Equal("<ArrayOfWatchedProgram><WatchedProgram>", File.ReadAllText(history + ".bad"));
            Assert.Equal("<ArrayOfAvailablePlugin><AvailablePlugin>", File.ReadAllText(plugins + ".bad"));
            Assert.True(new Favorites(Machine.Settings()).wasWatched("Top Gear", "b00topgear1"));
        }

        [Fact]
        public void TheDateAndChannelListsServeEverySlot()
        {
            DateList dates = new DateList();
            // Nine date codes: one for each of the last seven days, then the two longer ranges.
            Assert.Equal(new[] { "D:0", "D:1", "D:2", "D:3", "D:4", "D:5", "D:6", "D:2weeks", "D:1month" },
                Enumerable.Range(0, dates.Count).Select(i => ((DateListData)dates[i]).DateCode));

            Assert.Equal("2weeks", ((iPlayerListData)Menu("date")[7]).ItemCode);
            Assert.Equal("Signed", ((iPlayerListData)Menu("category")[8]).ItemCode);
            Assert.Equal("SIM4", ((iPlayerListData)Menu("live")[3]).ItemCode);
            iPlayerList menu = Menu("channel");
            Assert.Equal(new[] { "bbc_one", "bbc_two", "bbc_three", "bbc_four", "cbbc", "cbeebies", "bbc_news24", "ITV1", "ITV2", "ITV3", "ITV4", "C4", "Five" },
                Enumerable.Range(0, menu.Count).Select(i => ((iPlayerListData)menu[i]).ItemCode));

            // A new menu is made after the setting changes, and it lists only the six channels
            // that are not BBC ones.
            Machine.Store("getBBC", "0");
            menu = Menu("channel");
            Assert.Equal(new[] { "ITV1", "ITV2", "ITV3", "ITV4", "C4", "Five" },
                Enumerable.Range(0, menu.Count).Select(i => ((iPlayerListData)menu[i]).ItemCode));
        }
    }
}
