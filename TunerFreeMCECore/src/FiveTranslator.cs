/*
 * Collects on-demand episodes from a broadcaster's website and merges them into a shared
 * TVProgramList. getProgramList reads the shows index page for show links. It parses each show's
 * previous-episodes page either inline or on thread pool workers, and waits for the workers by
 * counting threadsFinished. parsePage turns each episode block into a TVProgram added to
 * thePrograms under its lock. loadDatabase then removes the list's existing Five entries only when
 * enough new ones were found, adds the new ones, and fills the added, removed and total counters.
 * The processed and pageCount counters are increased while loading runs, so progress can be read
 * from them.
 */
using System;
using System.Collections.Generic;


namespace TunerFreeMCECore
{
//================================================================================
//						FiveTranslator
//================================================================================

  public class FiveTranslator : IDisposable
  {
    /// <summary>
    /// Shared by all parsePage workers; parsePage reads and adds to it only inside lock
    /// (thePrograms).
    /// </summary>
    public  List<TVProgram> thePrograms;
    private List<string  > theLinks;
    /// <summary>
    /// Increased once per parsePage call, in its finally block, so failed pages count too.
    /// getProgramList waits until it reaches the number of links.
    /// </summary>
    private int threadsFinished;
    public bool isLoaded;
    public int added;
    public int removed;
    public int total;
    public int processed;
    public int pageCount;
    private Preferences _prefs;

    /// <summary>
    /// Leaves _prefs null. setPrefs must be called before loading, because page fetches and string
    /// cleaning go through _prefs.
    /// </summary>
    public FiveTranslator()
    {
      thePrograms = new List<TVProgram>();
      isLoaded    = false;
    }

    public FiveTranslator(Preferences prefs)
    {
      _prefs      = prefs;
      thePrograms = new List<TVProgram>();
      isLoaded    = false;
    }


    public void setPrefs(Preferences prefs)
    {
    	_prefs  = prefs;
    }


    /// <summary>
    /// Errors while collecting are logged, and the merge still runs with whatever was collected.
    /// </summary>
    public TVProgramList loadDatabase(TVProgramList listIn, string multiThread)
    {
      pageCount = 0;
      processed = 0;
      try
      {
        getProgramList(multiThread);
      }
      catch (Exception ex)
      {
      	_prefs.LogToFile(ex.ToString());
      }
      // Starts at 1 so the percentage below never divides by zero; it ends as the existing Five
      // count plus one.
      int startPrograms = 1;
      try
      {
	      listIn.thePrograms.ForEach(p1 =>
	      {
	        if (p1.ProgramProvider.StartsWith("Five"))
	          startPrograms++;
	      });
	      
	      // Get rid of old XHTML programs
	      listIn.thePrograms.RemoveAll(p1 => p1.ProgramId.Contains("XHTML"));
      }
      catch(Exception) {}
      
      // Test we got a reasonable number of new programs
      try
      {
	      // Old Five entries are removed only if the new count is over 30% of that figure, using
	      // integer division. With 50 existing entries (startPrograms 51), 16 new gives 1600/51 =
	      // 31 and replaces them, while 15 new gives 1500/51 = 29 and keeps them. The new
	      // programmes are added in either case.
	      if ((thePrograms.Count * 100 / startPrograms) > 30)
	      {
	      	removed = listIn.thePrograms.RemoveAll(p1 => p1.ProgramProvider.StartsWith("Five"));
	      }
      }
      catch(Exception) {}

      added = 0;
      foreach (TVProgram p in thePrograms)
      {
        listIn.Add(p);
        added++;
      }
      
      try
      {
	      // Counts Five entries after the merge, whether or not the old ones were removed.
	      total = 0;
	      listIn.thePrograms.ForEach(p1 =>
	      {
	        if (p1.ProgramProvider.StartsWith("Five"))
	          total++;
	      });
      }
      catch(Exception) {}
      
      isLoaded = true;
      return listIn;
    }


