/*
 * Keeps the local list of installable plugins, stored as XML in a shared application-data file,
 * and refreshes it from a published list. downloadLatestPlugins is the main path. It reads the
 * remote list and loads the local one if loadAvailablePlugins has not run yet. It then reinstalls
 * every enabled plugin whose version went up, replaces the local list with the remote one and
 * writes it back through saveAvailablePlugins. AvailablePlugin holds one entry and downloads its
 * archive and unpacks it with an external unzip program.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Net;
using TunerFreeMCECore;

namespace TunerFreeMCECore
{
    public class AvailablePlugins
    {
        /// <summary>
        /// Every load and download replaces this list wholesale, so a reference taken earlier keeps
        /// pointing at the old list.
        /// </summary>
        public List<AvailablePlugin> availablePluginChannels;
        private string availablePluginsFile;
        /// <summary>
        /// Set after any load attempt, failed or not, so downloadLatestPlugins loads the saved list
        /// at most once per instance.
        /// </summary>
        private bool _availablePluginsLoaded = false;

        public AvailablePlugins()
        {
            availablePluginChannels = new List<AvailablePlugin>();
            availablePluginsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft\TunerFreeMCE\availablePlugins.dat";
        }

        public void loadAvailablePlugins()
        {
            try
            {
                // A missing file is not an error; it only means nothing has been saved yet, so the
                // list starts empty.
                if (File.Exists(availablePluginsFile))
                {
                    // FileShare.ReadWrite lets this read proceed while another handle has the file
                    // open for writing, such as a save that allows reads.
                    using (Stream availablePluginListStream = File.Open(availablePluginsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        XmlSerializer listSerializer = new XmlSerializer(typeof(List<AvailablePlugin>));
                        availablePluginChannels = (List<AvailablePlugin>)listSerializer.Deserialize(availablePluginListStream);
                        availablePluginListStream.Close();
                    }
                }
                else
                {
                    availablePluginChannels = new List<AvailablePlugin>();
                }
            }
            catch (Exception ex)
            {
                // The unreadable list is kept aside, since the next save writes over it.
                try { File.Copy(availablePluginsFile, availablePluginsFile + ".bad", true); } catch (IOException) { }
                // Whatever went wrong, callers get an empty list rather than an exception.
                availablePluginChannels = new List<AvailablePlugin>();
            }
            _availablePluginsLoaded = true;
        }

        /// <summary>
        /// Writes availablePluginChannels as XML. On the first save it also creates the folders and
        /// gives the local Users group full control of the new file, so other accounts can rewrite
        /// it later.
        /// </summary>
        public void saveAvailablePlugins()
        {
            Stream availablePluginsListStream;
            if (File.Exists(availablePluginsFile))
            {
                // FileMode.Create truncates the file. If serialization fails part way, the partial
                // file makes the next load fail, and that load moves it aside as .bad.
                availablePluginsListStream = File.Open(availablePluginsFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                string fileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft";
                if (!System.IO.Directory.Exists(fileDir))
                    System.IO.Directory.CreateDirectory(fileDir);
                fileDir = fileDir + @"\TunerFreeMCE";
                if (!System.IO.Directory.Exists(fileDir))
                    System.IO.Directory.CreateDirectory(fileDir);

                // The access rule is added only when the file is first created; an existing file
                // keeps whatever rights it already has.
                availablePluginsListStream = File.Create(availablePluginsFile);
                try
                {
                    FileSecurity fSec = File.GetAccessControl(availablePluginsFile);
                    fSec.AddAccessRule(new FileSystemAccessRule("Users",
                                           FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(availablePluginsFile, fSec);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { availablePluginsListStream.Close(); throw; }
            }

            XmlSerializer listSerializer = new XmlSerializer(typeof(List<AvailablePlugin>));

            // The using disposes the stream opened in either branch, which flushes the XML to
            // disk.
            using (availablePluginsListStream)
                listSerializer.Serialize(availablePluginsListStream, availablePluginChannels);
        }

        //Returns true if changes were found, false if no changes were found
        public bool downloadLatestPlugins(Preferences prefs)
        {
            // changesFound reports only changes in membership: an enabled plugin dropped from the
            // remote list, or a plugin code not yet known locally. Version upgrades install
            // quietly and leave it false.
            bool changesFound = false;
            try
            {
                string plXml = prefs.getWebPage("http://updates.example/downloads/plugins/plugins.xml");
                // An empty result skips everything, leaving the local list and file untouched.
                if (plXml != "")
                {
                    List<AvailablePlugin> newPluginList = new List<AvailablePlugin>();

                    using (StringReader availablePluginReader = new StringReader(plXml))
                    {
                        XmlSerializer Serializer = new XmlSerializer(typeof(List<AvailablePlugin>));
                        object chList = Serializer.Deserialize(availablePluginReader);
                        newPluginList = (List<AvailablePlugin>)chList;
                        availablePluginReader.Close();
                    }

                    // The local list must be loaded before comparing; otherwise every remote
                    // plugin would look new and no Enabled flags would carry over.
                    if (!_availablePluginsLoaded)
                        loadAvailablePlugins();

                    //go through the exiting plugins and for any that are enabled, see if they need updated/installed and if the still exist in the new list
                    foreach (AvailablePlugin currentlyAvailableChannel in availablePluginChannels)
                    {
                        if (currentlyAvailableChannel.Enabled)
                        {
                            // Matching is by PluginCode. A remote entry with a null PluginCode
                            // makes this throw; the outer catch logs it and the list is then not
                            // saved.
                            AvailablePlugin newPlChanel = newPluginList.Find(ch2 => ch2.PluginCode.Equals(currentlyAvailableChannel.PluginCode));
                            if (newPlChanel != null)
                            {
                                //we already have this channel and its still there, so lets update and re-install
                                newPlChanel.Enabled = true;
                                // An empty stored version always triggers an install, whatever the
                                // remote version is.
                                if (currentlyAvailableChannel.Version.Equals(""))
                                {
                                    // installPlugin throws if the download fails. That ends the
                                    // whole run in the outer catch before the save, so the stored
                                    // list keeps the old versions and the next run tries again.
                                    newPlChanel.installPlugin(prefs);
                                }
                                else
                                {
                                    // Versions compare part by part, so 1.10 is newer than 1.9.
                                    Version oldVersion;
                                    // TryParse needs at least major.minor. A stored "2" becomes
                                    // 0.0, so any parsable remote version such as "2.1" installs.
                                    // An unparsable remote version also becomes 0.0 and never
                                    // installs.
                                    if (!Version.TryParse(currentlyAvailableChannel.Version, out oldVersion))
                                        oldVersion = new Version(0, 0);
                                    Version newVersion;
                                    if (!Version.TryParse(newPlChanel.Version, out newVersion))
                                        newVersion = new Version(0, 0);
                                    if (newVersion > oldVersion)
                                        newPlChanel.installPlugin(prefs);
                                }
                            }
                            else
                            {
                                // An enabled plugin that is no longer published counts as a
                                // change; it is still dropped when the list is replaced below.
                                changesFound = true;
                            }
                        }
                    }

                    //go through the new plugins and look for any that don't exist in the current plugins
                    foreach (AvailablePlugin newAvailableChannel in newPluginList)
                    {
                        // This checks the old list, since availablePluginChannels is only replaced
                        // after this loop.
                        if (availablePluginChannels.Exists(ch2 => ch2.PluginCode.Equals(newAvailableChannel.PluginCode)) == false)
                        {
                            changesFound = true;
                        }
                        if (!newAvailableChannel.Enabled)
                        {
                            // Disabled entries are stored with an empty version. If one is enabled
                            // later, the first loop installs it on the next run whatever its
                            // remote version is.
                            newAvailableChannel.Version = "";
                        }
                    }
                    //Save the new plugin list, so that we can update it in the futuew
                    availablePluginChannels = newPluginList;
                    // Every enabled entry now stores the remote version number, so the next run
                    // compares against that.
                    saveAvailablePlugins();
                }
            }
            catch (System.Exception ex)
            {
                // Only the message is logged. changesFound may already be true if the failure came
                // after the first loop set it.
                prefs.LogToFile(ex.Message);
            }
            return changesFound;
        }
    }

    /// <summary>
    /// One entry of the plugin list. Its public fields are what XmlSerializer reads and writes, and
    /// the empty constructor is the one the serializer needs.
    /// </summary>
    public class AvailablePlugin
    {
        public string PluginName,
        PluginCode,
        DownloadURL,
        Version,
        Description,
        ImageURL;

        public bool Enabled;

        public AvailablePlugin()
        {
        }

        public AvailablePlugin(string pluginName, string pluginCode, string downloadURL, string version, string description, string imageURL, bool enabled)
        {
            PluginName = pluginName;
            PluginCode = pluginCode;
            DownloadURL = downloadURL;
            Description = description;
            ImageURL = imageURL;
            Version = version;
            Enabled = enabled;
        }

        /// <summary>
        /// This is the shared plugins folder plus PluginCode; installPlugin unpacks into the parent
        /// plugins folder, not into this path.
        /// </summary>
        public string installDirectory
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft\TunerFreeMCE\plugins\" + PluginCode;
            }
        }

        /// <summary>
        /// Downloads the archive named by DownloadURL into the shared plugins folder, unpacks it
        /// there with unzip.exe, blocks until that process exits, then deletes the archive.
        /// </summary>
        public void installPlugin(Preferences prefs)
        {
            string[] s = DownloadURL.Split('/');
            string tDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft\TunerFreeMCE\plugins\";
            // The archive takes the last URL segment as its name; for example, a DownloadURL
            // ending in /foo.zip is saved as plugins\foo.zip.
            string fName = tDir + s[s.Length - 1];
            if (!System.IO.Directory.Exists(tDir))
                System.IO.Directory.CreateDirectory(tDir);
            using (WebClient wc = new WebClient())
                wc.DownloadFile(DownloadURL, fName);

            // unzip.exe is looked for in prefs.installedDirectory with its first seven characters
            // dropped.
            System.Diagnostics.ProcessStartInfo pr = new System.Diagnostics.ProcessStartInfo(prefs.installedDirectory.Substring(7) + "unzip.exe");
            pr.CreateNoWindow = true;
            // -o lets unzip overwrite existing files without prompting, so a reinstall replaces
            // the previous files; -d names the folder to extract into.
            string args = "-o ";
            // Paths containing spaces are quoted so that unzip receives each one as a single
            // argument.
            if (fName.IndexOf(' ') != -1)
                args = args + "\"" + fName + "\"";
            else
                args = args + fName;
            args = args + " -d ";
            if (tDir.IndexOf(' ') != -1)
            {
                args = args + " \"" + tDir + "\"";
            }
            else
            {
                args = args + " " + tDir;
            }
            pr.Arguments = args.Replace('\\', '/'); // Mono reads a backslash in arguments as an escape
            // The log shows the arguments as they were before the slash replacement.
            prefs.LogToFile("extracting:" + args);
            pr.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            // Waiting here means the archive is deleted only after unzip has finished with it.
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(pr))
                p.WaitForExit();
            System.IO.File.Delete(fName);

        }


    }
}
