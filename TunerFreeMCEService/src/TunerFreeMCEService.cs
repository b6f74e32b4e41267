/*
 * Runs as a Windows service that rebuilds a cached programme list on a timer. A
 * System.Timers.Timer fires OnTick at the interval from Preferences, or hourly when that interval
 * is zero or less. Each tick reloads preferences, so a new interval applies from that tick on. A
 * tick trims the log file, tries a message download, and loads the cached list. It then passes the
 * list through plugins and each enabled translator in turn, writes it back to the cache location
 * and refreshes resolutions. The running lock lets one tick work at a time, and LogToFile appends
 * progress to the log file named in preferences.
 */
using System;
using System.ServiceProcess;
using TunerFreeMCECore;

namespace TunerFreeMCEService
{
	public class TunerFreeMCEService : System.ServiceProcess.ServiceBase
	{
        /// <summary>
        /// Started in OnStart and stopped in OnStop; OnTick resets its Interval on every tick from
        /// freshly loaded preferences.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Shared by OnStart, OnTick and LogToFile; after OnTick reloads it, LogToFile writes to
        /// whichever log file the latest load named.
        /// </summary>
        private Preferences prefs = new Preferences();
        /// <summary>
        /// Held by the run in progress, so a tick that comes during it is skipped.
        /// </summary>
        private readonly object running = new object();
		/// <summary>
		/// AutoLog lets ServiceBase record start and stop in the event log, apart from the file
		/// written by LogToFile.
		/// </summary>
		public TunerFreeMCEService()
		{
			this.ServiceName = "TunerFreeMCEService";
			this.CanStop = true;
			this.CanPauseAndContinue = true;
			this.AutoLog = true;
		}
		
		// The main entry point for the application
		public static void Main()
		{			
			// Blocks while the service runs; the service control manager calls OnStart and OnStop
			// on this instance.
			ServiceBase.Run(new TunerFreeMCEService());
		}

		// Called when the Service is started
		protected override void OnStart(string[] args)
		{
            LogToFile("Starting Cache Service");

            // The value is used as milliseconds, so 1800000 gives a tick every 30 minutes; zero or
            // less falls back to hourly, and the timer still runs.
            if (prefs.getCacheInterval() > 0)
            {
                timer.Interval = prefs.getCacheInterval();
                LogToFile("Caching is on");
            }
            else
            {
                timer.Interval = 3600000; //1 hr
            }
            timer.AutoReset = true;
            // Timers.Timer raises Elapsed on a thread-pool thread, so a tick can come while a slow
            // run is still going; OnTick skips it.
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTick);
            // The first tick comes one full interval after start; OnStart itself does no caching.
            timer.Enabled = true;
		}

		// When the Service stops
		protected override void OnStop()
		{
            LogToFile("Stopping Cache Service");
            // Stops further ticks but does not wait for or cancel a run already in OnTick.
            timer.Enabled = false;
		}

