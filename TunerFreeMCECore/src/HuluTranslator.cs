/*
 * Merges Hulu's episode listings into a shared program list. loadDatabase resets the counters and
 * calls getProgramList. That reads the genre feed, then runs parseGenre for each genre, either one
 * after another or on one thread each. parseGenre turns every feed item into a TVProgram in
 * thePrograms. loadDatabase then prunes and updates the "HULU" entries of the list it was given,
 * appends new ones, and records added, removed and total. Because genre threads share thePrograms,
 * processed, pageCount and processingState, these are changed only under a lock or through
 * Interlocked. prefs must be set before any fetch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace TunerFreeMCECore
{
    /// <summary>
    /// The US source: Hulu's public RSS listings of TV episodes, one feed per genre.
    /// </summary>
    public class HuluTranslator : IDisposable
    {
        /// <summary>
        /// Rebuilt on every load; genre threads add to it only inside lock(thePrograms).
        /// </summary>
        public List<TVProgram> thePrograms;
        /// <summary>
        /// Set true in the finally block even when the load throws, so a caller polling it learns
        /// that the load has ended.
        /// </summary>
        public bool isLoaded;
        /// <summary>
        /// These describe only the latest load. removed keeps its earlier value when pruning is
        /// skipped.
        /// </summary>
        public int added = 0;
        public int removed = 0;
        public int total = 0;
        /// <summary>
        /// Counted before an item is parsed, so items that then fail still count.
        /// </summary>
        public int processed = 0;
        public int pageCount = 0;
        public string processingState = "";

        /// <summary>
        /// Null after the parameterless constructor; every fetch dereferences it, so setPrefs must
        /// come first.
        /// </summary>
        Preferences prefs = null;

        public HuluTranslator()
        {
            thePrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public HuluTranslator(Preferences _prefs)
        {
            prefs = _prefs;
            thePrograms = new List<TVProgram>();
            isLoaded = false;
        }

        public void setPrefs(Preferences _prefs)
        {
            prefs = _prefs;
        }

        /// <summary>
        /// With multiThread "1" each genre runs on its own thread. listIn is changed in place and
        /// also returned.
        /// </summary>
        public TVProgramList loadDatabase(TVProgramList listIn, string multiThread)
        {
            isLoaded = false;
            pageCount = 0;
            processed = 0;
            processingState = "";
            thePrograms = new List<TVProgram>();
            try
            {
                // If the genre list cannot be fetched, LoadXml fails on the empty text and the
                // exception leaves this method with listIn untouched.
                getProgramList(multiThread);

                //remove programs in listIn not in db
                int startPrograms = 1;
                listIn.thePrograms.ForEach(delegate(TVProgram p1) { if (p1.ProgramProvider == "HULU") startPrograms++; });
                //Only remove shows when the new list holds more than 30% of the existing ones
                if ((thePrograms.Count * 100 / startPrograms) > 30)
                    removed = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider == "HULU" && thePrograms.Exists(pInner => pInner.ProgramId == p1.ProgramId) == false);

                //add shows only in db
                added = 0;
                foreach (TVProgram p in thePrograms)
                {
                    // An entry already present keeps its other fields and takes only the new
                    // image, name and categories.
                    TVProgram plist = listIn.thePrograms.Find(pInner => pInner.ProgramProvider == "HULU" && pInner.ProgramId == p.ProgramId);
                    if (plist != null)
                    {
                        plist.ProgramImage = p.ProgramImage;
                        plist.ProgramName = p.ProgramName;
                        // The entry now shares the new program's category list rather than a copy.
                        plist.Categories = p.Categories;
                    }
                    else
                    {
                        listIn.Add(p);
                        added++;
                    }
                }
                // Counts every Hulu entry after the merge, old and new together.
                total = 0;
                listIn.thePrograms.ForEach(delegate(TVProgram p1) { if (p1.ProgramProvider == "HULU") total++; });
            }
            finally
            {
                isLoaded = true;
            }
            return listIn;
        }

        private string getWebPage(string url)
        {
            // Interlocked, because genre threads call this at the same time.
            Interlocked.Increment(ref pageCount);
            // Waits at most 30 seconds; a failed fetch gives "", which makes the caller's LoadXml
            // throw.
            return prefs.getWebPage(url, 30000);
        }

        /// <summary>
        /// Reads the genre list, then each genre's episode feed, in parallel when multiThread is "1".
        /// </summary>
        private void getProgramList(string multiThread)
        {
            XmlDocument genres = new XmlDocument();
            genres.LoadXml(getWebPage("http://www.hulu.com/feed/genres.xml"));
            List<Thread> threads = new List<Thread>();
            foreach (XmlNode genre in genres.SelectNodes("//item/title"))
            {
                if (multiThread == "1")
                {
                    Thread t1 = new Thread(parseGenre);
                    // The genre name reaches parseGenre as the thread's object argument.
                    t1.Start(genre.InnerText.Trim());
                    threads.Add(t1);
                }
                else
                {
                    parseGenre(genre.InnerText.Trim());
                }
            }
            // Waits for every genre thread so thePrograms is complete before the merge; in
            // sequential mode the list is empty.
            threads.ForEach(t1 => t1.Join());
        }

        private void parseGenre(object o1)
        {
            string genre = (string)o1;
            // The genre is lower-cased and escaped, so "Science Fiction" becomes
            // "science%20fiction".
            string feed = getWebPage("http://www.hulu.com/feed/genres/" + Uri.EscapeDataString(genre.ToLower()) + "/episodes");
            int count = 0;
            // Any failure, including an empty feed, ends this genre's loop in the empty catch.
            // Items read before it stay, and count reflects them.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(feed);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("media", "http://search.yahoo.com/mrss/");
                foreach (XmlNode item in doc.SelectNodes("//item"))
                {
                    Interlocked.Increment(ref processed);
                    // Titles read "Show: Episode (s2 | e5)".
                    string title = item.SelectSingleNode("title").InnerText;
                    string link = item.SelectSingleNode("link").InnerText;
                    string[] linkParts = link.Split('/');
                    // The id is the path segment after "watch": a link ending
                    // "watch/12345/show-name" gives "12345".
                    string programId = linkParts[Array.IndexOf(linkParts, "watch") + 1];
                    // Traced on "Show: Pilot (s2 | e5)": colon is 4 and bracket is 11, giving name
                    // "Show", episode "Pilot", and numbers "2" and "5" from "2 | e5". A title
                    // without ": " throws and ends the genre.
                    int colon = title.IndexOf(": ");
                    int bracket = title.LastIndexOf(" (s");
                    string programName = title.Substring(0, colon);
                    string episode = title.Substring(colon + 2, bracket - colon - 2);
                    string[] numbers = title.Substring(bracket + 3).TrimEnd(')').Split(new string[] { " | e" }, StringSplitOptions.None);
                    string description = prefs.cleanString(item.SelectSingleNode("description").InnerText);
                    XmlNode thumbnail = item.SelectSingleNode("media:thumbnail/@url", ns);
                    // Invariant culture, so the machine's locale cannot change how the feed date
                    // is read.
                    DateTime programDate = DateTime.Parse(item.SelectSingleNode("pubDate").InnerText, System.Globalization.CultureInfo.InvariantCulture);

                    lock (thePrograms)
                    {
                        // The same episode appears in several genres; the first genre creates it
                        // and later ones only add their category. The lock is needed because List
                        // Find and Add are not thread-safe.
                        TVProgram tvp = thePrograms.Find(p1 => p1.ProgramId == programId);
                        if (tvp == null)
                        {
                            tvp = new TVProgram(programName, link, episode, thumbnail == null ? "" : thumbnail.Value,
                                "Season " + numbers[0] + " Ep. " + numbers[1] + " " + description, "HULU", genre, programDate, "HULU",
                                "resx://TunerFreeMCE/TunerFreeMCE.Resources/hulu_small", programId, "FLASH");
                            thePrograms.Add(tvp);
                        }
                        // Runs for new and found episodes alike, so every genre an episode is
                        // listed under is recorded.
                        tvp.Categories.Add(genre);
                    }
                    count++;
                }
            }
            catch (Exception)
            {
            }
            // Runs after failures too, so every genre reports one line with its count.
            lock (thePrograms)
            {
                processingState += "Hulu " + genre + ": " + count + " episodes\n";
            }
        }

        /// <summary>
        /// The embed code of a video, from Hulu's oEmbed answer for it; "" when there is none.
        /// </summary>
        public string getEmbedCode(string programId)
        {
            // Returns the last path segment of embed_url. A failed fetch, bad XML or a missing
            // node all end in the catch.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(prefs.getWebPage("http://www.hulu.com/api/oembed.xml?url=" + Uri.EscapeDataString("http://www.hulu.com/watch/" + programId)));
                string embedUrl = doc.SelectSingleNode("//embed_url").InnerText;
                return embedUrl.Substring(embedUrl.LastIndexOf('/') + 1);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Only empties thePrograms; the class holds no threads or handles to release.
        /// </summary>
        public void Dispose()
        {
            thePrograms.Clear();
        }
    }
}