    public void getProgramList(string multiThread)
    {
      // Caps the process-wide thread pool at four worker and four completion-port threads, which
      // also affects other pool users.
      System.Threading.ThreadPool.SetMaxThreads(4,4);
      
      string result1 = getWebPage("http://www.five.tv/shows?availability=on-demand");
      string startDiv = " <ul class=\"resource_list";
      int startIndex  = result1.IndexOf(startDiv);
      theLinks        = new List<string>();
      string episodeLink;
      int endIndex    = result1.IndexOf("<div id=\"left\">", startIndex);
      // Keeps only the text between the resource list opening and the left div.
      string result2  = result1.Substring(startIndex+startDiv.Length+1,endIndex-startIndex-startDiv.Length-1);
      int linkStart = 0;
      int linkEnd   = 0;
      // Each "<li" is turned into a '¬' separator. In a piece containing "<a href=", the link
      // starts one character past it, skipping the opening quote, and ends at the next quote.
      string[] lines  = result2.Replace("<li","¬").Split('¬');
      foreach(string line in lines)
      {
        startDiv = "<a href=";
        if (line.Contains(startDiv))
        {
          linkStart   = line.IndexOf(startDiv) + startDiv.Length +1;
          linkEnd     = line.IndexOf("\"",linkStart);
          episodeLink = line.Substring(linkStart,linkEnd-linkStart);
          theLinks.Add(episodeLink);
        }
      }
	  	int i = 0;
      threadsFinished = 0;
	  	bool isLast = false;
      foreach(string link in theLinks)
      {
      	// i is incremented here and again where its PageState is made, so it moves by two per
      	// link. The check is made before the second increment.
      	if (i++ == theLinks.Count)
      		isLast = true;
        // "0" parses pages on this thread. Any other value queues them on the pool, but only "1"
        // waits for the workers to finish before returning.
        if (multiThread == "0")
        {
        	parsePage(new PageState(link, i++, isLast));
        }
        else
        {
	        System.Threading.ThreadPool.QueueUserWorkItem(parsePage,
		        new PageState(link, i++, isLast));
        }
      }
      while((threadsFinished < theLinks.Count) && multiThread == "1")
	      System.Threading.Thread.Sleep(1000);
	  }

