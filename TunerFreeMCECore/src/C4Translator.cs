/*
 * Scrapes Channel 4's dated 4oD episode-list pages into TVProgram records and merges them into a
 * TVProgramList. loadDatabase drives the run: it clears old entries and calls getProgramList,
 * which walks back one day at a time and hands each date to parsePage, either inline or on the
 * thread pool. It then matches the scraped thePrograms against the list by ProgramId. parsePage
 * fills the shared thePrograms under a lock and raises the processed, pageCount and
 * parsePagesFinished counters with Interlocked; getProgramList polls the last of these before
 * returning. prefs must be set, through the second constructor or setPrefs, before loading,
 * because page fetches and title cleaning go through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TunerFreeMCECore
{
    public class C4Translator:IDisposable
    {

        /// <summary>
        /// Scraped records from this run; parsePage threads add to it under lock(thePrograms), and
        /// loadDatabase reads it only after getProgramList has returned.
        /// </summary>
        public List<TVProgram> thePrograms;
        private bool finished;
        public bool isLoaded;
        /// <summary>
        /// Results of the last loadDatabase: added is scraped records new to the list, removed is
        /// C4Flash entries dropped, and total is the C4Flash count afterwards.
        /// </summary>
        public int added;
        public int removed;
        public int total;
        /// <summary>
        /// Programme blocks met by parsePage, raised across threads with Interlocked.
        /// </summary>
        public int processed;
        public int pageCount;
        Preferences prefs;

        /// <summary>
        /// Pages parsed in the current getProgramList; parsePage raises it even when parsing fails,
        /// so the wait loop can end.
        /// </summary>
        private int parsePagesFinished;

        public C4Translator()
        {
            thePrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public C4Translator(Preferences _prefs)
        {
            prefs = _prefs;
            thePrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public void setPrefs(Preferences _prefs)
        {
            prefs = _prefs;
        }

        //updates the programme list and sets added, removed, total and processed
        public TVProgramList loadDatabase(TVProgramList listIn,string multiThread)
        {
            //remove older C4 programs from the DB
            listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "C4");

            // These counters are reset here; worker threads raise them with Interlocked.Increment.
            pageCount = 0;
            processed = 0;

            //parse listing pages to get programme list
            getProgramList(multiThread,listIn);

            //add new programs to theprograms
            int startPrograms=1;
            // Starting at 1 keeps the percentage test below from dividing by zero when the list
            // holds no C4Flash entries.
            listIn.thePrograms.ForEach(p1 => { if (p1.ProgramProvider == "C4Flash") { startPrograms++; } });

            // Drops C4Flash entries with an empty id before the breaker test; if the test passes,
            // removed is overwritten by the count of the second removal.
            removed = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "C4Flash" && p1.ProgramId == "");

            // Stale C4Flash entries are pruned only when the fresh scrape is above 30% of the old
            // count. For example, with 200 old entries (startPrograms 201) the scrape needs at
            // least 63 to pass: integer maths gives 62*100/201 = 30, which fails, and
            // 63*100/201 = 31. A failed or partial scrape therefore leaves the old list in place.
            if (thePrograms.Count*100/startPrograms>30) //circuit breaker if seriously reducing the numbers
            removed = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "C4Flash" && thePrograms.Exists(pInner => pInner.ProgramId==p1.ProgramId)==false);

                // Merges by ProgramId against every entry left in the list, whatever its provider:
                // a match only takes the fresh image link, and an unmatched scraped record is
                // appended and counted in added. Each scraped record scans the whole list.
                bool found=false;
                added = 0;
                foreach (TVProgram progTo in thePrograms)
                {
                     found = false;  
                     foreach (TVProgram progFrom in listIn.thePrograms)
                     {
                         if (progFrom.ProgramId == progTo.ProgramId)
                         {
                             found = true;
                             progFrom.ProgramImage = progTo.ProgramImage;
                             break;
                         }
                     }
                     if(!found){
                         listIn.Add(progTo);
                        added++;
                    }
                }
                // total is recounted over the merged list rather than derived from added and
                // removed.
                total = 0;
                listIn.thePrograms.ForEach(p1 => { if (p1.ProgramProvider == "C4Flash") { total++; } });

            isLoaded = true;
            return listIn;
        }

        private string getWebPage(string url)
        {
            // Counted atomically because parsePage may call this from several pool threads.
            Interlocked.Increment(ref pageCount);
            return prefs.getWebPage(url);
        }

        /*Reads the episode list page of each day back to the oldest programme date*/
        public void getProgramList(string multiThread,TVProgramList listIn)
        {
            // Reset before any page is queued, so the wait loop below counts only this run's
            // pages.
            parsePagesFinished = 0;
            DateTime dateCounter = DateTime.Now.Date;
            int threads = 0;

            // Caps the walk at one month back plus a day, so an old oldestC4Prog still fetches
            // only about a month of daily pages.
            if (listIn.oldestC4Prog < DateTime.Now.Date.AddMonths(-1))
                listIn.oldestC4Prog = DateTime.Now.Date.AddMonths(-1).AddDays(1);

            // Walks backwards from today to oldestC4Prog inclusive, one page per day, formatting
            // dates like 2012/03/05 to match the URL path, whatever the culture's date separator.
            while (dateCounter >= listIn.oldestC4Prog)
            {
                string filterValue = dateCounter.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                // A value of "0" parses each day inline in order; any other value queues it on the
                // thread pool.
                if (multiThread == "0")
                {
                    parsePage(new PageState(filterValue, 1, false));
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(parsePage), new PageState(filterValue, 1, false));
                }
                dateCounter = dateCounter.AddDays(-1);
                threads++;
            }
            // Only "1" polls every 100 ms until each queued page has reported in; with "0" every
            // page has already been parsed inline.
            while (parsePagesFinished < threads && multiThread == "1")
            {
                System.Threading.Thread.Sleep(100);
            }
            finished = true;
        }

        //parse a single group
        /*sets up program links to the programme pages for details*/
        public void parsePage(object state)
        {

            // The date path is carried in _link; the order and last-object values passed here are
            // fixed.
            PageState props = (PageState)state;
            string filterValue = props._link;
            // Any exception from here on, from the fetch or from a marker missing in the page,
            // ends this page silently; records already added stay.
            try
            {
                string fullString = getWebPage("http://www.channel4.com/programmes/4od/episode-list/date/"+filterValue);
                string imageLink = "";
                string outStr = fullString;
                int startPos = 0, startPos2 = 0, endPos = 0;
                string start1 = @"block-hover";
                string start2 = "", videoMask = "", theDate="";
                string broadcaster = "C4";
                string broadcasterLogo = "http://www.channel4.com/media/generic/logos/c4logo_144x134.gif";

                DateTime dateTimeOut = DateTime.Now.Date;
                startPos = outStr.IndexOf(start1);
                TVProgram newRecord;
                // Each block-hover match starts one programme, and each field below is searched
                // for from that match, so it takes the first occurrence after the block start.
                while (startPos > 0)
                {
                    Interlocked.Increment(ref processed);
                    start2 = "href=\"";
                    startPos2 = outStr.IndexOf(start2, startPos) + start2.Length;
                    endPos = outStr.IndexOf("\"", startPos2);
                    string link = outStr.Substring(startPos2, endPos - startPos2);
                    if (!link.Contains("http"))
                    {
                        link = "http://www.channel4.com" + link;
                    }
                    // Text after '#' becomes the video id; without a '#', IndexOf returns -1 and
                    // the whole link is used.
                    videoMask = link.Substring(link.IndexOf("#") + 1);

                    start2 = "txTime";
                    startPos2 = outStr.IndexOf(start2, startPos) + start2.Length;
                    start2 = ">";
                    startPos2 = outStr.IndexOf(start2, startPos2) + start2.Length;
                    endPos = outStr.IndexOf("<", startPos2);
                    theDate = outStr.Substring(startPos2, endPos - startPos2);
                    // Times without minutes get them inserted before the two-letter suffix, so
                    // "9pm" becomes "9.00pm" and fits the h.mmtt part of the format.
                    if (!theDate.Contains("."))
                    {
                        theDate = theDate.Substring(0, theDate.Length - 2) + ".00" + theDate.Substring(theDate.Length - 2);
                    }
                    // The day path is prefixed so the parse yields a full date and time; a value
                    // that fails to parse falls back to the current time instead of losing the
                    // record.
                    theDate = filterValue + theDate;
                    try
                    {
                        dateTimeOut = DateTime.ParseExact(theDate, "yyyy/MM/ddh.mmtt", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        dateTimeOut = DateTime.Now;
                    }
                    start2 = "txChannel";
                    startPos2 = outStr.IndexOf(start2, startPos) + start2.Length;
                    start2 = ">";
                    startPos2 = outStr.IndexOf(start2, startPos2) + start2.Length;
                    endPos = outStr.IndexOf("<", startPos2);
                    broadcaster = outStr.Substring(startPos2, endPos - startPos2);

                    start2 = "programme-info";
                    startPos2 = outStr.IndexOf(start2, startPos) + start2.Length;
                    start2 = ">";
                    startPos2 = outStr.IndexOf(start2, startPos2) + start2.Length;
                    endPos = outStr.IndexOf("<", startPos2);
                    string title = prefs.cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());

                    string programDate = filterValue;
                    string subtitle = "";
                    start2 = "src=\"";
                    startPos2 = outStr.IndexOf(start2, startPos) + start2.Length;
                    endPos = outStr.IndexOf("\"", startPos2);
                    imageLink = "http://www.channel4.com" + outStr.Substring(startPos2, endPos - startPos2);
                    // Reset for every block so an E4 or More4 logo from the previous block does
                    // not carry over; channels other than those keep this logo and their scraped
                    // name.
                    broadcasterLogo = "http://www.channel4.com/about_c4/styleguide/assets/pf/c4-logo.gif";
                    switch (broadcaster)
                    {
                        case "Channel 4":
                            broadcaster = "C4";
                            break;
                        case "E4":
                            broadcasterLogo = "http://www.channel4.com/about_c4/styleguide/assets/pf/e4-logo.gif";
                            break;
                        case "More4":
                            broadcasterLogo = "http://www.channel4.com/media/generic/logos/more4_144x134.gif";
                            break;
                    }
                    // Provider "C4Flash" is what loadDatabase filters on when pruning, merging and
                    // counting.
                    newRecord = new TVProgram(title, link, programDate, imageLink, subtitle, "C4Flash", "", dateTimeOut, broadcaster, broadcasterLogo, videoMask, "FLASH");
                    lock (thePrograms)
                    {
                        thePrograms.Add(newRecord);
                    }
                    // The next block is searched for after this block's image link.
                    startPos = outStr.IndexOf(start1, endPos);
                }
            }
            catch (Exception)
            {
            } 
            // Counted after the catch, so failed pages also release the wait in getProgramList.
            Interlocked.Increment(ref parsePagesFinished);
        }

        public void Dispose()
        {
            // Empties and drops the list, so a later loadDatabase on this instance would meet a
            // null list.
            thePrograms.Clear();
            thePrograms = null;
        }
    }

    /// <summary>
    /// Work item for the parsePage callbacks of both translators; ITVTranslator also uses _order as
    /// an index into its per-group finish counters.
    /// </summary>
    public class PageState
    {
        public string _link;
        public int _order;
        public bool _lastObject;
        public PageState(string link, int order, bool lastObject) {
            _link = link;
            _order = order;
            _lastObject = lastObject;
        }
    }
}
