/*
 * Scrapes ITV's catch-up data service into TVProgram records and merges them into a TVProgramList.
 * loadDatabase queues one date-filtered listing per day back to oldestITVProg. getProgramList
 * instead splits the A–Z index into nine letter groups, each handled by getAZProgramList, which
 * gathers listing links and queues them in turn. Both paths end in parsePage, which appends to the
 * shared thePrograms under a lock and raises the counters its callers poll: parsePagesFinished for
 * the date walk, one threadsFinished slot per letter group, and pagesFinished for each finished
 * group. getLiveLink and populateChannel are separate helpers that build a simulcast link and fill
 * in a missing channel.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using System.Globalization;

namespace TunerFreeMCECore
{
    public class ITVTranslator : IDisposable
    {

        string userAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";
        /// <summary>
        /// Scraped records; parsePage may run on many pool threads and adds under
        /// lock(thePrograms). getProgramList replaces this list, loadDatabase does not.
        /// </summary>
        public List<TVProgram> thePrograms;
        /// <summary>
        /// Letter groups finished in getProgramList, one per getAZProgramList call.
        /// </summary>
        int pagesFinished;
        /// <summary>
        /// Date pages finished in loadDatabase's walk; parsePage raises it on every call, whichever
        /// path queued it.
        /// </summary>
        int parsePagesFinished;
        public bool isLoaded;
        public int added;
        public int removed;
        public int total;
        public int processed;
        /// <summary>
        /// One finish counter per letter group in getProgramList, indexed by the FilterState number
        /// 0 to 8 and raised by parsePage through PageState._order.
        /// </summary>
        int[] threadsFinished = new int[9];
        Preferences prefs;
        public int pageCount;

        public ITVTranslator()
        {
            thePrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public ITVTranslator(Preferences _prefs)
        {
            prefs = _prefs;
            thePrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public void setPrefs(Preferences _prefs)
        {
            prefs = _prefs;
        }

        public string getLiveLink(string channel)
        {
            // The key is the raw page body; on a fetch failure getWebPage returns an empty string,
            // which is sent as it is.
            string key=getWebPage("http://www.itv.com/_app/dynamic/AsxHandler.ashx?getkey=please");

            Random randomClass = new Random();
            string pageViewKey;
            // Page id is a random whole number below 10,000,000,000.
            double dliveLink = Math.Floor(randomClass.NextDouble() * 10000000000);
            pageViewKey = dliveLink.ToString();
            
            // The channel goes lower-cased into simid and upper-cased into the area, so "itv2"
            // gives simid=itv2 and itvarea=SIMULCAST.ITV2.
            string liveLink = "http://www.itv.com/_app/dynamic/AsxHandler.ashx?key="+key
                +"&simid="+channel.ToLower()
                +"&itvsite=ITV&itvarea=SIMULCAST."+channel.ToUpper()
                +"&pageid="+pageViewKey;
            
            return liveLink;
        }


        //updates the programme list and sets added, removed, total and processed
        public TVProgramList loadDatabase(TVProgramList listIn,string multiThread)
        {
            pageCount = 0;
            processed = 0;
            //remove ITVWMV programs from the DB
            int subCount = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "ITV" && p1.ProgramType == "WMV");

            //remove period expired ITV FLASH programs from the DB
            removed = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "ITV" && p1.ProgramDate < listIn.oldestPossibleITVProg);

            //parse list of ITV1 cathup pages between the two dates by date
            parsePagesFinished = 0;
            DateTime dateCounter = DateTime.Now.Date;
            int pageDays = 0;

            // A removed WMV entry, or an oldest date more than a month back, resets the walk to
            // one month ago plus a day, so about a month of days is rescanned.
            if ((listIn.oldestITVProg < DateTime.Now.Date.AddMonths(-1))||(subCount>0))
                listIn.oldestITVProg = DateTime.Now.Date.AddMonths(-1).AddDays(1);

            while (dateCounter >= listIn.oldestITVProg)
            {
                // Without a culture argument the "/" here is the current culture's date separator;
                // day and month are unpadded, so day 5 of month 3 gives 5/3/ and then the year.
                string filterValue = dateCounter.ToString("d/M/yyyy");
                string inStr = "?ViewType=2&Filter=" + filterValue;
                // As in the C4 walk, "0" parses inline, other values queue on the thread pool, and
                // only "1" waits below.
                if (multiThread == "0")
                {
                    parsePage(new PageState(inStr, 1, false));
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(parsePage), new PageState(inStr, 1, false));
                }
                dateCounter = dateCounter.AddDays(-1);
                pageDays++;
            }
            while (parsePagesFinished < pageDays && multiThread == "1")
            {
                System.Threading.Thread.Sleep(100);
            }

            //add new programs to theprograms
                bool found=false;
                added = 0;
                // Matches by ProgramId against ITV entries only; a match just takes the fresh
                // image link, and an unmatched record is appended and counted in added.
                foreach (TVProgram progTo in thePrograms)
                {
                    found = false;  
                    foreach (TVProgram progFrom in listIn.thePrograms)
                     {
                         if (progFrom.ProgramProvider == "ITV" && progFrom.ProgramId == progTo.ProgramId)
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
                total = 0;
                listIn.thePrograms.ForEach(p1 => { if (p1.ProgramProvider == "ITV") { total++; } });

            isLoaded = true;
            return listIn;
        }

        //grabs a web page
        private string getWebPage(string url)
        {
            Interlocked.Increment(ref pageCount);
            string responseString = "";
            try
            {
                //request the page
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                // Two-second limit on stream reads and writes; the connection timeout keeps its
                // default.
                http.ReadWriteTimeout = 2000;
                http.UserAgent = userAgent;
                http.Method = "GET";
                // A fresh cookie container for each request, so no cookies carry between pages.
                CookieContainer cookies = new CookieContainer();
                http.CookieContainer = cookies;
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    //get the page data and return it
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            responseString = reader.ReadToEnd();
                            reader.Close();
                        }
                        stream.Close();
                    }
                    response.Close();
                }
            }
            catch (Exception)
            {
            }
            // Any failure returns the empty string, which callers meet as a page with no markers.
            return responseString;
        }

        /*Reads the main page to get category names and then each category 
         * page for programmes and calls all the program pages for names and broadcast times*/
        public void getProgramList()
        {
            // Replaces the list, so this path starts with no scraped records.
            thePrograms = new List<TVProgram>();
            int threads=0;
            pagesFinished = 0;
            string filterValue = "A-B-C";
            // Nine letter groups, numbered 0 to 8 by threads++, matching the nine slots of
            // threadsFinished; this path always uses the thread pool.
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "D-E-F";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "G-H-I";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "J-K-L";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "M-N-O";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "P-Q-R";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "S-T-U-V";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "W-X-Y-Z";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            filterValue = "0-9";
            ThreadPool.QueueUserWorkItem(new WaitCallback(getAZProgramList), new FilterState(filterValue, threads++));
            // Polls every 100 ms until all nine groups have reported.
            while (pagesFinished < threads)
            {
                System.Threading.Thread.Sleep(100);
            }
            // Sorted by name once every group has finished, because parsePage appends in whatever
            // order the threads run.
            thePrograms.Sort((p1, p2) => p1.ProgramName.CompareTo(p2.ProgramName));
        }

        public void getAZProgramList(object filterParamsIn)
        {
            FilterState filterParams = (FilterState)filterParamsIn;
            string filterValue = filterParams._filter;
            int filterNumber = filterParams._filterNumber;

            string fullAZString = getWebPage("http://www.itv.com/_app/Dynamic/CatchUpData.ashx?ViewType=0&Filter="+filterValue+"&moduleID=262045&columnWidth=1");
            List<string> baseListing = new List<string>();


            // Only the markup before the first javascript link is scanned; if there is none, as on
            // an empty page, no links are queued and the group still counts as finished.
            int startPos = fullAZString.IndexOf("href=\"javascript");
            if (startPos > 0)
            {
                string outStr = fullAZString.Substring(0, startPos);

                int strLenOut = outStr.Length;
                int searchPos = 0;
                int pos = 0;
                string hrefStr = "href=\"";
                string strIn="";
                string nextOutLink="";

                /* pull out the links not containing javascript */
                while (pos < strLenOut)
                {
                    // Each href yields the text from the next '?' to the closing quote, the query
                    // string that parsePage appends to the data address.
                    pos = outStr.IndexOf(hrefStr, searchPos);
                    if (pos <= 0) break;


                    int postPos = outStr.IndexOf('?', pos);
                    if (postPos < 0) break;
                    int endPos = outStr.IndexOf("\"", postPos);
                    nextOutLink = cleanString(outStr.Substring(postPos, endPos - postPos));
                    // Only a link equal to the one just added is skipped; a repeat further on is
                    // queued again.
                    if (strIn != nextOutLink)
                    {
                        baseListing.Add(nextOutLink);
                        strIn = nextOutLink;
                    }
                    searchPos = endPos;
                }

                // Reset before queueing, then polled until every page queued for this group has
                // reported.
                threadsFinished[filterNumber] = 0;
                foreach (string link in baseListing)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(parsePage), new PageState(link, filterNumber, false));
                }
                while (threadsFinished[filterNumber] < baseListing.Count)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            Interlocked.Increment(ref pagesFinished);
        }

        //parse a single group
        /*sets up program links to the programme pages for details*/
        public void parsePage(object state)
        {

            // _link is a query string starting with '?', from either the date walk or
            // getAZProgramList.
            PageState props=(PageState)state;
            string modLink = props._link;
            string str = "http://www.itv.com/_app/Dynamic/CatchUpData.ashx" + modLink;

            try
            {
                string inputString = getWebPage(str);
                // Parsing starts at the first <tbody; if it is missing, IndexOf gives -1,
                // Substring throws, and the catch ends the page with no records.
                string outStr = inputString.Substring(inputString.IndexOf("<tbody"));

                int startPos = 0, startPos2 = 0, endPos = 0, strLen = outStr.Length;
                string start1 = "t_title", start2 = "";

                string videoMask = "", imageLink = "", programName = "", channelName = "", channelLogoURL = "", infoURL = "", channelString = "", theDate = "";
                DateTime dateTimeOut;
                while (startPos < strLen)
                {
                    // startPos2 is the running cursor: each row is found from where the previous
                    // row's channel cell ended, and each field from where the previous field
                    // ended.
                    startPos = outStr.IndexOf(start1, startPos2);
                    if (startPos <= 0) break;
                    Interlocked.Increment(ref processed);
                    start2 = "src=\"";
                    startPos2 = outStr.IndexOf(start2, startPos) + start2.Length;
                    start2 = "\"";
                    endPos = outStr.IndexOf(start2, startPos2);
                    imageLink = cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());
                    start2 = "href=\"";
                    startPos2 = outStr.IndexOf(start2, endPos) + start2.Length;
                    start2 = "\"";
                    endPos = outStr.IndexOf(start2, startPos2);
                    infoURL = cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());
                    // Video id is the text after the last '=' in the info link; with no '=' the
                    // whole link is used.
                    videoMask = infoURL.Substring(infoURL.LastIndexOf("=") + 1);
                    start2 = ">";
                    startPos2 = outStr.IndexOf(start2, endPos) + start2.Length;
                    start2 = "<";
                    endPos = outStr.IndexOf(start2, startPos2);
                    programName = cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());
                    start2 = "<span class=\"blurb\">";
                    startPos2 = outStr.IndexOf(start2, endPos) + start2.Length;
                    start2 = "<";
                    endPos = outStr.IndexOf(start2, startPos2);
                    // The blurb is passed to TVProgram in the fifth position, where the C4 parser
                    // passes its subtitle.
                    channelName = cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());
                    start2 = "t_lastbroadcast\">";
                    startPos2 = outStr.IndexOf(start2, endPos) + start2.Length;
                    start2 = "</td";
                    endPos = outStr.IndexOf(start2, startPos2);
                    theDate = cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());
                    // The cell splits time and date with a line break, as in "9:00pm<br>5 March"
                    // followed by the year; a space fits the en-GB pattern, and a failed parse
                    // falls back to now.
                    theDate = theDate.Replace("<br>", " ");
                    try
                    {
                        dateTimeOut = DateTime.ParseExact(theDate, "h:mmtt d MMMM yyyy", CultureInfo.CreateSpecificCulture("en-GB"));
                    }
                    catch (Exception)
                    {
                        dateTimeOut = DateTime.Now;
                    }

                    start2 = "t_channel\">";
                    startPos2 = outStr.IndexOf(start2, endPos) + start2.Length;
                    start2 = "</td";
                    endPos = outStr.IndexOf(start2, startPos2);
                    channelString = cleanString(outStr.Substring(startPos2, endPos - startPos2).Trim());
                    // The logo path is built from the channel cell, so "ITV2" gives
                    // .../logos/itv2-black.gif.
                    channelLogoURL = "http://www.itv.com/_app/img/logos/" + channelString.ToLower() + "-black.gif";
                    // ProgramDate is the short date in the current culture, while the full
                    // broadcast time goes in the DateTime argument.
                    TVProgram newRecord = new TVProgram(programName, infoURL, dateTimeOut.ToShortDateString(), imageLink, channelName, "ITV", "", dateTimeOut, channelString, channelLogoURL, videoMask, "FLASH");
                    lock (thePrograms)
                    {
                        thePrograms.Add(newRecord);
                    }
                    startPos2 = endPos;
                }
            }
            catch (Exception)
            {
            } 
            // Both counters rise after the catch, so a failed page still releases whichever caller
            // waits; _order picks the letter-group slot, and the date walk passes 1.
            Interlocked.Increment(ref parsePagesFinished);
            Interlocked.Increment(ref threadsFinished[props._order]);
        }
        /*this fetches the channel name for a programme*/
        public TVProgram populateChannel(TVProgram _program)
        {
            // Only programs with an empty Channel are fetched; the ChannelLogoURL they hold at
            // this point is used as the details query and is then replaced with the real logo
            // address.
            if (_program.Channel == "")
            {
                try
                {
                    // grab the details page
                    string fullString = getWebPage("http://www.itv.com/_app/Dynamic/CatchUpData.ashx?" + _program.ChannelLogoURL);

                    int startPos;
                    int endPos;
                    string channelLogoURL;

                    startPos = fullString.IndexOf("channelLogo");
                    // Adding 5 skips past src= and the opening quote.
                    startPos = fullString.IndexOf("src=", startPos) + 5;
                    endPos = fullString.IndexOf('"', startPos);
                    channelLogoURL = "http://www.itv.com" + fullString.Substring(startPos, endPos - startPos);
                    // A blank logo is taken as ITV1 and replaced with its logo.
                    if (channelLogoURL.Contains("blank.")) channelLogoURL= "http://www.itv.com/_app/img/logos/itv1-black.gif";
                    _program.ChannelLogoURL = channelLogoURL;
                    // The channel is the file name up to the first '-', upper-cased, so
                    // .../itv2-black.gif gives ITV2.
                    int imagePoint = channelLogoURL.LastIndexOf("/") + 1;
                    int imagePoint2 = channelLogoURL.IndexOf("-", imagePoint);
                    string theChannel = channelLogoURL.Substring(imagePoint, imagePoint2 - imagePoint).ToUpper();

                    _program.Channel = theChannel;

                }
                catch (Exception)
                {
                    // Any failure, including a page without the markers, falls back to ITV1 and
                    // its logo.
                    _program.Channel = "ITV1";
                    _program.ChannelLogoURL = "http://www.itv.com/_app/img/logos/itv1-black.gif";
                }
            }
            return _program;
        }

        public string cleanString(string inStr)
        {
            // "&amp;" is decoded last, so "&amp;apos;" becomes "&apos;" and is not decoded twice.
            return inStr.Replace("&apos;", "'").Replace("&#039;", "'").Replace("&amp;", "&");
        }

        public void Dispose()
        {
            thePrograms.Clear();
            thePrograms = null;
        }
    }

    /// <summary>
    /// The letter group sent in the A–Z query and its slot in threadsFinished.
    /// </summary>
    public class FilterState
    {
        public string _filter;
        public int _filterNumber;
        public FilterState(string filter, int filterNumber) {
            _filter = filter;
            _filterNumber = filterNumber;
        }
    }
}
