using System;
using System.Collections.Generic;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using System.IO;
using TunerFreeMCECore;
using Microsoft.MediaCenter.Hosting;

namespace TunerFreeMCE
{
    /// <summary>
    /// A structure with all the data for an entry.
    /// </summary>
    public class ThumbnailData : ModelItem
    {

        private int downloadPercentComplete;
        private bool _downloadComplete;
        private bool _downloadFailed;
        private bool _downloadInProgress;
        private Favorites _theFavorites;
        private Preferences _prefs;
        private BBCDownloads downloads;
        private TVProgram _program = new TVProgram();
        private Image _picture;
        private Image _channelPicture;
        private bool _isHD;
        private bool _imageRequired = true;
        private string _programLink = "";                //Either Flash player URL or WMV/WMA location if download version
        private string _programType = "";                //Specifies the type of stream (could be flash or WMV/WMA)
        private string downloadedFileLink = "";
        private Color _borderColor = new Color(29, 80, 135);
	    private Color _borderColorSelected = new Color(248, 248, 248);

        /// <summary>
        /// Each thumbnail creates its own BBCDownloads instance. The download handlers below read
        /// its downloadingFile, downloadingFileId and downloadStarted back.
        /// </summary>
        public ThumbnailData(IModelItem owner, bool imageRequired, Favorites theFavorites, Preferences prefs)
            : base(owner)
        {
            _imageRequired = imageRequired;
            _theFavorites = theFavorites;
            _prefs = prefs;
            downloads = new BBCDownloads(_prefs, false);
        }

        /// <summary>
        /// Returns the program id (as grabbed from the TV Guide data)
        /// </summary>
        public string ProgramId { get { return _program.ProgramId; } }

        /// <summary>
        /// Returns the name of the program
        /// </summary>
        public string ProgramName { get { return _program.ProgramName; } }

        /// <summary>
        /// Returns the program link (if it exists). It is not populated at start. Use
        /// GetFinalProgramDetails to fully populate the program link.
        /// </summary>
        public string ProgramLink
        {
            get { 
                // An empty link is fetched on first read. getFinalProgramDetails assigns through
                // the setters, so a read here can raise ProgramLink and ProgramType change
                // notifications. If the fetch yields an empty string, every later read fetches
                // again.
                if (_programLink == "")
                {
                    getFinalProgramDetails();
                }
                return _programLink; 
            }
            set { this._programLink = value; FirePropertyChanged("ProgramLink"); }
        }

        /// <summary>
        /// Returns the program episode name
        /// </summary>
        public string ProgramEpisode { get { return _program.ProgramEpisode; } }

        /// <summary>
        /// Returns the program episode name surrounded by quotes
        /// </summary>
        public string ProgramEpisodeQuotes { get { return "\"" + _program.ProgramEpisode + "\""; } }

        /// <summary>
        /// Returns the date of the program
        /// </summary>
        public string ProgramDate
        {
            get 
            {
                // Dates outside the current year include the year. A time of exactly midnight is
                // treated as date-only and the time part is left out.
                if (_program.ProgramDate.Year != DateTime.Now.Year)
                {
                    if (_program.ProgramDate.TimeOfDay == TimeSpan.Zero)
                    {
                        return _program.ProgramDate.ToString("ddd, dd/MM yyyy");
                    }
                    else
                    {
                        return _program.ProgramDate.ToString("ddd, dd/MM yyyy, HH:mm");
                    }  
                }
                else
                {
                    if (_program.ProgramDate.TimeOfDay == TimeSpan.Zero)
                    {
                        return _program.ProgramDate.ToString("ddd, dd/MM");
                    }
                    else
                    {
                        // Example: 5 March at 14:30 in the current year gives the short day name,
                        // then "05/03, 14:30", on the 24-hour clock. Day names follow the current
                        // culture.
                        return _program.ProgramDate.ToString("ddd, dd/MM, HH:mm");
                    }  
                }
                 
            }
        }