        // Time to do something
        private void OnTick(object source, System.Timers.ElapsedEventArgs e)
        {
            // TryEnter returns false at once when another tick holds the lock, so overlapping
            // ticks are dropped rather than queued; the finally block releases the lock on every
            // path that got it.
            if (!System.Threading.Monitor.TryEnter(running))
                return;
            try
            {
                // Reloaded on each tick so changed preferences take effect without restarting the
                // service.
                prefs.loadPreferences("");
                // An interval of zero or less means caching is switched off (the add-in stores
                // Off as -1); the timer keeps polling hourly so caching can be turned back on
                // without a restart.
                if (prefs.getCacheInterval() <= 0)
                {
                    timer.Interval = 3600000;
                    LogToFile("Caching is off");
                }
                else
                {
                    // Setting Interval on a running timer restarts its count, so the next tick
                    // comes a full interval after this point.
                    timer.Interval = prefs.getCacheInterval();

                    System.IO.FileInfo logFileInfo;
                    // A log over 1,000,000 bytes is deleted before this run logs anything, so the
                    // next LogToFile starts a new file; the check runs only while caching is on.
                    if (prefs.logFile != "" && System.IO.File.Exists(prefs.logFile))
                    {
                        logFileInfo = new System.IO.FileInfo(prefs.logFile);
                        if (logFileInfo.Length > 1000000)
                        {
                            System.IO.File.Delete(prefs.logFile); // delete log file over 1 meg
                        }
                    }

                    // do work
                    LogToFile("Running Cache Service");

                    MOTDList motd;
                    // A failed message download is ignored without logging, so the cache is still
                    // rebuilt.
                    try
                    {
                        motd = new MOTDList();
                        motd.downloadLatestMOTD(prefs);
                    }
                    catch (Exception)
                    {
                    }

                    TVProgramList ListOfPrograms = new TVProgramList(prefs.cacheLocation);
                    // The list is emptied and then loaded through LoadFromFile before any plugin
                    // or translator runs, so they all work on that loaded list.
                    ListOfPrograms.init(""); // empty the list
                    ListOfPrograms.LoadFromFile(prefs);

                    // Each stage has its own try/catch, so a failing source is logged and the next
                    // stage still runs with the list as it stood before the failure.
                    try
                    {
                        LogToFile("Loading Plugins");

                        using (PluginManager plugins = new PluginManager(prefs))
                        {
                            // Each stage returns the list the next one uses; the list passes
                            // through plugins, Hulu, BBC Radio, BBC, ITV, C4, MSN and Five in that
                            // order.
                            ListOfPrograms = plugins.parsePluginContent(ListOfPrograms, false);
                            LogToFile(plugins.ProcessingProgress);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogToFile("Loading Failed with error" + ex.ToString());
                    }

                    // A source runs only when its preference string is exactly "1"; any other
                    // value, empty included, skips it.
                    if (prefs.getHulu == "1")
                    {
                        try
                        {
                            LogToFile("Loading Hulu");
                            using (HuluTranslator Hulu = new HuluTranslator(prefs))
                            {
                                // Hulu and both BBC stages pass "0" as the second argument, while
                                // ITV, C4, MSN and Five pass "1".
                                ListOfPrograms = Hulu.loadDatabase(ListOfPrograms, "0");
                                LogToFile("added " + Hulu.added + ", removed " + Hulu.removed + ", total " + Hulu.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    if (prefs.bbc_radio == "1")
                    {
                        try
                        {
                            LogToFile("Loading BBC Radio");
                            // Radio and TV use separate iPlayerTranslator instances, each disposed
                            // before the next stage starts.
                            using (iPlayerTranslator iPlayerRadio = new iPlayerTranslator(prefs))
                            {
                                ListOfPrograms = iPlayerRadio.loadRadioDatabase(ListOfPrograms, "0");
                                LogToFile("added " + iPlayerRadio.added + ", removed " + iPlayerRadio.removed + ", total " + iPlayerRadio.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    if (prefs.getBBC == "1")
                    {
                        try
                        {
                            LogToFile("Loading BBC");
                            using (iPlayerTranslator iPlayer = new iPlayerTranslator(prefs))
                            {
                                ListOfPrograms = iPlayer.loadDatabase(ListOfPrograms, "0");
                                LogToFile("added " + iPlayer.added + ", removed " + iPlayer.removed + ", total " + iPlayer.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    if (prefs.getITV == "1")
                    {
                        try
                        {
                            LogToFile("Loading ITV");
                            using (ITVTranslator ITV = new ITVTranslator(prefs))
                            {
                                ListOfPrograms = ITV.loadDatabase(ListOfPrograms, "1");
                                LogToFile("added " + ITV.added + ", removed " + ITV.removed + ", total " + ITV.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    if (prefs.getC4 == "1")
                    {
                        try
                        {
                            LogToFile("Loading C4");
                            using (C4Translator C4 = new C4Translator(prefs))
                            {
                                ListOfPrograms = C4.loadDatabase(ListOfPrograms, "1");
                                LogToFile("added " + C4.added + ", removed " + C4.removed + ", total " + C4.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    if (prefs.getMSN == "1")
                    {
                        try
                        {
                            LogToFile("Loading MSN");
                            using (MSNTranslator MSN = new MSNTranslator(prefs))
                            {
                                ListOfPrograms = MSN.loadDatabase(ListOfPrograms, "1");
                                LogToFile("added " + MSN.added + ", removed " + MSN.removed + ", total " + MSN.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    if (prefs.getFive == "1")
                    {
                        try
                        {
                            LogToFile("Loading Five");
                            using (FiveTranslator Five = new FiveTranslator(prefs))
                            {
                                ListOfPrograms = Five.loadDatabase(ListOfPrograms, "1");
                                LogToFile("added " + Five.added + ", removed " + Five.removed + ", total " + Five.total);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogToFile("Loading Failed with error" + ex.ToString());
                        }
                    }

                    LogToFile("Writing to " + prefs.cacheLocation);

                    // Written once, after every enabled stage has finished, then disposed and
                    // dropped before the resolution step.
                    ListOfPrograms.WriteToFile();
                    ListOfPrograms.Dispose();
                    ListOfPrograms = null;

                    try
                    {
                        // Runs after the cache write, so a failure here is logged without losing
                        // the list just written.
                        prefs.getLatestResolutions(true);
                    }
                    catch (Exception ex)
                    {
                        LogToFile("Resolution Failed with error" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-stage handlers, such as the log trim or the
                // cache load, and records them in the log file.
                LogToFile(ex.ToString());
            }
            finally
            {
                System.Threading.Monitor.Exit(running);
            }
        }

        /// <summary>
        /// Appends one line by opening with OpenOrCreate and seeking to the end, so existing text
        /// is kept and a missing file is created; nothing is written when logFile is empty. Each
        /// call opens and closes the file, which lets OnTick delete it between calls.
        /// </summary>
        private void LogToFile(string contents)
        {
            // dump to log file
            if (prefs.logFile != "")
            {
                using (System.IO.FileStream file = new System.IO.FileStream(prefs.logFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
                using (System.IO.StreamWriter logFile = new System.IO.StreamWriter(file))
                {
                    logFile.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                    logFile.WriteLine(contents);
                    logFile.Flush();
                    logFile.Close();
                }
            }
        }
	}
}
