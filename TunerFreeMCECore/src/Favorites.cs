/*
 * Keeps a user's favourite programmes. Three XML files under the common application data folder
 * hold the watched history, the programmes added by hand and the programmes blocked; each is read
 * into a list and rewritten whole after every change. The constructor loads the programme-name
 * catalogue and the added and blocked lists, then builds the ranked list, while the watched
 * history loads lazily on first use through its loaded flag. Each add method saves the lists it
 * changed and then calls calculateFavorites. That method gathers names from one source, drops
 * names missing from the catalogue or blocked, counts repeats, sorts by count then name, and keeps
 * the top twenty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using System.Security.AccessControl;

namespace TunerFreeMCECore
{
    public class Favorites
    {
        public String watchedFile;
        public String addedFile;
        public String blockedFile;
        public List<WatchedProgram> watchedPrograms;

        /// <summary>
        /// These flags record whether each list has been read. Methods that need a list call its
        /// load method while the flag is false. The load methods set the flag even after a failed
        /// read, so a broken file is not read again in the same session.
        /// </summary>
        public Boolean watchedIsLoaded;
        public Boolean addedIsLoaded;
        public Boolean blockedIsLoaded;

        /// <summary>
        /// Ranked result, replaced wholesale by each calculateFavorites call and capped at twenty
        /// entries.
        /// </summary>
        public List<FavoriteItem> theFavorites;

        /// <summary>
        /// Catalogue of known programme names, loaded once by the constructor; calculateFavorites
        /// keeps only names whose pn matches an entry here.
        /// </summary>
        public List<TVProgramLite> theProgramNames;

        public List<TVProgramLite> blockedFavorites;
        public List<TVProgramLite> addedFavorites;

        private Preferences _prefs;


        public Favorites(Preferences prefs)
        {
            _prefs = prefs;

            watchedIsLoaded = false;
            addedIsLoaded = false;
            blockedIsLoaded = false;
            // All three paths share one folder, which the save methods create on the first write.
            watchedFile = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\watchedPrograms.dat";
            addedFile = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\addedFavorites.dat";
            blockedFile = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\blockedFavorites.dat";

            TVProgramList theTVProgramList = new TVProgramList();
            theTVProgramList.loadNamesFromFile();
            theProgramNames = theTVProgramList.theProgramNames;

            // Order matters: calculateFavorites reads addedFavorites and blockedFavorites, so both
            // must be loaded before it runs. The watched list it needs is loaded inside it when
            // required.
            loadAdded();
            loadBlocked();
            calculateFavorites();
        }




        #region watched
        /// <summary>
        /// Reads the history, or starts with an empty list when the file is absent or cannot be
        /// deserialized.
        /// </summary>
        public void loadWatched()
        {
            try
            {
                if (File.Exists(watchedFile))
                {
                    // FileShare.ReadWrite lets the read go ahead while another handle has the file
                    // open for writing.
                    using (System.IO.Stream stream = File.Open(watchedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XmlSerializer s = new XmlSerializer(typeof(List<WatchedProgram>));
                        watchedPrograms = (List<WatchedProgram>)s.Deserialize(stream);
                        stream.Close();
                    }

                    // Entries older than three months are pruned on load; for example, an entry
                    // watched 95 days ago is removed. The file is rewritten only when at least one
                    // entry was removed.
                    int deleted = watchedPrograms.RemoveAll((p1) => { return p1.DateWatched.AddMonths(3) < DateTime.Now; });
                    if (deleted > 0)
                    {
                        saveWatched();
                    }
                }
                else
                {
                    watchedPrograms = new List<WatchedProgram>();
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is kept aside, since the next save writes over it.
                try { File.Copy(watchedFile, watchedFile + ".bad", true); } catch (IOException) { }
                // After a failed read the in-memory list is empty, so the next save replaces the
                // file's contents with it.
                watchedPrograms = new List<WatchedProgram>();
            }
            watchedIsLoaded = true;
        }
        /// <summary>
        /// Writes the whole list each time, and FileMode.Create truncates an existing file first. A
        /// new file gets its two folders created and a rule giving the local Users group full
        /// control, which lets any member of that group rewrite it.
        /// </summary>
        public void saveWatched()
        {
            System.IO.Stream stream;
            if (File.Exists(watchedFile))
            {
                stream = File.Open(watchedFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                String directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio";
                if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
                directory += "\\TunerFreeMCE";
                if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
                // File.Create returns an open stream, which stays open while the access rule is
                // applied and is then handed to the serializer. If applying the rule fails for any
                // reason other than an unsupported platform, the stream is closed before the
                // exception propagates.
                stream = File.Create(watchedFile);
                try
                {
                    FileSecurity fSecurity = File.GetAccessControl(watchedFile);
                    fSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
                    System.IO.File.SetAccessControl(watchedFile, fSecurity);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { stream.Close(); throw; }
            }


            XmlSerializer s = new XmlSerializer(typeof(List<WatchedProgram>));
            // The using block disposes the stream even if serialization throws.
            using (stream)
                s.Serialize(stream, watchedPrograms);

        }
        /// <summary>
        /// Each call appends a new entry, even for a name already present, because
        /// calculateFavorites turns repeated views into a count. The file is saved and the "mine"
        /// ranking rebuilt after every call.
        /// </summary>
        public void addWatched(String programName, String programId)
        {
            if (!watchedIsLoaded)
            {
                loadWatched();
            }
            

            WatchedProgram newProgram = new WatchedProgram(programName, programId);
            watchedPrograms.Add(newProgram);
            saveWatched();
            calculateFavorites();
            
        }
        public Boolean wasWatched(String programName, String programId)
        {
            if (!watchedIsLoaded)
            {
                loadWatched();
            }
            // Only the id is compared; the programName argument plays no part in the result.
            return watchedPrograms.Exists((p1) => { return p1.id == programId; });
        }

        /// <summary>
        /// Replaces the history with an empty list and saves it without rebuilding theFavorites. If
        /// the history was never loaded, a later loadWatched reads back this empty file.
        /// </summary>
        public void clearHistory()
        {

            watchedPrograms = new List<WatchedProgram>();
            saveWatched();
        }
        #endregion

        #region additional
        /// <summary>
        /// Same load pattern as loadWatched, but without age pruning, so added names stay until
        /// removed by addBlocked.
        /// </summary>
        public void loadAdded()
        {
            try
            {
                if (File.Exists(addedFile))
                {
                    using (System.IO.Stream stream = File.Open(addedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XmlSerializer s = new XmlSerializer(typeof(List<TVProgramLite>));
                        addedFavorites = (List<TVProgramLite>)s.Deserialize(stream);
                        stream.Close();
                    }

                
                }
                else
                {
                    addedFavorites = new List<TVProgramLite>();
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is kept aside, since the next save writes over it.
                try { File.Copy(addedFile, addedFile + ".bad", true); } catch (IOException) { }
                addedFavorites = new List<TVProgramLite>();
            }
            addedIsLoaded = true;
        }
        public void saveAdded()
        {
            System.IO.Stream stream;
            if (File.Exists(addedFile))
            {
                stream = File.Open(addedFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                String directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio";
                if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
                directory += "\\TunerFreeMCE";
                if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
                stream = File.Create(addedFile);
                try
                {
                    FileSecurity fSecurity = File.GetAccessControl(addedFile);
                    fSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
                    System.IO.File.SetAccessControl(addedFile, fSecurity);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { stream.Close(); throw; }
            }


            XmlSerializer s = new XmlSerializer(typeof(List<TVProgramLite>));
            using (stream)
                s.Serialize(stream, addedFavorites);

        }
        /// <summary>
        /// Adding a name also takes it out of the blocked list, so after this call it is in at most
        /// one of the two lists. Each file is saved only when its own list changed. For example, a
        /// blocked name added here is appended to addedFavorites, removed from blockedFavorites,
        /// and both files are rewritten.
        /// </summary>
        public void addAdded(String programName)
        {
            if (!addedIsLoaded)
            {
                loadAdded();
            }

            if (!addedFavorites.Exists((p1) => { return p1.pn == programName; }))
            {
                TVProgramLite newProgram = new TVProgramLite(programName);
                addedFavorites.Add(newProgram);
                saveAdded();

            }
            if (blockedFavorites.Exists((p1) => { return p1.pn == programName; }))
            {
                blockedFavorites.RemoveAll((p1) => { return p1.pn == programName; });
                saveBlocked();

            }
            calculateFavorites();

        }
        #endregion

        /// <summary>
        /// Same load pattern as loadAdded, filling blockedFavorites, which both calculateFavorites
        /// paths use to exclude names.
        /// </summary>
        public void loadBlocked()
        {
            try
            {
                if (File.Exists(blockedFile))
                {
                    using (System.IO.Stream stream = File.Open(blockedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XmlSerializer s = new XmlSerializer(typeof(List<TVProgramLite>));
                        blockedFavorites = (List<TVProgramLite>)s.Deserialize(stream);
                        stream.Close();
                    }


                }
                else
                {
                    blockedFavorites = new List<TVProgramLite>();
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is kept aside, since the next save writes over it.
                try { File.Copy(blockedFile, blockedFile + ".bad", true); } catch (IOException) { }
                blockedFavorites = new List<TVProgramLite>();
            }
            blockedIsLoaded = true;
        }
        public void saveBlocked()
        {
            System.IO.Stream stream;
            if (File.Exists(blockedFile))
            {
                stream = File.Open(blockedFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                String directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio";
                if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory( directory);
                directory += "\\TunerFreeMCE";
                if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
                stream = File.Create(blockedFile);
                try
                {
                    FileSecurity fSecurity = File.GetAccessControl(blockedFile);
                    fSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
                    System.IO.File.SetAccessControl(blockedFile, fSecurity);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { stream.Close(); throw; }
            }


            XmlSerializer s = new XmlSerializer(typeof(List<TVProgramLite>));
            using (stream)
                s.Serialize(stream, blockedFavorites);

        }
        /// <summary>
        /// Mirror of addAdded: the name goes into the blocked list and out of the added list,
        /// saving only the lists that changed, then the ranking is rebuilt.
        /// </summary>
        public void addBlocked(String programName)
        {
            if (!addedIsLoaded)
            {
                loadAdded();
            }

            if (!blockedFavorites.Exists((p1) => { return p1.pn == programName; }))
            {
                TVProgramLite newProgram = new TVProgramLite(programName);
                blockedFavorites.Add(newProgram);
                saveBlocked();

            }
            if (addedFavorites.Exists((p1) => { return p1.pn == programName; }))
            {
                addedFavorites.RemoveAll((p1) => { return p1.pn == programName; });
                saveAdded();

            }
            calculateFavorites();

        }

        /// <summary>
        /// Looks up the last computed theFavorites by exact name, so the answer reflects whichever
        /// source calculateFavorites last used.
        /// </summary>
        public Boolean inFavorites(String programName)
        {
            if (!watchedIsLoaded)
            {
                loadWatched();
            }
            return theFavorites.Exists((w1) => { return w1.ProgramName == programName; });
        }

        /// <summary>
        /// Rebuilds theFavorites from one source: "mine" for the local history plus added
        /// programmes, "twitter" for tagged posts from the last seven days, or "melrilio" for the
        /// server list. Any other value leaves the list empty.
        /// </summary>
        public void calculateFavorites(String type)
        {
            // thePrograms gets one entry per occurrence of a name; repeats become counts further
            // down.
            List<WatchedProgram> thePrograms = new List<WatchedProgram>();
            theFavorites = new List<FavoriteItem>();

            if (type == "mine")
            {
                if (!watchedIsLoaded)
                {
                    loadWatched();
                }
                thePrograms = new List<WatchedProgram>(watchedPrograms);
                // Names in the added list are removed from the copied history because they are
                // added separately with a fixed count of 1000. They therefore rank ahead of
                // watched names unless one of those was watched more than 1000 times.
                thePrograms.RemoveAll((w1) => { return addedFavorites.Exists((p1) => { return p1.pn == w1.pn; }); });
            }
            else if (type == "twitter")
            {
                // When no token is in memory the preferences are reloaded once. A request is made
                // only if both token and secret are non-empty; otherwise thePrograms stays empty.
                if (_prefs.twitterToken.Length == 0)
                {
                    _prefs.loadPreferences("");
                }
                if (_prefs.twitterToken.Length > 0 && _prefs.twitterTokenSecret.Length > 0)
                {
                    OAuthTwitter twitterOAuth = new OAuthTwitter();
                    twitterOAuth.Token = _prefs.twitterToken;
                    twitterOAuth.TokenSecret = _prefs.twitterTokenSecret;
                    // The search covers posts from the last seven days, 100 per page. Pages are
                    // fetched until a response contains no entry element.
                    String dateFrom = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
                    int page = 1;
                    String response = twitterOAuth.oAuthWebRequest(OAuthTwitter.Method.GET, @"http://search.twitter.com/search.atom?rpp=100&since=" + dateFrom + @"&page=" + page.ToString() + @"&tag=tunerfreemce&source=tunerfreemce", "");

                    while (response.Contains("<entry>"))
                    {
                        // Entries are scanned by plain string search rather than XML parsing. For
                        // each entry, the text between the next title tag and the first colon
                        // after it is taken; a title "Watching Evening News: great" yields
                        // "Watching Evening News".
                        int startPos = response.IndexOf("<entry>");
                        while (startPos > 0)
                        {
                            String tagStart = "<title>";
                            int pos = response.IndexOf(tagStart, startPos);
                            if (pos > 0)
                            {
                                pos = pos + tagStart.Length;
                                tagStart = ":";
                                int endPos = response.IndexOf(tagStart, pos);
                                if (endPos > pos)
                                {
                                    String twit = response.Substring(pos, endPos - pos);
                                    if (twit.StartsWith("Watching "))
                                    {
                                        // 9 and 13 are the lengths of the "Watching " and
                                        // "Listening to " prefixes, so only the programme name
                                        // remains. Titles with any other prefix are skipped.
                                        twit = twit.Substring(9);
                                        thePrograms.Add(new WatchedProgram(twit, ""));
                                    }
                                    else if (twit.StartsWith("Listening to "))
                                    {
                                        twit = twit.Substring(13);
                                        thePrograms.Add(new WatchedProgram(twit, ""));
                                    }
                                    // Searching from the colon finds the following entry. Setting
                                    // startPos to 0 when a title or colon is missing ends the
                                    // inner loop for this page.
                                    startPos = response.IndexOf("<entry>", endPos);
                                }
                                else
                                {
                                    startPos = 0;
                                }
                            }
                            else
                            {
                                startPos = 0;
                            }
                        }
                        page++;
                        response = twitterOAuth.oAuthWebRequest(OAuthTwitter.Method.GET, @"http://search.twitter.com/search.atom?rpp=100&since=" + dateFrom + @"&page=" + page.ToString() + @"&tag=tunerfreemce&source=tunerfreemce", "");

                    }
                }
            }
            else if (type == "melrilio")
            {
                // The response is read as one programme name per line, in ranked order; Trim
                // removes a trailing newline that would otherwise produce an empty last line.
                String response = _prefs.getWebPage(@"http://www.melrilio.example/WatchedReader.php").Trim();
                String[] theLines = response.Split('\n');
                int count = theLines.Length;
                foreach (String theLine in theLines)
                {
                    // The count argument descends from the number of lines, so earlier lines rank
                    // higher; with three lines the items get 3, 2 and 1.
                    FavoriteItem item = new FavoriteItem(theLine.Trim(), count--);
                    theFavorites.Add(item);
                }
                // Server names are filtered against the catalogue and the blocked list here,
                // because they skip the thePrograms path below.
                theFavorites.RemoveAll((w1) => { return !theProgramNames.Exists((p1) => { return p1.pn == w1.ProgramName; }); });
                theFavorites.RemoveAll((w1) => { return blockedFavorites.Exists((p1) => { return p1.pn == w1.ProgramName; }); });

            }
            // The same catalogue and blocked filtering is applied to history or Twitter names.
            // Sorting by name then puts repeats next to each other for the counting loop.
            thePrograms.RemoveAll((w1) => { return !theProgramNames.Exists((p1) => { return p1.pn == w1.pn; }); });
            thePrograms.RemoveAll((w1) => { return blockedFavorites.Exists((p1) => { return p1.pn == w1.pn; }); });
            thePrograms.Sort((w1, w2) => { return w1.pn.CompareTo(w2.pn); });

            String previousProgram = "";
            // Added names are included only for "mine", each with count 1000.
            if (type == "mine")
            {
                addedFavorites.ForEach((p1) => {
                    FavoriteItem item = new FavoriteItem(p1.pn, 1000);
                    theFavorites.Add(item);
                });
            }
            if(type !="melrilio")
            {
            thePrograms.ForEach((w1) =>
            {

                // Because the list is sorted, a name equal to the previous one increments the last
                // item's count; sorted names A, A, B give A with 2 and B with 1.
                if (w1.pn != previousProgram)
                {
                    FavoriteItem item = new FavoriteItem(w1.pn, 1);
                    theFavorites.Add(item);
                    previousProgram = w1.pn;
                }
                else
                {
                    theFavorites[theFavorites.Count - 1]._count = theFavorites[theFavorites.Count - 1]._count + 1;
                }
            });
            }
            // FavoriteItem.CompareTo orders the highest count first and breaks ties by name.
            theFavorites.Sort();

            // Only the top twenty survive; for example, 25 items lose the five at indexes 20 to
            // 24.
            int maxCount = 20;
            if (theFavorites.Count > maxCount)
            {
                int remove = theFavorites.Count - maxCount;
                theFavorites.RemoveRange(maxCount, remove);
            }
        }
        /// <summary>
        /// The parameterless form, used by the constructor and the add methods, always rebuilds
        /// from the "mine" source.
        /// </summary>
        public void calculateFavorites()
        {
            calculateFavorites("mine");
        }
        
    }
    /// <summary>
    /// A name with its score. The score is the repeat count for history and Twitter names, 1000 for
    /// added names, or the line rank for the server list.
    /// </summary>
    public class FavoriteItem : IComparable
    {
        public String _programName;
        public int _count;

        public FavoriteItem(String programName, int count)
        {
            _programName = programName;
            _count = count;                        
        }
        public String ProgramName
        {
            get { return _programName;}
            set{_programName=value;}
        }
        /// <summary>
        /// Compares the other item's count against this one, giving descending count and then
        /// ascending name; (A,2), (B,5), (C,2) sort as B, A, C. The cast throws if obj is not a
        /// FavoriteItem.
        /// </summary>
        public int CompareTo(object obj)
        {
            FavoriteItem f = (FavoriteItem)obj;
            if (f._count == _count)
            {
                return _programName.CompareTo(f.ProgramName);
            }
            return f._count.CompareTo(_count);
        }
    }
    /// <summary>
    /// Saved and loaded with XmlSerializer through the public pn, id and dw properties. The
    /// parameterless constructor is what deserialization uses before setting them.
    /// </summary>
    [Serializable]
    public class WatchedProgram
    {
        private String _programName;
        private String _programId;
        private DateTime _dateWatched;
        public WatchedProgram()
        {
            _programName = "";
            _programId = "";
            _dateWatched = DateTime.Now;
        }
        public WatchedProgram(String programName, String programId)
        {
            _programName = programName;
            _programId = programId;
            _dateWatched = DateTime.Now;
        }

        public WatchedProgram(String programName, DateTime dateWatched, String programId)
        {
            _programName = programName;
            _programId = programId;
            _dateWatched = dateWatched;
        }

        public String pn
        {
            get { return _programName; }
            set { _programName = value; }
        }
        public String id
        {
            get { return _programId; }
            set { _programId = value; }
        }
        /// <summary>
        /// Stores the time as round-trip "o" text and parses it back with ParseExact, so
        /// DateWatched keeps its exact value across save and load, which the three-month pruning
        /// depends on.
        /// </summary>
        public String dw
        {
            get { return _dateWatched.ToString("o"); }
            set { _dateWatched = DateTime.ParseExact(value, "o", CultureInfo.CurrentCulture); }
        }

        /// <summary>
        /// Getter-only, so XmlSerializer skips it; the time reaches the file through dw instead.
        /// </summary>
        public virtual DateTime DateWatched
        {
            get { return _dateWatched; }
        }

    }



}