        /// <summary>
        /// Returns the program summary
        /// </summary>
        public string ProgramSummary { get { return _program.ProgramSummary; } }

        /// <summary>
        /// Returns the program channel
        /// </summary>
        public string Channel { get { return _program.Channel.Replace('_',' '); } }

        /// <summary>
        /// Returns the channel code, as the channel lists and country look-ups know it
        /// </summary>
        public string ChannelCode { get { return _program.Channel; } }

        /// <summary>
        /// Returns the program provider
        /// </summary>
        public string ProgramProvider { get { return _program.ProgramProvider; } }

        /// <summary>
        /// Returns the program name followed by the program episode
        /// </summary>
        public string AccessibleName { get { return ProgramName + " " + ProgramEpisode; } }

        /// <summary>
        /// The user can directly set this type (which will override), or we will work it out by the provider type/channel.
        /// </summary>
        public string ProgramType
        {
            get {
                // Once worked out, the type is cached in _programType and returned from then on.
                // Only the setter, or getFinalProgramDetails through it, replaces it. Filling the
                // cache here raises no change notification.
                if (_programType != "")
                    return _programType;

                else if (_program.ProgramProvider == "BBC")
                {
                    if ((_program.Channel == "bbc_ad") || (_program.Channel == "bbc_signed") || (_program.Channel == "bbc_hd"))
                        _programType = "FLASH";
                }
                // A type carried by the program wins over the provider mapping. Any value set
                // earlier in this getter is replaced here.
                if (_program.ProgramType != "")
                    _programType = _program.ProgramType;
                else
		            switch (_program.ProgramProvider)
		            {
			            case "BBCWMP":
				            _programType = "WMP";
				            break;
                        case "ITV":
                        case "ITV_LIVE":
                            _programType = "FLASH";
				            break;
                        case "PROGRAMS":
                            _programType = "PROGRAMS";
                            break;
			            // Unknown providers, including an empty one, fall through to FLASH.
			            default:
				            _programType = "FLASH"; //Defaults to FLASH because most programs don't need a type set
				            break;
		            }
                return _programType;
            }
            // isDownloadable is derived from ProgramType, so both notifications are raised.
            // Assigning "" clears the cache, and the next read derives the type again.
            set {
                _programType = value;
                FirePropertyChanged("ProgramType");
                FirePropertyChanged("isDownloadable");
        }
    }

        /// <summary>
        /// True if this program is a type that can be downloaded
        /// </summary>
        public bool isDownloadable { get { return (ProgramType.Equals("WMV")); } }

        /// <summary>
        /// True if this program has a download available. Only does this for the BBC
        /// </summary>
        public bool downloadExists
        {
            get {
                // Only BBC programmes are checked. Reading this property stores the found file in
                // downloadedFileLink, which playDownload plays, so it has to be read before
                // playDownload.
                if (_program.ProgramProvider != "BBC")
                    return false;
                downloadedFileLink = downloads.downloadExists();
                return (downloadedFileLink != "");
            }
        }

        /// <summary>
        /// Asynchronous method to download program
        /// </summary>
        public void downloadProgram()
        {
            System.ComponentModel.AsyncCompletedEventHandler theCompleteHandler = new System.ComponentModel.AsyncCompletedEventHandler(this.Completed);
            System.Net.DownloadProgressChangedEventHandler theProgressHandler = new System.Net.DownloadProgressChangedEventHandler(this.ProgressChanged);
            downloads.downloadVideo(_program.ProgramId,theCompleteHandler,theProgressHandler);
            DownloadInProgress = true;
        }

        /// <summary>
        /// Gets the text telling user that downloading is in progress
        /// </summary>
        public string downloadingMessage { get { return Prompts.downloading + " " + downloadPercentComplete + "%"; } }

        /// <summary>
        /// Called when the download progress is being tracked
        /// </summary>
        private void ProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Stall check: if downloads.downloadStarted is more than a minute ago and progress is
            // still 0%, the download is reported as completed and failed. Example: started 10:00:00,
            // an event at 10:01:05 at 0% trips it. It only runs when a progress event arrives, and
            // this code does not cancel the transfer.
            downloadPercentComplete = e.ProgressPercentage;

