using System;
using System.IO;
using System.Linq;
using TunerFreeMCECore;
using Xunit;

namespace TunerFreeMCE.Tests
{
    public class HuluTests : MachineTest
    {
        [Fact]
        public void ListingLoadsIntoHuluProgrammesThatSortBySeasonAndEpisode()
        {
            TVProgramList list = new TVProgramList();
            list.Add(Machine.Program("Gone Show", "Old", "HULU", "HULU", "59999", "FLASH", DateTime.Now));
            list.Add(Machine.Program("EastEnders", "Old", "BBC", "bbc_one", "b00old", "FLASH", DateTime.Now));
            HuluTranslator hulu = new HuluTranslator(Machine.Settings());
            hulu.loadDatabase(list, "1");

            Assert.True(hulu.isLoaded);
            // Of the two starting programmes, one is counted as removed and the BBC one must still
            // be there; four Hulu programmes are added, for a total of four.
            Assert.Equal(new[] { 4, 1, 4 }, new[] { hulu.added, hulu.removed, hulu.total });
            Assert.Contains(list.thePrograms, p => p.ProgramId == "b00old");
            TVProgram house = list.thePrograms.Single(p => p.ProgramName == "House");
            Assert.Equal(new[] { "HULU", "HULU", "FLASH", "60101", "Pilot" }, new[] { house.ProgramProvider, house.Channel, house.ProgramType, house.ProgramId, house.ProgramEpisode });
            Assert.Equal(new[] { "Drama" }, house.Categories);

            var office = list.thePrograms.Where(p => p.ProgramName == "The Office").ToList();
            Assert.All(office, p => Assert.Equal(new[] { "Comedy" }, p.Categories));
            // The expected order is not alphabetical, so it comes from TVProgram's own ordering
            // rather than from episode titles.
            office.Sort();
            Assert.Equal(new[] { "The Injury", "Local Ad", "Dinner Party" }, office.Select(p => p.ProgramEpisode));
            Assert.Contains("Hulu Comedy: 3 episodes", hulu.processingState);
        }

        [Fact]
        public void AFailedListingStillEndsTheLoadAndKeepsTheList()
        {
            string genres = Path.Combine(Machine.Data, "www.hulu.com", "feed", "genres.xml");
            File.Move(genres, genres + ".away");
            try
            {
                TVProgramList list = new TVProgramList();
                list.Add(Machine.Program("The Office", "Old", "HULU", "HULU", "60001", "FLASH", DateTime.Now));
                HuluTranslator hulu = new HuluTranslator(Machine.Settings());
                Assert.ThrowsAny<Exception>(() => hulu.loadDatabase(list, "0"));
                // isLoaded must still be true after the throw, so a failed load doesn't leave
                // callers waiting for it to end.
                Assert.True(hulu.isLoaded);
                Assert.Single(list.thePrograms);
            }
            finally
            {
                // The data copy is made once per test process and shared by every test, so the
                // feed must be put back even when the asserts fail.
                File.Move(genres + ".away", genres);
            }
        }
    }
}
