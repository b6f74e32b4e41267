/*
 * Builds a TV program list from plugin folders, each described by a config.xml, and also collects
 * the channels those plugins declare. loadPluginChannels and addPluginChannel read only the
 * channel entries, into a list that getPluginChannels filters by visibility. parsePluginContent
 * runs the full pass over the same folders: it optionally runs a plugin's parser program, fetches
 * each channel's feed from the web or a local file, and pulls fields out of every program element,
 * either by XML tag through getXMLValue or by text markers through getStartEndValue. Progress text
 * is built up in three string fields during that pass, and the Preferences object must be set
 * first because fetching and downloading go through it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace TunerFreeMCECore
{
    /// <summary>
    /// Owns the list of declared plugin channels and runs the feed parsing; disposing it drops that
    /// list, after which the channel methods can no longer be used.
    /// </summary>
    public class PluginManager : IDisposable
    {
        #region Public Fields

        /// <summary>
        /// Public, so callers may point it elsewhere before loading or parsing; both passes treat
        /// each immediate subdirectory of this folder as one plugin.
        /// </summary>
        public string additionalPluginsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriLio\\TunerFreeMCE\\additional_plugins";

        /// <summary>
        /// Number of program elements handled so far for the channel being parsed; reset to zero at
        /// the start of each channel's feed.
        /// </summary>
        public int pageCount = 0;

        /// <summary>
        /// Combined status text for display: the accumulated log in ProcessingProgressInt followed
        /// by the current status in ProcessingProgressLine, rebuilt each time either part changes.
        /// </summary>
        public string ProcessingProgress;
        
        // Loaded flag
        public bool isLoaded = false;
        
        #endregion

        #region Private Fields

        /// <summary>
        /// Used by parsePluginContent for the plugin download, cookies and web fetches; it stays
        /// null when the parameterless constructor is used until setPrefs is called.
        /// </summary>
        private Preferences _prefs;

        /// <summary>
        /// Every channel read by addPluginChannel, visible or not; getPluginChannels filters it on
        /// each call.
        /// </summary>
        private List<PluginChannel> _pluginChannels;

        /// <summary>
        /// ProcessingProgressInt holds finished log lines, each ended by a newline, while
        /// ProcessingProgressLine is overwritten with the current step; parsePluginContent clears
        /// both at its start.
        /// </summary>
        private string ProcessingProgressInt = "";
        private string ProcessingProgressLine = "";

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves preferences unset, so setPrefs must be called before parsePluginContent, which
        /// dereferences them.
        /// </summary>
        public PluginManager()
        {
            _pluginChannels = new List<PluginChannel>();
        }

        /// <summary>
        /// Takes the preferences that parsePluginContent needs, so no later setPrefs call is
        /// required.
        /// </summary>
        public PluginManager(Preferences prefs)
        {
            _prefs = prefs;
            _pluginChannels = new List<PluginChannel>();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Replaces the preferences used by later parsing calls; it has no effect on channels
        /// already loaded.
        /// </summary>
        public void setPrefs(Preferences prefs)
        {
            _prefs = prefs;
        }

        // Load plugin channels

        public void loadPluginChannels()
        {
            // Load the basic plugins
            AvailablePlugins availablePlugins = new AvailablePlugins();
            // Enabled built-in plugins are added before the additional ones, so their channels
            // come first in the list.
            availablePlugins.loadAvailablePlugins();

            // The list is appended to and never cleared here, so it ends up holding every channel
            // added so far.
            foreach (AvailablePlugin availableChannel in availablePlugins.availablePluginChannels)
            {
                if (availableChannel.Enabled)
                {
                    addPluginChannel(availableChannel.installDirectory);
                }
            }

            // Load the additional plugins
            if (Directory.Exists(additionalPluginsDirectory))
            {
                // Each immediate subdirectory is treated as a plugin; one without a config.xml is
                // skipped by addPluginChannel.
                string[] directoryArray = Directory.GetDirectories(additionalPluginsDirectory);
                foreach (string pluginDirectory in directoryArray)
                {
                    addPluginChannel(pluginDirectory);
                }
            }
        }

        /// <summary>
        /// Add the channels of a plugin
        /// </summary>
        /// <param name="pluginDirectory">Directory of the plugin</param>
        public void addPluginChannel(string pluginDirectory)
        {
            // Reads one plugin's config.xml and appends a PluginChannel for each channel element,
            // attaching the root's programType and country to every one of them. A missing file
            // adds nothing. Any exception, such as bad XML or a missing required attribute, is
            // swallowed, so the channels added before the failing element stay in the list and the
            // ones after it are skipped.
            string configFile = pluginDirectory + "\\config.xml";

            if (File.Exists(configFile))
            {
                try
                {
                    // Use stream reader to open file as using XMLDocument.Load method will prevent syncronize access to the file
                    String strDocument;
                    using (StreamReader reader = System.IO.File.OpenText(configFile))
                    {
                        strDocument = reader.ReadToEnd();
                        reader.Close();
                    }

                    // Load the data into an XMLDocument
                    XmlDocument configDocument = new XmlDocument();
                    // With no resolver, external DTDs and entities referenced by the config are
                    // not fetched.
                    configDocument.XmlResolver = null;

                    configDocument.LoadXml(strDocument);

                    // Both root attributes are required; if either is missing, .Value throws on
                    // null and the catch below skips the whole plugin.
                    string programType = configDocument.DocumentElement.Attributes["programType"].Value;
                    string country = configDocument.DocumentElement.Attributes["country"].Value;

                    // Get all the channels in this plugin
                    XmlNodeList configChannelNodes = configDocument.GetElementsByTagName("channel");

                    // Every element named channel anywhere in the document counts, whatever its
                    // depth.
                    foreach (XmlNode configChannel in configChannelNodes)
                    {
                        bool visible;

                        // Only the exact text "false" hides a channel; a missing attribute or any
                        // other value, including "False", leaves it visible.
                        if (configChannel.Attributes["visible"] != null)
                        {
                            visible = configChannel.Attributes["visible"].Value != "false" ? true : false;
                        }
                        else
                        {
                            visible = true;
                        }

                        // name, code and logo are required; one missing throws and stops this
                        // plugin's remaining channels.
                        string name = configChannel.Attributes["name"].Value;
                        string code = configChannel.Attributes["code"].Value;

                        string logo = configChannel.Attributes["logo"].Value;

                        if (!logo.Contains("://"))
                        {
                            logo = "file://" + pluginDirectory + "\\" + logo;
                        }

                        string background;

                        // Without a background attribute, a built-in resource address is used; it
                        // contains "://" and so passes the next check unchanged.
                        if (configChannel.Attributes["background"] != null)
                        {
                            background = configChannel.Attributes["background"].Value;
                        }
                        else
                        {
                            background = "resx://TunerFreeMCE/TunerFreeMCE.Resources/tunerfree_back";
                        }

                        if (!background.Contains("://"))
                        {
                            background = "file://" + pluginDirectory + "\\" + background;
                        }

                        // The channel carries the plugin-wide program type and country read from
                        // the root element.
                        PluginChannel pluginChannel = new PluginChannel(name, code, logo, background, programType, country, visible);
                        _pluginChannels.Add(pluginChannel);
                    }


                }
                catch (Exception)
                {

                }
            }
        }

        // Parse the plugin list

        public TVProgramList parsePluginContent(TVProgramList programList, bool debug)
        {
            // All three progress strings are cleared, so each call's log starts empty.
            ProcessingProgressInt = "";
            ProcessingProgressLine = "";
            ProcessingProgress = "";

            string[] directoryArray;

            // A missing additional folder just contributes no plugins instead of throwing.
            if (Directory.Exists(additionalPluginsDirectory))
            {
                directoryArray = Directory.GetDirectories(additionalPluginsDirectory);
            }
            else
            {
                directoryArray = new string[0];
            }

            // Gets the list of built-in plugins, then calls downloadLatestPlugins with the
            // preferences before the enabled ones are counted, so _prefs must already be set.
            AvailablePlugins availablePlugins = new AvailablePlugins();

            availablePlugins.loadAvailablePlugins();

            availablePlugins.downloadLatestPlugins(_prefs);

            // Sizes the combined folder list: additional folders first, then enabled plugins. With
            // 2 additional folders and 3 enabled plugins the array holds 5 entries, indices 0–1
            // from the directory scan and 2–4 filled by the loop below.
            int enabledPlugins = availablePlugins.availablePluginChannels.FindAll(availChannel => availChannel.Enabled).Count;

            string[] bothDirArrays = new string[directoryArray.Length + enabledPlugins];

            directoryArray.CopyTo(bothDirArrays, 0);

            // ct counts enabled plugins only, so disabled ones leave no gaps in the array.
            int ct = 0;
            foreach (AvailablePlugin availableChannel in availablePlugins.availablePluginChannels)
            {
                if (availableChannel.Enabled)
                {
                    bothDirArrays[directoryArray.Length + ct] = availableChannel.installDirectory;
                    ct++;
                }
            }

            // Parse and add each plugin

            string feedContent = "";

            // The parsed values
            string thePrograms = "";
            // These hold the current program's fields; each is reassigned for every program before
            // use, so nothing carries over from the previous one.
            string theEpisode = "";
            string theDescription = "";
            string theDate = "";
            string theLink = "";
            string theProgram = "";
            string theProgramIcon = "";
            string theProgramId = "";
            string theDefaultImage = "";


            // Each folder is handled on its own: a fresh config and content document, its own
            // try/catch, and a save of the program list at the end.
            foreach (string pluginDirectory in bothDirArrays)
            {
                XmlDocument configDocument = new XmlDocument();
                configDocument.XmlResolver = null;
                XmlDocument contentDocument = new XmlDocument();
                contentDocument.XmlResolver = null;


                // The config path is built by plain concatenation with a backslash, as in
                // addPluginChannel.
                string configFile = pluginDirectory + "\\config.xml";

                // A plugin whose config or feed can't be read is reported and skipped, so the
                // plugins after it still run.
                try
                {
                    // A folder without config.xml is logged as failed, and then the program list
                    // is still written out.
                    if (File.Exists(configFile))
                    {
                        // Use stream reader to open file as using XMLDocument.Load method will prevent synchronize access to the file
                        String strDocument;
                        using (StreamReader reader = File.OpenText(configFile))
                        {
                            strDocument = reader.ReadToEnd();
                            reader.Close();
                        }

                        configDocument.LoadXml(strDocument);

                        // provider is the key used to drop this plugin's earlier programs and is
                        // stored on each new program; a missing attribute throws and is logged by
                        // the outer catch.
                        string provider = configDocument.DocumentElement.Attributes["provider"].Value;

                        // Program type
                        string programType = configDocument.DocumentElement.Attributes["programType"].Value;

                        // The line is shown in ProcessingProgress straight away but enters the
                        // permanent log only once a channel finishes.
                        ProcessingProgressLine = "Processing " + provider;
                        ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;

                        // Run parser program first if it has one

                        if (configDocument.DocumentElement.Attributes["parserProgram"] != null)
                        {
                            // The parser program path is taken relative to the plugin folder.
                            string parserProgram = configDocument.DocumentElement.Attributes["parserProgram"].Value;
                            parserProgram = pluginDirectory + "\\" + parserProgram;

                            // The program is started only if its resolved path lies inside the
                            // plugin folder and the file exists; otherwise a message is logged and
                            // parsing goes on without it.
                            if (isInsideDirectory(pluginDirectory, parserProgram) && File.Exists(parserProgram))
                            {
                                ProcessingProgressLine = "Running " + parserProgram;
                                ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;

                                // Runs with the plugin folder as working directory, and
                                // WaitForExit blocks this whole parse until it ends, so the feeds
                                // are read only after it has exited.
                                System.Diagnostics.ProcessStartInfo removeChannelsProcess = new System.Diagnostics.ProcessStartInfo(parserProgram);
                                removeChannelsProcess.WorkingDirectory = pluginDirectory;
                                removeChannelsProcess.RedirectStandardOutput = false;
                                using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(removeChannelsProcess))
                                    process.WaitForExit();
                            }
                            else
                            {
                                ProcessingProgressInt += "Parser program not found in plugin folder: " + parserProgram + "\n";
                                ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;
                            }
                        }
                    
                        // The plugin-wide fallback icon is reset for each plugin, so one plugin's
                        // default never carries over to the next.
                        if (configDocument.DocumentElement.Attributes["defaultProgramImage"] != null)
                        {
                            theDefaultImage = configDocument.DocumentElement.Attributes["defaultProgramImage"].Value;
                        }
                        else
                        {
                            theDefaultImage = "";
                        }

                        // Earlier programs from this provider are dropped before the new ones are
                        // parsed, so only programs from this run remain for it.
                        programList.thePrograms.RemoveAll(p1 => p1.ProgramProvider == provider);

                        // Get the node starts and a few other attributes

                        string programNodes = getTagValue(configDocument, "programTag");
                        // Each *Tag setting names a feed element; an empty value means that field
                        // is read with the start/end text markers instead.
                        string titleNodes = getTagValue(configDocument, "titleTag");
                        string episodeNodes = getTagValue(configDocument, "episodeTag");
                        string dateNodes = getTagValue(configDocument, "dateTag");
                        string dateFormat = getTagValue(configDocument, "dateFormat");
                        string linkNodes = getTagValue(configDocument, "linkTag");
                        string programTitleNodes = getTagValue(configDocument, "programTitleTag");
                        string programDescriptionNodes = getTagValue(configDocument, "programDescriptionTag");
                        string programIconNodes = getTagValue(configDocument, "programIconTag");
                        string programIdNodes = getTagValue(configDocument, "programIdTag");

                        // The attr setting on a tag names an attribute whose value is used in
                        // place of the element's text; getTagAttrValue returns "" when it is
                        // absent.
                        string programAttrNode = getTagAttrValue(configDocument, "programTag", "attr");
                        string titleAttrNode = getTagAttrValue(configDocument, "titleTag", "attr");
                        string episodeAttrNode = getTagAttrValue(configDocument, "episodeTag", "attr");
                        string dateAttrNode = getTagAttrValue(configDocument, "dateTag", "attr");
                        string linkAttrNode = getTagAttrValue(configDocument, "linkTag", "attr");
                        string programTitleAttrNode = getTagAttrValue(configDocument, "programTitleTag", "attr");
                        string programDescriptionAttrNode = getTagAttrValue(configDocument, "programDescriptionTag", "attr");
                        string programIconAttrNode = getTagAttrValue(configDocument, "programIconTag", "attr");
                        string programIdAttrNode = getTagAttrValue(configDocument, "programIdTag", "attr");

                        // findAttr and findAttrVal together choose which matching element is used:
                        // one carrying findAttr with a different value is skipped.
                        string programFindAttrNode = getTagAttrValue(configDocument, "programTag", "findAttr");
                        string titleFindAttrNode = getTagAttrValue(configDocument, "titleTag", "findAttr");
                        string episodeFindAttrNode = getTagAttrValue(configDocument, "episodeTag", "findAttr");
                        string dateFindAttrNode = getTagAttrValue(configDocument, "dateTag", "findAttr");
                        string linkFindAttrNode = getTagAttrValue(configDocument, "linkTag", "findAttr");
                        string programTitleFindAttrNode = getTagAttrValue(configDocument, "programTitleTag", "findAttr");
                        string programDescriptionFindAttrNode = getTagAttrValue(configDocument, "programDescriptionTag", "findAttr");
                        string programIconFindAttrNode = getTagAttrValue(configDocument, "programIconTag", "findAttr");
                        string programIdFindAttrNode = getTagAttrValue(configDocument, "programIdTag", "findAttr");

                        string programFindAttrValueNode = getTagAttrValue(configDocument, "programTag", "findAttrVal");
                        string titleFindAttrValueNode = getTagAttrValue(configDocument, "titleTag", "findAttrVal");
                        string episodeFindAttrValueNode = getTagAttrValue(configDocument, "episodeTag", "findAttrVal");
                        string dateFindAttrValueNode = getTagAttrValue(configDocument, "dateTag", "findAttrVal");
                        string linkFindAttrValueNode = getTagAttrValue(configDocument, "linkTag", "findAttrVal");
                        string programTitleFindAttrValueNode = getTagAttrValue(configDocument, "programTitleTag", "findAttrVal");
                        string programDescriptionFindAttrValueNode = getTagAttrValue(configDocument, "programDescriptionTag", "findAttrVal");
                        string programIconFindAttrValueNode = getTagAttrValue(configDocument, "programIconTag", "findAttrVal");
                        string programIdFindAttrValueNode = getTagAttrValue(configDocument, "programIdTag", "findAttrVal");

                        // Simple string extraction
                        string programStart = getTagValue(configDocument, "programStart");
                        // Text-marker settings: a field lies between its Start and End strings in
                        // the program element's text, and an optional Start2/End2 pair narrows it
                        // further, as getStartEndValue explains.
                        string titleStart = getTagValue(configDocument, "titleStart");
                        string episodeStart = getTagValue(configDocument, "episodeStart");
                        string dateStart = getTagValue(configDocument, "dateStart");
                        dateFormat = getTagValue(configDocument, "dateFormat");
                        string linkStart = getTagValue(configDocument, "linkStart");
                        string programTitleStart = getTagValue(configDocument, "programTitleStart");
                        string programDescriptionStart = getTagValue(configDocument, "programDescriptionStart");
                        string programIconStart = getTagValue(configDocument, "programIconStart");
                        string programIdStart = getTagValue(configDocument, "programIdStart");


                        string programEnd = getTagValue(configDocument, "programEnd");
                        string titleEnd = getTagValue(configDocument, "titleEnd");
                        string episodeEnd = getTagValue(configDocument, "episodeEnd");
                        string dateEnd = getTagValue(configDocument, "dateEnd");
                        dateFormat = getTagValue(configDocument, "dateFormat");
                        string linkEnd = getTagValue(configDocument, "linkEnd");
                        string programTitleEnd = getTagValue(configDocument, "programTitleEnd");
                        string programDescriptionEnd = getTagValue(configDocument, "programDescriptionEnd");
                        string programIconEnd = getTagValue(configDocument, "programIconEnd");
                        string programIdEnd = getTagValue(configDocument, "programIdEnd");

                        string programStart2 = getTagValue(configDocument, "programStart2");
                        string titleStart2 = getTagValue(configDocument, "titleStart2");
                        string episodeStart2 = getTagValue(configDocument, "episodeStart2");
                        string dateStart2 = getTagValue(configDocument, "dateStart2");
                        dateFormat = getTagValue(configDocument, "dateFormat");
                        string linkStart2 = getTagValue(configDocument, "linkStart2");
                        string programTitleStart2 = getTagValue(configDocument, "programTitleStart2");
                        string programDescriptionStart2 = getTagValue(configDocument, "programDescriptionStart2");
                        string programIconStart2 = getTagValue(configDocument, "programIconStart2");
                        string programIdStart2 = getTagValue(configDocument, "programIdStart2");


                        string programEnd2 = getTagValue(configDocument, "programEnd2");
                        string titleEnd2 = getTagValue(configDocument, "titleEnd2");
                        string episodeEnd2 = getTagValue(configDocument, "episodeEnd2");
                        string dateEnd2 = getTagValue(configDocument, "dateEnd2");
                        dateFormat = getTagValue(configDocument, "dateFormat");
                        string linkEnd2 = getTagValue(configDocument, "linkEnd2");
                        string programTitleEnd2 = getTagValue(configDocument, "programTitleEnd2");
                        string programDescriptionEnd2 = getTagValue(configDocument, "programDescriptionEnd2");
                        string programIconEnd2 = getTagValue(configDocument, "programIconEnd2");
                        string programIdEnd2 = getTagValue(configDocument, "programIdEnd2");

                        // When set, this names an element in each program whose text is put in
                        // front of the channel code.
                        string channelPrefixTag = getTagValue(configDocument, "channelPrefixTag");

                        // For all the channels in the plugin
                        XmlNodeList configChannelNodes = configDocument.GetElementsByTagName("channel");
                        // Every channel element in the config is processed against the same
                        // extraction settings read above.
                        foreach (XmlNode configChannel in configChannelNodes)
                        {
                            string channelName = configChannel.Attributes["name"].Value;
                            ProcessingProgressLine = "Processing " + provider + " (" + channelName + ")";
                            ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;

                            string channelCode = configChannel.Attributes["code"].Value;

                            // Small logo...
                            string smallLogo; 
                            // The small logo defaults to the channel's main logo, which is then
                            // required; a relative value is placed under the plugin folder as for
                            // logos in addPluginChannel.
                            if (configChannel.Attributes["smallLogo"] != null)
                            {
                                smallLogo = configChannel.Attributes["smallLogo"].Value;
                            }
                            else
                            {
                                smallLogo = configChannel.Attributes["logo"].Value;
                            }

                            if (!smallLogo.Contains("://"))
                            {
                                smallLogo = "file://" + pluginDirectory + "\\" + smallLogo;
                            }

                            // Get the feed info
                            string feedUrl = configChannel.Attributes["feed"].Value;

                            // If the feed url and program nodes params exsit, attempt to get the content

                            if (programNodes != "" && feedUrl != "")
                            {
                                // Get the page - either local file or web
                                if (feedUrl.Contains("://"))  // assume web page if http:// or https://
                                {
                                    // In debug mode each fetch is written into the permanent log;
                                    // otherwise it only replaces the current status line.
                                    if (debug == true)
                                    {
                                        ProcessingProgressInt += "fetching " + feedUrl + "\n";
                                    }
                                    else
                                    {
                                        ProcessingProgressLine = "Processing " + provider + " (" + channelName + "): downloading from " + feedUrl;
                                        ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;
                                    }
                                    // The per-URL cookie container from the preferences is passed
                                    // along with the request; the text returned is used directly
                                    // as the feed.
                                    CookieContainer cookies = _prefs.GetUriCookieContainer(feedUrl);

                                    feedContent = _prefs.getWebPage(feedUrl, 15000, cookies);

                                    // Curly apostrophes become plain ones and the pound sign
                                    // becomes the numeric character reference &#163;, applied only
                                    // to web content and not to local files.
                                    feedContent = feedContent.Replace('’', '\'').Replace("£", "&#163;");

                                }
                                else // Assume this is a local file
                                {
                                    // A feed without "://" is a path relative to the plugin
                                    // folder.
                                    feedUrl = pluginDirectory + "\\" + feedUrl;
                                    if (debug == true)
                                    {
                                        ProcessingProgressInt += "reading local file " + feedUrl + "\n";
                                    }
                                    else
                                    {
                                        ProcessingProgressLine = "Processing " + provider + " (" + channelName + "): reading from " +  feedUrl;
                                        ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;
                                    }

                                    // A path that resolves outside the plugin folder is not read;
                                    // the empty content then logs "Failed. No feed content".
                                    if (isInsideDirectory(pluginDirectory, feedUrl))
                                    {
                                        feedContent = File.ReadAllText(feedUrl, System.Text.Encoding.UTF8);
                                    }
                                    else
                                    {
                                        feedContent = "";
                                    }
                                
                                }
                            
                                // Empty content skips parsing for this channel, so its earlier
                                // programs stay removed and no new ones are added.
                                if (feedContent.Length > 0)
                                {
                                    ProcessingProgressLine = "Processing " + provider + " (" + channelName + "): loaded " + feedContent.Length + " bytes";
                                    ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;

                                    // Load the data into an XMLDocument
                                    XmlReaderSettings settings = new XmlReaderSettings();
                                    // Characters outside the XML valid range are let through
                                    // rather than making Load throw; malformed markup still throws
                                    // and is logged by the outer catch.
                                    settings.CheckCharacters = false;

                                    XmlReader myXmlReader = XmlReader.Create(new StringReader(feedContent), settings);

                                    // The same content document is loaded again for each channel,
                                    // replacing the previous channel's feed.
                                    contentDocument.Load(myXmlReader);

                                    // Namespaces declared by the plugin, used for prefixed tag names
                                    XmlNamespaceManager namespaceManager = new XmlNamespaceManager(contentDocument.NameTable);

                                    // Each namespace element in the config maps its name attribute
                                    // as a prefix to its text as the URI, so getXMLValue can
                                    // resolve a tag such as "media:thumbnail".
                                    XmlNodeList namespaces = configDocument.GetElementsByTagName("namespace");
                                    foreach (XmlNode theNamespace in namespaces)
                                    {
                                        namespaceManager.AddNamespace(theNamespace.Attributes["name"].Value, theNamespace.InnerText);
                                    }

                                    // Get the list of programs
                                    XmlNodeList programNodeList = contentDocument.GetElementsByTagName(programNodes);

                                    // The program element name comes only from programTag; every
                                    // element with that name at any depth is one program.
                                    pageCount = 0;
                                    // Loop through the list of programs

                                    foreach (XmlNode programNode in programNodeList)
                                    {
                                        pageCount++;
                                        ProcessingProgressLine = "Processing " + provider + " (" + channelName + "): " + pageCount;
                                        ProcessingProgress = ProcessingProgressInt + ProcessingProgressLine;

                                        // Title
                                        if (programTitleNodes != "")
                                        {
                                            // Title, episode, description, date, link, icon and id
                                            // all follow the same rule: if the tag setting is set,
                                            // search child elements; otherwise cut the text
                                            // between markers from the program's InnerText.
                                            thePrograms = getXMLValue(programNode, programTitleNodes, programTitleAttrNode, programTitleFindAttrNode, programTitleFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            thePrograms = getStartEndValue(programNode.InnerText, programTitleStart, programTitleEnd, programTitleStart2, programTitleEnd2);
                                        }

                                        // Episode, if any
                                        if (episodeNodes != "")
                                        {
                                            theEpisode = getXMLValue(programNode, episodeNodes, episodeAttrNode, episodeFindAttrNode, episodeFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            theEpisode = getStartEndValue(programNode.InnerText, episodeStart, episodeEnd, episodeStart2, episodeEnd2);
                                        }

                                        // Description
                                        if (programDescriptionNodes != "")
                                        {
                                            theDescription = getXMLValue(programNode, programDescriptionNodes, programDescriptionAttrNode, programDescriptionFindAttrNode, programDescriptionFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            theDescription = getStartEndValue(programNode.InnerText, programDescriptionStart, programDescriptionEnd, programDescriptionStart2, programDescriptionEnd2);
                                        }
                                        // Start time for this program
                                        DateTime theDateTime = DateTime.Now;

                                        // theDateTime starts as the current time and stays so if
                                        // no date text is found or parsing fails.
                                        if (dateNodes != "")
                                        {
                                            theDate = getXMLValue(programNode, dateNodes, dateAttrNode, dateFindAttrNode, dateFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            theDate = getStartEndValue(programNode.InnerText, dateStart, dateEnd, dateStart2, dateEnd2);
                                        }

                                        // Parsing failures are swallowed here so one bad date does
                                        // not stop the feed; in debug mode the exception text is
                                        // added to the log without a newline.
                                        try
                                        {
                                            if (dateFormat != "")
                                            {
                                                // Only the first dateFormat.Length characters are
                                                // parsed, so trailing text such as a zone suffix is
                                                // dropped: with a 10-character format, a
                                                // 25-character date string keeps its first 10. A
                                                // string shorter than the format makes Substring
                                                // throw, which the catch turns into the current
                                                // time.
                                                theDate = theDate.Substring(0, dateFormat.Length);
                                                theDateTime = DateTime.ParseExact(theDate, dateFormat, System.Globalization.CultureInfo.CurrentCulture);
                                            }
                                            else
                                            {
                                                // With no format given, the general parser is used
                                                // with the current culture.
                                                theDateTime = DateTime.Parse(theDate);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (debug == true)
                                            {
                                                ProcessingProgressInt += e.ToString();
                                            }
                                        }

                                        // Link
                                        if (linkNodes != "")
                                        {
                                            theLink = getXMLValue(programNode, linkNodes, linkAttrNode, linkFindAttrNode, linkFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            theLink = getStartEndValue(programNode.InnerText, linkStart, linkEnd, linkStart2, linkEnd2);
                                        }

                                        // Program icon
                                        if (programIconNodes != "")
                                        {
                                            theProgramIcon = getXMLValue(programNode, programIconNodes, programIconAttrNode, programIconFindAttrNode, programIconFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            theProgramIcon = getStartEndValue(programNode.InnerText, programIconStart, programIconEnd, programIconStart2, programIconEnd2);
                                        }

                                        // Icon fallback order: the feed's icon, then the plugin's
                                        // defaultProgramImage, then a built-in resource address.
                                        if (theProgramIcon == "")
                                        {
                                            if (theDefaultImage != "")
                                            {
                                                theProgramIcon = theDefaultImage;
                                            }
                                            else
                                            {
                                                theProgramIcon = "resx://TunerFreeMCE/TunerFreeMCE.Resources/NoIcon";
                                            }
                                        }

                                        // A relative icon, including a relative default image,
                                        // becomes a file address under the plugin folder.
                                        if (!theProgramIcon.Contains("://"))
                                        {
                                            theProgramIcon = "file://" + pluginDirectory + "\\" + theProgramIcon;
                                        }

                                        // Program id
                                        if (programIdNodes != "")
                                        {
                                            theProgramId = getXMLValue(programNode, programIdNodes, programIdAttrNode, programIdFindAttrNode, programIdFindAttrValueNode, namespaceManager);
                                        }
                                        else
                                        {
                                            theProgramId = getStartEndValue(programNode.InnerText, programIdStart, programIdEnd, programIdStart2, programIdEnd2);
                                        }

                                        // Channel prefix tag
                                        string channelPrefix;
                                        // The prefix is taken from the element's text only, with
                                        // no attribute filtering.
                                        if (channelPrefixTag != "")
                                        {
                                            channelPrefix = getXMLValue(programNode, channelPrefixTag, "", "", "", namespaceManager);
                                        }
                                        else
                                        {
                                            channelPrefix = "";
                                        }

                                        // Now it's all parsed, just add it to the list

                                        TVProgram thisProgram = new TVProgram(thePrograms, theLink, theEpisode, theProgramIcon, theDescription, provider, "", theDateTime, channelPrefix + channelCode, smallLogo, theProgramId, programType);

                                        // The program's channel is the prefix read from the feed
                                        // followed by the config's channel code; with no prefix
                                        // tag it is just the code.
                                        programList.Add(thisProgram);
                                    }
                                }
                                else
                                {
                                    // This text has no newline of its own; the channel's status
                                    // line and a newline are added right after it.
                                    ProcessingProgressInt += "Failed. No feed content";
                                }


                                // The channel's last status line moves into the permanent log; a
                                // channel with no feed URL or no programTag skips this and leaves
                                // no line.
                                ProcessingProgressInt = ProcessingProgressInt + ProcessingProgressLine + "\n";
                                ProcessingProgress = ProcessingProgressInt;
                            }
                        }
                    }

                    else
                    {
                        // The missing-config message has no trailing newline, so the next log
                        // entry follows on the same line.
                        ProcessingProgressInt = ProcessingProgressInt + "Failed. No feed config file:" + configFile;
                        ProcessingProgress = ProcessingProgressInt;
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is logged and the loop goes on to the next folder;
                    // programs added before the failure stay in the list.
                    ProcessingProgressInt = ProcessingProgressInt + "Failed. " + configFile + ": " + ex.Message + "\n";
                    ProcessingProgress = ProcessingProgressInt;
                }

                // The list is written after every folder, including failed ones, so the saved copy
                // keeps up with each plugin.
                programList.WriteToFile();
            }
            // Set after the whole pass, even if every plugin failed; it is never reset to false.
            isLoaded = true;

            return programList;

        }

        /// <summary>
        /// Tells whether path, once made absolute, lies under baseDirectory, with a
        /// case-insensitive comparison; an empty base means the current directory.
        /// </summary>
        private static bool isInsideDirectory(string baseDirectory, string path)
        {
            // Exactly one separator is put on the end of the base, so "C:\p\a" becomes "C:\p\a\"
            // and a sibling such as "C:\p\ab\x" does not match it.
            string basePath = Path.GetFullPath(baseDirectory == "" ? "." : baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so "C:\p\a\..\b\x.exe" becomes "C:\p\b\x.exe"
            // and falls outside "C:\p\a\".
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed text of the first element with this name anywhere in the config, or
        /// "" if there is none; callers treat "" as not configured.
        /// </summary>
        public string getTagValue(XmlDocument configNode, string tagName)
        {
            string tagValue = "";

            if (configNode.GetElementsByTagName(tagName).Count > 0)
            {
                tagValue = configNode.GetElementsByTagName(tagName).Item(0).InnerText.Trim();
            }

            return tagValue;
        }

        /// <summary>
        /// Returns the trimmed value of one attribute on the first element of that name, or "" when
        /// the attribute name is empty or the element or attribute is missing.
        /// </summary>
        public string getTagAttrValue(XmlDocument configNode, string tagName, string attributeName)
        {
            string TagValue = "";

            if ((attributeName != "") && (configNode.GetElementsByTagName(tagName).Count > 0) && (configNode.GetElementsByTagName(tagName).Item(0).Attributes[attributeName] != null))
            {
                TagValue = configNode.GetElementsByTagName(tagName).Item(0).Attributes[attributeName].Value.Trim();
            }

            return TagValue;
        }

        /// <summary>
        /// Returns the trimmed value of the first descendant of programNode with the given tag:
        /// either the attribute named by attributeValue, when that is set and present, or else the
        /// element's text. Elements whose findAttr attribute has a different value are skipped,
        /// while elements lacking that attribute are used. If nothing matches, it returns "".
        /// </summary>
        public string getXMLValue(XmlNode programNode, string tagName, string attributeValue, string attributeFindName, string attributeFindValue, XmlNamespaceManager namespaceManager)
        {
            string namespaceURI = "";

            string value = tagName;

            // "prefix:name" is split so that name is searched in the namespace mapped to prefix;
            // only the first two parts are used.
            if (tagName.Contains(":"))
            {
                string[] namespaceList = tagName.Split(':');

                value = namespaceList[1];

                namespaceURI = namespaceManager.LookupNamespace(namespaceList[0]);
                {
                    // An unknown prefix falls back to the full "prefix:name" with an empty
                    // namespace URI.
                    if (namespaceURI == null)
                    {
                        value = tagName;
                        namespaceURI = "";
                    }
                }
            }

            string titleExtract = "";

            if (tagName != "")
            {
                // programNode comes from GetElementsByTagName, so it is an element and the cast
                // holds for the callers in this file.
                XmlElement node = (XmlElement)programNode;
                XmlNodeList nodeList = node.GetElementsByTagName(value, namespaceURI);

                foreach (XmlNode aNode in nodeList)
                {
                    // Every branch that takes a value ends with break, so the first element that
                    // passes the filter decides the result.
                    if ((attributeFindName != "") && (aNode.Attributes[attributeFindName] != null))
                    {
                        if (aNode.Attributes[attributeFindName].Value != attributeFindValue)
                        {
                            continue;
                        }
                        if (attributeValue != "" && (aNode.Attributes[attributeValue] != null))
                        {
                            titleExtract = aNode.Attributes[attributeValue].Value.Trim();
                            break;
                        }
                        else
                        {
                            titleExtract = aNode.InnerText.Trim();
                            break;
                        }
                    }
                    else
                    {
                        // An element without the find attribute is treated as a match even when a
                        // find value is configured.
                        if (attributeValue != "" && (aNode.Attributes[attributeValue] != null))
                        {
                            titleExtract = aNode.Attributes[attributeValue].Value.Trim();
                            break;
                        }
                        else
                        {
                            titleExtract = aNode.InnerText.Trim();
                            break;
                        }
                    }
                }
            }
            return titleExtract;
        }

        /// <summary>
        /// Returns the text between markers: after the first startTag, then, if startTag2 is set,
        /// after the next startTag2; it ends at the first endTag after that and, if endTag2 is set,
        /// at the next endTag2 from there. For "x&lt;t&gt;Hello&lt;/t&gt;y" with "&lt;t&gt;" and
        /// "&lt;/t&gt;", the start is 4, the end is 9, and the result is "Hello". Anything not
        /// found gives "".
        /// </summary>
        public string getStartEndValue(string document, string startTag, string endTag, string startTag2, string endTag2)
        {

            string titleExtract = "";

            // An empty startTag matches at 0; with an empty endTag the end equals the start, so an
            // unconfigured field yields "".
            int titleStartPoint = document.IndexOf(startTag);

            if (titleStartPoint >= 0)
            {
                titleStartPoint = titleStartPoint + startTag.Length;

                // A missing startTag2 sets the start to -1, which the checks below turn into an
                // empty result.
                if (startTag2 != "")
                {
                    titleStartPoint = document.IndexOf(startTag2, titleStartPoint);

                    if (titleStartPoint >= 0)
                    {
                        titleStartPoint = titleStartPoint + startTag2.Length;
                    }
                }

                if (titleStartPoint >= 0)
                {
                    // endTag is searched for only after the start, so an earlier end marker in the
                    // text is ignored.
                    int titleEndPoint = document.IndexOf(endTag, titleStartPoint);

                    if (titleEndPoint >= 0)
                    {
                        // endTag2 is searched for from the position of endTag itself, so the cut
                        // stops before endTag2, not before endTag.
                        if (endTag2 != "")
                        {
                            titleEndPoint = document.IndexOf(endTag2, titleEndPoint);
                        }
                    }

                    // The end must lie strictly after the start, so an empty span or a missing end
                    // marker returns "".
                    if (titleStartPoint >= 0 && titleEndPoint > titleStartPoint)
                    {
                        titleExtract = document.Substring(titleStartPoint, titleEndPoint - titleStartPoint);
                    }

                }
            }

            return titleExtract;
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// Returns a new list with only the visible channels; changes to it do not affect the
        /// stored list.
        /// </summary>
        public List<PluginChannel> getPluginChannels()
        {
            return _pluginChannels.FindAll(p1 => p1.Visible == true);
        }

        /// <summary>
        /// Clears and drops the channel list; after this, loadPluginChannels, addPluginChannel and
        /// getPluginChannels throw on the null list.
        /// </summary>
        public void Dispose()
        {
            _pluginChannels.Clear();
            _pluginChannels = null;
        }
        #endregion

    }

    /// <summary>
    /// One channel as declared in a plugin config, with logo and background already turned into
    /// full addresses by addPluginChannel.
    /// </summary>
    public class PluginChannel
    {
        #region Public Fields
        
        public string ChannelName;
        public string ChannelCode ;
        public string ChannelLogo ;
        public string ProgramType ;
        public string BackgroundLogo;
        public string Country;
        public bool Visible;
        
        #endregion

        #region Constructors

        /// <summary>
        /// Stores the values as given; no checks are made here.
        /// </summary>
        public PluginChannel(string channelName, string channelCode, string channelLogo, string backgroundLogo, string programType, string country, bool visible)
        {
            ChannelName = channelName;
            ChannelCode = channelCode;
            ChannelLogo = channelLogo;
            BackgroundLogo = backgroundLogo;
            ProgramType = programType;
            Country = country;
            Visible = visible;
        }

        #endregion
    }
}