            // here we check if a minute has passed
            if (downloads.downloadStarted.AddMinutes(1).CompareTo(System.DateTime.Now) < 0 && downloadPercentComplete == 0)
            {
                // something has gone wrong..
                // let the user know download has failed
                DownloadCompleted = true;
                DownloadFailed = true;
                DownloadInProgress = false;
            }

            // Raised on every event so the bound percentage text refreshes, e.g. "Downloading
            // 42%".
            FirePropertyChanged("downloadingMessage");
        }

        /// <summary>
        /// Called when the download has completed
        /// </summary>
        private void Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Completion is signalled first in all three outcomes. DownloadInProgress is cleared
            // only at the end, after the outcome flags are set.
            DownloadCompleted = true;

            FileInfo theFileInfo = new FileInfo(downloads.downloadingFile);
            // A cancel is not a failure: the partial file is deleted and downloadStarted is reset
            // to DateTime.MinValue. A transfer that ended in an error is a failure, whatever its
            // size. Length is read only on the paths without either.
            if (e.Cancelled)
            {
                DownloadFailed = false;
                File.Delete(downloads.downloadingFile);
                downloads.downloadStarted = DateTime.MinValue;
            }
            else if (e.Error == null && theFileInfo.Length > 1000)
            {
                // Files over 1000 bytes count as a real download and are registered with downloads.
                // A file of 1000 bytes or less is treated as a failure and deleted.
                DownloadFailed = false;
                downloads.addDownloaded(downloads.downloadingFile,downloads.downloadingFileId);
                FirePropertyChanged("downloadExists");
            }
            else
            {
                DownloadFailed = true;
                File.Delete(downloads.downloadingFile);
            }
            DownloadInProgress = false;
        }

        /// <summary>
        /// Gets the download in progress property (bound to the UI)
        /// </summary>
        public bool DownloadInProgress
        {
            get { return _downloadInProgress; }
            set
            {
                _downloadInProgress = value;
                FirePropertyChanged("DownloadInProgress");
            }
        }

        /// <summary>
        /// Gets the download failed property (bound to the UI)
        /// </summary>
        public bool DownloadFailed
        {
            get { return _downloadFailed; }
            set
            {
                _downloadFailed = value;
                FirePropertyChanged("DownloadFailed");
            }
        }

        /// <summary>
        /// Gets the download complete property (bound to the UI)
        /// </summary>
        public bool DownloadCompleted
        {
            get { return _downloadComplete; }
            set
            {
                _downloadComplete = value;
                FirePropertyChanged("DownloadCompleted");
            }
        }

        /// <summary>
        /// Gets the download percent (bound to the UI)
        /// </summary>
        public int downloadPercent
        {
            get { return downloadPercentComplete; }
        }

        /// <summary>
        /// Cancels the current download
        /// </summary>
        public void cancelDownload()
        {
            // Only the in-progress flag is cleared here. DownloadCompleted and DownloadFailed keep
            // their current values.
            downloads.cancelDownload();
            DownloadInProgress = false;
        }

        /// <summary>
        /// Plays any downloaded program
        /// </summary>
        public void playDownload()
        {
            // Plays downloadedFileLink, which is set only by reading downloadExists. The false
            // argument plays it at once instead of adding it to the queue.
            MediaCenterEnvironment env = AddInHost.Current.MediaCenterEnvironment;
            env.PlayMedia(MediaType.Video, downloadedFileLink, false);
            env.MediaExperience.GoToFullScreen();
        }

        /// <summary>
        /// Gets the border color of this program
        /// </summary>
        public Color BorderColor { get { return _borderColor; } }

        public Color BorderColorSelected { get { return _borderColorSelected; } }
        
        /// <summary>
        /// Fetches the program image
        /// </summary>
        public Image Picture
        {
            get { return _picture; }
        }

        /// <summary>
        /// Fetches the channel image
        /// </summary>
        public Image ChannelPicture
        {
            get
            {
                return _channelPicture;
            }
        }

        /// <summary>
        /// Sets the program to be associated with this Thumbnail
        /// </summary>
        public void SetProgram(TVProgram program, string BBC_UID, Preferences prefs )
        {
            // Channel and programme images load only while _channelPicture is null, so usually on
            // the first call. A provider whose logo fails and has no fallback leaves it null, and
            // the load is tried again on the next call.
            this._program = program;
            if (_program.ProgramProvider.Equals("BBC"))
            {
                downloads.setProgramId(_program.ProgramId);
            }

            if (_channelPicture == null)
            {
                if (_imageRequired) {
		    // Skipped when the thumbnail was created with imageRequired false, so Picture then
		    // stays null.
		    _picture = new Image(_program.ProgramImage);
		}
                try
                {
                    // Only the channel logo is guarded. A failure falls back to a fixed logo for
                    // C4 and leaves the picture null for every other provider.
                    _channelPicture = new Image(_program.ChannelLogoURL);
                }
                catch (Exception)
                {
                    switch (_program.ProgramProvider)
                    {
                        case "C4":
                            _channelPicture = new Image("http://www.channel4.com/media/generic/logos/c4logo_144x134.gif");
                            break;
                        default:
                            break;
                    }
                    
                }
                FirePropertyChanged("ChannelPicture");
                FirePropertyChanged("Picture");
            }

            //If the user has watched this show, then change the border color
            if (_theFavorites.wasWatched(_program.ProgramName, _program.ProgramId))
            {
                // Watched programmes get a yellow border pair. This method only ever switches to
                // it, never back.
                _borderColor = new Color(255, 255, 0x33);
                _borderColorSelected = new Color(255, 255, 0x99);
                FirePropertyChanged("BorderColor");
		        FirePropertyChanged("BorderColorSelected");
            }

            // Every displayed field is notified after the program is swapped, since these getters
            // read _program directly.
            FirePropertyChanged("ProgramType");
            FirePropertyChanged("ProgramName");
            FirePropertyChanged("ProgramEpisode");
            FirePropertyChanged("ProgramEpisodeQuotes");
            FirePropertyChanged("ProgramSummary");
            FirePropertyChanged("ProgramDate");
            FirePropertyChanged("Channel");
            
        }

        public void getFinalProgramDetails()
        {
            // This overload passes downloads to getPlayLink, while play and addToPlaylist use the one
            // without it. Assigning _program.ProgramType replaces the cached type, and an empty
            // value makes the getter derive it again.
            this.ProgramLink = _program.getPlayLink(downloads,_prefs);
            this.ProgramType = _program.ProgramType; //Gets it loaded, so it doesn't have to load the first time user clicks Play button
        }

        /// <summary>
        /// Plays the associated program (Prefs need to be passed in so you know what
        /// sort of player to use)
        /// </summary>
        public void play(TunerFreeAddInPageSession session, EnormoList e1)
        {

            /* Get the Play Link (if not done so already) */

                if (this._programLink.Equals(""))
                {
                    // The link is fetched only when empty, so a link set earlier is reused.
                    this.ProgramLink = _program.getPlayLink(_prefs);
                    this.ProgramType = _program.ProgramType; //Gets it loaded, so it doesn't have to load the first time user clicks Play button
                }

                // If the fetch above returned empty, reading ProgramLink here goes through the
                // getter and fetches again.
                _prefs.LogToFile("opening " + ProgramLink);

                // PROGRAMS entries are not played. They open the Episodes page, passing the link
                // as the channel code, the name, and the list.
                if (this.ProgramProvider.Equals("PROGRAMS")) {
                        _prefs.setWatchingProgram("", "");
                        IDictionary<string, object>  eList = new Dictionary<string, object>();
                        eList.Add("EnormoList", e1);
                        eList.Add("Channel", ProgramLink);
                        eList.Add("ChannelName", ProgramName);
                        session.GoToPage("@resx://TunerFreeMCE/TunerFreeMCE.Resources/Episodes",eList);
                        return; //Go no further
                    
                }

                /* If we are an Adobe Flash program, then start the player */

                if (ProgramType == "FLASH")
                {
                    _prefs.setWatchingProgram(_program.ProgramProvider, "PLAY_FLASH");
                    // Clearing the playlist and pausing current playback are best-effort. Any
                    // failure is ignored so the page still opens.
                    try
                    {
                        e1._playlist.Clear();
                        Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.PlayRate = 0.0f;
                    }
                    catch (Exception)
                    {
                    }
                    // The link is opened as an extensibility page URL, not handed to PlayMedia.
                    Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.NavigateToPage(Microsoft.MediaCenter.PageId.ExtensibilityUrl, ProgramLink);


                    return; //Go no further
                }


                /* If we are a Windows Media Program, then load the Windows Media Player */

                if (ProgramType == "WMV")
                {
                    _prefs.setWatchingProgram(_program.ProgramProvider, "PLAY_WMV");
                    e1._playlist.Clear();
                    MediaCenterEnvironment env = Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment;
                    env.PlayMedia(MediaType.Video, ProgramLink, false);
                    env.MediaExperience.GoToFullScreen();
                    return; //Go no further
                }

                //WMP GenericContentProvider video play
                if (ProgramType == "WMP")
                {
                    // WMP entries are recorded as PLAY_WMV, played as audio media, and are not put
                    // into full screen.
                    _prefs.setWatchingProgram(_program.ProgramProvider, "PLAY_WMV");
                    e1._playlist.Clear();
                    MediaCenterEnvironment env = Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment;
                    env.PlayMedia(MediaType.Audio, ProgramLink, false);
                }

                else
                {
                    // Any other type only clears the watching state; nothing is played.
                    _prefs.setWatchingProgram("","");
                }
        }

        public void addToPlaylist(TunerFreeAddInPageSession session, EnormoList e1)
        {
            if (this._programLink.Equals(""))
            {
                this.ProgramLink = _program.getPlayLink(_prefs);
                this.ProgramType = _program.ProgramType; //Gets it loaded, so it doesn't have to load the first time user clicks Play button
            }

            _prefs.LogToFile("adding to playlist " + ProgramLink);

            if (ProgramType == "WMV")
            {
                _prefs.setWatchingProgram(_program.ProgramProvider, "PLAY_WMV");
                // The item is always queued. Playback of the playlist starts only when it is not
                // already active, so a running playlist is not restarted.
                e1._playlist.AddItem(ProgramLink);
                if (!e1._playlist.IsActive)
                {
                    MediaCenterEnvironment env = Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment;
                    env.PlayMedia(MediaType.Playlist, e1._playlist, false);
                }
                MediaCenterEnvironment env1 = Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment;
                env1.MediaExperience.GoToFullScreen();
                return; //Go no further
            }

            //WMP GenericContentProvider video play
            if (ProgramType == "WMP")
            {
                // Same as WMV but without full screen. Types other than WMV and WMP are logged and
                // otherwise ignored.
                _prefs.setWatchingProgram(_program.ProgramProvider, "PLAY_WMV");
                e1._playlist.AddItem(ProgramLink);
                if (!e1._playlist.IsActive)
                {
                    MediaCenterEnvironment env = Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment;
                    env.PlayMedia(MediaType.Playlist, e1._playlist, false);
                }
            }
        }


        /// <summary>
        /// Disposes of thumbnail resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only references are dropped; the images are not disposed here.
            base.Dispose(disposing);
            if (disposing)
            {
                if (_program != null)
                {
                    _program = null;
                }
                if (_picture != null)
                {
                    _picture = null;
                }
                if (_channelPicture != null)
                {
                    _channelPicture = null;
                }
            }
        }

    }
}