    /// <summary>
    /// Builds the show name from the link's third '/'-separated segment. For example,
    /// "/shows/the-big-show" splits to "", "shows", "the-big-show" and becomes "The Big Show".
    /// </summary>
    public void parsePage(object state)
    {
    	try
    	{
	      PageState pageState = (PageState) state;
	      string link = pageState._link;
	      
	      string result1  = getWebPage("http://demand.five.tv/"+link+"/episodes/previous_episodes");
	      string startDiv = "<title>";
	      string programName = "";
        string  dfltImage = "http://www.five.tv/images/footer/demand_five.png";
	      programName = new System.Globalization.CultureInfo("en").TextInfo.ToTitleCase((link.Split('/')[2]).Replace('-',' '));
	      // Splits the page at each text div; only blocks containing "metadata" are treated as
	      // episodes.
	      string[] lines  = result1.Replace("<div class=\"text\">","¬").Split('¬');
        string episodeNum = "";
	      foreach(string line in lines)
	      {
	        startDiv = "metadata";
	        if (line.Contains(startDiv))
	        {
	          System.Threading.Interlocked.Increment(ref processed);
	          startDiv = "href=\"";
	          int startIndex = line.IndexOf(startDiv);
	          // A missing marker ends the loop over the whole page, not just the current block.
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length;
	          startDiv = "\"";
	          int endIndex = line.IndexOf(startDiv, startIndex);
	          if (endIndex < 0)
	            break;
	          string programId = line.Substring(startIndex,  endIndex-startIndex);
	          // Skips episode ids already collected, which can appear on more than one show page.
	          // Pages may be parsed on several pool threads, so the list is used under its lock.
	          lock (thePrograms)
	            if (thePrograms.Exists(p1 => p1.ProgramId.Equals(programId)))
	              continue;
	            
	          startDiv = ">";
	          startIndex = line.IndexOf(startDiv, endIndex);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length;
	          startDiv = "<";
	          endIndex = line.IndexOf(startDiv, startIndex);
	          if (endIndex < 0)
	            break;
	          string episodeName = _prefs.cleanString(line.Substring(startIndex, endIndex-startIndex));
            if (episodeNum != "")
              episodeName = "Series " + episodeNum + ": " + episodeName;
	          string providerName = "FiveFlash";
	            
	          startDiv = "description";
	          startIndex = line.IndexOf(startDiv, endIndex);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length+1;
	          startDiv = ">";
	          startIndex = line.IndexOf(startDiv, startIndex);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length;
	          startDiv = "<";
	          endIndex = line.IndexOf(startDiv, startIndex);
	          if (endIndex < 0)
	            break;
	      		string plotSummary = line.Substring(startIndex, endIndex-startIndex);
	            
	          startDiv = "img";
	          startIndex = line.IndexOf(startDiv, endIndex);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length+1;
	          startDiv = "src=\"";
	          startIndex = line.IndexOf(startDiv, startIndex);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length;
	          startDiv = "\"";
	          endIndex = line.IndexOf(startDiv, startIndex);
	          if (endIndex < 0)
	            break;
	      		string programImage = line.Substring(startIndex, endIndex-startIndex);
	            
	          // The date is searched from the start of the block rather than after the image.
	          startDiv = "date";
	          startIndex = line.IndexOf(startDiv);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length+1;
	          startDiv = ">";
	          startIndex = line.IndexOf(startDiv, startIndex);
	          if (startIndex < 0)
	            break;
	          startIndex += startDiv.Length;
	          startDiv = "<";
	          endIndex = line.IndexOf(startDiv, startIndex);
	          if (endIndex < 0)
	            break;
	          string startDate = line.Substring(startIndex, endIndex-startIndex);
	          DateTime showDate;
	          try
	          {
	            // Double spaces are collapsed before parsing as "HH:mm d MMM yyyy".
	            showDate = DateTime.ParseExact(startDate.Replace("  ", " "), "HH:mm d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
	          }
	          catch(Exception) {showDate = DateTime.Now;}	// Date in different format - so just set it
		          
	          TVProgram p = new TVProgram(programName, "http://demand.five.tv/"+programId,
	            episodeName, programImage, plotSummary, providerName, "", showDate, "Five", dfltImage,
	            programId, "FLASH");
	          // Checked again under the lock, because another worker may have added the same id
	          // since the first check.
	          lock (thePrograms)
	            if (!thePrograms.Exists(p1 => p1.ProgramId.Equals(programId)))
	              thePrograms.Add(p);
	        }
	      }
    	} catch(Exception) {}
    	finally
    	{
    	  System.Threading.Interlocked.Increment(ref threadsFinished);
    	}
    }


    /// <summary>
    /// Walks episode blocks that begin at each "episodesOff", stopping after 1000 blocks or at a
    /// block whose section contains "ShowRental". Only blocks whose section contains "play" become
    /// programmes, all dated today. Any missing marker returns at once, keeping what was already
    /// added.
    /// </summary>
    public void parseSubPage(string result2, string programName, string seasonNumber)
    {
      DateTime showDate = DateTime.Now.Date;
      string defaultImage = "http://demand.five.tv/images/footer_five_logo.gif";
      string startDiv = "episodesOff";
      int startIndex  = 0;
      int endIndex    = 0;
      int pageIndex   = result2.IndexOf(startDiv) + startDiv.Length;
      string programImage = "";
      string programId    = "";
      string plotSummary  = "";
      string episodeName  = "";
      string providerName = "";
      string episodeUrl   = "";
      int count = 0;
      while((pageIndex > 0) && (count++ < 1000))
      {
      	processed++;
        startDiv    = "serepirent";
        startIndex  = result2.IndexOf(startDiv,pageIndex) + startDiv.Length + 1;
        startDiv    = "</div>";
        endIndex    = result2.IndexOf(startDiv,startIndex);
        if (result2.Substring(startIndex,endIndex-startIndex).Contains("ShowRental"))
        {
          endIndex = 0;
          break;
        }

        if (result2.Substring(startIndex,endIndex-startIndex).Contains("play"))
        {
	        startDiv    = "itemid";
	        startIndex  = result2.IndexOf(startDiv,pageIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length + 1;
	        startDiv    = "\"";
	        startIndex  = result2.IndexOf(startDiv,startIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length;
	        startDiv    = "\"";
	        endIndex    = result2.IndexOf(startDiv,startIndex);
	        if (endIndex < 0)
	          return;
	        programId   = result2.Substring(startIndex,endIndex-startIndex);

	        startDiv    = "epititle";
	        startIndex  = result2.IndexOf(startDiv,pageIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length + 1;
	        startDiv    = ">";
	        startIndex  = result2.IndexOf(startDiv,startIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length;
	        startDiv    = "<";
	        endIndex    = result2.IndexOf(startDiv,startIndex);
	        if (endIndex < 0)
	          return;
	        episodeName = _prefs.cleanString(result2.Substring(startIndex,endIndex-startIndex));
	        if (seasonNumber != "")
	          episodeName = "Series " + seasonNumber + ": " + episodeName;
          episodeUrl  = "http://demand.five.tv/Episode.aspx?episodeBaseName=" + programId;
	        providerName = "FiveFlash";

	        startDiv    = "moreinfort";
	        startIndex  = result2.IndexOf(startDiv,endIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length + 1;
	        startDiv    = "src=\"";
	        startIndex  = result2.IndexOf(startDiv,startIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length;
	        startDiv    = "\"";
	        endIndex    = result2.IndexOf(startDiv,startIndex);
	        if (endIndex < 0)
	          return;
	        programImage = result2.Substring(startIndex,endIndex-startIndex);
	        // Relative image paths are made absolute on the demand site.
	        if (!programImage.StartsWith("http"))
	          programImage = "http://demand.five.com" + programImage;

	        startDiv    = "findmore";
	        startIndex  = result2.IndexOf(startDiv,endIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length + 1;
	        startDiv    = ">";
	        startIndex  = result2.IndexOf(startDiv,startIndex);
	        if (startIndex < 0)
	          return;
	        startIndex  = startIndex + startDiv.Length;
	        startDiv    = "<";
	        endIndex    = result2.IndexOf(startDiv,startIndex);
	        if (endIndex < 0)
	          return;
	        plotSummary = _prefs.cleanString(result2.Substring(startIndex,endIndex-startIndex));

          TVProgram p = new TVProgram(programName, episodeUrl, episodeName, programImage, plotSummary, providerName, "",
            showDate, "Five", defaultImage, programId, "FLASH");
          thePrograms.Add(p);
        }
        // Stops when no end position is known. Otherwise the next block is searched from the last
        // end position, and -1 there ends the loop.
        if (endIndex <= 0)
        	break;
        startDiv    = "episodesOff";
        pageIndex   = result2.IndexOf(startDiv,endIndex);
      }
    }


    public string getWebPage(string url)
    {
    	// Counted atomically because pool workers fetch pages at the same time.
    	System.Threading.Interlocked.Increment(ref pageCount);
      return(_prefs.getWebPage(url, 30000));
    }


    public void Dispose()
    {
      thePrograms.Clear();
      // After this, a later loadDatabase or parsePage would use a null list.
      thePrograms = null;
    }
  }
}
