/*
 * Builds a catalogue of iPlayer TV and radio programmes by downloading each channel or category
 * feed as text, cutting every entry into fields with plain string searches, and merging the
 * results into a caller's TVProgramList. A load call resets the shared counters and result list,
 * then runs the feeds either one after another or on worker threads. Each feed is read by
 * parseXMLStream, which appends TVProgram items to theBBCPrograms under a lock. After all feeds
 * finish, the load prunes stale entries, adds new ones and recounts. prefs must be set, through
 * the constructor, init or setPrefs, before any load or parse call, because both read it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Web;
using System.Windows.Forms;

namespace TunerFreeMCECore
{
    /// <summary>
    /// Holds the state of one load pass; a load call resets provider and the counters before
    /// starting feeds.
    /// </summary>
    public class iPlayerTranslator : IDisposable
    {
        /// <summary>
        /// Results of the current pass, replaced by a new list at the start of each load; worker
        /// threads add to it only inside lock (theBBCPrograms).
        /// </summary>
        public List<TVProgram> theBBCPrograms;

        /// <summary>
        /// Filled from a response cookie on the first fetch that carries one, then appended
        /// unchanged to every programme link built afterwards.
        /// </summary>
        public string BBC_UID;

        private string userAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";

        /// <summary>
        /// False while a load is running and set true only after the merge into the caller's list
        /// is done.
        /// </summary>
        public bool isLoaded;
        /// <summary>
        /// Filled in at the end of each load: added is new entries merged in, removed is entries
        /// pruned, and total is entries of this provider in the merged list.
        /// </summary>
        public int added;
        public int removed;
        public int total;
        /// <summary>
        /// Count of feed entries seen in this pass, including ones later skipped as duplicates.
        /// </summary>
        public int processed;

        private Preferences prefs;

        /// <summary>
        /// Count of page fetches attempted in this pass, whether or not they succeed.
        /// </summary>
        public int pageCount;

        /// <summary>
        /// Local page in the installed directory that every programme link points to, with the
        /// programme details in its query string.
        /// </summary>
        private string iPlayerFile = "iPlayer3.htm";
        /// <summary>
        /// Read by the parser on every thread to pick the logo path, the category feed suffix and
        /// the provider stamped on each item, so it must be set before any feed thread starts.
        /// </summary>
        private string provider = "BBC";

        /// <summary>
        /// Leaves prefs null, so init or setPrefs has to be called before loading.
        /// </summary>
        public iPlayerTranslator()
        {
            theBBCPrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public iPlayerTranslator(Preferences _prefs)
        {
            init(_prefs);
        }

        /// <summary>
        /// Resets the result list and counters as well as storing prefs, so it can also start a
        /// fresh instance state.
        /// </summary>
        public void init(Preferences _prefs)
        {
            prefs = _prefs;
            theBBCPrograms = new List<TVProgram>();
            isLoaded = false;
            pageCount = 0;
            processed = 0;
        }

        public void setPrefs(Preferences _prefs)
        {
            prefs = _prefs;
        }

        /// <summary>
        /// Returns the page body as UTF-8 text, or an empty string if the request or read fails
        /// before the body is assigned. Each call uses a fresh CookieContainer, so no cookies carry
        /// between requests.
        /// </summary>
        private string getWebPage(string url)
        {
            // pageCount and processed are bumped from several threads, so through Interlocked.
            Interlocked.Increment(ref pageCount);
            string webPage = "";
            try
            {
                System.Net.HttpWebRequest getReq = (System.Net.HttpWebRequest)HttpWebRequest.Create(url);
                getReq.UserAgent = userAgent;
                getReq.Method = "GET";
                // Milliseconds; a request that takes longer throws and is swallowed below, giving
                // an empty page for that feed.
                getReq.Timeout = 15000;

                CookieContainer cookies = new CookieContainer();
                getReq.CookieContainer = cookies;
                using (System.Net.HttpWebResponse getResp = (HttpWebResponse)getReq.GetResponse())
                {
                    using (Stream respStream = getResp.GetResponseStream())
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(respStream, Encoding.UTF8))
                        {
                            webPage = sr.ReadToEnd();
                            sr.Close();
                        }
                        respStream.Close();
                    }
                    getResp.Close();
                }

                // The cookie is taken only once per instance; later fetches keep the first value.
                if (BBC_UID == null)
                {
                    CookieCollection cc = cookies.GetCookies(new Uri("http://www.bbc.co.uk/"));
                    System.Net.Cookie cIDCookie = cc["BBC-UID"];
                    // Keeps the first 64 characters. If the cookie is absent or shorter, the
                    // exception lands in the catch, but the page text read above is still
                    // returned.
                    BBC_UID = cIDCookie.Value.Substring(0, 64);


                }
            }
            catch (Exception)
            {
            }
            return webPage;
        }

        /// <summary>
        /// Reads a single channel feed synchronously on the calling thread, then appends only
        /// programmes whose ProgramId is not already in the list. Nothing is pruned and the
        /// counters are not recomputed.
        /// </summary>
        public TVProgramList loadDatabaseChannel(TVProgramList listIn, string channel)
        {
            provider = "BBC";
            theBBCPrograms = new List<TVProgram>();
            parseXMLStream(channel);

            bool exists = false;
            foreach (TVProgram bp in theBBCPrograms)
            {
                exists = false;
                foreach (TVProgram lp in listIn.thePrograms)
                {
                    if (lp.ProgramId == bp.ProgramId)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    listIn.Add(bp);
                }
            }
            return listIn;
        }

        /// <summary>
        /// With clean set, every TV and HD entry is dropped first, so the following load re-adds
        /// them all and its prune step has nothing left to remove.
        /// </summary>
        public TVProgramList loadDatabase(TVProgramList listIn, string multiThread, bool clean)
        {
            if (clean)
            {
                listIn.thePrograms.RemoveAll(p1 => (p1.ProgramProvider == "BBC" || p1.ProgramProvider == "BBCHD"));
            }

            return loadDatabase(listIn, multiThread);

        }

        /// <summary>
        /// Loads every TV channel feed, then the category feeds, merges them into listIn and
        /// returns the same list object. multiThread must be exactly "1" to use worker threads.
        /// </summary>
        public TVProgramList loadDatabase(TVProgramList listIn, string multiThread)
        {
            isLoaded = false;
            provider = "BBC";
            pageCount = 0;
            processed = 0;
            theBBCPrograms = new List<TVProgram>();

            // Keeps about four feeds in flight by starting the next one whenever an earlier thread
            // is joined. Genre category feeds start only after every channel thread except the HD
            // one has been joined, because category entries are skipped when their id is already
            // in theBBCPrograms. That check only works against entries that are already there.
            if (multiThread == "1")
            {
                string channel = "bbc_one";
                Thread t1 = new Thread(this.parseXMLStream);
                t1.Start(channel);
                channel = "bbc_two";
                Thread t2 = new Thread(this.parseXMLStream);
                t2.Start(channel);
                channel = "bbc_three";
                Thread t3 = new Thread(this.parseXMLStream);
                t3.Start(channel);
                channel = "bbc_four";
                Thread t4 = new Thread(this.parseXMLStream);
                t4.Start(channel);

                t1.Join();

                channel = "cbbc";
                Thread t5 = new Thread(this.parseXMLStream);
                t5.Start(channel);

                t2.Join();

                channel = "cbeebies";
                Thread t6 = new Thread(this.parseXMLStream);
                t6.Start(channel);

                t3.Join();

                channel = "bbc_news24";
                Thread t7 = new Thread(this.parseXMLStream);
                t7.Start(channel);

                t4.Join();

                Thread t8 = null;
                // Regional feeds are optional. Each thread variable stays null unless its
                // preference is "1", and the later joins test the same preference.
                if (prefs.bbc_alba == "1")
                {
                    channel = "bbc_alba";
                    t8 = new Thread(this.parseXMLStream);
                    t8.Start(channel);
                }

                t5.Join();

                Thread t9 = null;
                if (prefs.bbc_scotland == "1")
                {
                    channel = "scotland";
                    t9 = new Thread(this.parseXMLCategoryStream);
                    t9.Start(channel);
                }

                t6.Join();

                Thread t10 = null;
                if (prefs.bbc_ireland == "1")
                {
                    channel = "northern_ireland";
                    t10 = new Thread(this.parseXMLCategoryStream);
                    t10.Start(channel);
                }

                t7.Join();
                Thread t11 = null;
                if (prefs.bbc_wales == "1")
                {
                    channel = "wales";
                    t11 = new Thread(this.parseXMLCategoryStream);
                    t11.Start(channel);
                }

                // All optional regional threads are joined before the genre category feeds start.
                if (prefs.bbc_alba == "1")
                {
                    t8.Join();
                }
                if (prefs.bbc_scotland == "1")
                {
                    t9.Join();
                }
                if (prefs.bbc_ireland == "1")
                {
                    t10.Join();
                }
                if (prefs.bbc_wales == "1")
                {
                    t11.Join();
                }

                channel = "news";
                Thread t12 = new Thread(this.parseXMLCategoryStream);
                t12.Start(channel);

                channel = "comedy";
                Thread t13 = new Thread(this.parseXMLCategoryStream);
                t13.Start(channel);

                channel = "drama";
                Thread t14 = new Thread(this.parseXMLCategoryStream);
                t14.Start(channel);

                channel = "entertainment";
                Thread t15 = new Thread(this.parseXMLCategoryStream);
                t15.Start(channel);

                t12.Join();

                channel = "factual";
                Thread t16 = new Thread(this.parseXMLCategoryStream);
                t16.Start(channel);

                t13.Join();

                channel = "films";
                Thread t17 = new Thread(this.parseXMLCategoryStream);
                t17.Start(channel);

                t14.Join();

                channel = "music";
                Thread t18 = new Thread(this.parseXMLCategoryStream);
                t18.Start(channel);

                t15.Join();

                channel = "childrens";
                Thread t19 = new Thread(this.parseXMLCategoryStream);
                t19.Start(channel);

                t16.Join();

                channel = "religion_and_ethics";
                Thread t20 = new Thread(this.parseXMLCategoryStream);
                t20.Start(channel);

                t17.Join();

                channel = "sport";
                Thread t21 = new Thread(this.parseXMLCategoryStream);
                t21.Start(channel);

                t18.Join();

                // The thread is created whether or not the preference is set, but it is started
                // and joined only when the preference is "1".
                Thread t22 = new Thread(this.parseXMLCategoryStream);
                if (prefs.getBBCAudioDescribed == "1")
                {
                    channel = "audiodescribed";
                    t22.Start(channel);
                }

                Thread t23 = new Thread(this.parseXMLCategoryStream);
                if (prefs.getBBCSigned == "1")
                {
                    channel = "signed";
                    t23.Start(channel);
                }

                // The HD channel feed runs alongside the genre categories. Its ids get a "/hd"
                // suffix, so category entries never match them anyway.
                channel = "bbc_hd";
                Thread t24 = new Thread(this.parseXMLStream);
                t24.Start(channel);

                t19.Join();

                t20.Join();

                t21.Join();

                if (prefs.getBBCAudioDescribed == "1")
                {
                    t22.Join();
                }
                if (prefs.getBBCSigned == "1")
                {
                    t23.Join();
                }
                t24.Join();

            }
            else
            {
                // The sequential path reads all channel feeds, including HD, before any category
                // feed. This lets the category duplicate check see every channel entry.
                parseXMLStream("bbc_one");
                parseXMLStream("bbc_two");
                parseXMLStream("bbc_three");
                parseXMLStream("bbc_four");
                parseXMLStream("cbbc");
                parseXMLStream("cbeebies");
                parseXMLStream("bbc_news24");

                parseXMLStream("bbc_hd");

                if (prefs.bbc_alba == "1")
                {
                    parseXMLStream("bbc_alba");
                }

                if (prefs.bbc_scotland == "1")
                {
                    parseXMLCategoryStream("scotland");
                }

                if (prefs.bbc_ireland == "1")
                {
                    parseXMLCategoryStream("northern_ireland");
                }
                if (prefs.bbc_wales == "1")
                {
                    parseXMLCategoryStream("wales");
                }

                parseXMLCategoryStream("news");
                parseXMLCategoryStream("childrens");
                parseXMLCategoryStream("comedy");
                parseXMLCategoryStream("drama");
                parseXMLCategoryStream("entertainment");
                parseXMLCategoryStream("factual");
                parseXMLCategoryStream("films");
                parseXMLCategoryStream("music");
                parseXMLCategoryStream("religion_and_ethics");
                parseXMLCategoryStream("sport");
                if (prefs.getBBCAudioDescribed == "1")
                {
                    parseXMLCategoryStream("audiodescribed");
                }

                if (prefs.getBBCSigned == "1")
                {
                    parseXMLCategoryStream("signed");
                }
            }

            // Starts at 1 rather than 0, so the percentage below never divides by zero on a list
            // with no entries of this provider.
            int startPrograms = 1;
            listIn.thePrograms.ForEach(p1 =>
            {
                if (p1.ProgramProvider.Equals("BBC"))
                {
                    startPrograms++;
                }
            });

            // Prunes only when this pass returned more than 10% of the held entries, so a failed
            // or empty fetch does not wipe the list. With 200 held entries, startPrograms is 201.
            // A pass of 15 gives 1500 / 201 = 7, and nothing is removed. A pass of 30 gives 3000 /
            // 201 = 14, and pruning runs. Integer division rounds down.
            if (((theBBCPrograms.Count) * 100 / startPrograms) > 10)
            {
                removed = listIn.thePrograms.RemoveAll(p1 =>
                {
                    // Only entries stamped with the plain provider are pruned. HD entries, stamped
                    // "BBCHD", are left alone by this step.
                    return ((p1.ProgramProvider == provider) &&
                              (!theBBCPrograms.Exists(pInner =>
                                        (pInner.ProgramId == p1.ProgramId))));
                });
            }

            added = 0;
            foreach (TVProgram p1 in theBBCPrograms)
            {
                // An entry counts as already present only when both ProgramId and Channel match.
                // The same id under a different channel is added again.
                if (!listIn.thePrograms.Exists(innerP =>
                        ((innerP.ProgramId == p1.ProgramId) && (innerP.Channel == p1.Channel))))
                {
                    listIn.Add(p1);
                    added++;
                }
            }

            total = 0;
            // The total covers both the plain and the HD provider strings.
            listIn.thePrograms.ForEach(p1 =>
            {
                if ((p1.ProgramProvider == "BBC") || (p1.ProgramProvider == "BBCHD"))
                {
                    total++;
                }
            });

            isLoaded = true;

            return listIn;
        }

        /// <summary>
        /// With clean set, drops every entry whose provider starts with "BBCRADIO" before
        /// reloading.
        /// </summary>
        public TVProgramList loadRadioDatabase(TVProgramList listIn, string multiThread, bool clean)
        {
            if (clean)
            {
                listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider.StartsWith("BBCRADIO"));
            }

            return loadRadioDatabase(listIn, multiThread);

        }

        /// <summary>
        /// Mirrors the TV load for radio. The provider set here makes category feeds use the radio
        /// category path and radio logo paths.
        /// </summary>
        public TVProgramList loadRadioDatabase(TVProgramList listIn, string multiThread)
        {
            isLoaded = false;
            provider = "BBCRADIO";
            pageCount = 0;
            processed = 0;
            theBBCPrograms = new List<TVProgram>();

            // Every channel thread is joined before the single music category feed starts, so its
            // duplicate check sees all channel entries.
            if (multiThread == "1")
            {
                string channel = "bbc_radio_one";
                Thread t1 = new Thread(this.parseXMLStream);
                t1.Start(channel);
                channel = "bbc_1xtra";
                Thread t2 = new Thread(this.parseXMLStream);
                t2.Start(channel);
                channel = "bbc_radio_two";
                Thread t3 = new Thread(this.parseXMLStream);
                t3.Start(channel);
                channel = "bbc_radio_three";
                Thread t4 = new Thread(this.parseXMLStream);
                t4.Start(channel);

                t1.Join();

                channel = "bbc_radio_four";
                Thread t5 = new Thread(this.parseXMLStream);
                t5.Start(channel);

                t2.Join();

                channel = "bbc_radio_five_live";
                Thread t6 = new Thread(this.parseXMLStream);
                t6.Start(channel);

                t3.Join();

                channel = "bbc_radio_five_live_sports_extra";
                Thread t7 = new Thread(this.parseXMLStream);
                t7.Start(channel);

                t4.Join();

                channel = "bbc_6music";
                Thread t8 = new Thread(this.parseXMLStream);
                t8.Start(channel);

                t5.Join();

                channel = "bbc_7";
                Thread t9 = new Thread(this.parseXMLStream);
                t9.Start(channel);

                t6.Join();

                channel = "bbc_asian_network";
                Thread t10 = new Thread(this.parseXMLStream);
                t10.Start(channel);

                t7.Join();

                channel = "bbc_world_service";
                Thread t11 = new Thread(this.parseXMLStream);
                t11.Start(channel);

                t8.Join();
                channel = "bbc_radio_scotland";
                Thread t12 = new Thread(this.parseXMLStream);
                t12.Start(channel);

                t9.Join();
                channel = "bbc_radio_foyle";
                Thread t13 = new Thread(this.parseXMLStream);
                t13.Start(channel);

                t10.Join();
                channel = "bbc_radio_nan_gaidheal";
                Thread t14 = new Thread(this.parseXMLStream);
                t14.Start(channel);

                t11.Join();
                channel = "bbc_radio_ulster";
                Thread t15 = new Thread(this.parseXMLStream);
                t15.Start(channel);

                t12.Join();
                channel = "bbc_radio_wales";
                Thread t16 = new Thread(this.parseXMLStream);
                t16.Start(channel);

                t13.Join();
                channel = "bbc_radio_cymru";
                Thread t17 = new Thread(this.parseXMLStream);
                t17.Start(channel);

                t14.Join();
                t15.Join();
                t16.Join();
                t17.Join();
                channel = "music";
                Thread t18 = new Thread(this.parseXMLCategoryStream);
                t18.Start(channel);

                t18.Join();
            }
            else
            {
                parseXMLStream("bbc_radio_one");
                parseXMLStream("bbc_1xtra");
                parseXMLStream("bbc_radio_two");
                parseXMLStream("bbc_radio_three");
                parseXMLStream("bbc_radio_four");
                parseXMLStream("bbc_radio_five_live");
                parseXMLStream("bbc_radio_five_live_sports_extra");
                parseXMLStream("bbc_6music");
                parseXMLStream("bbc_7");
                parseXMLStream("bbc_asian_network");
                parseXMLStream("bbc_world_service");
                parseXMLStream("bbc_radio_scotland");
                parseXMLStream("bbc_radio_foyle");
                parseXMLStream("bbc_radio_nan_gaidheal");
                parseXMLStream("bbc_radio_ulster");
                parseXMLStream("bbc_radio_wales");
                parseXMLStream("bbc_radio_cymru");
                parseXMLCategoryStream("music");
            }

            int startCount = listIn.thePrograms.Count;
            // As on the TV path, entries are pruned only when this pass returned more than 10% of
            // those already held, so a failed or empty fetch keeps them.
            int startPrograms = 1;
            listIn.thePrograms.ForEach(p1 => { if (p1.ProgramProvider == provider) startPrograms++; });
            if ((theBBCPrograms.Count * 100 / startPrograms) > 10)
            listIn.thePrograms.RemoveAll(p1 =>
            {
                return ((p1.ProgramProvider == provider) &&
                          (!theBBCPrograms.Exists(pInner =>
                                    (pInner.ProgramId == p1.ProgramId))));
            });
            // Measured from the list size, so removed is 0 when the threshold skips pruning.
            removed = startCount - listIn.thePrograms.Count;

            added = 0;
            foreach (TVProgram p1 in theBBCPrograms)
            {
                if (!listIn.thePrograms.Exists(innerP =>
                        ((innerP.ProgramId == p1.ProgramId) && (innerP.Channel == p1.Channel))))
                {
                    listIn.Add(p1);
                    added++;
                }
            }

            total = 0;
            listIn.thePrograms.ForEach(p1 =>
            {
                if (p1.ProgramProvider == provider)
                {
                    total++;
                }
            });

            isLoaded = true;

            return listIn;
        }

        /// <summary>
        /// Thread entry point: Thread passes the channel name as an object, and it is parsed as a
        /// channel feed.
        /// </summary>
        public void parseXMLStream(object _channel)
        {
            parseXMLStream(_channel, "channel");
        }

        /// <summary>
        /// Turns a category name into a feed path. For example, "comedy" becomes
        /// "categories/comedy/tv", or "categories/comedy/radio" while provider is "BBCRADIO".
        /// </summary>
        public void parseXMLCategoryStream(object _channel)
        {
            if (provider == "BBCRADIO")
            {
                parseXMLStream("categories/" + _channel + "/radio", "category");
            }
            else
            {
                parseXMLStream("categories/" + _channel + "/tv", "category");
            }
        }

        /// <summary>
        /// Fetches one feed and appends a TVProgram for each entry. For category feeds, channel is
        /// first replaced by a synthetic channel name; the URL has already been built from the
        /// original path. Each field is found by searching forward from just after the entry's
        /// opening tag, and endPos marks where the search for the next entry resumes.
        /// </summary>
        public void parseXMLStream(object _channel, string type)
        {
            string channel = (string)_channel;

            string url = @"http://feeds.bbc.co.uk/iplayer/" + channel + "/list";
            string adder = "";
            string adderTitle = "";

            // A local copy, because the HD branch below overrides it for this feed only, without
            // touching the shared field.
            string byprovider = provider;

            if (type == "category")
            {
                // Matched against the whole path. "categories/news/tv" contains "news" and maps to
                // bbc_news24, while "categories/drama/tv" falls through to bbc_other.
                if (channel.Contains("news"))
                {
                    channel = "bbc_news24";
                }
                else if (channel.Contains("audiodescribed"))
                {
                    channel = "bbc_ad";
                    // The suffix goes onto every id from this feed, so an audio-described or
                    // signed copy never matches the plain programme's id. For example, "abc"
                    // becomes "abc/ad".
                    adder = "/ad";
                    adderTitle = " (Audio Described)";
                }
                else if (channel.Contains("signed"))
                {
                    channel = "bbc_signed";
                    adder = "/sign";
                    adderTitle = " (Signed)";
                }
                else
                {
                    channel = "bbc_other";
                }
            }

            string webPage = getWebPage(url);
            int startPos = 0;
            int endPos = 0;
            string parseStartText = "<entry>";

            while (startPos < webPage.Length)
            {
                startPos = webPage.IndexOf(parseStartText, endPos);
                // Also ends the loop when no further entry exists, since IndexOf returns -1.
                if (startPos <= 0)
                {
                    break;
                }
                Interlocked.Increment(ref processed);
                startPos += parseStartText.Length;
                endPos = startPos;

                string parseItem;
                string id;

                parseItem = "PIPS:";
                int yStart = webPage.IndexOf(parseItem, startPos);
                // The id runs from after the "PIPS:" marker up to the next '<'. Without the
                // marker, the id is empty.
                if (yStart > 0)
                {
                    yStart += parseItem.Length;
                    endPos = webPage.IndexOf(@"<", yStart);
                    id = webPage.Substring(yStart, endPos - yStart);
                    id += adder;
                }
                else
                {
                    id = "";
                }

                // Category feeds repeat programmes already read from channel feeds; skipping known
                // ids keeps them from being entered again under a generic channel. Channel feeds
                // are never deduplicated this way.
                // Feeds are read on several threads at once, so the list is used under its lock.
                lock (theBBCPrograms)
                    if ((type == "category") && (theBBCPrograms.Exists(p2 => p2.ProgramId == id)))
                    {
                        continue;
                    }

                parseItem = "<media:thumbnail url=\"";
                yStart = webPage.IndexOf(parseItem, startPos);
                string imageURLText;
                if (yStart > 0)
                {
                    yStart += parseItem.Length;
                    endPos = webPage.IndexOf(@"""", yStart);
                    imageURLText = webPage.Substring(yStart, endPos - yStart);
                    // Relative thumbnail paths are made absolute by prefixing the site root.
                    if (!imageURLText.StartsWith("http"))
                    {
                        imageURLText = "http://www.bbc.co.uk/" + imageURLText;
                    }
                }
                else
                {
                    imageURLText = "";
                }

                parseItem = "title";

                yStart = webPage.IndexOf(parseItem, startPos);

                string programText;
                if (yStart > 0)
                {
                    yStart += parseItem.Length;
                    yStart = webPage.IndexOf(">", yStart) + 1;
                    // The title is cut at whichever comes first, a ':' or a '<'. For example,
                    // "Show: Part 2<" gives "Show".
                    endPos = Math.Min(webPage.IndexOf(":", yStart), webPage.IndexOf(@"<", yStart));
                    programText = prefs.cleanString(webPage.Substring(yStart, endPos - yStart));
                }
                else
                {
                    programText = "";
                }

                parseItem = "link rel=\"self\"";
                yStart = webPage.IndexOf(parseItem, startPos);
                string progIDText;
                if (yStart > 0)
                {
                    yStart += parseItem.Length;
                    parseItem = "title=\"";
                    // progIDText is the title attribute that follows the self link, up to its
                    // closing quote.
                    yStart = webPage.IndexOf(parseItem, yStart) + parseItem.Length;
                    endPos = webPage.IndexOf("\"", yStart);
                    progIDText = prefs.cleanString(webPage.Substring(yStart, endPos - yStart));
                }
                else
                {
                    progIDText = "";
                }

                parseItem = "<content type=\"html\">";
                yStart = webPage.IndexOf(parseItem, startPos);
                string episodeText;
                if (yStart > 0)
                {
                    yStart += parseItem.Length;
                    parseItem = "&lt;p&gt;";
                    // The content is HTML escaped inside the feed. The text taken is the second
                    // escaped paragraph, trimmed, up to its escaped closing tag.
                    yStart = webPage.IndexOf(parseItem, yStart) + parseItem.Length;
                    parseItem = "&lt;p&gt;";
                    yStart = webPage.IndexOf(parseItem, yStart) + parseItem.Length;
                    endPos = webPage.IndexOf("&lt;/p&gt;", yStart);
                    episodeText = prefs.cleanString(webPage.Substring(yStart, endPos - yStart).Trim());
                }
                else
                {
                    episodeText = "";
                }

                // If the date is missing or fails to parse under the current culture, the entry
                // keeps the time of parsing.
                DateTime updatedText = System.DateTime.Now;

                try
                {
                    parseItem = "<updated>";
                    yStart = webPage.IndexOf(parseItem, startPos);
                    if (yStart > 0)
                    {
                        yStart += parseItem.Length;
                        endPos = webPage.IndexOf(@"<", yStart);
                        String dateString = webPage.Substring(yStart, endPos - yStart);
                        updatedText = DateTime.Parse(dateString, System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                catch (Exception)
                {
                }

                // The logo path follows the synthetic channel name. The generic bbc_other channel
                // borrows the BBC One logo, and HD uses an embedded resource.
                string logoURLText = "http://www.bbc.co.uk/iplayer/img/nav/tv/" + channel + ".gif";
                if (provider == "BBCRADIO")
                {
                    logoURLText = "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif";
                }
                if (channel == "bbc_other")
                {
                    logoURLText = "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_one.gif";
                }

                if (channel == "bbc_hd")
                {
                    logoURLText = @"resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_hd_channel_logo";
                    // The "/hd" suffix is added after the duplicate check above, so HD entries are
                    // stored under ids distinct from the standard-definition ones.
                    byprovider = "BBCHD";
                    id = id + "/hd";
                }

                // Title and episode are URL-encoded into the local page link; the id and cookie
                // value are appended as they stand.
                string mmsURL = prefs.installedDirectory + iPlayerFile + "?id=" + id + "&title=" + System.Web.HttpUtility.UrlEncode(programText) + "&episode=" + System.Web.HttpUtility.UrlEncode(episodeText) + "&BBC_UID=" + BBC_UID;
                // adderTitle marks audio-described and signed copies in the displayed title.
                TVProgram p1 = new TVProgram(programText + adderTitle, mmsURL, progIDText, imageURLText, episodeText, byprovider, "", updatedText, channel, logoURLText, id, "FLASH");

                lock (theBBCPrograms)
                    theBBCPrograms.Add(p1);

            }

        }

        #region IDisposable Members

        /// <summary>
        /// Drops the list reference. A later load assigns a fresh list, but calling parse directly
        /// after this would find theBBCPrograms null.
        /// </summary>
        public void Dispose()
        {
            theBBCPrograms.Clear();
            theBBCPrograms = null;
        }

        #endregion
    }
}
