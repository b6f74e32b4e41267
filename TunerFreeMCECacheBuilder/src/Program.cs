/*
 * Rebuilds a cached program list by running a series of content sources one after another and
 * saving the list after each one. Main reads the switches and loads Preferences and the saved
 * TVProgramList. It then reorganises the folders under the installed plugins directory and fetches
 * resolutions and messages. Each source runs on its own worker thread through a load method that
 * passes the shared static myList to the source and stores the list it returns. Main polls the
 * source's isLoaded flag once a second to redraw progress, joins the thread and writes the list
 * out. Service mode repeats the whole pass hourly; otherwise it runs once.
 */
using System;
using System.Timers;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Threading;
using System.Runtime.InteropServices;
using TunerFreeMCECore;

namespace TunerFreeMCECacheBuilder
{
    /// <summary>
    /// All state is static so the worker-thread entry points below reach the same preferences, list
    /// and source objects that Main polls, disposes and, in service mode, replaces.
    /// </summary>
    class Program
    {       
        /// <summary>
        /// Used with the console title set in Main to find this process's own window by its
        /// caption; passing null as the class name matches a window of any class.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, PreserveSig = true)]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        /// <summary>
        /// A command value of 0 hides the window; this is called only for the -hidden switch.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);
              
        /// <summary>
        /// Plugin-based source. Main reads its isLoaded and ProcessingProgress while loadPlugins
        /// runs it on another thread. Its additionalPluginsDirectory is where plugin folders with
        /// no recognised code are moved.
        /// </summary>
        private static PluginManager plugin = new PluginManager();
        private static HuluTranslator hulu = new HuluTranslator();
        /// <summary>
        /// Shared settings. The -ukDir and -usDir switches overwrite and save them. The source
        /// flags, compared with the string "1", choose which sources run in each pass.
        /// </summary>
        private static Preferences prefs = new Preferences();
        /// <summary>
        /// The working program list. Each load method replaces this reference with the list its
        /// source returns, so every later source and every WriteToFile call sees the accumulated
        /// result.
        /// </summary>
        private static TVProgramList myList = new TVProgramList();
        /// <summary>
        /// Serves two sources, radio and the main one. Main calls init before each of those passes
        /// and disposes it only after both have run.
        /// </summary>
        private static iPlayerTranslator bbc = new iPlayerTranslator();
        private static ITVTranslator itv = new ITVTranslator();
        private static C4Translator c4 = new C4Translator();
        private static FiveTranslator five = new FiveTranslator();
        private static MSNTranslator msn = new MSNTranslator();
        /// <summary>
        /// Passed unchanged to every loadDatabase call. The -parallel switch sets it to "1";
        /// otherwise it stays "0".
        /// </summary>
        private static string multiThread = "0";

