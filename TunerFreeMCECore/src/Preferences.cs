/*
 * Keeps the add-in's settings as public fields mirrored to one registry key. loadPreferences fills
 * them, using defaults for absent values, and creates a machine id on first use; savePreferences
 * writes most of them back. The class also provides the shared HTTP GET used by the sources, with
 * a cookie jar kept across fetches. Further helpers cover logging, entity decoding, the
 * resolutions download, a licence check and posting to Twitter through OAuthTwitter. The cookie
 * jar and the licence answer are static, so every instance shares them. Each registry access opens
 * the key with CreateSubKey, which creates it when absent and opens it for writing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace TunerFreeMCECore
{
    /// <summary>
    /// The settings every part shares, kept in HKLM\SOFTWARE\MelriLio\TunerFreeMCE, one value per
    /// member of the same name; numbers and dates are stored as invariant-culture strings. It also
    /// holds the web fetches, the log and the licence check.
    /// </summary>
    public class Preferences
    {
        private const string keyPath = "SOFTWARE\\MelriLio\\TunerFreeMCE";

        /// <summary>
        /// These defaults hold until loadPreferences runs. Switches use "1" for on, and
        /// BaseChannelList treats any other value as off.
        /// </summary>
        public string bbc_type = "FLASH";
        public string bbc_radio = "1";
        public string getBBC = "1";
        public string getITV = "1";
        public string getC4 = "1";
        public string getFive = "1";
        public string getMSN = "1";
        public string getHulu = "1";
        public string getBBCAudioDescribed = "1";
        public string getBBCSigned = "1";
        public string bbc_alba = "0";
        public string bbc_scotland = "0";
        public string bbc_ireland = "0";
        public string bbc_wales = "0";
        public string autoFavorites = "1";
        public string defaultHighRes = "";
        public string skipMessages = "";
        public string defaultCountry = "UK";
        public string switchUKCommand = "";
        public string switchUSCommand = "";
        public string switchOtherVPNCommand = "";
        public string killVPNCommand = "";
        public string registrationEmail = "";
        public string registrationKey = "";
        public string ignoreVersion = "";
        public string twitterToken = "";
        public string twitterTokenSecret = "";
        public string cacheLocation = "";
        public string logFile = "";
        /// <summary>
        /// Identifies this machine to the licence check; created once and then kept.
        /// </summary>
        public string localGUID = "";
        public string OverrideCode = "";
        public string ProgramName = "TunerFree MCE";
        public string installedDirectory = "";
        /// <summary>
        /// Loaded but never consulted by getCacheInterval, which reads the registry itself.
        /// </summary>
        public double cacheInterval = 0;
        /// <summary>
        /// Multiplies the ITV click delay; 1.0 leaves it unchanged.
        /// </summary>
        public double speedFactor = 1.0;
        public int screensaverInterval = 0;
        public DateTime remindDate = DateTime.MinValue;

        /// <summary>
        /// The stored wait before the ITV click, before the click speed is applied.
        /// </summary>
        private int baseClickDelay = 5000;

        /// <summary>
        /// Cookies that fetches were given, for every site, kept for the life of the process.
        /// </summary>
        private static CookieContainer cookieJar = new CookieContainer();

        /// <summary>
        /// The licence server's answer, asked once per process unless isLicensed(true).
        /// </summary>
        private static bool? licensed = null;

        public Preferences()
        {
        }

        /// <summary>
        /// The wait in milliseconds before the ITV click: the stored delay times the click speed.
        /// </summary>
        public int itvClickDelay
        {
            // With 5000 and 1.5 this gives 7500 ms. The cast truncates, so 5000 × 0.3333 = 1666.5
            // gives 1666.
            get { return (int)(baseClickDelay * speedFactor); }
        }

        public void loadPreferences(string directory)
        {
            if (directory == "")
            {
                directory = Path.GetDirectoryName(typeof(Preferences).Assembly.Location);
            }
            installedDirectory = "file://" + directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            // Opened writable even for reading, since the first load may also write localGUID.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // Every value is read as text; a number stored in another registry type is
                // converted with the invariant culture.
                bbc_type = read(key, "bbc_type", "FLASH");
                bbc_radio = read(key, "bbc_radio", "1");
                getBBC = read(key, "getBBC", "1");
                getITV = read(key, "getITV", "1");
                getC4 = read(key, "getC4", "1");
                getFive = read(key, "getFive", "1");
                getMSN = read(key, "getMSN", "1");
                getHulu = read(key, "getHulu", "1");
                getBBCAudioDescribed = read(key, "getBBCAudioDescribed", "1");
                getBBCSigned = read(key, "getBBCSigned", "1");
                bbc_alba = read(key, "bbc_alba", "0");
                bbc_scotland = read(key, "bbc_scotland", "0");
                bbc_ireland = read(key, "bbc_ireland", "0");
                bbc_wales = read(key, "bbc_wales", "0");
                autoFavorites = read(key, "autoFavorites", "1");
                defaultHighRes = read(key, "defaultHighRes", "");
                skipMessages = read(key, "skipMessages", "");
                defaultCountry = read(key, "defaultCountry", "UK");
                switchUKCommand = read(key, "switchUKCommand", "");
                switchUSCommand = read(key, "switchUSCommand", "");
                switchOtherVPNCommand = read(key, "switchOtherVPNCommand", "");
                killVPNCommand = read(key, "killVPNCommand", "");
                registrationEmail = read(key, "registrationEmail", "");
                registrationKey = read(key, "registrationKey", "");
                ignoreVersion = read(key, "ignoreVersion", "");
                twitterToken = read(key, "twitterToken", "");
                twitterTokenSecret = read(key, "twitterTokenSecret", "");
                cacheLocation = read(key, "cacheLocation", "");
                logFile = read(key, "logFile", "");
                OverrideCode = read(key, "OverrideCode", "");
                ProgramName = read(key, "ProgramName", "TunerFree MCE");
                // A stored value that is not a number throws FormatException here and stops the
                // load, so the fields after it keep their earlier values.
                cacheInterval = double.Parse(read(key, "cacheInterval", "0"), CultureInfo.InvariantCulture);
                speedFactor = double.Parse(read(key, "speedFactor", "1"), CultureInfo.InvariantCulture);
                screensaverInterval = int.Parse(read(key, "screensaverInterval", "0"), CultureInfo.InvariantCulture);
                // Stored under the name "itvClickDelay"; the property of that name applies
                // speedFactor on top.
                baseClickDelay = int.Parse(read(key, "itvClickDelay", "5000"), CultureInfo.InvariantCulture);
                // An absent date falls back to DateTime.MinValue in round-trip form; RoundtripKind
                // preserves the Kind it was saved with.
                remindDate = DateTime.Parse(read(key, "remindDate", DateTime.MinValue.ToString("o")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                localGUID = read(key, "localGUID", "");
                // Written on the first load, so later loads and licence checks see the same id.
                if (localGUID == "")
                {
                    localGUID = Guid.NewGuid().ToString();
                    key.SetValue("localGUID", localGUID);
                }
            }
        }

        /// <summary>
        /// Only the values listed here are written. Others, such as localGUID, logFile or the click
        /// delay, stay as they already are in the registry.
        /// </summary>
        public void savePreferences()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("bbc_type", bbc_type);
                key.SetValue("bbc_radio", bbc_radio);
                key.SetValue("getBBC", getBBC);
                key.SetValue("getITV", getITV);
                key.SetValue("getC4", getC4);
                key.SetValue("getFive", getFive);
                key.SetValue("getMSN", getMSN);
                key.SetValue("getHulu", getHulu);
                key.SetValue("getBBCAudioDescribed", getBBCAudioDescribed);
                key.SetValue("getBBCSigned", getBBCSigned);
                key.SetValue("autoFavorites", autoFavorites);
                key.SetValue("defaultHighRes", defaultHighRes);
                key.SetValue("skipMessages", skipMessages);
                key.SetValue("defaultCountry", defaultCountry);
                key.SetValue("switchUKCommand", switchUKCommand);
                key.SetValue("switchUSCommand", switchUSCommand);
                key.SetValue("killVPNCommand", killVPNCommand);
                key.SetValue("registrationEmail", registrationEmail);
                key.SetValue("registrationKey", registrationKey);
                key.SetValue("ignoreVersion", ignoreVersion);
                key.SetValue("twitterToken", twitterToken);
                key.SetValue("twitterTokenSecret", twitterTokenSecret);
                // "R" keeps every digit, so parsing gives back the same double; 0.1 is stored as
                // "0.1".
                key.SetValue("cacheInterval", cacheInterval.ToString("R", CultureInfo.InvariantCulture));
                key.SetValue("speedFactor", speedFactor.ToString("R", CultureInfo.InvariantCulture));
                key.SetValue("screensaverInterval", screensaverInterval.ToString(CultureInfo.InvariantCulture));
                // The "o" format is the one loadPreferences parses with RoundtripKind.
                key.SetValue("remindDate", remindDate.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        private static string read(RegistryKey key, string name, string defaultValue)
        {
            // GetValue returns the default only when the name is absent; any stored type becomes
            // text.
            return Convert.ToString(key.GetValue(name, defaultValue), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Read afresh from the settings, so a service that loaded nothing sees what was saved.
        /// </summary>
        public double getCacheInterval()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                return double.Parse(read(key, "cacheInterval", "0"), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Stored at once, so other parts can tell what plays now; both "" when nothing plays.
        /// </summary>
        public void setWatchingProgram(string provider, string action)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("watchingProvider", provider);
                key.SetValue("watchingAction", action);
            }
        }

        /// <summary>
        /// Uses a 30-second timeout and the shared cookie jar.
        /// </summary>
        public string getWebPage(string url)
        {
            return getWebPage(url, 30000);
        }

        public string getWebPage(string url, int timeoutMs)
        {
            // With the shared jar as the request's container, cookies from the response are stored
            // in it directly.
            return getWebPage(url, timeoutMs, cookieJar);
        }

        /// <summary>
        /// A GET through the machine's proxy setting; the body as UTF-8 text, "" when it fails.
        /// </summary>
        public string getWebPage(string url, int timeoutMs, CookieContainer cookies)
        {
            try
            {
                HttpWebRequest getReq = (HttpWebRequest)WebRequest.Create(url);
                getReq.Method = "GET";
                getReq.Timeout = timeoutMs;
                getReq.CookieContainer = cookies;
                using (HttpWebResponse getResp = (HttpWebResponse)getReq.GetResponse())
                using (StreamReader sr = new StreamReader(getResp.GetResponseStream(), Encoding.UTF8))
                {
                    // When the caller passed its own container, the response's cookies are also
                    // copied into the shared jar so later fetches send them.
                    if (cookies != cookieJar)
                    {
                        cookieJar.Add(getResp.Cookies);
                    }
                    return sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Timeouts, error statuses and malformed URLs all give "", which callers test for.
                return "";
            }
        }

        /// <summary>
        /// The cookies earlier fetches from this site were given.
        /// </summary>
        public CookieContainer GetUriCookieContainer(string url)
        {
            // A copy, so cookies later added to it stay out of the shared jar.
            CookieContainer cookies = new CookieContainer();
            cookies.Add(cookieJar.GetCookies(new Uri(url)));
            return cookies;
        }

        public void LogToFile(string contents)
        {
            // Logging is off while logFile is ""; each call appends one line and creates the file
            // if needed.
            if (logFile != "")
            {
                File.AppendAllText(logFile, contents + Environment.NewLine);
            }
        }

        /// <summary>
        /// Decodes the entities scraped pages carry.
        /// </summary>
        public string cleanString(string inStr)
        {
            // Turns entities such as "&amp;" into "&".
            return System.Web.HttpUtility.HtmlDecode(inStr);
        }

        public string xmlSafeString(string inStr)
        {
            // Escapes <, >, &, " and ' so the text can sit inside XML.
            return System.Security.SecurityElement.Escape(inStr);
        }

        /// <summary>
        /// Fetches the current resolutions file beside the messages; the old copy stays when the
        /// fetch fails.
        /// </summary>
        public void getLatestResolutions(bool force)
        {
            // Stored under common application data, so every user shares one copy.
            string fileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft\TunerFreeMCE";
            string resolutionsFile = fileDir + @"\resolutions.xml";
            // Without force, an existing file is kept and nothing is fetched.
            if (!force && File.Exists(resolutionsFile))
            {
                return;
            }
            string resolutions = getWebPage("http://updates.example/tunerfree_motd/resolutions.xml");
            // "" means the fetch failed, so the old file stays; the folder is created only when
            // there is something to write.
            if (resolutions != "")
            {
                Directory.CreateDirectory(fileDir);
                File.WriteAllText(resolutionsFile, resolutions);
            }
        }

        public bool isLicensed()
        {
            return isLicensed(false);
        }

        /// <summary>
        /// True only when the vendor's licence server confirms the e-mail, key and machine id.
        /// </summary>
        public bool isLicensed(bool askAgain)
        {
            // The answer is static, so one check serves all instances for the process; askAgain
            // forces a new one.
            if (licensed == null || askAgain)
            {
                // Each value is escaped. A failed fetch gives "", which counts as unlicensed and
                // stays cached until askAgain.
                string answer = getWebPage("http://www.vendor.example/downloads/check_license.php?email=" + Uri.EscapeDataString(registrationEmail)
                    + "&key=" + Uri.EscapeDataString(registrationKey) + "&product_guid=" + Uri.EscapeDataString(localGUID));
                // Only the exact trimmed reply "VALID|" followed by this machine's id counts; a
                // reply naming another id fails.
                licensed = answer.Trim() == "VALID|" + localGUID;
            }
            return licensed.Value;
        }

        public void PostToTwitter(string text)
        {
            // A new client for each post, signed with the saved access token and secret.
            OAuthTwitter twitterOAuth = new OAuthTwitter();
            twitterOAuth.Token = twitterToken;
            twitterOAuth.TokenSecret = twitterTokenSecret;
            // The status is escaped once here and encoded again inside the signature. The reply is
            // ignored, so a failed post is silent.
            twitterOAuth.oAuthWebRequest(OAuthTwitter.Method.POST, "http://api.twitter.com/1/statuses/update.xml", "status=" + Uri.EscapeDataString(text));
        }
    }
}
