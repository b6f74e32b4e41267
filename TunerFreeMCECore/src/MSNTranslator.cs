/*
 * Scrapes TV shows and their episodes from the MSN video site and merges them into a shared
 * programme list. loadDatabase calls getProgramList, which reads a page of show links and then up
 * to twenty pages of episodes per show, adding one TVProgram per episode to thePrograms.
 * loadDatabase then removes and adds entries in listIn whose provider is "MSN" to match the
 * scrape. The public counters report the outcome and progress of the last run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TunerFreeMCECore
{
	public class MSNTranslator : IDisposable
	{
		public List<TVProgram> thePrograms;
		private bool finished;
		public bool isLoaded;
		/// <summary>
		/// Results of the last loadDatabase: added and removed count the merged changes, total
		/// counts the MSN entries left in listIn, processed counts the episode pieces examined, and
		/// pageCount counts requests made through getWebPage.
		/// </summary>
		public int added=0;
		public int removed=0;
        public int total = 0;
        public int processed = 0;

        public int pageCount = 0;

		Preferences prefs = null;

        int parsePagesFinished = 0;

		public MSNTranslator()
		{
			thePrograms = new List<TVProgram>();
			isLoaded = false;
		}

		public MSNTranslator(Preferences _prefs)
		{
			prefs = _prefs;
			thePrograms = new List<TVProgram>();
			isLoaded = false;
		}

		public void setPrefs(Preferences _prefs)
		{
			prefs = _prefs;
		}

        public TVProgramList loadDatabase(TVProgramList listIn, string multiThread)
        {
            pageCount = 0;
            processed = 0;
            this.getProgramList(multiThread, listIn);

            //remove programs in listIn not in db
            int startPrograms = 1;
            // Counting starts at 1 so the percentage below never divides by zero. For example,
            // with 100 MSN entries startPrograms is 101: scraping 31 programs gives 3100/101 = 30
            // and removes nothing, while 32 gives 31 and stale entries are removed. A scrape that
            // finds 0 programs never empties the list.
            listIn.thePrograms.ForEach(delegate(TVProgram p1) { if (p1.ProgramProvider == "MSN") startPrograms++; });
            //Only remove shows when the new list holds more than 30% of the existing ones
            if ((thePrograms.Count * 100 / startPrograms) > 30)
                removed = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "MSN" && thePrograms.Exists(pInner => pInner.ProgramId == p1.ProgramId) == false);

            //add shows only in db
            bool found = false;
            // An existing entry with the same ProgramId only takes the fresh name and image, and
            // the rest of it stays; unmatched programs are appended and counted.
            added = 0;
            foreach (TVProgram p in thePrograms)
            {
                found = false;
                foreach (TVProgram plist in listIn.thePrograms)
                {
                    if (plist.ProgramId == p.ProgramId)
                    {
                        found = true;
                        plist.ProgramImage = p.ProgramImage;
                        plist.ProgramName = p.ProgramName;
                        break;
                    }
                }

                if (found==false)
                {
                    listIn.Add(p);
                    added++;
                }
            }
            total = 0;
            listIn.thePrograms.ForEach(delegate(TVProgram p1) { if (p1.ProgramProvider == "MSN") total++; });
            isLoaded = true;
            return listIn;
        }

        /// <summary>
        /// Only requests made through this wrapper count toward pageCount; the first genre request
        /// calls prefs directly and is not counted.
        /// </summary>
        private string getWebPage(string url)
        {
            pageCount++;
            return prefs.getWebPage(url);
        }

		/// <summary>
		/// Every field is cut out by plain string search, from an attribute marker to the next
		/// double quote, without an HTML parser.
		/// </summary>
		public void getProgramList(string multiThread, TVProgramList listIn)
		{
            parsePagesFinished = 0;
			// Fetched with an extra 30000 argument. An empty result skips straight to finished =
			// true at the end.
			string result = prefs.getWebPage("http://video.uk.msn.com/browse/tv-shows/genres", 30000);
			if (result.Length > 0)
			{
				int sStart = 0;
				int sEnd = 0;

				string findThis = "class=\"item";
				int start = result.IndexOf(findThis);
				if (start < 0)
				{
					// No programs found
					finished = true;
					return;
				}

				int end = result.LastIndexOf(findThis);
				// The slice runs from the first item marker to the first </div> after the last
				// one, so text outside the item list is dropped.
				end = result.IndexOf("</div>", end);
				result = result.Substring(start, end - start);

				string findThis2 = "href=\"";
				int start2 = result.IndexOf(findThis2);

				string genreLink;
				string page;
				// Items are split by turning each marker into '|', so any '|' already in the page
				// also splits there.
				string[] programs = result.Replace(findThis, "|").Split('|');
				foreach (string p in programs)
				{
                    findThis2 = "href=\"";
					if (p.Contains(findThis2) == true)
					{
						sStart = p.IndexOf(findThis2) + findThis2.Length;
						sEnd = p.IndexOf("\"", sStart);
						genreLink = p.Substring(sStart, sEnd - sStart);

						// Only the text after the last '=' of the link is kept; for example, a
						// link ending ?id=top-gear gives top-gear. That value goes into the
						// request path and, with hyphens changed to '+', into the query.
						sStart = genreLink.LastIndexOf("=") + 1;
						genreLink = genreLink.Substring(sStart);
                        
                        // Page Number
                        int pageNo = 1;

                        page = getWebPage("http://video.uk.msn.com/browse/tv-shows/show/" + genreLink + "?rt=ajax&videocontent=%3CvideoQuery%3E%3CvideoFilter%3E%3Ctype%3ETag%3C%2Ftype%3E%3Ctags%3E%3Ctag+namespace%3D%22series_title%22%3E" + genreLink.Replace('-','+') + "%3C%2Ftag%3E%3Ctag+namespace%3D%22videotype%22%3Etv%3C%2Ftag%3E%3C%2Ftags%3E%3Csource%3EMsn%3C%2Fsource%3E%3CrelatedAlgorithm%3E0%3C%2FrelatedAlgorithm%3E%3CsafetyFilter%3EModerate%3C%2FsafetyFilter%3E%3C%2FvideoFilter%3E%3CvideoSort%3E%3CsortDirection%3EDescending%3C%2FsortDirection%3E%3CsortField%3EDate%3C%2FsortField%3E%3C%2FvideoSort%3E%3C%2FvideoQuery%3E&currentpage=" + pageNo + "&id=ux1_5_1_2_3");
                        // Pages are read until one has no data-videoId or pageNo passes 20. Page
                        // 21 is fetched but never scanned, so at most 20 pages per show are
                        // parsed.
                        while (page.Contains("data-videoId"))
                        {
                            string[] eps = page.Replace("class=\"item\"", "|").Split('|');

                            foreach (string thisEp in eps)
                            {
                                // Counts every split piece, including the text before the first
                                // item, whether or not it yields an episode.
                                processed++;
                                findThis2 = "data-videoId=\"";
                                sStart = thisEp.IndexOf(findThis2) + findThis2.Length;
                                // When IndexOf returns -1, sStart ends up one short of the marker
                                // length; that is how a piece without a video id is skipped.
                                if (sStart >= findThis2.Length)
                                {
                                    sEnd = thisEp.IndexOf("\"", sStart);

                                    string msn_progId = thisEp.Substring(sStart, sEnd - sStart);

                                    findThis2 = "data-subTitle=\"";
                                    sStart = thisEp.IndexOf(findThis2) + findThis2.Length;
                                    sEnd = thisEp.IndexOf("\"", sStart);
                                    // A missing subtitle gives an empty description. The other
                                    // fields are cut without that check, and a missing closing
                                    // quote makes Substring throw, which leaves getProgramList and
                                    // loadDatabase before any merge.
                                    string msn_description = sStart < findThis2.Length ? "" : System.Web.HttpUtility.HtmlDecode(thisEp.Substring(sStart, sEnd - sStart));

                                    findThis2 = "data-detailedTitle=\"";
                                    sStart = thisEp.IndexOf(findThis2) + findThis2.Length;
                                    sEnd = thisEp.IndexOf("\"", sStart);
                                    string msn_programName = System.Web.HttpUtility.HtmlDecode(thisEp.Substring(sStart, sEnd - sStart));
                                    // Only the part before the first colon is kept; for example,
                                    // "Show: Episode 3" becomes "Show".
                                    if (msn_programName.Contains(":"))
                                    {
                                        msn_programName = msn_programName.Substring(0, msn_programName.IndexOf(":"));
                                    }

                                    findThis2 = "<img";
                                    sStart = thisEp.IndexOf(findThis2) + findThis2.Length;
                                    findThis2 = "src=\"";
                                    sStart = thisEp.IndexOf(findThis2) + findThis2.Length;
                                    sEnd = thisEp.IndexOf("\"", sStart);
                                    string msn_programImage = System.Web.HttpUtility.HtmlDecode(thisEp.Substring(sStart, sEnd - sStart));

                                    findThis2 = "href=\"";
                                    sStart = thisEp.IndexOf(findThis2) + findThis2.Length;
                                    sEnd = thisEp.IndexOf("\"", sStart);
                                    string msn_movie = System.Web.HttpUtility.HtmlDecode(thisEp.Substring(sStart, sEnd - sStart));

                                    findThis2 = "title=\"";
                                    // The search starts where the href value began, so it takes
                                    // the first title attribute after the link rather than any
                                    // earlier one.
                                    sStart = thisEp.IndexOf(findThis2, sStart) + findThis2.Length;
                                    sEnd = thisEp.IndexOf("\"", sStart);
                                    string episode = System.Web.HttpUtility.HtmlDecode(thisEp.Substring(sStart, sEnd - sStart));
                                 
                                    // Each episode becomes one entry, and loadDatabase later pairs
                                    // these entries with listIn by ProgramId.
                                    TVProgram tvp = new TVProgram(msn_programName, msn_movie, msn_description, msn_programImage, episode, "MSN", "", DateTime.Now, "MSN", "resx://TunerFreeMCE/TunerFreeMCE.Resources/msn_small", msn_progId, "FLASH");
                                    thePrograms.Add(tvp);
                                }
                            }
                            pageNo++;
                            page = getWebPage("http://video.uk.msn.com/browse/tv-shows/show/" + genreLink + "?rt=ajax&videocontent=%3CvideoQuery%3E%3CvideoFilter%3E%3Ctype%3ETag%3C%2Ftype%3E%3Ctags%3E%3Ctag+namespace%3D%22series_title%22%3E" + genreLink.Replace('-','+') + "%3C%2Ftag%3E%3Ctag+namespace%3D%22videotype%22%3Etv%3C%2Ftag%3E%3C%2Ftags%3E%3Csource%3EMsn%3C%2Fsource%3E%3CrelatedAlgorithm%3E0%3C%2FrelatedAlgorithm%3E%3CsafetyFilter%3EModerate%3C%2FsafetyFilter%3E%3C%2FvideoFilter%3E%3CvideoSort%3E%3CsortDirection%3EDescending%3C%2FsortDirection%3E%3CsortField%3EDate%3C%2FsortField%3E%3C%2FvideoSort%3E%3C%2FvideoQuery%3E&currentpage=" + pageNo + "&id=ux1_5_1_2_3");
                            if (pageNo > 20)
                                break;
                                
                        }
					}
				}
			}



			// Also reached when the genre page came back empty.
			finished = true;
		}

		/// <summary>
		/// After Dispose, thePrograms is null, so this instance cannot run loadDatabase again.
		/// </summary>
		public void Dispose()
		{
			thePrograms.Clear();
			thePrograms = null;
		}
	}
}