        static void Main(string[] args)
        {
            // Accumulated console log. Most status steps clear the screen and rewrite all of it,
            // so the window reads as a growing log with a live progress line under it.
            string output = "";

            try
            {
                // The title is set before the switches are read because -hidden looks the window
                // up by this exact caption.
                string title = "Cache Builder";
                System.Console.Title = title;
                // normalMode gates all log output and the final key prompt. -hidden and -service
                // both clear it, but only -service sets serviceMode, which makes the update pass
                // repeat.
                bool serviceMode = false;
                bool normalMode = true;
                bool pauseAtEnd = true;
                bool debug = false;
                bool updateProgramList = true;
                // Stays empty unless -directory supplies a value; it is passed to loadPreferences
                // after the switch loop.
                string directory = "";

                if (args.Length > 0)
                {
                    // count is the index of the current argument, so args[count + 1] is the value
                    // that follows a switch. That value is then visited as an argument too and is
                    // ignored unless it matches a switch. A value-taking switch given last has no
                    // value; indexing past the end throws, and the exception ends in the outer
                    // catch.
                    int count = 0;
                    foreach (string argument in args)
                    {
                        if (argument == "-hidden")
                        {
                            normalMode = false;
                            // If no window has this caption, nothing is hidden. Normal mode is
                            // still turned off either way.
                            IntPtr hWnd = FindWindow(null, title);
                            if (hWnd != IntPtr.Zero)
                            {
                                ShowWindow(hWnd, 0);
                            }
                        }
                        else if (argument == "-ukDir")
                        {
                            // -ukDir and -usDir only rewrite the saved source flags and then end
                            // the program at once. They build nothing, show no pause and ignore
                            // any switch after them. Preferences load here with an empty
                            // directory, so an earlier -directory value does not apply.
                            prefs.loadPreferences("");
                            char[] delimiters = new char[] { '\"' };
                            // Strips surrounding double quotes from the value, so a value wrapped
                            // in quotes and the same value without them give the same result.
                            directory = args[count + 1].TrimStart(delimiters).TrimEnd(delimiters);
                            // A value starting with 1 turns every one of these sources off; any
                            // other value turns them all on. bbc_type is set to WMV in both cases.
                            if (directory.StartsWith("1"))
                            {
                                prefs.getBBC = "0";
                                prefs.bbc_type = "WMV";
                                prefs.getITV = "0";
                                prefs.getC4 = "0";
                                prefs.getFive = "0";
                                prefs.bbc_radio = "0";
                                prefs.getMSN = "0";
                            }
                            else
                            {
                                prefs.getBBC = "1";
                                prefs.bbc_type = "WMV";
                                prefs.getITV = "1";
                                prefs.getC4 = "1";
                                prefs.getFive = "1";
                                prefs.bbc_radio = "1";
                                prefs.getMSN = "1";
                            }
                            prefs.savePreferences();
                            return;
                        }
                        else if (argument == "-usDir")
                        {
                            prefs.loadPreferences("");
                            char[] delimiters = new char[] { '\"' };
                            directory = args[count + 1].TrimStart(delimiters).TrimEnd(delimiters);
                            // Same rule for the single hulu flag: a value starting with 1 turns it
                            // off, and anything else turns it on.
                            if (directory.StartsWith("1"))
                            {
                                prefs.getHulu = "0";
                            }
                            else
                            {
                                prefs.getHulu = "1";
                            }
                            prefs.savePreferences();
                            return;
                        }                        
                        else if (argument == "-directory")
                        {
                            char[] delimiters = new char[] { '\"' };
                            // Only records the directory; it takes effect when preferences load
                            // after the loop.
                            directory = args[count + 1].TrimStart(delimiters).TrimEnd(delimiters);
                        }
                        else if (argument == "-service")
                        {
                            // Service mode turns off the log output. It also makes the update pass
                            // repeat every hour instead of running once.
                            serviceMode = true;
                            normalMode = false;
                        }
                        else if (argument == "-nopause")
                        {
                            // Only matters in normal mode. Any run without the key prompt sleeps
                            // five seconds before exiting.
                            pauseAtEnd = false;
                        }
                        else if (argument == "-debug")
                        {
                            debug = true;
                        }
                        else if (argument == "-parallel")
                        {
                            multiThread = "1";
                        }
                        else if (argument == "-noupdate")
                        {
                            // Skips the whole source loop. The plugin reorganisation, the
                            // resolution fetch and the message download still run.
                            updateProgramList = false;
                        }
                        count++;
                    }
                }                

                // Loaded after the switch loop, so a -directory value given anywhere in the
                // arguments applies.
                prefs.loadPreferences(directory);

                if (normalMode)
                {
                    try
                    {
                        // SetWindowSize throws when the requested size is not allowed for the
                        // current screen or console. The error is ignored and the existing size is
                        // kept.
                        Console.SetWindowSize(85, 55);
                    }
                    catch (Exception) { }

                    output = output + "Building " + prefs.ProgramName + " Deferred Cache" + "\n";
                    output = output + "Cache Builder Version: " + getCurrentVersion() + "\n";
                    output = output + "Reading from " + prefs.cacheLocation + "\n";
                    Console.Write(output);
                }

                // The list is pointed at the cache location and then filled from the saved file,
                // so the first source starts from the last saved state.
                myList.init(prefs.cacheLocation);
                myList.LoadFromFile(prefs);

                // Remove MSN from list
                myList.thePrograms.RemoveAll(p1 => p1.ProgramProvider.Equals("MSN"));

                // process keeps the source loop running; it is cleared only at the end of a pass
                // that is not in service mode.
                bool process = true;
                // Substring(7) drops the first seven characters of installedDirectory before
                // plugins is appended. A value shorter than seven characters throws, and the
                // exception ends in the outer catch.
                if (Directory.Exists(prefs.installedDirectory.Substring(7) + "plugins"))
                {
                    string[] presentDirectories = Directory.GetDirectories(prefs.installedDirectory.Substring(7) + "plugins");
                    // Reorganisation happens only when at least one folder sits under plugins. A
                    // missing or empty folder skips straight to the resolution step.
                    if (presentDirectories.Length > 0)
                    {
                        // Reorganise stuff in the way we want it
                        AvailablePlugins plugins = new AvailablePlugins();
                        plugins.loadAvailablePlugins();
                        if (normalMode)
                        {
                            output = output + "Reorganizing existing plugins\n";
                            Console.Clear();
                            Console.Write(output);
                        }
                        // The folder list is read again after this call, so the loop below sees
                        // the folders as they are after the download.
                        plugins.downloadLatestPlugins(prefs);
                        // Enable pre-installed plugins
                        presentDirectories = Directory.GetDirectories(prefs.installedDirectory.Substring(7) + "plugins");
                        foreach (string presentDirectory in presentDirectories)
                        {
                            // Splitting on both separator characters yields the folder's own name
                            // as the last segment. That name is used in messages and as the
                            // destination name when a folder is moved.
                            string[] presentDirectoryParts = presentDirectory.Split('\\', '/');
                            string presentDirectoryShortName = presentDirectoryParts[presentDirectoryParts.Length - 1];

                            string configName = presentDirectory + @"\config.xml";
                            XmlDocument xmlDoc = new XmlDocument();
                            string xmlString = "";
                            string pluginCode = "";

                            // A missing config.xml, unreadable XML or a root element without a
                            // name attribute leaves pluginCode empty instead of stopping the loop.
                            if (System.IO.File.Exists(configName))
                            {
                                try
                                {
                                    var streamReader = System.IO.File.OpenText(configName);
                                    xmlString = streamReader.ReadToEnd();
                                    streamReader.Close();

                                    xmlDoc.LoadXml(xmlString);

                                    pluginCode = xmlDoc.DocumentElement.Attributes["name"].Value;
                                }
                                catch (Exception) { }
                            }
                            // Matches the folder's name attribute against the known plugin codes
                            // ignoring case, so a config naming abc matches a listed code ABC.
                            AvailablePlugin apc = plugins.availablePluginChannels.Find(apc1 => apc1.PluginCode.ToUpper().Equals(pluginCode.ToUpper()));
                            if (apc != null)
                            {
                                // A recognised folder is switched on in the available-plugins
                                // list. The list is saved before that folder is deleted from disk,
                                // once per folder, so every deletion already made is reflected in
                                // the saved list.
                                apc.Enabled = true;
                                if (normalMode)
                                {
                                    output = output + "Enabling " + apc.PluginName + "\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                plugins.saveAvailablePlugins();
                                System.IO.Directory.Delete(presentDirectory, true);
                            }
                            else
                            {
                                if (normalMode)
                                {
                                    output = output + "Moving non standard plugin: " + presentDirectoryShortName + "\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                // Doesn't exist move
                                if (!System.IO.Directory.Exists(plugin.additionalPluginsDirectory))
                                {
                                    System.IO.Directory.CreateDirectory(plugin.additionalPluginsDirectory);
                                }
                                // A copy moved there by an earlier run is replaced by this one.
                                if (System.IO.Directory.Exists(plugin.additionalPluginsDirectory + @"\" + presentDirectoryShortName))
                                {
                                    System.IO.Directory.Delete(plugin.additionalPluginsDirectory + @"\" + presentDirectoryShortName, true);
                                }
                                // Directory.Move throws if the destination already exists, which
                                // is why any older copy is deleted just before.
                                System.IO.Directory.Move(presentDirectory, plugin.additionalPluginsDirectory + @"\" + presentDirectoryShortName);
                            }
                        }
                    }
                }
                if (normalMode)
                {
                    output = output + "Getting latest resolution\n";
                    Console.Clear();
                    Console.Write(output);
                }
                try
                {
                    // A failure here is added to the log only in normal mode and does not stop the
                    // run.
                    prefs.getLatestResolutions(true);
                }
                catch (Exception e)
                {
                    if (normalMode)
                    {
                        output = output + "Resolution Failed with error" + e.ToString();
                    }
                }

                // This note is added to the log in every mode, but only normal-mode redraws ever
                // display it.
                output = output + "\n" + "NOTE: If you are upgrading, you may now close this window if you want to complete" +
                    "\n" + "installation without updating your program list. You can ignore the error" + "\n" + 
                    "message that you will get when closing this window." + "\n" + "\n";

                if (normalMode)
                {
                    output = output + "Getting latest messages\n";
                    Console.Clear();
                    Console.Write(output);
                }
                MOTDList motdList;
                // The message list is used only for its download. A failure is logged in normal
                // mode, and the run continues either way.
                try
                {
                    motdList = new MOTDList();
                    motdList.downloadLatestMOTD(prefs);
                }
                catch (Exception e)
                {
                    if (normalMode)
                    {
                        output = output + "Message download failed with error" + e.ToString();
                    }
                }

                if (updateProgramList)
                {
                    // One iteration is one full pass over the sources, in a fixed order: plugins,
                    // hulu, bbc radio, bbc, itv, c4, msn and then five.
                    while (process)
                    {
                        try
                        {
                            if (normalMode)
                            {
                                output = output + "Processing plugins\n";
                                Console.Clear();
                                Console.Write(output);
                            }
                            // The debug bool is passed as the thread argument and unboxed in
                            // loadPlugins; every other worker is given an unused empty string.
                            Thread pluginThread = new Thread(new ParameterizedThreadStart(loadPlugins));

                            pluginThread.Start(debug);

                            // Polls once a second, clearing and rewriting the log plus the current
                            // progress text, until the source reports it has loaded. This redraw
                            // is not gated by normalMode, so progress is written in every mode.
                            while (!plugin.isLoaded)
                            {
                                Console.Clear();
                                Console.Write(output + plugin.ProcessingProgress);
                                Thread.Sleep(1000);
                            }
                            // isLoaded can be set before the worker has returned and reassigned
                            // myList. Joining makes sure the list is saved, and the next source
                            // starts, from the updated one.
                            pluginThread.Join();
                            // The list is saved after each source, in every mode, so a later
                            // failure keeps the earlier sources' results.
                            myList.WriteToFile();
                            // The final ProcessingProgress text is added to the log once, after
                            // the join, so it stays on screen with Saved under it.
                            if (normalMode)
                            {
                                output = output + plugin.ProcessingProgress;
                                Console.Clear();
                                Console.Write(output);                                    
                                output = output + "Saved\n";
                                Console.Clear();
                                Console.Write(output);
                            }
                        }
                        catch (Exception e)
                        {
                            if (normalMode)
                            {
                                // The error is printed on its own line rather than added to
                                // output. The next Console.Clear removes it from view.
                                Console.WriteLine("Loading Plugins Failed with error" + e.ToString());
                            }
                        }
                        // Disposed whether or not loading succeeded. In service mode, a
                        // replacement is created before the next pass.
                        plugin.Dispose();
                        // Each source block below repeats the plugin block's steps: start the
                        // worker, poll, join, save and log the totals. A block runs only when its
                        // preference flag equals "1".
                        if (prefs.getHulu == "1")
                        {
                            try
                            {
                                if (normalMode)
                                {
                                    output = output + "Loading hulu\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                Thread huluThread = new Thread(new ParameterizedThreadStart(loadHulu));
                                huluThread.Start("");
                                while (!hulu.isLoaded)
                                {
                                    Console.Clear();
                                    // hulu also reports a processingState text, which is shown
                                    // before its processed count.
                                    Console.Write(output + hulu.processingState + "Processing: " + hulu.processed);
                                    Thread.Sleep(1000);
                                }
                                huluThread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    // The added, removed, total and page counts are the counters
                                    // the source updated while loading.
                                    output = output + hulu.processingState + "Total: added " + hulu.added + ", removed " + hulu.removed + ", total " + hulu.total + " from " + hulu.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }

                        }
                        // Disposed even when its flag was off, like every other source at the end
                        // of its block.
                        hulu.Dispose();
                        if (prefs.bbc_radio == "1")
                        {
                            try
                            {
                                if (normalMode)
                                {
                                    output = output + "Loading BBC Radio\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                // bbc is initialised again here and before the main bbc pass,
                                // since the same object serves both passes.
                                bbc.init(prefs);
                                Thread bbcRadioThread = new Thread(new ParameterizedThreadStart(loadBBCRadio));
                                bbcRadioThread.Start("");
                                while (!bbc.isLoaded)
                                {
                                    Console.Clear();
                                    Console.Write(output + "Processing: " + bbc.processed);
                                    Thread.Sleep(1000);
                                }
                                // The join makes sure myList holds the radio results before it is
                                // written and before the main bbc pass starts from it.
                                bbcRadioThread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    output = output + "added " + bbc.added + ", removed " + bbc.removed + ", total " + bbc.total + " from " + bbc.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }

                        }
                        
                        if (prefs.getBBC == "1")
                        {
                            try
                            {                                
                                if (normalMode)
                                {
                                    output = output + "Loading BBC\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                bbc.init(prefs);
                                Thread bbcThread = new Thread(new ParameterizedThreadStart(loadBBC));
                                bbcThread.Start("");
                                while (!bbc.isLoaded)
                                {
                                    Console.Clear();
                                    Console.Write(output + "Processing: " + bbc.processed);
                                    Thread.Sleep(1000);
                                }
                                bbcThread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    output = output + "added " + bbc.added + ", removed " + bbc.removed + ", total " + bbc.total + " from " + bbc.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }

                        }
                        // Disposed only here, after both passes that use this object.
                        bbc.Dispose();

                        if (prefs.getITV == "1")
                        {
                            try
                            {
                                if (normalMode)
                                {
                                    output = output + "Loading ITV\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                // itv takes its preferences inside loadITV rather than through an
                                // init call here.
                                Thread itvThread = new Thread(new ParameterizedThreadStart(loadITV));
                                itvThread.Start("");
                                while (!itv.isLoaded)
                                {
                                    Console.Clear();
                                    Console.Write(output + "Processing: " + itv.processed);
                                    Thread.Sleep(1000);
                                }
                                itvThread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    output = output + "added " + itv.added + ", removed " + itv.removed + ", total " + itv.total + " from " + itv.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }
                        }
                        // Disposed after its block whether or not its flag was set.
                        itv.Dispose();

                        if (prefs.getC4 == "1")
                        {
                            try
                            {                                
                                if (normalMode)
                                {
                                    output = output + "Loading C4\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                // c4 follows the same start, poll, join and save steps; its
                                // counters feed the totals line below.
                                Thread channel4Thread = new Thread(new ParameterizedThreadStart(loadC4));
                                channel4Thread.Start("");
                                while (!c4.isLoaded)
                                {
                                    Console.Clear();
                                    Console.Write(output + "Processing: " + c4.processed);
                                    Thread.Sleep(1000);
                                }
                                channel4Thread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    output = output + "added " + c4.added + ", removed " + c4.removed + ", total " + c4.total + " from " + c4.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }

                        }
                        c4.Dispose();

                        // Entries with provider MSN are removed only once, when the list is
                        // loaded. In service mode, later passes start from whatever the previous
                        // msn pass left in memory.
                        if (prefs.getMSN == "1")
                        {
                            try
                            {                                
                                if (normalMode)
                                {
                                    output = output + "Loading MSN\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                Thread msnThread = new Thread(new ParameterizedThreadStart(loadMSN));
                                msnThread.Start("");
                                while (!msn.isLoaded)
                                {
                                    Console.Clear();
                                    Console.Write(output + "Processing: " + msn.processed);
                                    Thread.Sleep(1000);
                                }
                                msnThread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    output = output + "added " + msn.added + ", removed " + msn.removed + ", total " + msn.total + " from " + msn.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }

                        }
                        msn.Dispose();

                        if (prefs.getFive == "1")
                        {
                            try
                            {                                
                                if (normalMode)
                                {
                                    output = output + "Loading Five\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                                // five runs last in each pass, so its saved list is the final
                                // result of that pass.
                                Thread fiveThread = new Thread(new ParameterizedThreadStart(loadFive));
                                fiveThread.Start("");
                                while (!five.isLoaded)
                                {
                                    Console.Clear();
                                    Console.Write(output + "Processing: " + five.processed);
                                    Thread.Sleep(1000);
                                }
                                fiveThread.Join();
                                myList.WriteToFile();
                                if (normalMode)
                                {
                                    output = output + "added " + five.added + ", removed " + five.removed + ", total " + five.total + " from " + five.pageCount + " web pages\n";
                                    Console.Clear();
                                    Console.Write(output);
                                    output = output + "Saved\n";
                                    Console.Clear();
                                    Console.Write(output);
                                }
                            }
                            catch (Exception e)
                            {
                                if (normalMode)
                                {
                                    Console.WriteLine("Loading Failed with error" + e.ToString());
                                }
                            }

                        }
                        five.Dispose();

                        if (serviceMode)
                        {
                            // 3600000 ms is one hour between passes. Preferences and myList are
                            // not reloaded, so the next pass continues from this pass's in-memory
                            // list and settings.
                            Thread.Sleep(3600000);
                            // This pass disposed the sources, so the next one starts with live ones.
                            plugin = new PluginManager();
                            hulu = new HuluTranslator();
                            bbc = new iPlayerTranslator();
                            itv = new ITVTranslator();
                            c4 = new C4Translator();
                            five = new FiveTranslator();
                            msn = new MSNTranslator();
                        }
                        else
                        {
                            // Outside service mode, a single pass ends the loop.
                            process = false;
                        }
                    }
                }

                // Only an interactive run waits for a key. Hidden runs and -nopause runs wait five
                // seconds instead and then exit.
                if (normalMode && pauseAtEnd)
                {
                    System.Console.WriteLine(" ");
                    System.Console.WriteLine("Press any key");
                    System.Console.ReadKey();
                }
                else
                {
                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                // Any exception not handled by an inner block ends the run here. This prompt waits
                // for a key in every mode, including hidden and service.
                Console.Write(e.ToString());
                Console.WriteLine("Press any key");
                Console.ReadKey();
            }

        }

        /// <summary>
        /// Worker entry point for the plugin source. o1 must be the boxed bool given to Start, and
        /// the list the plugin returns replaces myList for all later sources.
        /// </summary>
        private static void loadPlugins(object o1)
        {
            bool debug = (bool)o1;
            plugin.setPrefs(prefs);
            myList = plugin.parsePluginContent(myList, debug);
        }

        /// <summary>
        /// Each translator worker hands the shared preferences to its source and replaces myList
        /// with the returned list. The thread argument is not used.
        /// </summary>
        private static void loadHulu(object o1)
        {
            hulu.setPrefs(prefs);
            myList = hulu.loadDatabase(myList, multiThread);
        }

        /// <summary>
        /// There is no setPrefs call here; bbc receives its preferences through init, which Main
        /// calls before starting this thread.
        /// </summary>
        private static void loadBBC(object o1)
        {
            myList = bbc.loadDatabase(myList, multiThread, true);
        }

        /// <summary>
        /// Uses the same bbc object as loadBBC but loads the radio database, and stores the
        /// returned list the same way.
        /// </summary>
        private static void loadBBCRadio(object o1)
        {
            myList = bbc.loadRadioDatabase(myList, multiThread, true);
        }
                
        /// <summary>
        /// Same pattern as loadHulu; multiThread carries the -parallel setting to the source.
        /// </summary>
        private static void loadITV(object o1)
        {
            itv.setPrefs(prefs);
            myList = itv.loadDatabase(myList, multiThread);
        }

        private static void loadC4(object o1)
        {
            c4.setPrefs(prefs);
            myList = c4.loadDatabase(myList, multiThread);
        }
        
        private static void loadFive(object o1)
        {
            five.setPrefs(prefs);
            myList = five.loadDatabase(myList, multiThread);
        }

        private static void loadMSN(object o1)
        {
            msn.setPrefs(prefs);
            myList = msn.loadDatabase(myList, multiThread);
        }

        /// <summary>
        /// Builds the version text for the header: the assembly name, a space, then Major, Minor
        /// and Build joined with dots, leaving out Revision. The numbers are already strings when
        /// formatted, so the :0 specifiers have no effect on them.
        /// </summary>
        public static string getCurrentVersion()
        {
            Assembly assemblyInfo = Assembly.GetExecutingAssembly();
            AssemblyName name = assemblyInfo.GetName();
            return String.Format(
                     "{0} {1}.{2:0}.{3:0}", name.Name,
                     name.Version.Major.ToString(),
                     name.Version.Minor.ToString(),
                     name.Version.Build.ToString());
        }
    }
}
