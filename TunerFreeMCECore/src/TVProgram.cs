/*
 * Keeps a disk cache of TV programme entries and of their distinct names as XML, and turns each
 * entry into a playable link. TVProgramList reads the programme list with LoadFromFile, which also
 * resets BBC entry types and derives per-provider cut-off dates. WriteToFile saves the list, then
 * sorts it in memory by name and regenerates the names file through writeProgramNames.
 * loadNamesFromFile reads the names file and rebuilds it from the loaded programmes when reading
 * fails, so the programme list should be loaded first. TVProgram holds one entry: getPlayLink
 * rewrites its link by provider and type, and CompareTo orders entries by parsed season and
 * episode for some providers and by date otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Web;
using System.Threading;

namespace TunerFreeMCECore
{
    /// <summary>
    /// Owns the in-memory programme list, the derived names list, the per-provider date cut-offs
    /// and the two cache file paths.
    /// </summary>
    [Serializable()]
    public class TVProgramList : IDisposable
    {
        /// <summary>
        /// Replaced wholesale by LoadFromFile, and left sorted by name after WriteToFile.
        /// </summary>
        public List<TVProgram> thePrograms;
        /// <summary>
        /// Stays null on a fresh instance until loadNamesFromFile reads the file, writeProgramNames
        /// builds it, or a failed LoadFromFile resets it to an empty list.
        /// </summary>
        public List<TVProgramLite> theProgramNames;
        /// <summary>
        /// Each provider has a pair: the plain value is derived by LoadFromFile from stored
        /// entries, and the Possible value is a fixed window counted back from today.
        /// </summary>
        public DateTime oldestBBCProg;
        public DateTime oldestPossibleBBCProg;
        public DateTime oldestITVProg;
        public DateTime oldestPossibleITVProg;
        public DateTime oldestC4Prog;
        public DateTime oldestPossibleC4Prog;
        private string theFile;
        private string theNamesFile;
        /// <summary>
        /// Set after every LoadFromFile call, including one that failed, so it means an attempt was
        /// made, not that data was read.
        /// </summary>
        public bool isLoaded;
        public bool programNamesIsLoaded;
        /// <summary>
        /// Only the empty string selects the default location, and WriteToFile creates folders only
        /// in that case.
        /// </summary>
        private string _cacheOverride;

        /// <summary>
        /// Empties and drops both lists but does not dispose the TVProgram objects in them; methods
        /// that touch thePrograms fail afterwards until init runs again.
        /// </summary>
        public void Dispose()
        {
            if (thePrograms != null)
                thePrograms.Clear();
            thePrograms =  null;
            if (theProgramNames != null)
                theProgramNames.Clear();
            theProgramNames = null; 
       }
        public TVProgramList()
        {
            init("");
        }

        public TVProgramList(string cacheOverride)
        {
            init(cacheOverride);
        }

        /// <summary>
        /// Can be called again to reset the instance; it replaces thePrograms and clears both
        /// flags, but leaves theProgramNames and the date fields unchanged.
        /// </summary>
        public void init(string cacheOverride)
        {
            _cacheOverride = cacheOverride;
            thePrograms = new List<TVProgram>();
            isLoaded = false;
            programNamesIsLoaded = false;

            // An override moves only the programme list; the names stay in the default location,
            // where the add-in reads them.
            theNamesFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\programNames.dat";
            // Any value other than "" is used as the full file path exactly as given.
            if (cacheOverride == "")
            {
                theFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\programList.dat";
            }
            else
            {
                theFile = cacheOverride;
            }
        }

        public void Add(TVProgram program)
        {
            thePrograms.Add(program);
        }

        /// <summary>
        /// Returns true when the file is missing or reads cleanly, and false only after an
        /// exception, which also deletes both cache files and resets the lists and derived dates.
        /// </summary>
        public bool LoadFromFile(Preferences prefs)
        {
            bool _retVal = false;
            try
            {
                // The defaults hold when no file exists: plain values start a year back, the BBC
                // window starts seven days before midnight today, and the ITV and C4 windows one
                // month less a day before it.
                oldestBBCProg = DateTime.Now.AddYears(-1);
                oldestPossibleBBCProg = DateTime.Now.Date.AddDays(-7);
                oldestITVProg = DateTime.Now.AddYears(-1);
                oldestPossibleITVProg = DateTime.Now.Date.AddMonths(-1).AddDays(1);
                oldestC4Prog = DateTime.Now.AddYears(-1);
                oldestPossibleC4Prog = DateTime.Now.Date.AddMonths(-1).AddDays(1);

                if (System.IO.File.Exists(theFile))
                {
                    // The ReadWrite share mode lets the file be open elsewhere, including by a
                    // writer, while it is being read.
                    Stream fs = System.IO.File.Open(theFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    try
                    {
                        XmlSerializer xr = new XmlSerializer(typeof(List<TVProgram>));
                        // The reader rejects DTDs and resolves no external resources; a file
                        // containing a DTD throws, which reaches the catch below and deletes the
                        // cache.
                        thePrograms = (List<TVProgram>)xr.Deserialize(XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                        fs.Close();

                        // Every BBC entry's stored type is overwritten from the current
                        // preference, so a preference change applies on the next load; any value
                        // other than "WMV" gives "FLASH".
                        if (prefs.bbc_type == "WMV")
                        {
                            thePrograms.ForEach(pInner =>
                            {
                                if (pInner.ProgramProvider == "BBC")
                                {
                                    pInner.ProgramType = "WMV";
                                }
                            }
                            );
                        }
                        else
                        {
                            thePrograms.ForEach(pInner =>
                            {
                                if (pInner.ProgramProvider == "BBC")
                                {
                                    pInner.ProgramType = "FLASH";
                                }
                            }
                            );
                        }
                        // Only ITV and C4 are scanned, keeping the latest ProgramDate later than
                        // the year-back default; for example ITV entries dated 3 and 10 days ago
                        // leave oldestITVProg at 3 days ago, then 4 after the step below.
                        foreach (TVProgram p in thePrograms)
                        {
                            if (p.ProgramProvider == "ITV" && p.ProgramDate > oldestITVProg)
                            {
                                oldestITVProg = p.ProgramDate;
                            }
                            if (p.ProgramProvider == "C4" && p.ProgramDate > oldestC4Prog)
                            {
                                oldestC4Prog = p.ProgramDate;
                            }
                        }

                        // Moves every value one day further back, including the unscanned BBC
                        // year-back default.
                        oldestBBCProg = oldestBBCProg.AddDays(-1);
                        oldestITVProg = oldestITVProg.AddDays(-1);
                        oldestC4Prog = oldestC4Prog.AddDays(-1);
                    }
                    finally
                    {
                        // Releases the handle when deserialization throws before the Close above.
                        if (fs != null)
                            fs.Dispose();
                    }
                }
                // Also reached when the file does not exist, in which case thePrograms keeps
                // whatever it held before.
                _retVal = true;
             }
            catch (Exception)
            {
                // Deleting both files forces a rebuild; a failed delete is ignored so the reset
                // below still happens.
                try
                {
                    System.IO.File.Delete(theFile);
                    System.IO.File.Delete(theNamesFile);
                }
                catch (Exception)
                { }
                thePrograms = new List<TVProgram>();
                theProgramNames = new List<TVProgramLite>();
                // Failure sets MinValue rather than the year-back defaults; the Possible windows
                // keep the values set at the start.
                oldestBBCProg = DateTime.MinValue;
                oldestC4Prog = DateTime.MinValue;
                oldestITVProg = DateTime.MinValue;
            }
            isLoaded = true;
            return _retVal;
        }

        /// <summary>
        /// A missing file leaves theProgramNames as it was, which is null on a fresh instance. Any
        /// read error regenerates the names from thePrograms and overwrites the file; an exception
        /// from that regeneration propagates and leaves programNamesIsLoaded unset.
        /// </summary>
        public void loadNamesFromFile()
        {
            try
            {
                if (System.IO.File.Exists(theNamesFile))
                {
                    using (Stream fs = System.IO.File.Open(theNamesFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XmlSerializer xr = new XmlSerializer(typeof(List<TVProgramLite>));
                        theProgramNames = (List<TVProgramLite>)xr.Deserialize(XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                        fs.Close();
                    }
                }
            }
            catch (Exception)
            {
                writeProgramNames();
            }
            programNamesIsLoaded = true;
        }

        /// <summary>
        /// The list is serialized in its current order first, then sorted in memory, then the names
        /// file is regenerated from the sorted list, which writeProgramNames needs. An entry with a
        /// null ProgramName makes the sort throw after the list file has already been written.
        /// </summary>
        public void WriteToFile()
        {
            Stream fs;
            if (System.IO.File.Exists(theFile))
            {
                // FileMode.Create truncates the existing file so a shorter list leaves none of the
                // old XML behind.
                fs = System.IO.File.Open(theFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                // Folders are created only for the default location; an override path's folder
                // must already exist.
                if (_cacheOverride == "")
                {
                    string dirname = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio";
                    if (!System.IO.Directory.Exists(dirname))
                    {
                        System.IO.Directory.CreateDirectory(dirname);
                    }
                    dirname += "\\TunerFreeMCE";
                    if (!System.IO.Directory.Exists(dirname))
                    {
                        System.IO.Directory.CreateDirectory(dirname);
                    }
                }

                fs = System.IO.File.Create(theFile);
                try
                {
                    // Grants the Users group full control on the newly created file. Any failure
                    // other than PlatformNotSupportedException closes the stream and rethrows,
                    // leaving an empty file that the next LoadFromFile fails to parse and deletes.
                    System.Security.AccessControl.FileSecurity fsec = System.IO.File.GetAccessControl(theFile);
                    fsec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Users", System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    System.IO.File.SetAccessControl(theFile, fsec);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { fs.Close(); throw; }

            }
            XmlSerializer xw = new XmlSerializer(typeof(List<TVProgram>));
            // Disposes the stream whichever branch opened it.
            using (fs)
                xw.Serialize(fs, thePrograms);
            //also sort
            thePrograms.Sort((p1, p2) =>
            {
                return p1.ProgramName.CompareTo(p2.ProgramName);
            });
            writeProgramNames();
        }

        /// <summary>
        /// Collapses only adjacent equal names, so it relies on thePrograms being sorted by name:
        /// unsorted A, A, B, A gives A, B, A, while sorted A, A, A, B gives A, B. Because
        /// previousProgram starts as "", empty names are skipped until a non-empty one appears, so
        /// after sorting every empty name is dropped.
        /// </summary>
        public void writeProgramNames()
        {
            string previousProgram = "";
            theProgramNames = new List<TVProgramLite>();
            thePrograms.ForEach(p1 =>
                          {
                              if (p1.ProgramName != previousProgram)
                              {
                                  TVProgramLite prog = new TVProgramLite(p1.ProgramName);
                                  theProgramNames.Add(prog);
                                  previousProgram = p1.ProgramName;
                              }
                          }
                          );
                       
            // No folders are created here, so the default folder must already exist even when a
            // cache override placed the list elsewhere.
            Stream fs;
            if (System.IO.File.Exists(theNamesFile))
            {
                fs = System.IO.File.Open(theNamesFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                fs = System.IO.File.Create(theNamesFile);
                try
                {
                    System.Security.AccessControl.FileSecurity fsec = System.IO.File.GetAccessControl(theNamesFile);
                    fsec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Users", System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
             
                    System.IO.File.SetAccessControl(theNamesFile, fsec);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { fs.Close(); throw; }

            }
            XmlSerializer xw = new XmlSerializer(typeof(List<TVProgramLite>));
            using (fs)
                xw.Serialize(fs, theProgramNames);
        }
    }

    /// <summary>
    /// Carries one programme name for the names file; the parameterless constructor is what
    /// XmlSerializer uses when reading.
    /// </summary>
    [Serializable()]
    public class TVProgramLite
    {

        private string _programName;

        public TVProgramLite()
        {
            _programName = "";
        }

        public TVProgramLite(string programName)
        {
            this._programName = programName;
        }


        /// <summary>
        /// XmlSerializer uses this property name as the element name, so renaming it changes what
        /// is written to and read from the names file.
        /// </summary>
        public string pn
        {
            get { return _programName; }
            set { _programName = value; }
        }
    }

    /// <summary>
    /// One programme entry; XmlSerializer stores its public read/write properties and the
    /// Categories field.
    /// </summary>
    [Serializable()]
    public class TVProgram : IComparable, IDisposable
    {
        private string _programName;
        private string _programLink;
        private string _programEpisode;
        private string _programSummary;
        private string _programImage;
        private string _programId;
        private string _programProvider;
        private string _programGenre;
        private string _channel;
        private string _channelLogoURL;
        private string _programType;
        private DateTime _programDate;
        /// <summary>
        /// Tags matched exactly by hasCategory; the copy constructor shares this list object
        /// between copies.
        /// </summary>
        public List<string> Categories;

        /// <summary>
        /// Leaves the provider empty, unlike the id constructor below, which defaults it to "BBC".
        /// </summary>
        public TVProgram()
        {
            _programName = "";
            _programLink = "";
            _programEpisode = "";
            _programSummary = "";
            _programImage = "";
            _programId = "";
            _programGenre = "";
            _channel = "";
            _channelLogoURL = "";
            _programDate = new DateTime();
            _programProvider = "";
            _programType = "";
            Categories = new List<string>();
        }

        public TVProgram(string programId)
        {
            _programId = programId;
            _programName = "";
            _programLink = "";
            _programEpisode = "";
            _programSummary = "";
            _programImage = "";
            _programGenre = "";
            _channel = "";
            _channelLogoURL = "";
            _programDate = new DateTime();
            _programProvider = "BBC";
            _programType = "";
            Categories = new List<string>();
        }

        /// <summary>
        /// ProgramLink is read through its getter, so the copy holds the "&amp;amp;"-decoded link.
        /// Categories is shared by reference, so adding to or disposing either object affects both.
        /// </summary>
        public TVProgram(TVProgram program)
        {
            _programName = program.ProgramName;
            _programLink = program.ProgramLink;
            _programEpisode = program.ProgramEpisode;
            _programSummary = program.ProgramSummary;
            _programImage = program.ProgramImage;
            _programProvider = program.ProgramProvider;
            _programGenre = program.ProgramGenre;
            _programDate = program.ProgramDate;
            _channelLogoURL = program.ChannelLogoURL;
            _channel = program.Channel;
            _programType = program.ProgramType;
            Categories = program.Categories;
            _programId = program.ProgramId;
        }

        /// <summary>
        /// Positional order differs from field order: image comes before summary, and id and type
        /// come last.
        /// </summary>
        public TVProgram(string programName, string programLink, string programEpisode, string programImage,
            string programSummary, string programProvider, string programGenre, DateTime programDate, string channel,
            string channelLogoURL, string programId, string programType)
        {
            _programName = programName;
            _programLink = programLink;
            _programEpisode = programEpisode;
            _programSummary = programSummary;
            _programImage = programImage;
            _programProvider = programProvider;
            _programGenre = programGenre;
            _programDate = programDate;
            _channelLogoURL = channelLogoURL;
            _channel = channel;
            _programType = programType;
            Categories = new List<string>();
            _programId = programId;
       }

        /// <summary>
        /// Exact, case-sensitive match by linear scan; throws once Dispose has set Categories to
        /// null.
        /// </summary>
        public Boolean hasCategory(string category)
        {
            bool _retVal = false;
            foreach (string s in Categories)
            {
                if (s == category)
                {
                    _retVal = true;
                    break;
                }
            }
            return _retVal;
        }

        /// <summary>
        /// Used as the player id and BBC download key in getPlayLink and as the tie-break in
        /// DateCompareTo.
        /// </summary>
        public string ProgramId
        {
            get
            {
                return _programId;
            }
            set
            {
                _programId = value;
            }
        }

        public string ProgramName
        {
            get
            {
                return _programName;
            }
            set
            {
                _programName = value;
            }
        }

        public string ProgramLink
        {
            get
            {
                // Only the getter decodes "&amp;"; the field keeps the stored text, and
                // serialization writes the decoded form.
                return _programLink.Replace("&amp;", "&");
            }
            set
            {
                _programLink = value;
            }
        }

        public string ProgramEpisode
        {
            get
            {
                return _programEpisode;
            }
            set
            {
                _programEpisode = value;
            }
        }

        public string ProgramImage
        {
            get
            {
                return _programImage;
            }
            set
            {
                _programImage = value;
            }
        }

        public string ProgramSummary
        {
            get
            {
                return _programSummary;
            }
            set
            {
                _programSummary = value;
            }
        }

        public string ProgramProvider
        {
            get
            {
                return _programProvider;
            }
            set
            {
                _programProvider = value;
            }
        }
        public string ProgramGenre
        {
            get
            {
                return _programGenre;
            }
            set
            {
                _programGenre = value;
            }
        }
        public string ProgramType
        {
            get
            {
                return _programType;
            }
            set
            {
                _programType = value;
            }
        }
        public DateTime ProgramDate
        {
            get
            {
                return _programDate;
            }
            set
            {
                _programDate = value;
            }
        }

           public string Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
            }
        }

        public string ChannelLogoURL
        {
            get
            {
                return _channelLogoURL;
            }
            set
            {
                _channelLogoURL = value;
            }
        }


        /// <summary>
        /// Builds a new BBCDownloads on every call; callers looking up many links can pass one
        /// instance to the overload instead.
        /// </summary>
        public string getPlayLink(Preferences prefs)
        {
            BBCDownloads downloads = new BBCDownloads(prefs, false);
            return getPlayLink(downloads, prefs);
            
        }

        /// <summary>
        /// Stores the computed link in ProgramLink as well as returning it. The first matching
        /// branch decides: BBC rules, then Hulu, then providers whose link is used as stored, then
        /// ITV, then any other FLASH entry.
        /// </summary>
        public string getPlayLink(BBCDownloads downloads, Preferences prefs)
        {
            // A BBC entry whose bbc_type is neither "FLASH" nor "WMV", on an ordinary channel,
            // matches neither BBC branch and falls through to the type checks below.
            if ((ProgramProvider == "BBC" && (Channel == "bbc_ad" || Channel == "bbc_signed" || prefs.bbc_type == "FLASH"))
                    || ProgramProvider == "BBCRADIO" || ProgramProvider == "BBCHD")
            {

                // Points at the local player page in the install folder; title and episode are
                // UTF-8 URL-encoded, but the id and provider are inserted as they are.
                ProgramLink = prefs.installedDirectory + "FlashPlayer.htm?id=" + this.ProgramId + "&provider=" + ProgramProvider + "&title="
                    + System.Web.HttpUtility.UrlEncode(this.ProgramName, System.Text.Encoding.UTF8) + "&episode=" + System.Web.HttpUtility.UrlEncode(this.ProgramEpisode, System.Text.Encoding.UTF8);
                this.ProgramType = "FLASH";
                return ProgramLink;
            }
            else if (ProgramProvider == "BBC" && prefs.bbc_type == "WMV")
            {
                ProgramLink = downloads.getDownloadLink(ProgramId);
                // An empty download link falls back to the same flash page as the branch above and
                // marks the entry FLASH.
                if (ProgramLink == "")
                {
                    ProgramLink = prefs.installedDirectory + "FlashPlayer.htm?id=" + this.ProgramId + "&provider=" + ProgramProvider + "&title="
                    + System.Web.HttpUtility.UrlEncode(this.ProgramName, System.Text.Encoding.UTF8) + "&episode=" + System.Web.HttpUtility.UrlEncode(this.ProgramEpisode, System.Text.Encoding.UTF8);
                    this.ProgramType = "FLASH";
                }
                return ProgramLink;
            }
            else if (ProgramProvider == "HULU")
            {
                HuluTranslator hulu = new HuluTranslator(prefs);
                // The Hulu page receives the embed code from HuluTranslator rather than the stored
                // id; the type is left unchanged.
                string sendId = hulu.getEmbedCode(ProgramId);

                ProgramLink = prefs.installedDirectory + "HuluPlayer.htm?id=" + sendId + "&provider=" + ProgramProvider + "&title="
                    + System.Web.HttpUtility.UrlEncode(this.ProgramName, System.Text.Encoding.UTF8) + "&episode=" + System.Web.HttpUtility.UrlEncode(this.ProgramEpisode, System.Text.Encoding.UTF8);
                return ProgramLink;
            }
            else if (ProgramProvider == "PROGRAMS")
            {
                // The stored link is returned unchanged, apart from the getter's "&amp;" decoding.
                return ProgramLink;
            }
            else if (ProgramProvider == "BBCLIVE")
            {
                return ProgramLink;
            }
            else if (ProgramProvider == "ITV" && this.ProgramType == "FLASH")
            {
                // Relative ITV links get the player prefix; the "http" check also accepts "https"
                // links.
                if (!this.ProgramLink.StartsWith("http"))
                {
                    this.ProgramLink = "http://www.itv.com/itvplayer/video/" + this.ProgramLink;
                }
                return ProgramLink;
            }
            else if (ProgramType == "FLASH")
            {
                // Swaps "#" and "&" for placeholder tokens before encoding, so "a#b&c" becomes
                // "a___b__amp1__c". The current link is read, so each call wraps whatever is
                // stored, including a page link made by an earlier call.
                this.ProgramLink = prefs.installedDirectory + "FlashPlayer.htm?id=" + System.Web.HttpUtility.UrlEncode(this.ProgramLink.Replace("#", "___").Replace("&", "__amp1__")) + "&provider=" + ProgramProvider + "&title="
                    + System.Web.HttpUtility.UrlEncode(this.ProgramName) + "&episode=" + System.Web.HttpUtility.UrlEncode(this.ProgramEpisode);
                return ProgramLink;
            }
            return ProgramLink;
        }

          /// <summary>
          /// Returns 0 for a non-TVProgram argument and for any exception while parsing. Two HULU
          /// or two MSN entries compare by season*100+episode only when all four numbers are
          /// positive; every other case goes to DateCompareTo.
          /// </summary>
          public int CompareTo(object o2)
        {
            try
            {
                if (o2 is TVProgram)
                {
                    TVProgram p2 = (TVProgram)o2;

                    if (p2.ProgramProvider.Equals("HULU") && this.ProgramProvider.Equals("HULU"))
                    {
                        int p1s = 0;
                        int p1n = 0;
                        int p2s = 0;
                        int p2n = 0;

                        // The episode number runs from after "Ep. " to the next space. With
                        // "Season 3 Ep. 12 - x" this reads 12; with no later space IndexOf gives
                        // -1, Substring throws, and the result is 0.
                        int pos = this.ProgramSummary.LastIndexOf("Ep. ");
                        if (pos >= 0)
                        {
                            pos += 4;
                            int gap = this.ProgramSummary.IndexOf(" ", pos + 1);
                            p1n = Convert.ToInt16(this.ProgramSummary.Substring(pos, gap - pos).Trim());
                        }
                        pos = this.ProgramSummary.LastIndexOf("Season ");
                        if (pos >= 0)
                        {
                            pos += 7;
                            int gap = this.ProgramSummary.IndexOf(" ", pos + 1);
                            // A season number needs a following space; otherwise it stays 0 and
                            // the pair is ordered by date.
                            if (gap > pos)
                            {
                                p1s = Convert.ToInt16(this.ProgramSummary.Substring(pos, gap - pos).Trim());
                            }
                        }


                        pos = p2.ProgramSummary.LastIndexOf("Ep. ");
                        if (pos >= 0)
                        {
                            pos += 4;
                            int gap = p2.ProgramSummary.IndexOf(" ", pos + 1);
                            p2n = Convert.ToInt16(p2.ProgramSummary.Substring(pos, gap - pos).Trim());
                        }

                        pos = p2.ProgramSummary.LastIndexOf("Season ");
                        if (pos >= 0)
                        {
                            pos += 7;
                            int gap = p2.ProgramSummary.IndexOf(" ", pos + 1);
                            if (gap > pos)
                            {
                                p2s = Convert.ToInt16(p2.ProgramSummary.Substring(pos, gap - pos).Trim());
                            }

                        }
                        if (p1n > 0 && p1s > 0 && p2n > 0 && p2s > 0)
                        {
                            // Season 2 Ep. 5 gives 205 and Season 1 Ep. 12 gives 112, so the first
                            // sorts after the second.
                            int p1 = p1n + (p1s * 100);
                            int p2t = p2n + (p2s * 100);

                            return p1.CompareTo(p2t);
                        }
                    }
                    else if (p2.ProgramProvider.Equals("MSN") && this.ProgramProvider.Equals("MSN"))
                    {
                        int p1s = 0;
                        int p1n = 0;
                        int p2s = 0;
                        int p2n = 0;

                        // MSN numbers come from ProgramEpisode. The episode number runs to the
                        // next space or the end of the text, and the series number to the next
                        // comma, so "Series 4, Episode 9" gives 409; without the comma the series
                        // stays 0.
                        int pos = this.ProgramEpisode.LastIndexOf("Episode ");
                        if (pos >= 0)
                        {
                            pos += 8;
                            int gap = this.ProgramEpisode.IndexOf(" ", pos + 1);
                            if (gap < pos)
                            {
                                gap = this.ProgramEpisode.Length;
                            }
                            // Convert.ToInt16 throws on non-digits or values above 32767, which
                            // the catch turns into 0.
                            p1n = Convert.ToInt16(this.ProgramEpisode.Substring(pos, gap - pos).Trim());
                        }
                        pos = this.ProgramEpisode.LastIndexOf("Series ");
                        if (pos >= 0)
                        {
                            pos += 7;
                            int gap = this.ProgramEpisode.IndexOf(",", pos + 1);
                            if (gap > pos)
                            {
                                p1s = Convert.ToInt16(this.ProgramEpisode.Substring(pos, gap - pos).Trim());
                            }
                        }


                        pos = p2.ProgramEpisode.LastIndexOf("Episode ");
                        if (pos >= 0)
                        {
                            pos += 8;
                            int gap = p2.ProgramEpisode.IndexOf(" ", pos + 1);
                            if (gap < pos)
                            {
                                gap = p2.ProgramEpisode.Length;
                            }
                            p2n = Convert.ToInt16(p2.ProgramEpisode.Substring(pos, gap - pos).Trim());
                        }

                        pos = p2.ProgramEpisode.LastIndexOf("Series ");
                        if (pos >= 0)
                        {
                            pos += 7;
                            int gap = p2.ProgramEpisode.IndexOf(",", pos + 1);
                            if (gap > pos)
                            {
                                p2s = Convert.ToInt16(p2.ProgramEpisode.Substring(pos, gap - pos).Trim());
                            }

                        }
                        if (p1n > 0 && p1s > 0 && p2n > 0 && p2s > 0)
                        {
                            int p1 = p1n + (p1s * 100);
                            int p2t = p2n + (p2s * 100);
                            return p1.CompareTo(p2t);
                        }
                    }



                    // Reached for differing providers or when any of the four numbers was not
                    // found.
                    return this.DateCompareTo(p2);
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Same-provider ITV, C4 and Five pairs with equal dates fall back to a string comparison
        /// of ProgramId; all other pairs compare only the date. Called directly, outside CompareTo,
        /// a null provider or id throws to the caller.
        /// </summary>
        public int DateCompareTo(TVProgram p2)
        {

            if (p2.ProgramProvider.Equals("ITV") && this.ProgramProvider.Equals("ITV"))
            {
                if (this.ProgramDate.Equals(p2.ProgramDate))
                {
                    return this.ProgramId.CompareTo(p2.ProgramId);
                }

                return this.ProgramDate.CompareTo(p2.ProgramDate);
            }
            else if (p2.ProgramProvider.Equals("C4") && this.ProgramProvider.Equals("C4"))
            {
                if (this.ProgramDate.Equals(p2.ProgramDate))
                {
                    return this.ProgramId.CompareTo(p2.ProgramId);
                }

                return this.ProgramDate.CompareTo(p2.ProgramDate);
            }
            else if (p2.ProgramProvider.Equals("Five") && this.ProgramProvider.Equals("Five"))
            {
                if (this.ProgramDate.Equals(p2.ProgramDate))
                {
                    return this.ProgramId.CompareTo(p2.ProgramId);
                }

                return this.ProgramDate.CompareTo(p2.ProgramDate);
            }
            else
            {
                return this.ProgramDate.CompareTo(p2.ProgramDate);
            }
        }


        /// <summary>
        /// Clears the shared list, so copies made with the copy constructor lose their categories
        /// too; hasCategory throws afterwards.
        /// </summary>
        public void Dispose()
        {
            Categories.Clear();
            Categories = null;
        }
    }
}
