/*
 * Backs the Media Center program list. setData and its sibling loaders read the cached program
 * file through TVProgramList, filter it by date, provider, category, favourites, channel or search
 * text, sort it by name and fold repeated names into one episode-count row. They then publish the
 * result in the static myPrograms and set Count to its size. The virtual list calls OnRequestItem
 * for placeholders and OnRequestSlowData, which reads myPrograms on a worker thread and fills the
 * placeholder back on the UI thread. Around this sit bindable status, error, spinner, tab and
 * current-program properties raised through FirePropertyChanged, plus helpers that run configured
 * country-switch commands, synthesize mouse clicks, offer upgrades and rebuild the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Cache;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Image = Microsoft.MediaCenter.UI.Image;
using Rectangle = Microsoft.MediaCenter.UI.Rectangle;
using Text = Microsoft.MediaCenter.UI.Text;
using Application = Microsoft.MediaCenter.UI.Application;
using DialogResult = Microsoft.MediaCenter.DialogResult;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

using System.Resources;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Web;
using System.Xml;

using TunerFreeMCECore;

using Microsoft.MediaCenter.TV.Scheduling;

namespace TunerFreeMCE
{
    /// <summary>
    /// Modeled after the Microsoft-provided VirtualList sample.
    /// Uses MediaCenter's ultra powefull VirtualList property.
    /// </summary>
    public class EnormoList : Microsoft.MediaCenter.UI.VirtualList
    {
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// Win32 mouse input call used by clickMouse and clickDoubleMouse. Each call there passes a
        /// button-down flag ORed with the matching button-up flag, so one call yields a complete
        /// press and release. The cursor is placed with Cursor.Position just before each call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);
        /// <summary>
        /// Button flag bits for mouse_event. The click helpers choose the left or the right pair by
        /// checking SystemInformation.MouseButtonsSwapped.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x08;
        private const int MOUSEEVENTF_RIGHTUP = 0x10;

        /// <summary>
        /// Static, so every EnormoList instance and the static AcquiresSlowData share one listing.
        /// Loaders swap in a new list reference rather than editing the shown one. The worker reads
        /// a ToArray snapshot, so an index requested against an older, longer list simply finds
        /// nothing and is dropped.
        /// </summary>
        private static List<TVProgram> myPrograms;
        /// <summary>
        /// _listPressed is set after each load and _listNavigated after a jump by setListPosition.
        /// Both back bindable properties whose setters raise a change only when the value actually
        /// differs.
        /// </summary>
        private bool _listPressed, _listNavigated;
        /// <summary>
        /// Channel list exposed to the UI through TheChannelList; savePreferences reloads it with
        /// an empty filter and reassigns it to raise the change.
        /// </summary>
        private ChannelList _channelList;
        /// <summary>
        /// Channel list loaded with the "ALL" filter. findChannel and getCountryForChannel look
        /// channels up here rather than in TheChannelList.
        /// </summary>
        private ChannelList _fullChannelList;
        /// <summary>
        /// Last country passed to setCurrentCountry, seeded from prefs.defaultCountry by the
        /// constructor. A switch command runs only when a requested country differs from this
        /// value.
        /// </summary>
        string _currentCountry = "";

        private bool _programDetailsVisible;
        /// <summary>
        /// Passed unchanged to ThumbnailData.SetProgram for every program set in this class;
        /// nothing here assigns it.
        /// </summary>
        public string BBC_UID;
        private string _currentEpisode = "", _currentSummary = "";
        private Image _currentChannelPicture;
        /// <summary>
        /// _currentProgram is the item whose episode, summary and channel picture fill the detail
        /// area. _displayedProgram is set separately through DisplayedProgram, whose setter also
        /// asks the item for its final details.
        /// </summary>
        private ThumbnailData _currentProgram;
        private ThumbnailData _displayedProgram;
        /// <summary>
        /// Backs PressedIndex, the row setListPosition asks the UI to focus.
        /// </summary>
        private int _pressedIndex;

        private bool isDebug;
        
        private string _currentStatus = "";
        private Image _background;
        private bool _searchTabVisibility = false, _dateTabVisibility = false;
        string _mode = "";
        string sSource = "TunerFree MCE";
        string sLog = "Application";
        string currentTab = "channels";
        string moveChannel = "";
        string moveDate = "";
        string moveSearch = "";
        string _newVersionString = "";
        private Favorites theFavorites;
        /// <summary>
        /// Background image source. Loaders store a value here first, and setBackgroundImage later
        /// turns whatever value is current into the image, so the store must happen before the
        /// image step runs.
        /// </summary>
        string _backgroundURL = "http://images.thetvdb.com/banners/fanart/original/72716-1.jpg";
        /// <summary>
        /// Name of the program whose banner was last looked up. setBackgroundPicture skips both web
        /// requests when it is asked again for the same name.
        /// </summary>
        string _backgroundProgram = "";
        bool _channelTabVisibility = true;
        /// <summary>
        /// Text and kind of the message panel; ShowError and ShowInformation set the kind and share
        /// one visibility flag.
        /// </summary>
        string _messageText = "";
        string _messageType = "Error";
        private bool _showError = false;
        private bool _showSpinner = false;
        private bool _showDownloadSpinner = false;
        private bool _showUpgradePopup = false;
        private bool _showNewFavorites = false;
        private bool _showTwitterFavorites = false;
        private bool _showNetworkFavorites = false;
        /// <summary>
        /// Starts true so the plain favourites view counts as showing by default. setChannel sets
        /// exactly one of the four Showing flags true when it switches between favourite views.
        /// </summary>
        private bool _showFavorites = true;
        private int downloadPercentComplete = -1;
        private bool downloadComplete = true;
        private string downloadingFile;
        private bool downloadSucceeded;
        private DateTime downloadStarted;
        private string _hasTuner = "";
        /// <summary>
        /// Preferences shared with PreferencesUI, Favorites, the translators and every
        /// ThumbnailData built here. The constructor loads it before any of those objects are
        /// created.
        /// </summary>
        public Preferences prefs = new Preferences();
        /// <summary>
        /// Cache for IsWindows7; null until the first read computes it from the OS version.
        /// </summary>
        private Boolean? _isWindows7 = null;
        private bool _searchCompleted = false;
        /// <summary>
        /// Indexes whose slow data is being fetched, keyed to their SlowDataResult, so a repeat
        /// request for the same index is ignored. clearProgramList replaces it with an empty
        /// dictionary when a new listing starts.
        /// </summary>
        private Dictionary<int, Object> _pendingProgramAcquires = new Dictionary<int, Object>();
        /// <summary>
        /// The listing that setData shows again once a rebuild it started has finished.
        /// </summary>
        private object[] _reloadAfterUpdate;

        /// <summary>
        /// Source translators, static and so shared by all instances. start() builds each one from
        /// prefs and any failure goes to the error display.
        /// </summary>
        private static iPlayerTranslator bbc;
        private static C4Translator c4;
        private static ITVTranslator itv;
        private static FiveTranslator Five;
        /// <summary>
        /// Page session handed to ThumbnailData.play and addToPlaylist through the session
        /// property.
        /// </summary>
        private TunerFreeAddInPageSession _session;
        private PreferencesUI _prefsUI;
        /// <summary>
        /// Playlist collection; the constructor hands it to the Media Center media experience to be
        /// filled.
        /// </summary>
        public MediaCollection _playlist;
        private MOTDUI _motdUI;
        

        /// <summary>
        /// Builds the list with no page session; the session property can supply one later.
        /// </summary>
        public EnormoList() 
            : this(null) 
        {
        }

        /// <summary>
        /// Order matters here: the tab state is set first, then preferences are loaded before
        /// PreferencesUI, Favorites and the starting country read them. The translators come next,
        /// and only then the two ThumbnailData objects, which take theFavorites and prefs.
        /// </summary>
        public EnormoList(TunerFreeAddInPageSession session)
        {
            _session = session;
            _playlist = new MediaCollection();
            _channelList = new ChannelList();
            _fullChannelList = new ChannelList("ALL");
            setChannelTab();

            // Loads preferences with an empty argument. Every step below reads values from prefs,
            // so this call must stay ahead of them.
            prefs.loadPreferences("");
            _prefsUI = new PreferencesUI(prefs, session);
            _motdUI = new MOTDUI(_prefsUI);

            theFavorites = new Favorites(prefs);
            _currentCountry = prefs.defaultCountry;

            start();

            // Raise PropertyChanged events 
            CurrentProgram = new ThumbnailData(this, false, theFavorites, prefs);
            // The DisplayedProgram setter also calls getFinalProgramDetails, here on this empty
            // placeholder.
            DisplayedProgram = new ThumbnailData(this, false, theFavorites, prefs);

            try
            {
                // Hands _playlist to the current media experience. A failure is written to the log
                // file instead of the error display, so construction still completes without it.
                AddInHost.Current.MediaCenterEnvironment.MediaExperience.GetMediaCollection(_playlist);
            }
            catch (Exception ex) { _prefsUI._prefs.LogToFile(ex.Message); }
        }

        /// <summary>
        /// Creates the four source translators from prefs. An exception stops the remaining ones
        /// and shows the error text instead of ending construction.
        /// </summary>
        private void start()
        {
            try
            {
                bbc = new iPlayerTranslator(prefs);
                itv = new ITVTranslator(prefs);
                c4 = new C4Translator(prefs);
                Five = new FiveTranslator(prefs);
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Returns the shared myPrograms reference itself, so a caller sees whatever list the most
        /// recent load published.
        /// </summary>
        public List<TVProgram> getMyPrograms()
        {
            return myPrograms;
        }

        /// <summary>
        /// Runs after play or addToPlaylist. It switches to the country the channel maps to,
        /// records the watch as a favourite when prefs.autoFavorites is "1", schedules a click for
        /// channel codes starting with "ITV", and posts a status when a posting token pair is set.
        /// An exception at any step skips the rest and shows the error.
        /// </summary>
        public void ShowWatched(ThumbnailData program)
        {
            try
            {
                string country = getCountryForChannel(program.ChannelCode);
                setCurrentCountry(country);

                if (prefs.autoFavorites == "1")
                {
                    theFavorites.addWatched(program.ProgramName, program.ProgramId);
                }

                // Move the mouse to play show on ITV without right-clicking
                if (program.ChannelCode.StartsWith("ITV")) {
                    // The click point follows the primary screen width: x is half the width plus
                    // 280 and y is 513, so a screen 1920 pixels wide gives (1240, 513). Live
                    // entries, which setData builds with ProgramId "LIVE0", use the fixed point
                    // (460, 490) instead.
                    Size resolution = SystemInformation.PrimaryMonitorSize;
                    int width = resolution.Width;

                    int x = width / 2 + 280;
                    int y = 513;
                    if (program.ProgramId == "LIVE0")
                    {
                        x = 460;
                        y = 490;
                    }

                    // clickMouse reads this array as x, y, start delay in milliseconds from
                    // prefs.itvClickDelay, and click count. Running it on its own thread keeps the
                    // delay and the clicks off the calling thread.
                    int[] para1 = new int[] { x, y, prefs.itvClickDelay, 1 };
                    Thread newThread = new Thread(new ParameterizedThreadStart(clickMouse));
                    newThread.Start(para1);
                }

                if (UsingTwitter)
                {
                    string watchingString = "Watching ";
                    // Channel codes containing "radio", plus the five listed radio codes, post
                    // "Listening to " instead of "Watching ". For example, code bbc_radio_four
                    // with name News and episode Part 1 posts "Listening to News: Part 1".
                    if (program.ChannelCode.ToLower().Contains("radio") ||
                        program.ChannelCode.Equals("bbc_1xtra") ||
                        program.ChannelCode.Equals("bbc_6music") ||
                        program.ChannelCode.Equals("bbc_7") ||
                        program.ChannelCode.Equals("bbc_asian_network") ||
                        program.ChannelCode.Equals("bbc_world_service"))
                    {
                        watchingString = "Listening to ";
                    }
                    prefs.PostToTwitter(watchingString + program.ProgramName + ": " + program.ProgramEpisode);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }
        /// <summary>
        /// True only when both prefs.twitterToken and prefs.twitterTokenSecret are non-empty;
        /// ShowWatched posts a status only in that case.
        /// </summary>
        public bool UsingTwitter
        {
            get
            {
                return ((prefs.twitterToken.Length > 0) && (prefs.twitterTokenSecret.Length > 0));
            }
        }

        /// <summary>
        /// One of four bindable favourite-view flags. Each setter raises its change even when the
        /// value is unchanged, so the UI re-reads it on every assignment.
        /// </summary>
        public bool ShowingFavorites
        {
            get
            {
                return _showFavorites;
            }
            set
            {
                _showFavorites = value;
                FirePropertyChanged("ShowingFavorites");
            }
        }

        public bool ShowingNewFavorites
        {
            get
            {
                return _showNewFavorites;
            }
            set
            {
                _showNewFavorites = value;
                FirePropertyChanged("ShowingNewFavorites");
            }
        }

        public bool ShowingTwitterFavorites
        {
            get
            {
                return _showTwitterFavorites;
            }
            set
            {
                _showTwitterFavorites = value;
                FirePropertyChanged("ShowingTwitterFavorites");
            }
        }

        public bool ShowingNetworkFavorites
        {
            get
            {
                return _showNetworkFavorites;
            }
            set
            {
                _showNetworkFavorites = value;
                FirePropertyChanged("ShowingNetworkFavorites");
            }
        }

        /// <summary>
        /// Marks the name as added through theFavorites and reports it on the status line; a
        /// failure goes to the error display instead of the status line.
        /// </summary>
        public void addFavorite(string programName)
        {
            try
            {
                theFavorites.addAdded(programName);
                CurrentStatus = "Added Favourite";
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }

        }
        /// <summary>
        /// Marks the name as blocked through theFavorites and reports it on the status line; a
        /// failure goes to the error display.
        /// </summary>
        public void blockFavorite(string programName)
        {
            try
            {
                theFavorites.addBlocked(programName);
                CurrentStatus = "Removed Favourite";
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Thread body for a synthetic click. The argument must be an int array of x, y, delay in
        /// milliseconds and repeat count, as built in ShowWatched. It sleeps for the delay, then
        /// for each repeat places the cursor at (x, y), sends one press-and-release and waits one
        /// second. With count 1 and a 3000 ms delay it clicks once about three seconds after
        /// starting. A count of zero or less sends no click.
        /// </summary>
        public void clickMouse(Object o1)
        {
            try
            {
                int[] para1 = (int[]) o1;
                Point newP = new Point(para1[0], para1[1]);
                int retries = para1[3];

                Thread.Sleep(para1[2]);
                
                while (retries > 0)
                {
                    // Move the mouse.
                    Cursor.Position = newP;

                    // Emulate a mouse event.
                    if (SystemInformation.MouseButtonsSwapped)
                    {
                        // When the system reports swapped mouse buttons, the right-button flags
                        // are sent instead of the left ones.
                        mouse_event(MOUSEEVENTF_RIGHTDOWN | MOUSEEVENTF_RIGHTUP, para1[0], para1[1], 0, 0);
                    }
                    else
                    {
                        mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, para1[0], para1[1], 0, 0);
                    }
                    // Each pass uses up one repeat and waits a second before the next click, and
                    // also after the last one.
                    retries--;
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }
        /// <summary>
        /// Takes the same int array as clickMouse, but the fourth element is not read. After the
        /// delay it places the cursor once and sends two press-and-release pairs 150 ms apart.
        /// </summary>
        public void clickDoubleMouse(Object o1)
        {
            try
            {
                int[] para1 = (int[])o1;
                Point newP = new Point(para1[0], para1[1]);

                Thread.Sleep(para1[2]);

                {
                    // Move the mouse.
                    Cursor.Position = newP;

                    // Emulate a mouse event.
                    if (SystemInformation.MouseButtonsSwapped)
                    {
                        mouse_event(MOUSEEVENTF_RIGHTDOWN | MOUSEEVENTF_RIGHTUP, para1[0], para1[1], 0, 0);
                    }
                    else
                    {
                        mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, para1[0], para1[1], 0, 0);
                    }
                    Thread.Sleep(150);

                    // Emulate a mouse event.
                    if (SystemInformation.MouseButtonsSwapped)
                    {
                        mouse_event(MOUSEEVENTF_RIGHTDOWN | MOUSEEVENTF_RIGHTUP, para1[0], para1[1], 0, 0);
                    }
                    else
                    {
                        mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, para1[0], para1[1], 0, 0);
                    }
                }
            }
            catch (Exception durp)
            {
                ErrorText = durp.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Checks for an upgrade only once today's date has reached prefs.remindDate. If prefsUI
        /// reports a newer version and the user has not chosen to ignore that exact version number,
        /// it shows the upgrade popup and a three-button dialog. Any exception during the check is
        /// swallowed and shows no error.
        /// </summary>
        public void checkNewVersion()
        {
            try
            {
                if (DateTime.Now.Date >= prefs.remindDate)
                {
                    bool newVersionAvailable = prefsUI.checkLatestVersion();
                    if (newVersionAvailable && (prefs.ignoreVersion != prefsUI.latestVersionNumber))
                    {
                        ShowUpgradePopup = true;
                        ArrayListDataSet buttons = new Microsoft.MediaCenter.UI.ArrayListDataSet();
                        // This text is both the dialog body and the value NewVersionString returns
                        // to the UI.
                        _newVersionString = "You are currently running version " + prefsUI.getCurrentVersionNumber() + " of " + prefs.ProgramName + ". Version " + prefsUI.latestVersionNumber + " is now available. If you press Upgrade Now, the program will exit and upgrade automatically.";
                        buttons.Add("Upgrade Now");
                        buttons.Add("Remind me later");
                        buttons.Add("Ignore");
                        // The dialog times out after 30 seconds; versionCallback receives
                        // whichever result comes back.
                        AddInHost.Current.MediaCenterEnvironment.Dialog(_newVersionString, "New Version", buttons, 30, true, null, new DialogClosedCallback(this.versionCallback));

                    }
                }
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Matches the result by its string form, taking "100", "101" and "102" as the first,
        /// second and third custom button in the order checkNewVersion added them: upgrade, remind
        /// later, ignore. Any other result changes nothing, so ShowUpgradePopup keeps its value.
        /// </summary>
        public void versionCallback(DialogResult result)
        {
            if (result.ToString().Equals("100"))
            {
                InstallNewVersion();
            }
            if (result.ToString().Equals("101"))
            {
                RemindLater();
                ShowUpgradePopup = false;
            }
            if (result.ToString().Equals("102"))
            {
                IgnoreNewVersion();
                ShowUpgradePopup = false;
            }
        }

        /// <summary>
        /// Stores the latest version number as ignored and saves it, so checkNewVersion stays quiet
        /// until a different version number appears.
        /// </summary>
        public void IgnoreNewVersion()
        {
            try
            {
                prefs.ignoreVersion = prefsUI.latestVersionNumber;
                prefs.savePreferences();
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        public void RemindLater()
        {
            try
            {
                // remindDate is tomorrow at midnight, as the check compares today's date at
                // midnight: a reminder set on Monday at 15:00 prompts again on Tuesday.
                prefs.remindDate = DateTime.Now.Date.AddDays(1);
                // Saving persists the new remind date, so the next check, including one after a
                // restart, waits until that day.
                prefs.savePreferences();
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }


        /// <summary>
        /// Upgrade message built by checkNewVersion; empty until a newer version has been found.
        /// </summary>
        public string NewVersionString
        {
            get
            {
                return (_newVersionString);
            }
        }

        /// <summary>
        /// Drops the first seven characters of installedDirectory, so the stored value must carry a
        /// seven-character prefix before the real path. The upgrader is started before the
        /// application closes, so it is already running when Media Center shuts this add-in down.
        /// </summary>
        public void InstallNewVersion()
        {
            System.Diagnostics.Process.Start(_prefsUI._prefs.installedDirectory.Substring(7) + "\\" + "TunerFreeMCEUpgrader.exe");
            exitTunerFreeMCE();
        }

        public string ProgramName
        {
            get
            {
                return prefs.ProgramName;
            }
        }
        /// <summary>
        /// Set true after every load; the setter raises a change only when the value differs, so
        /// the UI is told only on a transition.
        /// </summary>
        public Boolean ListPressed
        {
            get
            {
                return _listPressed;
            }
            set
            {
                if (_listPressed != value)
                {
                    _listPressed = value;
                    FirePropertyChanged("ListPressed");
                }
            }
        }
        public Boolean ListNavigated
        {
            get
            {
                return _listNavigated;
            }
            set
            {
                if (_listNavigated != value)
                {
                    _listNavigated = value;
                    FirePropertyChanged("ListNavigated");
                }
            }
        }

        /// <summary>
        /// Row index for the UI to focus. setListPosition moves it, and assigning the same value
        /// again raises nothing.
        /// </summary>
        public Int32 PressedIndex
        {
            get
            {
                return _pressedIndex;
            }
            set
            {
                if (_pressedIndex != value)
                {
                    _pressedIndex = value;
                    FirePropertyChanged("PressedIndex");
                }
            }
        }

        /// <summary>
        /// Jumps to the first program whose name starts with a given letter. searchData passes the
        /// upper-cased first letter of the search text, and number-key names are mapped to letters
        /// first.
        /// </summary>
        public void setListPosition(String character)
        {
            try
            {
                string characterVal = character;
                switch (character)
                {
                    // Number keys 2 to 9 arrive as key names D2 to D9 and map to the first letter
                    // of their keypad group; any other value is used as given.
                    case "D2": characterVal = "A"; break;
                    case "D3": characterVal = "D"; break;
                    case "D4": characterVal = "G"; break;
                    case "D5": characterVal = "J"; break;
                    case "D6": characterVal = "M"; break;
                    case "D7": characterVal = "P"; break;
                    case "D8": characterVal = "T"; break;
                    case "D9": characterVal = "W"; break;
                    default: break;
                }

                Int32 cnt = 0;
                // Takes the first character and the one after it by code point, so "A" also
                // matches names starting with "B", and "M" matches "M" or "N". An empty input
                // throws here and ends in the error display.
                int val = Convert.ToInt32(characterVal.ToCharArray()[0]);
                char[] chNextInput = { (char)(val + 1) };
                string nextCharacter = new string(chNextInput);

                // Scans myPrograms in its sorted order and stops at the first match. With no match
                // PressedIndex keeps its old value, but ListNavigated is still set.
                foreach (TVProgram tv in myPrograms)
                {
                    if ((tv.ProgramName.ToUpper().StartsWith(characterVal)) ||
                        (tv.ProgramName.ToUpper().StartsWith(nextCharacter)))
                    {
                        PressedIndex = cnt;
                        break;
                    }
                    cnt++;
                }
                ListNavigated = true;
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Routes a channel or command string to the right loader.
        /// </summary>
        public void setChannel(string channel)
        {
            try
            {
                // Prefixes are tested in this order, and the stripped lengths match each prefix:
                // "D:" is two characters, "EPISODES:" and "PROVIDER:" are nine, and "HULU" is
                // four. For example, "D:3" lists the day three days back, and "HULUComedy" filters
                // by category "Comedy".
                if (channel.StartsWith("D:"))
                {
                    setData(channel.Substring(2), "date");
                }
                else if (channel == "FAVORITES")
                {
                    setData("", channel);
                    ShowingFavorites = true;
                    ShowingNetworkFavorites = false;
                    ShowingNewFavorites = false;
                    ShowingTwitterFavorites = false;
                }
                else if (channel == "NEWFAVORITES")
                {
                    // NEWFAVORITES uses its own loader, which also drops programs already watched.
                    setNewFavorites();
                    ShowingFavorites = false;
                    ShowingNetworkFavorites = false;
                    ShowingNewFavorites = true;
                    ShowingTwitterFavorites = false;
                }
                else if (channel == "TWITTER")
                {
                    // TWITTER and MELRILIO calculate their favourites on a worker thread first, so
                    // the list fills in later through setFavorites2 rather than before this call
                    // returns.
                    setFavorites(channel);
                    ShowingFavorites = false;
                    ShowingNetworkFavorites = false;
                    ShowingNewFavorites = false;
                    ShowingTwitterFavorites = true;
                }
                else if (channel == "MELRILIO")
                {
                    setFavorites(channel);
                    ShowingFavorites = false;
                    ShowingNetworkFavorites = true;
                    ShowingNewFavorites = false;
                    ShowingTwitterFavorites = false;
                }
                else if (channel.StartsWith("EPISODES:"))
                {
                    showEpisodes(channel.Substring(9));
                }
                else if (channel.StartsWith("HULU"))
                {
                    setData(channel.Substring(4), "hulucategory");
                    FirePropertyChanged("EnormoList");
                }
                else if (channel.StartsWith("PROVIDER:"))
                {
                    setData(channel.Substring(9), "provider");
                    FirePropertyChanged("EnormoList");
                }
                else
                {
                    // Anything else is a channel code. findChannel turns it into the
                    // ChannelListData that the channel case needs for its country.
                    ChannelListData channelDetails = findChannel(channel);
                    setData(channelDetails, "channel");
                    FirePropertyChanged("EnormoList");
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }
        /// <summary>
        /// Searches _fullChannelList linearly for a matching ItemCode. The entry at index 1 is
        /// taken before the search as the fallback, so an unknown code returns that entry rather
        /// than null, and the list must hold at least two entries.
        /// </summary>
        public ChannelListData findChannel(string channelName)
        {
            ChannelListData channelDetails = null;
            ChannelListData daysData = (ChannelListData)_fullChannelList[1];
            for (int ii = 0; ii < _fullChannelList.Count; ii++) {
                channelDetails = (ChannelListData)_fullChannelList[ii];
                if (channelDetails.ItemCode == channelName)
                {
                    daysData = channelDetails;
                    break;
                }
            }
            return daysData;
        }

        /// <summary>
        /// Runs the widest search, over names, episodes and summaries, then jumps to the first row
        /// starting with the search text's first letter or the letter after it. The search text
        /// must be non-empty, because its first character is taken.
        /// </summary>
        public void searchData(string searchStr)
        {
            searchProgramsWithEpisodesAndDescriptions(searchStr);
            setListPosition(searchStr.Substring(0, 1).ToUpper());
            // endSearch runs one second later on the UI thread to hide the spinner and set
            // SearchCompleted.
            Application.DeferredInvoke(new DeferredHandler(this.endSearch), searchStr,
                                      new TimeSpan(0, 0, 0, 1, 0));
        }

        /// <summary>
        /// Only turns on the spinner; the search itself runs through one of the search methods
        /// below.
        /// </summary>
        public void startSearch(Object searchStr)
        {
            ShowSpinner = true;
        }
        public void endSearch(Object searchStr)
        {
            ShowSpinner = false;
            SearchCompleted = true;
        }

        /// <summary>
        /// Name-only search. The three search methods differ only in the setData type they pass,
        /// and each hides the spinner once the synchronous rebuild returns.
        /// </summary>
        public void searchPrograms(Object searchStr)
        {
            setData((string)searchStr, "search");
            ShowSpinner = false;
        }

        public void searchProgramsWithEpisodes(Object searchStr)
        {
            setData((string)searchStr, "searchWithEpisodes");
            ShowSpinner = false;
        }

        public void searchProgramsWithEpisodesAndDescriptions(Object searchStr)
        {
            setData((string)searchStr, "searchWithEpisodesAndDescriptions");
            ShowSpinner = false;
        }

        /// <summary>
        /// Raises its change on every assignment, so setting true again after a second search still
        /// notifies the UI.
        /// </summary>
        public Boolean SearchCompleted
        {
            get
            {
                return _searchCompleted;
            }
            set
            {
                _searchCompleted = value;
                FirePropertyChanged("SearchCompleted");
            }
        }

        /// <summary>
        /// Rebuilds the listing shown by the virtual list. type decides how codeObj is read: a
        /// string for date, provider, hulucategory and the search types, a ChannelListData for
        /// channel, and nothing for the favourite types. Every path reloads the cache file, filters
        /// it, sorts it by name and groups repeated names before replacing myPrograms. Any
        /// exception stops the rebuild and goes to the error display.
        /// </summary>
        public void setData(Object codeObj, string type)
        {
            try
            {
                // Clear out list
                {
                    // myPrograms is emptied before the rebuild, so a slow-data request served in
                    // the meantime finds no program at its index and StoresSlowData drops it.
                    Count = 1;
                    myPrograms = new List<TVProgram>();
                    string channel = "";

                    // A fresh TVProgramList is built on every call, so the filters below remove
                    // entries from this instance only and the next call reads the file again.
                    TVProgramList myTVP = new TVProgramList();
                    List<TVProgram> tempList = new List<TVProgram>();
                    if (!myTVP.LoadFromFile(prefs))
                    {
                        // When the cached list fails to load, the rebuild only starts here and
                        // runs in the background. This pass still filters whatever LoadFromFile
                        // left, and updateProgramsEnd shows this listing again when the builder
                        // exits.
                        _reloadAfterUpdate = new object[] { codeObj, type };
                        updatePrograms();
                    }

                    // Clears the old items, the pending slow-data table and the detail area before
                    // new items are produced.
                    clearProgramList();

                    CurrentStatus = "Searching";
                    switch (type)
                    {
                        case "date":
                            {
                                string code = (string)codeObj;
                                DateTime startTime = DateTime.Now;
                                DateTime endTime = DateTime.Now;
                                // Every window excludes its start and includes its end, because
                                // RemoveAll drops dates at or before startTime and dates after
                                // endTime. "2weeks" keeps (today−14 days, today−6 days]. "1month"
                                // keeps (today−1 month, today−14 days]. A number n keeps (today−n,
                                // today−n+1]: "0" is after midnight today up to midnight tomorrow,
                                // and "1" is after midnight yesterday up to midnight today. Any
                                // other text fails int.Parse and ends in the error display.
                                if (code == "2weeks")
                                {
                                    startTime = DateTime.Now.Date.AddDays(-14);
                                    endTime = DateTime.Now.Date.AddDays(-6);
                                }
                                else if (code == "1month")
                                {
                                    startTime = DateTime.Now.Date.AddMonths(-1);
                                    endTime = DateTime.Now.Date.AddDays(-14);
                                }
                                else
                                {
                                    int days = int.Parse(code);
                                    startTime = DateTime.Now.Date.AddDays(days * -1);
                                    endTime = startTime.AddDays(1);
                                }

                                // Example with today at midnight T and code "2weeks": a program
                                // dated T minus 10 days is kept, one dated exactly T minus 14 days
                                // is dropped, and one dated exactly T minus 6 days is kept.
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                        (pInner.ProgramDate <= startTime) || (pInner.ProgramDate > endTime ));
                            }
                            break;

                        case "provider":
                            {
                                string code = (string)codeObj;
                                // The BBCRADIO provider switches the country to UK before
                                // filtering, so the UK command runs if the current country
                                // differs.
                                if (code == "BBCRADIO")
                                {
                                    setCurrentCountry("UK");
                                }
                                // Keeps programs whose ProgramProvider equals the code exactly;
                                // case and spacing must match.
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                        (pInner.ProgramProvider != code));
                            }
                            break;

                        case "hulucategory":
                            {
                                string codeH = (string)codeObj;
                                // Categories switch to US first, then only programs on channel
                                // "HULU" that report the category through hasCategory are kept.
                                setCurrentCountry("US");
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                        (pInner.Channel != "HULU") || !pInner.hasCategory(codeH));
                            }
                            break;

                        case "FAVORITES":
                            {
                                _backgroundURL = "resx://TunerFreeMCE/TunerFreeMCE.Resources/tunerfree_back";
                                // The worker step only stores the URL that was just assigned, and
                                // setBackgroundImage then builds the image on the UI thread.
                                Application.DeferredInvokeOnWorkerThread(setBackgroundPictureURL, setBackgroundImage, _backgroundURL);
                                // calculateFavorites("mine") runs before the filter so inFavorites
                                // tests against the user's own list rather than whatever set was
                                // calculated last.
                                theFavorites.calculateFavorites("mine");
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                            (theFavorites.inFavorites(pInner.ProgramName) == false));
                            }
                            break;
                        // Same filter as FAVORITES. setChannel sends NEWFAVORITES to
                        // setNewFavorites instead, so this case is reached only when setData is
                        // given that type directly.
                        case "NEWFAVORITES":
                            {
                                _backgroundURL = "resx://TunerFreeMCE/TunerFreeMCE.Resources/tunerfree_back";
                                Application.DeferredInvokeOnWorkerThread(setBackgroundPictureURL, setBackgroundImage, _backgroundURL);
                                theFavorites.calculateFavorites("mine");
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                            (theFavorites.inFavorites(pInner.ProgramName) == false));
                            }
                            break;


                        // TWITTER and MELRILIO filter against favourites that setFavorites1
                        // calculated on the worker thread just before. Called directly, this case
                        // uses whatever was calculated last.
                        case "TWITTER":
                            {
                                _backgroundURL = "resx://TunerFreeMCE/TunerFreeMCE.Resources/twitter_back";
                                Application.DeferredInvokeOnWorkerThread(setBackgroundPictureURL, setBackgroundImage, _backgroundURL);
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                            (theFavorites.inFavorites(pInner.ProgramName) == false));
                            }
                            break;
                        case "MELRILIO":
                            {
                                _backgroundURL = "resx://TunerFreeMCE/TunerFreeMCE.Resources/tunerfree_back";
                                Application.DeferredInvokeOnWorkerThread(setBackgroundPictureURL, setBackgroundImage, _backgroundURL);
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                            (theFavorites.inFavorites(pInner.ProgramName) == false));
                            }
                            break;



                        case "channel":
                            {
                                // codeObj must be a ChannelListData here; its Country drives the
                                // switch and its ItemCode becomes channel, which the grouping step
                                // also uses for episode links.
                                ChannelListData daysData = (ChannelListData)codeObj;
                                string country = daysData.Country;
                                channel = daysData.ItemCode;
                                setCurrentCountry(country);
                                // Keeps only programs on this channel; the live entries below are
                                // appended after the filter, so they survive it.
                                myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                        pInner.Channel != channel);
                                if (channel == "ITV1")
                                {
                                    // Each ITV channel gets one live entry with ProgramId "LIVE0",
                                    // which ShowWatched checks to choose its fixed click point.
                                    TVProgram tvp1 = new TVProgram(" ITV 1", "http://www.itv.com/Channels/ITV1/default.html?vodcrid=sim1&a=true", "Live", "http://www.itv.com/_app/img/cmn/hdr_itv.gif", "Live streaming of ITV 1", "ITV", "", DateTime.Now, "ITV1", "http://www.itv.com/_data/simulcast/images/logo_itv1.gif","LIVE0","FLASH"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "ITV2")
                                {
                                    TVProgram tvp2 = new TVProgram(" ITV 2", "http://www.itv.com/Channels/ITV2/default.html?vodcrid=sim2", "Live", "http://www.itv.com/_app/img/cmn/hdr_itv.gif", "Live streaming of ITV 2", "ITV", "", DateTime.Now, "ITV2", "http://www.itv.com/_data/simulcast/images/logo_itv2.gif", "LIVE0", "FLASH"); myTVP.thePrograms.Add(tvp2);
                                }
                                else if (channel == "ITV3")
                                {
                                    TVProgram tvp3 = new TVProgram(" ITV 3", "http://www.itv.com/Channels/ITV3/default.html?vodcrid=sim3", "Live", "http://www.itv.com/_app/img/cmn/hdr_itv.gif", "Live streaming of ITV 3", "ITV", "", DateTime.Now, "ITV3", "http://www.itv.com/_data/simulcast/images/logo_itv3.gif", "LIVE0", "FLASH"); myTVP.thePrograms.Add(tvp3);
                                }
                                else if (channel == "ITV4")
                                {
                                    TVProgram tvp4 = new TVProgram(" ITV 4", "http://www.itv.com/Channels/ITV4/default.html?vodcrid=sim4", "Live", "http://www.itv.com/_app/img/cmn/hdr_itv.gif", "Live streaming of ITV 4", "ITV", "", DateTime.Now, "ITV4", "http://www.itv.com/_data/simulcast/images/logo_itv4.gif", "LIVE0", "FLASH"); myTVP.thePrograms.Add(tvp4);
                                }
                                else if (channel == "bbc_one")
                                {
                                    // Live entries for BBC television point at a local page under
                                    // prefs.installedDirectory, with the stream given in its query
                                    // string, and carry ProgramId "0".
                                    string res1 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=bbc_one_london&title=BBC%20One%20Live";
                                    TVProgram tvp1 = new TVProgram(" BBC One",
                                                                   res1,
                                                                   "Live",
                                                                   "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc1.png", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC One",
                                                                   "BBCLIVE", "", DateTime.Now, "bbc_one",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_one.gif", "0", "FLASH"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_two")
                                {
                                    string res2 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=bbc_two_england&title=BBC%20Two%20Live";
                                    TVProgram tvp2 = new TVProgram(" BBC Two",
                                                                   res2,
                                                                   "Live",
                                                                   "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc2.png", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC Two",
                                                                   "BBCLIVE", "", DateTime.Now, "bbc_two",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_two.gif", "0", "FLASH"); myTVP.thePrograms.Add(tvp2);
                                }
                                else if (channel == "bbc_news24")
                                {
                                    string res3 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=bbc_news24&title=BBC%20News%20Live";
                                    TVProgram tvp3 = new TVProgram(" BBC News",
                                                                   res3,
                                                                   "Live",
                                                                   "http://newsimg.bbc.co.uk/media/images/44766000/jpg/_44766357_bbc_news_channela_512.jpg", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC News",
                                                                   "BBCLIVE", "", DateTime.Now, "bbc_news24",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_news24.gif", "0", "FLASH"); myTVP.thePrograms.Add(tvp3);
                                }
                                else if (channel == "bbc_three")
                                {
                                    string res4 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=bbc_three&title=BBC%20Three%20Live";
                                    TVProgram tvp4 = new TVProgram(" BBC Three",
                                                                   res4,
                                                                   "Live",
                                                                   "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc3.png", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC Three",
                                                                   "BBCLIVE", "", DateTime.Now, "bbc_three",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_three.gif", "0", "FLASH"); myTVP.thePrograms.Add(tvp4);
                                }
                                else if (channel == "bbc_four")
                                {
                                    string res5 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=bbc_four&title=BBC%20Four%20Live";
                                    TVProgram tvp5 = new TVProgram(" BBC Four",
                                                                   res5,
                                                                   "Live",
                                                                   "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc4.png", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC Four",
                                                                   "BBCLIVE", "", DateTime.Now, "bbc_four",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_four.gif", "0", "FLASH"); myTVP.thePrograms.Add(tvp5);
                                }
                                else if (channel == "cbbc")
                                {
                                    // For cbbc and cbeebies, the ProgramId slot carries a
                                    // URL-encoded config address instead of "0".
                                    string res6 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=cbbc&title=CBBC%20Live";
                                    TVProgram tvp6 = new TVProgram(" CBBC",
                                                                   res6,
                                                                   "Live",
                                                                   "http://www.bbc.co.uk/cbbc/img/f/cbbc_noblocks.png", // LargeThumbnailUrl, 
                                                                   "Live streaming of CBBC",
                                                                   "BBCLIVE", "", DateTime.Now, "cbbc",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/cbbc.gif", 
                                                                   HttpUtility.UrlEncode("http://www.bbc.co.uk/emp/simulcast/config_cbbc.xml"), "FLASH"); myTVP.thePrograms.Add(tvp6);
                                }
                                else if (channel == "cbeebies")
                                {
                                    string res7 = prefs.installedDirectory + "BBCLive.htm?provider=BBCLIVE&id=http://www.bbc.co.uk/emp/simulcast/pop.shtml?epid=cbeebies&title=CBeebies%20Live";
                                    TVProgram tvp7 = new TVProgram(" CBeebies",
                                                                   res7,
                                                                   "Live",
                                                                    "http://www.bbc.co.uk/cbeebies/images/furniture/logo.gif", // LargeThumbnailUrl, 
                                                                   "Live streaming of CBeebies",
                                                                   "BBCLIVE", "", DateTime.Now, "cbeebies",
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/tv/cbeebies.gif",
                                                                    HttpUtility.UrlEncode("http://www.bbc.co.uk/emp/simulcast/config_cbeebies.xml"), "FLASH"); myTVP.thePrograms.Add(tvp7);
                                }
                                else if (channel == "bbc_radio_one")
                                {
                                    // Radio entries have provider "BBCWMP" and type "WMP", and
                                    // their logo address is built from the channel code itself.
                                    TVProgram tvp1 = new TVProgram(" Radio 1 Live",
                                                                   "http://bbc.co.uk/radio/listen/live/r1.asx",
                                                                   "Live",
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio 1", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_1xtra")
                                {
                                    TVProgram tvp1 = new TVProgram(" 1Xtra Live", 
                                                                   "http://bbc.co.uk/radio/listen/live/r1x.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of 1Xtra", 
                                                                   "BBCWMP", "", DateTime.Now, channel, 
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                } 
                                else if (channel == "bbc_radio_two")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio 2 Live", 
                                                                   "http://bbc.co.uk/radio/listen/live/r2.asx",
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio 2", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                } 
                                else if (channel == "bbc_radio_three")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio 3 Live",
                                                                   "http://bbc.co.uk/radio/listen/live/r3.asx",
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio 3", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                } 
                                else if (channel == "bbc_radio_four")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio 4 Live",
                                                                   "http://bbc.co.uk/radio/listen/live/r4.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio 4", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                } 
                                else if (channel == "bbc_radio_five_live")
                                {
                                    TVProgram tvp1 = new TVProgram(" Live Five Live",
                                                                   "http://bbc.co.uk/radio/listen/live/r5l.asx",
                                                                   "Live",
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Five Live", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_five_live_sports_extra")
                                {
                                    TVProgram tvp1 = new TVProgram(" Live Five Live Sports Extra",
                                                                   "http://bbc.co.uk/radio/listen/live/r5lsp.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Five Live Sports Extra", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_6music")
                                {
                                    TVProgram tvp1 = new TVProgram(" 6 Music Live",
                                                                   "http://bbc.co.uk/radio/listen/live/r6.asx",
                                                                   "Live",
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of 6 Music", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_7")
                                {
                                    TVProgram tvp1 = new TVProgram(" BBC 7 Live",
                                                                   "http://bbc.co.uk/radio/listen/live/r7.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC 7", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_asian_network")
                                {
                                    TVProgram tvp1 = new TVProgram(" Asian Network Live",
                                                                   "http://bbc.co.uk/radio/listen/live/ran.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Asian Network", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_world_service")
                                {
                                    TVProgram tvp1 = new TVProgram(" World Service Live (WMV)",
                                                                   "http://www.bbc.co.uk/worldservice/meta/tx/nb/live_infent_au_nb.asx",
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of BBC World Service", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_scotland")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio Scotland Live",
                                                                   "http://bbc.co.uk/radio/listen/live/rs.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio Scotland", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_foyle")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio Foyle Live",
                                                                   "http://bbc.co.uk/radio/listen/live/rf.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio Foyle", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_nan_gaidheal")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio Nan Gaidheal Live",
                                                                   "http://bbc.co.uk/radio/listen/live/rng.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio Nan Gaidheal", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_ulster")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio Ulster Live",
                                                                   "http://bbc.co.uk/radio/listen/live/ru.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio Ulster", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_wales")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio Wales Live",
                                                                   "http://bbc.co.uk/radio/listen/live/rw.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio Wales", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }
                                else if (channel == "bbc_radio_cymru")
                                {
                                    TVProgram tvp1 = new TVProgram(" Radio Cymru Live",
                                                                   "http://bbc.co.uk/radio/listen/live/rc.asx", 
                                                                   "Live", 
                                                                   "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                                                   "Live streaming of Radio Cymru", 
                                                                   "BBCWMP", "", DateTime.Now, channel,
                                                                   "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);
                                }                                
                                
                                else if (channel == "bbc_local_radio")
                                {
                                    // bbc_local_radio adds one entry per local station. Every
                                    // entry carries the same channel code, so they all show
                                    // together under that channel.
                                    TVProgram tvp1 = new TVProgram("BBC Berkshire",
                                          "http://bbc.co.uk/radio/listen/live/bbcberkshire.asx ",
                                          "Live",
                                          "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                         "Live streaming of BBC Berkshire",
                                         "BBCWMP", "", DateTime.Now, channel,
                                           "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp1);

                                    TVProgram tvp2 = new TVProgram("BBC Bristol",
                                      "http://bbc.co.uk/radio/listen/live/bbcbristol.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Bristol",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp2);

                                    TVProgram tvp3 = new TVProgram("BBC Cambridgeshire",
                                      "http://bbc.co.uk/radio/listen/live/bbccambridgeshire.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Cambridgeshire", 
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp3);

                                    TVProgram tvp4 = new TVProgram("BBC Cornwall",
                                      "http://bbc.co.uk/radio/listen/live/bbccornwall.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Cornwall",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp4);

                                    TVProgram tvp5 = new TVProgram("BBC Coventry & Warwickshire",
                                      "http://bbc.co.uk/radio/listen/live/bbccoventryandwarwickshire.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Coventry & Warwickshire",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp5);

                                    TVProgram tvp6 = new TVProgram("BBC Cumbria",
                                      "http://bbc.co.uk/radio/listen/live/bbccumbria.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Cumbria",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp6);

                                    TVProgram tvp7 = new TVProgram("BBC Derby",
                                      "http://bbc.co.uk/radio/listen/live/bbcderby.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Derby",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp7);

                                    TVProgram tvp8 = new TVProgram("BBC Devon",
                                      "http://bbc.co.uk/radio/listen/live/bbcdevon.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Devon",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp8);
                                    
                                    TVProgram tvp9 = new TVProgram("BBC Essex",
                                      "http://bbc.co.uk/radio/listen/live/bbcessex.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Essex",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp9);
                                    
                                    TVProgram tvp10 = new TVProgram("BBC Gloucestershire",
                                      "http://bbc.co.uk/radio/listen/live/bbcgloucestershire.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Gloucestershire",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp10);

                                    TVProgram tvp101 = new TVProgram("BBC Guernsey",
                                      "http://bbc.co.uk/radio/listen/live/bbcguernsey.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Guernsey",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp101);

                                    TVProgram tvp102 = new TVProgram("BBC Hereford & Worcester",
                                      "http://bbc.co.uk/radio/listen/live/bbcherefordandworcester.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Hereford & Worcester",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp102);

                                    TVProgram tvp11 = new TVProgram("BBC Humberside",
                                      "http://bbc.co.uk/radio/listen/live/bbchumberside.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Humberside",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp11);

                                    TVProgram tvp103 = new TVProgram("BBC Jersey",
                                      "http://bbc.co.uk/radio/listen/live/bbcjersey.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Jersey",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp103);

                                    TVProgram tvp12 = new TVProgram("BBC Kent",
                                      "http://bbc.co.uk/radio/listen/live/bbckent.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Kent",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp12);

                                    TVProgram tvp13 = new TVProgram("BBC Lancashire",
                                      "http://bbc.co.uk/radio/listen/live/bbclancashire.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Lancashire",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp13);

                                    TVProgram tvp14 = new TVProgram("BBC Leeds",
                                      "http://bbc.co.uk/radio/listen/live/bbcleeds.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Leeds",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp14);

                                    TVProgram tvp15 = new TVProgram("BBC Leicester",
                                      "http://bbc.co.uk/radio/listen/live/bbcleicester.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Leicester",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp15);

                                    TVProgram tvp16 = new TVProgram("BBC Lincolnshire",
                                      "http://bbc.co.uk/radio/listen/live/bbclincolnshire.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Lincolnshire",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp16);

                                    TVProgram tvp17 = new TVProgram("BBC London",
                                      "http://bbc.co.uk/radio/listen/live/bbclondon.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC London",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp17);

                                    TVProgram tvp18 = new TVProgram("BBC Manchester",
                                      "http://bbc.co.uk/radio/listen/live/bbcmanchester.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Manchester",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp18);

                                    TVProgram tvp19 = new TVProgram("BBC Merseyside",
                                      "http://bbc.co.uk/radio/listen/live/bbcmerseyside.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Merseyside",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp19);

                                    TVProgram tvp20 = new TVProgram("BBC Newcastle",
                                      "http://bbc.co.uk/radio/listen/live/bbcnewcastle.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Newcastle",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp20);

                                    TVProgram tvp21 = new TVProgram("BBC Norfolk",
                                      "http://bbc.co.uk/radio/listen/live/bbcnorfolk.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Norfolk",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp21);

                                    TVProgram tvp22 = new TVProgram("BBC Northampton",
                                      "http://bbc.co.uk/radio/listen/live/bbcnorthampton.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Northampton",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp22);

                                    TVProgram tvp23 = new TVProgram("BBC Nottingham",
                                      "http://bbc.co.uk/radio/listen/live/bbcnottingham.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Nottingham",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp23);

                                    TVProgram tvp24 = new TVProgram("BBC Oxford",
                                      "http://bbc.co.uk/radio/listen/live/bbcoxford.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Oxford",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp24);

                                    TVProgram tvp25 = new TVProgram("BBC Sheffield",
                                      "http://bbc.co.uk/radio/listen/live/bbcsheffield.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Sheffield",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp25);

                                    TVProgram tvp26 = new TVProgram("BBC Shropshire",
                                      "http://bbc.co.uk/radio/listen/live/bbcshropshire.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Shropshire",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp26);

                                    TVProgram tvp27 = new TVProgram("BBC Solent",
                                      "http://bbc.co.uk/radio/listen/live/bbcsolent.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Solent",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp27);

                                    TVProgram tvp28 = new TVProgram("BBC Somerset",
                                      "http://bbc.co.uk/radio/listen/live/bbcsomerset.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Somerset",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp28);

                                    TVProgram tvp29 = new TVProgram("BBC Stoke",
                                      "http://bbc.co.uk/radio/listen/live/bbcstoke.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Stoke",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp29);

                                    TVProgram tvp30 = new TVProgram("BBC Suffolk",
                                      "http://bbc.co.uk/radio/listen/live/bbcsuffolk.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Suffolk",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp30);

                                    TVProgram tvp31 = new TVProgram("BBC Surrey",
                                      "http://bbc.co.uk/radio/listen/live/bbcsurrey.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Surrey",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp31);

                                    TVProgram tvp32 = new TVProgram("BBC Sussex",
                                      "http://bbc.co.uk/radio/listen/live/bbcsussex.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Sussex",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp32);

                                    TVProgram tvp33 = new TVProgram("BBC Tees",
                                      "http://bbc.co.uk/radio/listen/live/bbctees.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Tees",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp33);

                                    TVProgram tvp34 = new TVProgram("BBC Three Counties",
                                      "http://bbc.co.uk/radio/listen/live/bbcthreecounties.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Three Counties",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp34);

                                    TVProgram tvp35 = new TVProgram("BBC Wiltshire",
                                      "http://bbc.co.uk/radio/listen/live/bbcwiltshire.asx ",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC Wiltshire",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp35);

                                    TVProgram tvp36 = new TVProgram("BBC WM",
                                      "http://bbc.co.uk/radio/listen/live/bbcwm.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC WM",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp36);

                                    TVProgram tvp37 = new TVProgram("BBC York",
                                      "http://bbc.co.uk/radio/listen/live/bbcyork.asx",
                                      "Live",
                                      "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_radio_live_wmp", // LargeThumbnailUrl, 
                                     "Live streaming of BBC York",
                                     "BBCWMP", "", DateTime.Now, channel,
                                       "http://www.bbc.co.uk/iplayer/img/nav/radio/" + channel + ".gif", "0", "WMP"); myTVP.thePrograms.Add(tvp37);
                                } // end if on channel
                            } break;

                        // The three search cases have no braces and so share the switch's scope,
                        // which is why they need the distinct names codeS, codeS2 and codeS3. Each
                        // match ignores case by upper-casing both sides.
                        case "search":
                            CurrentStatus = "Searching";
                            string codeS = (string)codeObj;
                            // Keeps programs whose name contains the text, so "who" matches a name
                            // such as "DOCTOR WHO".
                            myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                (!pInner.ProgramName.ToUpper().Contains(codeS.ToUpper())));
                            break;
                        case "searchWithEpisodes":
                            CurrentStatus = "Searching";
                            string codeS2 = (string)codeObj;
                            // Keeps a program when either its name or its episode contains the
                            // text.
                            myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                (!pInner.ProgramName.ToUpper().Contains(codeS2.ToUpper()) 
                                  && !pInner.ProgramEpisode.ToUpper().Contains(codeS2.ToUpper())
                                ));
                            break;

                        case "searchWithEpisodesAndDescriptions":
                            CurrentStatus = "Searching";
                            string codeS3 = (string)codeObj;
                            // Keeps a program when its name, episode or summary contains the text;
                            // showEpisodes repeats this test for a group's ":S:" link.
                            myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                (!pInner.ProgramName.ToUpper().Contains(codeS3.ToUpper())
                                  && !pInner.ProgramEpisode.ToUpper().Contains(codeS3.ToUpper())
                                  && !pInner.ProgramSummary.ToUpper().Contains(codeS3.ToUpper())
                                ));
                            break;

                    }
                    // Sorting by name puts equal names next to each other, and the grouping loop
                    // below depends on that.
                    myTVP.thePrograms.Sort(
                         delegate(TVProgram pInner1, TVProgram pInner2)
                         {
                             return pInner1.ProgramName.CompareTo(pInner2.ProgramName);
                         });

                    // lastTVP starts as an empty program, so the first real item compares as a new
                    // name; groupedTVP is the output row that collects the current run.
                    TVProgram lastTVP = new TVProgram();
                    TVProgram groupedTVP = new TVProgram(), newTVP;

                    int episodeCount = 1;
                    string episodes = "";
                    int count = 0;
                    string lastSearch = "";

                    // For a channel listing the group link carries ":C:" and the channel code, so
                    // showEpisodes later keeps only that channel's episodes.
                    if (channel != "")
                    {
                        lastSearch = ":C:" + channel;
                    }

                    // Worked example with sorted names A, A, A, B. The first A differs from
                    // lastTVP, so a new row for it goes into tempList and starts a run of one. The
                    // next two A items raise episodeCount to 3 and append their episodes. B then
                    // closes the run, turning the A row into "3 episodes" with a link, and starts
                    // its own run. The result is two rows: A as a group and B as a single item.
                    foreach (TVProgram tvp in myTVP.thePrograms)
                    { 
                        count++;
                        if (lastTVP.ProgramName == tvp.ProgramName)
                        {
                            episodeCount++;

                            episodes = episodes + tvp.ProgramEpisode + ", ";
                            // The last run has no later name to close it, so when the final item
                            // extends a run, the group fields are written here. count is compared
                            // with the list size to spot that final item.
                            if ((count == myTVP.thePrograms.Count) && (episodeCount > 1))
                            {
                                groupedTVP.ProgramEpisode = episodeCount + " episodes";
                                // Trim and then Trim(',') turn "Part 1, Part 2, " into "Part 1,
                                // Part 2".
                                groupedTVP.ProgramSummary = episodes.Trim().Trim(',');
                                // Search listings link with ":S:" and the search text, so
                                // showEpisodes reapplies the same search. Other listings use
                                // lastSearch, which is empty except for channel listings.
                                if (type.StartsWith("searchWith"))
                                {
                                    groupedTVP.ProgramLink = "EPISODES:" + groupedTVP.ProgramName + ":S:" + (string)codeObj;
                                }
                                else
                                {
                                    groupedTVP.ProgramLink = "EPISODES:" + groupedTVP.ProgramName + lastSearch;
                                }
                                // Provider and type "PROGRAMS" with id "0" mark this row as a
                                // group row.
                                groupedTVP.ProgramProvider = "PROGRAMS";
                                groupedTVP.ProgramId = "0";
                                groupedTVP.ProgramType = "PROGRAMS";
                            }
                        }
                        else
                        {
                            // A new name closes the previous run. If that run held more than one
                            // item, the row already in tempList is rewritten in place, because
                            // groupedTVP refers to that same object.
                            if (groupedTVP != null && (episodeCount > 1))
                            {
                                groupedTVP.ProgramEpisode = episodeCount + " episodes";
                                groupedTVP.ProgramSummary = episodes.Trim().Trim(',');
                                if (type.StartsWith("searchWith"))
                                {
                                    groupedTVP.ProgramLink = "EPISODES:" + groupedTVP.ProgramName + ":S:" + (string)codeObj;
                                }
                                else
                                {
                                    groupedTVP.ProgramLink = "EPISODES:" + groupedTVP.ProgramName + lastSearch;
                                }
                                groupedTVP.ProgramProvider = "PROGRAMS";
                                groupedTVP.ProgramId = "0";
                                groupedTVP.ProgramType = "PROGRAMS";
                            }

                            // The row added is the object built from tvp, and later group edits go
                            // to that object through groupedTVP rather than to tvp.
                            newTVP = new TVProgram(tvp);
                            tempList.Add(newTVP);

                            groupedTVP = newTVP;
                            episodes = tvp.ProgramEpisode + ", ";
                            episodeCount = 1;
                        }
                        lastTVP = tvp;
                    }
                    // Publishing the list and then setting Count makes the virtual list request
                    // items for the new size.
                    myPrograms = tempList;
                    Count = myPrograms.Count;

                    // setFirstTVProgram clears this message again when the first item has a
                    // provider, because setCurrentEpisode empties CurrentStatus.
                    CurrentStatus = Count + " programs found";
                }

                // Selecting the first row fills the detail area. ListPressed then signals the UI,
                // but only if the flag was false before.
                setFirstTVProgram();
                ListPressed = true;
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Lists favourites the user has not watched yet. It is the loader setChannel uses for
        /// NEWFAVORITES.
        /// </summary>
        public void setNewFavorites()
        {
            try
            {
                // Clear out list
                {
                    Count = 1;
                    myPrograms = new List<TVProgram>();

                    TVProgramList myTVP = new TVProgramList();
                    List<TVProgram> tempList = new List<TVProgram>();
                    // Unlike setData, a failed load does not start a cache rebuild here; the
                    // filters then run on whatever the list holds.
                    myTVP.LoadFromFile(prefs);

                    clearProgramList();

                    CurrentStatus = "Searching";

                    theFavorites.calculateFavorites("mine");
                    myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                (theFavorites.inFavorites(pInner.ProgramName) == false));
                    // The second filter uses both name and ProgramId, so a watched episode is
                    // dropped while other episodes of the same programme stay.
                    myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                                (theFavorites.wasWatched(pInner.ProgramName, pInner.ProgramId) == true));


                    myTVP.thePrograms.Sort(
                         delegate(TVProgram pInner1, TVProgram pInner2)
                         {
                             return pInner1.ProgramName.CompareTo(pInner2.ProgramName);
                         });

                    // There is no grouping step here: each episode keeps its own row, and the
                    // filtered list object itself becomes myPrograms.
                    myPrograms = myTVP.thePrograms;
                    Count = myPrograms.Count;

                    CurrentStatus = Count + " programs found";
                }

                // No first row is selected here, so the detail area stays as clearProgramList left
                // it.
                ListPressed = true;
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Shows the spinner, then calculates the chosen favourites on a worker thread;
        /// setFavorites2 runs on the UI thread afterwards to load and show them.
        /// </summary>
        public void setFavorites(string type)
        {
            ShowSpinner = true;
            Application.DeferredInvokeOnWorkerThread(setFavorites1, setFavorites2, type);
        }

        /// <summary>
        /// Worker step. Only TWITTER and MELRILIO trigger a calculation; any other type leaves the
        /// previously calculated favourites in place.
        /// </summary>
        public void setFavorites1(Object o1)
        {
            string type = (string)o1;
            switch (type)
            {
                case "TWITTER":
                    theFavorites.calculateFavorites("twitter");
                    break;

                case "MELRILIO":
                    theFavorites.calculateFavorites("melrilio");
                    break;
            }
        }
        /// <summary>
        /// UI-thread step. It rebuilds the listing with the same type, whose setData case filters
        /// against the favourites just calculated, and then hides the spinner.
        /// </summary>
        public void setFavorites2(Object o1)
        {
            string type = (string)o1;
            setData("", type);
           
            ShowSpinner = false;
        }

        /// <summary>
        /// Image built by setBackgroundImage from the current _backgroundURL; null until the first
        /// background is loaded.
        /// </summary>
        public Image BackgroundPicture
        {
            get
            {
                return _background;
            }
        }


        /// <summary>
        /// Worker step that finds a banner for a program; showEpisodes schedules it for the first
        /// episode. The program's own image is the default. The series is then looked up by escaped
        /// name, and the text between the first "&lt;seriesid&gt;" and the next "&lt;" becomes the
        /// id. For example, "...&lt;seriesid&gt;123&lt;/seriesid&gt;" gives "123". A second request
        /// for that id's banners takes the first "&lt;BannerPath&gt;" in the same way. If either
        /// tag is missing, the default image stays.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "See FxCop rule documentation")]
        public void setBackgroundPicture(Object _program)
        {
            try
            {
                TVProgram program = (TVProgram)_program;
                if (_backgroundProgram != program.ProgramName)
                {
                    _backgroundURL = program.ProgramImage;

                    string searchResults = prefs.getWebPage("http://www.thetvdb.com/api/GetSeries.php?seriesname=" + Uri.EscapeDataString(program.ProgramName));

                    string searchFor = "<seriesid>";
                    int start = searchResults.IndexOf(searchFor);
                    if (start > 0)
                    {
                        start += searchFor.Length;
                        int end = searchResults.IndexOf("<", start);
                        string programId = searchResults.Substring(start, end - start);

                        // Get banners for program id
                        searchResults = prefs.getWebPage("http://www.thetvdb.com/api/YOUR_THETVDB_API_KEY/series/" + programId + "/banners.xml");

                        // The same tag-to-next-angle-bracket extraction is used for the banner
                        // path, which is then appended to the banners address.
                        searchFor = "<BannerPath>";
                        start = searchResults.IndexOf(searchFor);
                        if (start > 0)
                        {
                            start += searchFor.Length;
                            end = searchResults.IndexOf("<", start);
                            string imagePath = searchResults.Substring(start, end - start);

                            _backgroundURL = "http://www.thetvdb.com/banners/" + imagePath;
                        }
                    }
                    // The name is recorded even when no banner was found, so the same program is
                    // not looked up again; an exception skips this line, so a failed lookup is
                    // retried next time.
                    _backgroundProgram = program.ProgramName;
                }

            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Worker step that only stores the given string as the background source; a non-string
        /// argument fails the cast and goes to the error display.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "See FxCop rule documentation")]
        public void setBackgroundPictureURL(Object programURL)
        {
            try
            {
                _backgroundURL = (string)programURL;
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// UI-thread completion for the background helpers. It builds the image from whatever
        /// _backgroundURL holds when it runs and raises BackgroundPicture.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "See FxCop rule documentation")]
        public void setBackgroundImage(Object o1)
        {
            try
            {
                _background = new Image(_backgroundURL);
                FirePropertyChanged("BackgroundPicture");

            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Resets the virtual list for a new listing. Clear drops the items, and the new pending
        /// table lets indexes from the old listing be requested again. Slow-data requests are
        /// turned on so OnRequestSlowData is called for the new items, and the detail area is
        /// emptied.
        /// </summary>
        private void clearProgramList()
        {
            Clear();
            _pendingProgramAcquires = new Dictionary<int, Object>();
            VisualReleaseBehavior = ReleaseBehavior.Dispose;
            EnableSlowDataRequests = true;
            clearCurrentProgram();
        }

        /// <summary>
        /// Lists the episodes behind a group row. It reads the file afresh, keeps only that
        /// programme's episodes, removes repeated ProgramIds and sorts the rest, then loads a
        /// banner for the first episode on a worker thread. An empty result throws at myPrograms[0]
        /// and ends in the error display.
        /// </summary>
        public void showEpisodes(string ProgramName)
        {
            try
            {
                clearProgramList();

                TVProgramList myTVP = new TVProgramList();
                myTVP.LoadFromFile(prefs);
                myPrograms = new List<TVProgram>();

                if (ProgramName.Contains(":S:"))
                {
                    // The argument looks like "Name", "Name:S:text" or "Name:C:channel". Splitting
                    // on colons puts the name in segment 0 and the text or channel in segment 2,
                    // so "News:S:storm" keeps News episodes whose name, episode or summary
                    // contains "STORM". This relies on the name itself holding no colon.
                    string[] programSegments = ProgramName.Split(':');
                    string ProgramName2 = programSegments[0];
                    string SearchString = programSegments[2].ToUpper();
                    myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                            (   !pInner.ProgramName.Equals(ProgramName2) ||
                                (   !pInner.ProgramName.ToUpper().Contains(SearchString)
                                     && !pInner.ProgramEpisode.ToUpper().Contains(SearchString)
                                     && !pInner.ProgramSummary.ToUpper().Contains(SearchString))
                            ));
                }
                else if (ProgramName.Contains(":C:"))
                {
                    string[] programSegments = ProgramName.Split(':');
                    string ProgramName2 = programSegments[0];
                    string ChannelName = programSegments[2];
                    // Keeps episodes of this name that are also on the given channel.
                    myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                            (!pInner.ProgramName.Equals(ProgramName2) ||
                                (!pInner.Channel.Equals(ChannelName))
                            ));

                }
                else
                {
                    // Plain form: keeps every episode whose name matches exactly.
                    myTVP.thePrograms.RemoveAll((TVProgram pInner) =>
                        pInner.ProgramName != ProgramName);
                }


                // Sorting by ProgramId, highest first, puts equal ids next to each other so the
                // walk below can drop repeats.
                myTVP.thePrograms.Sort(
                     delegate(TVProgram pInner1, TVProgram pInner2)
                     {
                         return pInner2.ProgramId.CompareTo(pInner1.ProgramId);
                     });
                int count = myTVP.thePrograms.Count - 1;


                string lastId = "";
                // Walks backwards, comparing each id with the last one kept. For ids c, b, b, a it
                // keeps a, keeps b, removes the second b and keeps c, leaving c, b, a. Empty ids
                // are never treated as repeats, so every entry without an id stays.
                for (; count >= 0; count--)
                {
                    if ((myTVP.thePrograms[count].ProgramId == lastId) && (myTVP.thePrograms[count].ProgramId != ""))
                    {
                        myTVP.thePrograms.RemoveAt(count);
                    }
                    else
                    {
                        lastId = myTVP.thePrograms[count].ProgramId;
                    }
                }

                // Final order is TVProgram's own comparison, reversed because the arguments are
                // swapped.
                myTVP.thePrograms.Sort(
                     delegate(TVProgram pInner1, TVProgram pInner2)
                     {
                         return pInner2.CompareTo(pInner1);
                     });



                myPrograms = myTVP.thePrograms;

                Count = myPrograms.Count;

                CurrentStatus = Count + " episodes found";

                // The banner for the first episode is fetched on a worker thread and applied to
                // the background on the UI thread.
                Application.DeferredInvokeOnWorkerThread(setBackgroundPicture, setBackgroundImage, myPrograms[0]);

                setFirstTVProgram();
                FirePropertyChanged("EnormoList");

            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// The three tab setters below leave exactly one of the channel, date and search tabs
        /// visible.
        /// </summary>
        public void setChannelTab()
        {
            ChannelTabVisibility = true;
            DateTabVisibility = false;
            SearchTabVisibility = false;
        }
        public void setDateTab()
        {
            ChannelTabVisibility = false;
            DateTabVisibility = true;
            SearchTabVisibility = false;
        }
        /// <summary>
        /// Entering search also clears the list and puts "Search" in the episode line until a
        /// search runs.
        /// </summary>
        public void setSearchTab()
        {
            Clear();
            FirePropertyChanged("EnormoList");
            CurrentEpisode = "Search";
            ChannelTabVisibility = false;
            DateTabVisibility = false;
            SearchTabVisibility = true;
        }
        public Boolean SearchTabVisibility
        {
            get
            {
                return _searchTabVisibility;
            }
            set
            {
                _searchTabVisibility = value;
                FirePropertyChanged("SearchTabVisibility");
            }
        }
        public Boolean ChannelTabVisibility
        {
            get
            {
                return _channelTabVisibility;
            }
            set
            {
                _channelTabVisibility = value;
                FirePropertyChanged("ChannelTabVisibility");
            }
        }
        public Boolean DateTabVisibility
        {
            get
            {
                return _dateTabVisibility;
            }
            set
            {
                _dateTabVisibility = value;
                FirePropertyChanged("DateTabVisibility");
            }
        }

        public string CurrentStatus
        {
            get
            {
                return _currentStatus;
            }
            set
            {
                _currentStatus = value;
                FirePropertyChanged("CurrentStatus");
            }
        }

        /// <summary>
        /// Replaces the current program with an empty placeholder and hides the details, then
        /// blanks the episode, summary and channel picture.
        /// </summary>
        public void clearCurrentProgram()
        {
            try
            {
                CurrentProgram = new ThumbnailData(this, false, theFavorites, prefs);
                ProgramDetailsVisible = false;
                setCurrentEpisode("");
                setCurrentSummary("");
                setCurrentChannelPicture(null);
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }
        /// <summary>
        /// Programs with an empty provider are ignored, so the detail area keeps its previous
        /// content. The fields are read back from _currentProgram after the property assignment.
        /// </summary>
        public void setCurrentProgram(ThumbnailData program)
        {
            try
            {
                if (program.ProgramProvider != "")
                {
                    CurrentProgram = program;
                    if (_currentProgram.ProgramName != "")
                    {
                        setCurrentEpisode(_currentProgram.ProgramName + ": " + _currentProgram.ProgramEpisode);
                    }
                    else
                    {
                        setCurrentEpisode("");
                    }
                    setCurrentSummary(_currentProgram.ProgramSummary);
                    setCurrentChannelPicture(_currentProgram.ChannelPicture);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        public ThumbnailData CurrentProgram
        {
            get
            {
                return _currentProgram;
            }
            set
            {
                _currentProgram = value;
                FirePropertyChanged("CurrentProgram");
            }
        }
        /// <summary>
        /// The setter calls getFinalProgramDetails before raising the change, so bound UI sees the
        /// completed details; a null value would throw here.
        /// </summary>
        public ThumbnailData DisplayedProgram
        {
            get
            {
                return _displayedProgram;
            }
            set
            {
                _displayedProgram = value;
                _displayedProgram.getFinalProgramDetails();
                FirePropertyChanged("DisplayedProgram");
            }
        }
        /// <summary>
        /// Raises both ProgramDetailsVisible and ProgramDetailsHidden, because the second is
        /// derived from the same field.
        /// </summary>
        public Boolean ProgramDetailsVisible
        {
            get
            {
                return _programDetailsVisible;
            }
            set
            {
                _programDetailsVisible = value;
                FirePropertyChanged("ProgramDetailsVisible");
                FirePropertyChanged("ProgramDetailsHidden");
            }
        }
        public Boolean ProgramDetailsHidden
        {
            get
            {
                return !_programDetailsVisible;
            }
        }

        /// <summary>
        /// Selects row 0 of myPrograms when there is one; an empty list leaves the detail area as
        /// it was.
        /// </summary>
        public void setFirstTVProgram()
        {
            try
            {
                if (myPrograms.Count > 0)
                {
                    setCurrentTVProgram(myPrograms[0]);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Builds a fresh ThumbnailData for the program and fills the detail area. A program with
        /// an empty provider still becomes CurrentProgram, but the episode, summary and picture are
        /// left alone.
        /// </summary>
        public void setCurrentTVProgram(TVProgram program)
        {
            try
            {
                CurrentProgram = new ThumbnailData(this, true, theFavorites, prefs);
                CurrentProgram.SetProgram(program, BBC_UID, prefs);
                string episode = program.ProgramEpisode;
                if (program.ProgramProvider != "")
                {
                    // Live rows show only "Live" without the name: for name News and episode Live
                    // the line reads "Live", while episode Part 1 gives "News: Part 1".
                    if ((program.ProgramName != "") && (program.ProgramEpisode != "Live"))
                    {
                        setCurrentEpisode(program.ProgramName + ": " + episode);
                    }
                    else
                    {
                        setCurrentEpisode(episode);
                    }
                    setCurrentSummary(program.ProgramSummary);
                    setCurrentChannelPicture(new Image(program.ChannelLogoURL));
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        public void setCurrentEpisode(string episode)
        {
            try
            {
                CurrentEpisode = episode;
                CurrentStatus = "";         // Clears the status line after an item is selected
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }
        public string CurrentEpisode
        {
            get
            {
                return _currentEpisode;
            }
            set
            {
                _currentEpisode = value;
                FirePropertyChanged("CurrentEpisode");
            }
        }

        public void setCurrentChannelPicture(Image currentChannelPicture)
        {
            CurrentChannelPicture = currentChannelPicture;
        }
        public Image CurrentChannelPicture
        {
            get
            {
                return _currentChannelPicture;
            }
            set
            {
                _currentChannelPicture = value;
                FirePropertyChanged("CurrentChannelPicture");
            }
        }

        public void setCurrentSummary(string summary)
        {
            CurrentSummary = summary;
        }
        public string CurrentSummary
        {
            get
            {
                return _currentSummary;
            }
            set
            {
                _currentSummary = value;
                FirePropertyChanged("CurrentSummary");
            }
        }
        /// <summary>
        /// UK and US are decided by prefix or exact code: BBC and C4 prefixes, or exactly "Five" or
        /// "ITV", give UK, and a HULU prefix gives US. Anything else takes the Country of
        /// findChannel's entry, including its fallback entry for unknown codes. "XX" is returned
        /// only after an exception.
        /// </summary>
        public string getCountryForChannel(string channel)
        {
            try
            {
                if (channel.StartsWith("BBC") || channel.StartsWith("C4") || (channel == "Five") || (channel == "ITV"))
                {
                    return "UK";
                }
                else if (channel.StartsWith("HULU"))
                {
                    return "US";
                }

                ChannelListData channelDetails = findChannel(channel);
                return channelDetails.Country;
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
            return "XX";
        }

        /// <summary>
        /// True whenever a kill command is configured; the UI shows the kill action only then.
        /// </summary>
        public bool killVPNVisible
        {
            get
            {
                if (prefs.killVPNCommand != "")
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Runs prefs.killVPNCommand directly, without the shell, in a normal window and without
        /// waiting for it. An empty command or a failed start goes to the error display.
        /// </summary>
        public void killVPN()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo Plink = new System.Diagnostics.ProcessStartInfo(prefs.killVPNCommand);
                Plink.RedirectStandardOutput = false;
                Plink.WindowStyle = ProcessWindowStyle.Normal;
                Plink.UseShellExecute = false;

                System.Diagnostics.Process PlinkProcess = System.Diagnostics.Process.Start(Plink);
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }

        /// <summary>
        /// Runs the configured switch command when the country changes. UK and US each have their
        /// own command, and any other country uses one shared command that receives the country
        /// code as its argument. An empty command is skipped.
        /// </summary>
        public void setCurrentCountry(string country)
        {
            try
            {
                string Args1 = "";
                // Nothing runs when the country is unchanged, so repeated calls for the same
                // channel do not restart the command.
                if (_currentCountry != country)
                {
                    switch (country)
                    {
                        case "UK":
                            if (prefs.switchUKCommand != "")
                            {
                                if (prefs.switchUKCommand.IndexOf(" ") > 0)
                                {
                                    // A command with a space after its first character is wrapped
                                    // in quotes before it is used as the file name, so a command
                                    // such as my vpn.cmd becomes "my vpn.cmd".
                                    Args1 = "\"" + prefs.switchUKCommand + "\"";
                                }
                                else
                                {
                                    Args1 = prefs.switchUKCommand;
                                }

                                System.Diagnostics.ProcessStartInfo Plink = new System.Diagnostics.ProcessStartInfo(Args1);
                                Plink.RedirectStandardOutput = false;
                                Plink.WindowStyle = ProcessWindowStyle.Normal;
                                Plink.UseShellExecute = false;

                                System.Diagnostics.Process PlinkProcess = System.Diagnostics.Process.Start(Plink);
                            }
                            break;

                        case "US":
                            if (prefs.switchUSCommand != "")
                            {
                                if (prefs.switchUSCommand.IndexOf(" ") > 0)
                                {
                                    Args1 = "\"" + prefs.switchUSCommand + "\"";
                                }
                                else
                                {
                                    Args1 = prefs.switchUSCommand;
                                }

                                System.Diagnostics.ProcessStartInfo Plink = new System.Diagnostics.ProcessStartInfo(Args1);
                                Plink.RedirectStandardOutput = false;
                                Plink.WindowStyle = ProcessWindowStyle.Normal;
                                Plink.UseShellExecute = false;

                                System.Diagnostics.Process PlinkProcess = System.Diagnostics.Process.Start(Plink);
                            }
                            break;
                        default:
                            if (prefs.switchOtherVPNCommand != "")
                            {
                                if (prefs.switchOtherVPNCommand.IndexOf(" ") > 0)
                                {
                                    Args1 = "\"" + prefs.switchOtherVPNCommand + "\"";
                                }
                                else
                                {
                                    Args1 = prefs.switchOtherVPNCommand;
                                }

                                System.Diagnostics.ProcessStartInfo Plink = new System.Diagnostics.ProcessStartInfo(Args1);
                                // The shared command gets the country code as its only argument,
                                // for example "FR".
                                Plink.Arguments = country;
                                Plink.RedirectStandardOutput = false;
                                Plink.WindowStyle = ProcessWindowStyle.Normal;
                                Plink.UseShellExecute = false;

                                System.Diagnostics.Process PlinkProcess = System.Diagnostics.Process.Start(Plink);
                            }
                            break;


                    }
                }
                // The new country is recorded even when no command was configured. A failed start
                // throws past this line, so the old country stays and the next call tries again.
                _currentCountry = country;
            }
            catch (Exception ex)
            {
                ErrorText = ex.ToString(); ShowError = true;
            }
        }
        /// <summary>
        /// Backs the busy indicator; ShowError and ShowInformation turn it off whenever they show a
        /// message.
        /// </summary>
        public Boolean ShowSpinner
        {
            get
            {
                return _showSpinner;
            }
            set
            {
                _showSpinner = value;
                FirePropertyChanged("ShowSpinner");
            }
        }
        /// <summary>
        /// Message panel text; most methods here store an exception's full ToString() output in it.
        /// </summary>
        public String ErrorText
        {
            get
            {
                return _messageText;
            }
            set
            {
                _messageText = value;
                FirePropertyChanged("ErrorText");
            }
        }

        /// <summary>
        /// Sets the message kind to "Error" on both show and hide, and turns off the spinner when
        /// showing.
        /// </summary>
        public Boolean ShowError
        {
            get
            {
                return _showError;
            }
            set
            {
                _showError = value;
                MessageType = "Error";
                if (_showError)
                {
                    ShowSpinner = false;
                }
                FirePropertyChanged("ShowError");
            }
        }
        /// <summary>
        /// Shares _showError with ShowError and raises "ShowError", so it shows the same panel;
        /// only MessageType, "Information", differs.
        /// </summary>
        public Boolean ShowInformation
        {
            get
            {
                return _showError;
            }
            set
            {
                _showError = value;
                MessageType = "Information";
                if (_showError)
                {
                    ShowSpinner = false;
                }
                FirePropertyChanged("ShowError");
            }
        }

        public String MessageType
        {
            get
            {
                return _messageType;
            }
            set
            {
                _messageType = value;
                FirePropertyChanged("MessageType");
            }
        }

        /// <summary>
        /// Hides the message panel, which also resets MessageType to "Error".
        /// </summary>
        public void hideError()
        {
            ShowError = false;
        }

        /// <summary>
        /// Raises both ShowDownloadSpinner and HideDownloadSpinner, because the second is derived
        /// from the same field.
        /// </summary>
        public Boolean ShowDownloadSpinner
        {
            get
            {
                return _showDownloadSpinner;
            }
            set
            {
                _showDownloadSpinner = value;
                FirePropertyChanged("ShowDownloadSpinner");
                FirePropertyChanged("HideDownloadSpinner");
            }
        }
        public Boolean HideDownloadSpinner
        {
            get
            {
                return !_showDownloadSpinner;
            }
        }

        /// <summary>
        /// Set by checkNewVersion and cleared by the remind and ignore choices in versionCallback.
        /// </summary>
        public Boolean ShowUpgradePopup
        {
            get
            {
                return _showUpgradePopup;
            }
            set
            {
                _showUpgradePopup = value;
                FirePropertyChanged("ShowUpgradePopup");
            }
        }

        /// <summary>
        /// Shows the download spinner and runs the cache builder on a worker thread;
        /// updateProgramsEnd runs on the UI thread once the builder has exited.
        /// </summary>
        public void updatePrograms()
        {
            ShowDownloadSpinner = true;

            Application.DeferredInvokeOnWorkerThread(updateProgramsInit, updateProgramsEnd, "");
        }

        /// <summary>
        /// Drops the first seven characters of installedDirectory, as InstallNewVersion does, and
        /// appends the builder's file name directly. It runs the builder minimized with "-nopause"
        /// and blocks this worker thread until the builder exits, then waits one more second.
        /// </summary>
        private void updateProgramsInit(Object o1)
        {
            System.Diagnostics.ProcessStartInfo cacheListCreator = new System.Diagnostics.ProcessStartInfo(prefs.installedDirectory.Substring(7) + "TunerFreeMCECacheBuilder.exe");

            cacheListCreator.Arguments = "-nopause";
            cacheListCreator.RedirectStandardOutput = false;
            cacheListCreator.WindowStyle = ProcessWindowStyle.Minimized;

            using (System.Diagnostics.Process cacheListCreatorProcess = System.Diagnostics.Process.Start(cacheListCreator))
                cacheListCreatorProcess.WaitForExit();

            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// UI-thread completion for the cache rebuild. It hides the download spinner and, if
        /// setData asked for it, shows that listing again from the new cache.
        /// </summary>
        private void updateProgramsEnd(Object o1)
        {
            ShowDownloadSpinner = false;
            if (_reloadAfterUpdate != null)
            {
                object[] reload = _reloadAfterUpdate;
                // The field is cleared before setData runs, because setData assigns a new value
                // when its load fails again and starts another rebuild.
                _reloadAfterUpdate = null;
                setData(reload[0], (string)reload[1]);
            }
        }
        /// <summary>
        /// Setter raises TheChannelList; savePreferences reassigns the same object to make the UI
        /// re-read it after a reload.
        /// </summary>
        public ChannelList TheChannelList
        {
            get
            {
                return _channelList;
            }
            set
            {
                _channelList = value;
                FirePropertyChanged("TheChannelList");
            }
        }

        /// <summary>
        /// Preferences screen model created by the constructor; checkNewVersion and
        /// IgnoreNewVersion read version information from it.
        /// </summary>
        public PreferencesUI prefsUI
        {
            get
            {
                return _prefsUI;
            }
        }

        /// <summary>
        /// Saves the preferences, then reloads both channel lists so a changed setting shows at
        /// once. The visible list is reassigned to raise its change, and the full list is reloaded
        /// for lookups.
        /// </summary>
        public void savePreferences()
        {
            _prefsUI.savePreferences();

            TheChannelList.load("");
            TheChannelList = _channelList;
            _fullChannelList.load("ALL");
        }

        #region Element Acquisition and change management

        /// <summary>
        /// Hands back an empty placeholder at once; the program itself arrives later through
        /// OnRequestSlowData and StoresSlowData.
        /// </summary>
        protected override void OnRequestItem(int index, ItemRequestCallback callback)
        {
            ThumbnailData program = new ThumbnailData(this, true, theFavorites, prefs);

            callback.Invoke(this, index, program);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "The object will be logically disposed when we exit the AcquireData method.  We need to change threads before we're done loading the data.")]
        protected override void OnRequestSlowData(int index)
        {
            // Dispatch worker to acquire program.
            if (_pendingProgramAcquires.ContainsKey(index))
                return;

            SlowDataResult result = new SlowDataResult();
            result.Index = index;

            _pendingProgramAcquires[index] = result;

            Application.DeferredInvokeOnWorkerThread(
                AcquiresSlowData,
                StoresSlowData,
                result
                );
        }

        /// <summary>
        /// Worker step: runs at lowest priority and copies the program at the requested index from
        /// a snapshot of myPrograms, restoring the thread's priority even if the copy fails.
        /// </summary>
        private static void AcquiresSlowData(Object args)
        {
            // Access control, we're going to change the thread priority.
            Thread myThread = Thread.CurrentThread;
            ThreadPriority oldPriority = myThread.Priority;
            try
            {
                // Crank down the priority so perf-critical tasks prevail over item data load.
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                // Marshal the result
                SlowDataResult result = (SlowDataResult)args;

                // Acquire the item from myPrograms, which may have been replaced by a shorter
                // list since the index was asked for.
                TVProgram[] programs = EnormoList.myPrograms.ToArray();
                // An index past the end of the snapshot leaves program null, which StoresSlowData
                // treats as a stale request.
                if (result.Index < programs.Length)
                    result.program = programs[result.Index];
            }
            finally
            {
                // Restore thread priority.
                Thread.CurrentThread.Priority = oldPriority;
            }
        }

        /// <summary>
        /// UI-thread step. It clears the pending mark and then applies the program only if the
        /// index is still within Count, the list is not disposed, the item is still available, and
        /// a program was found.
        /// </summary>
        private void StoresSlowData(Object args)
        {
            SlowDataResult result = (SlowDataResult)args;
            _pendingProgramAcquires.Remove(result.Index);

            // After a newer, shorter listing has been published, an index from the old listing can
            // be at or past Count and is skipped.
            if (result.Index < Count)
            {
                if (IsDisposed || !IsItemAvailable(result.Index) || result.program == null)
                {
                    // The item is no longer available, or its list was replaced before it could
                    // be read, so just drop this one.
                    return;
                }

                // Fills the placeholder that OnRequestItem created for this index.
                ThumbnailData program = (ThumbnailData)this[result.Index];
                program.SetProgram(result.program, BBC_UID, prefs);
            }
        }

        /// <summary>
        /// Store data for slow data acquisitions.
        /// </summary>
        private class SlowDataResult
        {
            /// <summary>
            /// Item index in program list.
            /// </summary>
            public Int32 Index;

            /// <summary>
            /// The item that was requested.
            /// </summary>
            public TVProgram program;
        }
        #endregion
        /// <summary>
        /// Focus sound path under prefs.installedDirectory, joined with a forward slash.
        /// </summary>
        public string FocusSound
        {
            get
            {
                return prefs.installedDirectory + "/Sounds/focus.wav";
            }
        }

        /// <summary>
        /// Setter raises "session"; play and addToPlaylist pass this session to ThumbnailData.
        /// </summary>
        public TunerFreeAddInPageSession session
        {
            get
            {
                return _session;
            }
            set
            {
                _session = value;
                FirePropertyChanged("session");
            }
        }
        /// <summary>
        /// Starts playback through the item and then runs ShowWatched, so the country switch,
        /// auto-favourite, click and status post all follow playback.
        /// </summary>
        public void play(ThumbnailData program)
        {
            program.play(session, this);
            ShowWatched(program);
        }

        /// <summary>
        /// Adds the item to the playlist and then runs the same ShowWatched steps as play.
        /// </summary>
        public void addToPlaylist(ThumbnailData program)
        {
            program.addToPlaylist(session, this);
            ShowWatched(program);
        }

        /// <summary>
        /// Always returns true, so recordSeries always builds its request.
        /// </summary>
        public bool HasTuner
        {
            get
            {
                return (true);
            }
        }
        /// <summary>
        /// Asks Media Center to record a programme by exact title. The name is passed through
        /// prefs.xmlSafeString before it goes into both the description and the title key. The
        /// request is created with conflicts allowed.
        /// </summary>
        public void recordSeries(String programName)
        {
            if (HasTuner)
            {
                programName = prefs.xmlSafeString(programName);
                string input =
                    "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                    "<clickToRecord xmlns=\"urn:schemas-microsoft-com:ehome:clicktorecord\">" +
                    "<body>" +
                    "<metadata>" +
                    "<description>Record " + programName + "</description>" +
                    "</metadata>" +
                    "<programRecord>" +
                    "    <program>" +
                    "        <key field=\"urn:schemas-microsoft-com:ehome:epg:program#title\" match=\"exact\">" + programName + "</key>" +
                    "    </program>" +
                    "</programRecord>" +
                    "</body>" +
                    "</clickToRecord>";
                // The XML is read from the string just built, so the name must not break its
                // structure.
                var reader = XmlReader.Create(new StringReader(input));

                // create a recording request from the Xml:
                EventSchedule evSched = new EventSchedule();
                ScheduleRequest schedRequest;

                evSched.CreateScheduleRequest(reader, ConflictResolutionPolicy.AllowConflict, "TunerFreeMCE scheduling request", out schedRequest);
            }
        }

        /// <summary>
        /// Computes the answer once and caches it. Version 6.1 or any higher minor of 6 returns
        /// true, while 6.0 and any other major version return false.
        /// </summary>
        public bool IsWindows7
        {
            get
            {
                if (_isWindows7 != null)
                {
                    return (Boolean)_isWindows7;
                }
                else
                {
                    OperatingSystem os = System.Environment.OSVersion;
                    if ((os.Version.Major == 6) && (os.Version.Minor > 0))
                    {
                        _isWindows7 = true;
                    }
                    else
                    {
                        _isWindows7 = false;
                    }
                    return (Boolean)_isWindows7;
                }
            }
        }
        /// <summary>
        /// Closes the whole Media Center application through the add-in host; InstallNewVersion
        /// calls it after starting the upgrader.
        /// </summary>
        public void exitTunerFreeMCE()
        {
            AddInHost.Current.ApplicationContext.CloseApplication();
        }

        /// <summary>
        /// Message screen model built in the constructor from the preferences screen model.
        /// </summary>
        public MOTDUI MOTDUI
        {
            get
            {
                return _motdUI;
            }
        }
    }

}
