using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.TV.Scheduling;
using Microsoft.Win32;
using TunerFreeMCECore;
using Xunit;

// The tests share the machine's settings and data folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TunerFreeMCE.Tests
{
    /// <summary>
    /// The machine the tests drive: the installed directory the build fills, the web stand-in
    /// answering from a copy of stubs/data, and clean settings and data folders for each test.
    /// </summary>
    public static class Machine
    {
        public static readonly string Installed = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Data;
        public static readonly string WebLog;
        public static readonly string BrowserLog;
        public static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        static Machine()
        {
            string root = Path.Combine(Path.GetTempPath(), "tunerfree-tests-" + Process.GetCurrentProcess().Id);
            Data = Path.Combine(root, "data");
            WebLog = Path.Combine(root, "web.log");
            BrowserLog = Path.Combine(root, "browser.log");
            CopyFolder(Path.Combine(Installed, "..", "stubs", "data"), Data);

            WebStub.WebStub stub = new WebStub.WebStub(0, Data, WebLog);
            new Thread(stub.Serve) { IsBackground = true }.Start();
            string proxy = "http://127.0.0.1:" + stub.Port;
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            Environment.SetEnvironmentVariable("http_proxy", proxy);

            // xdg-open hands the pages the add-in opens to BROWSER, which records them.
            string browser = Path.Combine(root, "browser.sh");
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> '" + BrowserLog + "'\n");
            Process.Start("chmod", "+x '" + browser + "'").WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", browser);
        }

        /// <summary>
        /// A clean machine: no settings, no data folders, a new host, an empty request log.
        /// </summary>
        public static void Clean()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\MelriLio\\TunerFreeMCE", false);
            foreach (string folder in new string[] { "MelriLio", "MillieSoft" })
            {
                if (Directory.Exists(Path.Combine(DataFolder, folder)))
                    Directory.Delete(Path.Combine(DataFolder, folder), true);
            }
            File.WriteAllText(WebLog, "");
            File.WriteAllText(BrowserLog, "");
            AddInHost.Current = new AddInHost();
            EventSchedule.Requests.Clear();
        }

        /// <summary>The requests the web stand-in got since the test began.</summary>
        public static string Requests
        {
            get { return File.ReadAllText(WebLog); }
        }

        /// <summary>Runs a program of the installed directory under Mono, as its user would.</summary>
        public static int Run(string program, string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Installed, program) + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardInput = true;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(300000), program + " did not finish");
                return process.ExitCode;
            }
        }

        /// <summary>Settings as the programs read them.</summary>
        public static Preferences Settings()
        {
            Preferences prefs = new Preferences();
            prefs.loadPreferences("");
            return prefs;
        }

        public static void Store(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\MelriLio\\TunerFreeMCE"))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>The programme cache as the add-in reads it.</summary>
        public static List<TVProgram> Cache()
        {
            TVProgramList list = new TVProgramList();
            Assert.True(list.LoadFromFile(Settings()));
            return list.thePrograms;
        }

        /// <summary>Writes programList.dat and programNames.dat, as the cache builder does.</summary>
        public static void WriteCache(params TVProgram[] programs)
        {
            TVProgramList list = new TVProgramList();
            list.thePrograms.AddRange(programs);
            list.WriteToFile();
        }

        public static TVProgram Program(string name, string episode, string provider, string channel, string id, string type, DateTime date)
        {
            return new TVProgram(name, "http://www.example.test/" + id, episode, "http://www.example.test/" + id + ".jpg",
                "About " + name + " " + episode, provider, "", date, channel, "http://www.example.test/" + channel + ".gif", id, type);
        }

        /// <summary>The update site's plug-in, enabled as the preferences' plug-ins tab leaves it.</summary>
        public static AvailablePlugin EnablePlugin()
        {
            AvailablePlugins plugins = new AvailablePlugins();
            plugins.availablePluginChannels.Add(new AvailablePlugin("UK Channels", "ukchannels", "http://updates.example/downloads/plugins/ukchannels.zip", "", "", "", true));
            plugins.saveAvailablePlugins();
            return plugins.availablePluginChannels[0];
        }

        /// <summary>The update site's plug-in, enabled and installed.</summary>
        public static void InstallPlugin()
        {
            EnablePlugin().installPlugin(Settings());
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }

    /// <summary>Each test starts on a clean machine.</summary>
    public abstract class MachineTest
    {
        protected MachineTest()
        {
            Machine.Clean();
        }
    }
}
