/*
 * Keeps a record of downloaded programmes and runs one programme download at a time. The record is
 * a list of DownloadedProgram entries (name, id, time). It is stored as XML under the common
 * application data folder, loaded on first use, pruned of entries older than one month, and
 * rewritten after each addition. For the current programme id, a chain of cached lookups reads the
 * playlist page for a second id and an HD marker, then that id's download or streaming metadata,
 * and finally a download link taken from the metadata. downloadVideo starts an asynchronous
 * WebClient transfer, and Completed records the file only when the transfer looks valid.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace TunerFreeMCECore
{
  /// <summary>
  /// Callers poll the public fields downloadComplete, downloadPercentComplete and downloadSucceeded
  /// to follow a transfer started by downloadVideo.
  /// </summary>
  public class BBCDownloads : IDisposable
  {
    public string BBC_UID;
    public List<DownloadedProgram> downloadedPrograms;
    private Preferences _prefs;
    /// <summary>
    /// Stays -1 until the first download begins, and downloadVideo resets it to 0 at each start.
    /// </summary>
    public int downloadPercentComplete = -1;
    /// <summary>
    /// Starts true so the first downloadVideo call does not wait for an earlier transfer.
    /// </summary>
    public bool downloadComplete = true;
    public bool downloadedIsLoaded;
    public string downloadingFile = "";
    public string downloadingFileId = "";
    public bool downloadSucceeded;
    private string downloadedFile;
    /// <summary>
    /// Each cached lookup uses "" to mean not yet found, so a lookup that finds nothing is tried
    /// again on the next call.
    /// </summary>
    private string _downloadLink = "";
    private string _downloadExists = "";
    private string _pid="";
    private string _otherPid="";
    private string _streamingMetadata="";
    private string _downloadMetadata="";
    /// <summary>
    /// Holds only "TRUE" or "".
    /// </summary>
    private string _isHD="";
    private WebClient webClient;
    public DateTime downloadStarted;
		private string userAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)";

    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

    public BBCDownloads()
    {
      downloadedFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\downloadedPrograms.dat";
      _prefs = new Preferences();
      initialize();
    }


    /// <summary>
    /// With init false, downloadedPrograms stays null until loadDownloaded runs; addDownloaded and
    /// downloadExists load it on demand because downloadedIsLoaded starts false.
    /// </summary>
    public BBCDownloads(Preferences prefs, bool init)
    {
      _prefs = prefs;
      downloadedFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\downloadedPrograms.dat";
      if (init)
        initialize();
    }


    public void initialize()
    {
      downloadedIsLoaded = false;
      loadDownloaded();
    }


    public void loadDownloaded()
    {
      try
      {
        if (File.Exists(downloadedFile))
        {
          using (Stream stream = File.Open(downloadedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
          {
            XmlSerializer serializer = new XmlSerializer(typeof(List<DownloadedProgram>));
            downloadedPrograms = (List<DownloadedProgram>)serializer.Deserialize(stream);
            stream.Close();
          }

          // Entries whose download time is at or before the same moment one calendar month ago are
          // dropped. The file is rewritten only if at least one entry was removed.
          int size = downloadedPrograms.Count;
          DateTime deleteDate = DateTime.Now.AddMonths(-1);
          downloadedPrograms.RemoveAll(d1 => d1.dd.CompareTo(deleteDate) <= 0);

          int newSize = downloadedPrograms.Count;
          if (newSize < size)
            saveDownloaded();
        }
        else
          downloadedPrograms = new List<DownloadedProgram>();
      }
      catch (Exception)
      {
        // An unreadable or corrupt record file is treated as an empty history, and kept aside,
        // since the next save writes over it.
        try { File.Copy(downloadedFile, downloadedFile + ".bad", true); } catch (IOException) { }
        downloadedPrograms = new List<DownloadedProgram>();
      }
      // Set even after a failed read, so later calls keep the empty list and do not read the file
      // again.
      downloadedIsLoaded = true;
    }


    /// <summary>
    /// FileMode.Create empties an existing file before writing. A newly created file also grants
    /// the local Users group full control. Any other error while setting access closes the stream
    /// and is rethrown.
    /// </summary>
    public void saveDownloaded()
    {
      Stream stream;
      if (File.Exists(downloadedFile))
      {
        stream = File.Open(downloadedFile, FileMode.Create, FileAccess.Write, FileShare.Read);
      }
      else
      {
        stream = File.Create(downloadedFile);
        try
        {
            FileSecurity fSecurity = File.GetAccessControl(downloadedFile);
            fSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(downloadedFile, fSecurity);
        }
        catch (PlatformNotSupportedException) { } // no Users group to grant to here
        catch (Exception) { stream.Close(); throw; }
      }
      XmlSerializer serializer = new XmlSerializer(typeof(List<DownloadedProgram>));
      // The using block closes the stream even if serialization throws.
      using (stream)
        serializer.Serialize(stream, downloadedPrograms);
    }


    /// <summary>
    /// Duplicates are not checked, so the same id can be recorded twice; downloadExists returns the
    /// first match.
    /// </summary>
    public void addDownloaded(string programName, string programId)
    {
      if (!downloadedIsLoaded)
        loadDownloaded();

      DownloadedProgram d = new DownloadedProgram(programName, programId);
      downloadedPrograms.Add(d);
      saveDownloaded();
    }
    
    
    /// <summary>
    /// Changing the id clears every cached lookup, because all of them derive from the id. Passing
    /// the same id keeps them.
    /// </summary>
    public void setProgramId(string programId)
    {
    	if (programId != _pid)
    	{
    		_pid = programId;
    		_downloadExists     = "";
    		_otherPid           = "";
    		_isHD               = "";
    		_streamingMetadata  = "";
    		_downloadLink       = "";
  			_downloadMetadata   = "";
    	}
    }


		public  string   downloadExists(string programId)
		{
			setProgramId(programId);
			return downloadExists();
		}
		
		
    /// <summary>
    /// Returns the stored name of the first record with the current id, which Completed sets to the
    /// local file path. Returns "" when there is no record.
    /// </summary>
    public string downloadExists()
    {
    	if (_downloadExists != "")
    		return _downloadExists;
    	
      if (!downloadedIsLoaded)
        loadDownloaded();
      DownloadedProgram d = downloadedPrograms.Find(p1 => p1.pi == _pid);
      if (d != null)
        _downloadExists = d.pn;
      
      return _downloadExists;
    }


    public string downloadVideo(string programId)
    {
      AsyncCompletedEventHandler completedHandler = new AsyncCompletedEventHandler(Completed);
      DownloadProgressChangedEventHandler downloadHandler = new DownloadProgressChangedEventHandler(ProgressChanged);
      return (downloadVideo(programId, completedHandler, downloadHandler));
    }


    /// <summary>
    /// Before starting, waits in one-second steps while an earlier transfer is unfinished. It gives
    /// up five minutes after that transfer's start, or after one minute if progress is still 0%.
    /// For example, a transfer stuck at 0% since 70 seconds ago ends the wait on the next check.
    /// </summary>
    public string downloadVideo(string programId, AsyncCompletedEventHandler completedHandler, DownloadProgressChangedEventHandler downloadHandler)
    {
      downloadSucceeded = false;
      DateTime timeOut  = downloadStarted.AddMinutes(5);
      DateTime noDownload = downloadStarted.AddMinutes(1);
      while ((!downloadComplete))
      {
        System.Threading.Thread.Sleep(1000);
        if ((timeOut.CompareTo(DateTime.Now) < 0) || ((noDownload.CompareTo(DateTime.Now) < 0) && (downloadPercentComplete == 0)))
          break;
      }
      downloadPercentComplete = 0;
      downloadComplete = false;
      // A previous download still running is cancelled, and its handlers are taken off first,
      // so that it can no longer record or delete the file of the one that starts here.
      if (webClient != null)
      {
        webClient.DownloadFileCompleted -= completedHandler;
        webClient.DownloadProgressChanged -= downloadHandler;
        webClient.CancelAsync();
      }

      IntPtr pathPtr;
      string moviesDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
      // The shell's folder for this GUID replaces the Personal folder when the call succeeds. The
      // returned string is copied and then its memory is freed.
      Guid gid = new Guid("2400183A-6185-49FB-A2D8-4A392A602BA3");
      if (SHGetKnownFolderPath(gid, 0, IntPtr.Zero, out pathPtr) == 0)
      {
        moviesDir = Marshal.PtrToStringUni(pathPtr);
        Marshal.FreeCoTaskMem(pathPtr);
      }
      webClient = new WebClient();
      webClient.DownloadFileCompleted += completedHandler;
      webClient.DownloadProgressChanged += downloadHandler;
      string downloadLink = getDownloadLink(programId);
      // For example, a link ending "/shows/ep_1.wmv" gives the file name "ep_1.wmv" in that
      // folder. A link with no '/' is used whole, because LastIndexOf returns -1 and start becomes
      // 0.
      int start = downloadLink.LastIndexOf('/') + 1;
      int end = downloadLink.Length;
      // The local file name is the last path segment of the download URL. An empty link makes new
      // Uri throw, and then no download is left waiting to complete.
      downloadingFile = moviesDir +"\\"+ downloadLink.Substring(start, end - start);
      downloadingFileId = programId;
      downloadStarted = DateTime.Now;
      try
      {
        webClient.DownloadFileAsync(new Uri(downloadLink), downloadingFile);
      }
      catch (UriFormatException)
      {
        downloadComplete = true;
        webClient.Dispose();
        throw;
      }
      return (downloadingFile);
    }


    /// <summary>
    /// A transfer still at 0% more than a minute after it started is marked complete and failed.
    /// This lets a waiting downloadVideo go ahead, but the WebClient is not cancelled.
    /// </summary>
    private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
      downloadPercentComplete = e.ProgressPercentage;
      if ((downloadStarted.AddMinutes(1).CompareTo(DateTime.Now) < 0) && (downloadPercentComplete == 0))
      {
        downloadComplete = true;
        downloadSucceeded = false;
      }
    }


    private void Completed(object sender, AsyncCompletedEventArgs e)
    {
      downloadComplete = true;

      // Verify download succeeded by making sure file size > 1000 bytes
      FileInfo f = new FileInfo(downloadingFile);
      // A cancelled or failed transfer, or a file of 1000 bytes or less (an error page), is deleted
      // and not recorded.
      if (!e.Cancelled && e.Error == null && f.Exists && f.Length > 1000)
      {
        addDownloaded(downloadingFile, downloadingFileId);
        downloadSucceeded = true;
      }
      else
      {
        downloadSucceeded = false;
        File.Delete(downloadingFile);
      }
      // Each WebClient is disposed after its completion callback; downloadVideo creates a new one
      // for every transfer.
      webClient.Dispose();
    }

    public void cancelDownload()
    {
      webClient.CancelAsync();
      webClient.Dispose();
    }


    public string getDownloadLinkOld(string programId)
    {
      setProgramId(programId);
      return getDownloadLinkOld();
    }
    /// <summary>
    /// Builds a link from the episode page instead of metadata. The title loses "BBC iPlayer" and
    /// its last ':' becomes '_', then everything except letters, digits and '_' is stripped. The
    /// text after the first comma following "Broadcast on" is split on spaces. Tokens 0, 2, 3 and 4
    /// are kept, with the ordinal ending (st, nd, rd, th) trimmed from token 2. The result is
    /// parsed as "h:mmtt d MMMM yyyy" and formatted as yyyyMMddHHmm in the file name.
    /// </summary>
    public string getDownloadLinkOld()
    {
      if (_downloadLink != "")
        return _downloadLink;

      string pageHTML = _prefs.getWebPage("http://www.bbc.co.uk/iplayer/episode/" + _pid, 30000);
      string search = "<title>";
      int start = pageHTML.IndexOf(search);
      start += search.Length;
      int end = pageHTML.IndexOf("<", start);
      string programName = pageHTML.Substring(start, end - start);
      programName = programName.Replace("BBC iPlayer", "");
      search = ":";
      start = programName.LastIndexOf(":");
      programName = programName.Substring(0, start) + "_" + programName.Substring(start + 1);
      programName = Regex.Replace(programName, "[^a-zA-Z0-9_]", "");
      search = "Broadcast on";
      start = pageHTML.IndexOf(search);
      search = ",";
      start = pageHTML.IndexOf(search, start) + 1;
      search = "<";
      end = pageHTML.IndexOf("<", start);
      string broadcastTime = pageHTML.Substring(start, end - start).Trim();
      string[] timeArr = broadcastTime.Split(' ');
      char[] charsToTrim = {'s','t','n','d','r','t','h'};
      broadcastTime = timeArr[0] + " " + timeArr[2].TrimEnd(charsToTrim) + " " + timeArr[3] + " " + timeArr[4];
      DateTime broadcastDate = DateTime.ParseExact(broadcastTime, "h:mmtt d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
      string sDate = broadcastDate.ToString("yyyyMMddHHmm");
      _downloadLink = "http://directdl.iplayer.bbc.co.uk/windowsmedia/" + programName + "_" + sDate + ".wmv";
      return (_downloadLink);
    }
    
    public string getOtherPID(string programId)
    {
      setProgramId(programId);
      return getOtherPID();
    }
    
    /// <summary>
    /// Reads the playlist page once per id and clears the metadata and HD caches, which all depend
    /// on the second id. The first programme item is used only when found past index 0. Its
    /// identifier attribute becomes _otherPid, and the item text containing "bbc_hd" sets the HD
    /// flag.
    /// </summary>
    public string getOtherPID()
    {
      if (_otherPid != "")
        return _otherPid;

			_streamingMetadata = "";
			_downloadMetadata = "";
    	_isHD = "";
    	_otherPid = "";
    	
      string pageHTML = _prefs.getWebPage("http://www.bbc.co.uk/iplayer/playlist/" + _pid, 30000);
      string search = "<item kind=\"programme\"";
      int start = pageHTML.IndexOf(search);
      if(start > 0)
      {
      	search = "identifier=\"";
      	start = pageHTML.IndexOf(search, start) + search.Length;
      	int end = pageHTML.IndexOf("\"", start);
      	_otherPid = pageHTML.Substring(start, end - start);
      	end = pageHTML.IndexOf("</item>", start);
    		string itemHTML = pageHTML.Substring(start, end - start);
    		if (itemHTML.Contains("bbc_hd"))
    			_isHD = "TRUE";
      }

      return (_otherPid);
    }

    public bool isHD(string programId)
    {
    	setProgramId(programId);
    	return isHD();
    }
    
    /// <summary>
    /// Checks the playlist item first. Only if that gave no HD marker does it fetch the streaming
    /// metadata and look for the HD h264 stream name.
    /// </summary>
    public bool isHD()
    {
    	if (_isHD != "")
    		return _isHD.Equals("TRUE");
    	
    	getOtherPID();
    	if(_isHD.Equals(""))
    	{
      	getStreamingMetadata();
    		if (_streamingMetadata.Contains("iplayer_streaming_h264_flv_hd"))
    			_isHD = "TRUE";
    	}

    	return _isHD.Equals("TRUE");
    }

    public string getDownloadMetadata(string programId)
    {
      setProgramId(programId);
      return getDownloadMetadata();
    }
    /// <summary>
    /// Fetched only once a second id is known; otherwise "" is returned.
    /// </summary>
    public string getDownloadMetadata()
    {
      if (_downloadMetadata != "")
        return _downloadMetadata;

      getOtherPID();
      if(_otherPid.Length > 0)
      {
	      _downloadMetadata = _prefs.getWebPage("http://www.bbc.co.uk/mediaselector/4/js/download/" + _otherPid, 30000);
      }
      return (_downloadMetadata);
    }
    
    
    public string getStreamingMetadata(string programId)
    {
      setProgramId(programId);
      return getStreamingMetadata();
    }
    public string getStreamingMetadata()
    {
      if (_streamingMetadata != "")
        return _streamingMetadata;

      getOtherPID();
      if(_otherPid.Length > 0)
      {
	      _streamingMetadata = _prefs.getWebPage("http://www.bbc.co.uk/iplayer/mediaselector/4/js/stream/" + _otherPid, 30000);
      }
      return (_streamingMetadata);
    }
    
    
    public string getDownloadLink(string programId)
    {
      setProgramId(programId);
      return getDownloadLink();
    }
    public string getDownloadLink()
    {
      if (_downloadLink != "")
        return _downloadLink;

      getDownloadMetadata();
      if(_downloadMetadata.Length > 0)
      {
	      string search;
	      int start;
	      search = "iplayer_broadband_download";
	      start = _downloadMetadata.IndexOf(search);
	      if(start <= 0)
	      {
		      search = "pc_download_wmv";
		      start = _downloadMetadata.IndexOf(search);
	      }
	      if(start <= 0)
	      {
		      search = "iplayer_mobile_wmv";
		      start = _downloadMetadata.IndexOf(search);
	      }
	      if(start > 0)
	      {
	      	search = "href";
	      	start = _downloadMetadata.Substring(0,start).LastIndexOf(search);
	      	search = "http";
	      	start = _downloadMetadata.IndexOf(search,start);
	      	int end = _downloadMetadata.IndexOf("\"", start);
	      	_downloadLink = _downloadMetadata.Substring(start, end - start);
	      }
      }
      return (_downloadLink);
    }


    public void Dispose()
    {
      if (webClient != null)
        webClient.Dispose();
      if (downloadedPrograms != null)
        downloadedPrograms.Clear();
    }
  }


  //================================================================================
  //                        DownloadedProgram
  //================================================================================
  [Serializable]
  public class DownloadedProgram
  {
    private string _programName;
    private string _programId;
    private DateTime _dateDownloaded;

    /// <summary>
    /// XmlSerializer needs this public parameterless constructor when reading the record file. It
    /// then sets the three properties from the XML.
    /// </summary>
    public DownloadedProgram()
    {
      _programName = "";
      _programId = "";
      _dateDownloaded = DateTime.Now;
    }


    public DownloadedProgram(string programName, string programId)
    {
      _programName = programName;
      _programId = programId;
      _dateDownloaded = DateTime.Now;
    }


    public DownloadedProgram(string programName, string programId, DateTime dateWatched)
    {
      _programName = programName;
      _programId = programId;
      _dateDownloaded = dateWatched;
    }


    /// <summary>
    /// XmlSerializer uses the property names pn, pi and dd as the element names in the record file,
    /// so renaming them changes the file format.
    /// </summary>
    public string pn
    {
      get { return _programName; }
      set { _programName = value; }
    }


    public string pi
    {
      get { return _programId; }
      set { _programId = value; }
    }


    public DateTime dd
    {
      get { return _dateDownloaded; }
      set { _dateDownloaded = value; }
    }
  }
}
