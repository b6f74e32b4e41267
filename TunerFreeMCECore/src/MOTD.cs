/*
 * Picks messages of the day to show, weighted by priority, from a list kept as an XML file in
 * shared application data and refreshed by download. loadMOTDList or downloadLatestMOTD fills
 * motdList. getFirstMessage then builds expandedList and a starting position, and getNextMessage
 * steps through that same expandedList, so getFirstMessage must run first. saveMOTDList writes
 * motdList back in the same XML form.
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
    public class MOTDList
    {
        public List<MOTD> motdList;
        private string motdFile;
        private bool _motdListLoaded = false;
        /// <summary>
        /// Each unexpired message appears here once per unit of priority, so a random index favours
        /// higher priorities.
        /// </summary>
        private List<MOTD> expandedList;
        private int currentMessageNumber;

        public MOTDList()
        {
            motdList = new List<MOTD>();
            motdFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft\TunerFreeMCE\TunerFreeMOTD.dat";
        }

        public MOTD getFirstMessage(Preferences prefs)
        {
            expandedList = new List<MOTD>();
            foreach (MOTD m in motdList)
            {
                // An unexpired priority-0 message wins outright. It is returned at once, later
                // messages are never looked at, and no random pick is made.
                if (m.priority == 0 && m.expiryDate >= System.DateTime.Now)
                {
                    // Kept in the list, so the next message has this one to follow.
                    currentMessageNumber = expandedList.Count;
                    expandedList.Add(m);
                    return m;
                }
                if (m.expiryDate >= System.DateTime.Now)
                {
                    // For example, with unexpired messages A at priority 3 and B at priority 1,
                    // expandedList is A,A,A,B and the first pick is A three times in four. A
                    // negative priority adds nothing, the same as an expired message.
                    for (int i = 0; i < m.priority; i++)
                    {
                        // A message whose text contains the string checked here is added only when
                        // prefs.ProgramName contains it too; the priority-0 path above skips this
                        // check.
                        if (prefs.ProgramName.Contains("TunerFree") || !m.messageText.Contains("TunerFree"))
                        {
                            expandedList.Add(m);
                        }
                    }
                }
            }
            // With no message left to show, an empty one stands in.
            if (expandedList.Count == 0)
                expandedList.Add(new MOTD("", "", "", 0, System.DateTime.Now));
            var random = new Random();
            currentMessageNumber = random.Next(0, expandedList.Count);
            return expandedList[currentMessageNumber];
        }

        /// <summary>
        /// Steps forward and wraps; for example, with 4 entries index 3 goes to 0. Repeated entries
        /// mean the same message can come up twice in a row. Calling this before getFirstMessage
        /// throws, because expandedList is still null.
        /// </summary>
        public MOTD getNextMessage()
        {
            currentMessageNumber = (currentMessageNumber + 1) % expandedList.Count;
            return expandedList[currentMessageNumber];
        }

        /// <summary>
        /// Downloads the file first only when none exists locally. A failed download or an
        /// unreadable file leaves motdList empty, with no error raised or logged.
        /// </summary>
        public void loadMOTDList()
        {
            try
            {
                if (!File.Exists(motdFile))
                {
                    // Creates the folder named by everything before the last backslash of
                    // motdFile.
                    System.IO.Directory.CreateDirectory(motdFile.Substring(0, motdFile.LastIndexOf('\\')));
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile("http://updates.example/tunerfree_motd/TunerFreeMOTD.dat",motdFile);
                    }
                }

                using (Stream motdListStream = File.Open(motdFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                {
                    XmlSerializer listSerializer = new XmlSerializer(typeof(List<MOTD>));
                    motdList = (List<MOTD>)listSerializer.Deserialize(motdListStream);
                    motdListStream.Close();
                }
            }
            catch (Exception ex)
            {
                motdList = new List<MOTD>();
            }
            _motdListLoaded = true;
        }

        public void saveMOTDList()
        {
            Stream motdListStream;
            if (File.Exists(motdFile))
            {
                motdListStream = File.Open(motdFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            else
            {
                string fileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MillieSoft";
                if (!System.IO.Directory.Exists(fileDir))
                    System.IO.Directory.CreateDirectory(fileDir);
                fileDir = fileDir + @"\TunerFreeMCE";
                if (!System.IO.Directory.Exists(fileDir))
                    System.IO.Directory.CreateDirectory(fileDir);

                // Only a newly created file gets the Users rule, so other accounts can overwrite
                // it later.
                motdListStream = File.Create(motdFile);
                try
                {
                    FileSecurity fSec = File.GetAccessControl(motdFile);
                    fSec.AddAccessRule(new FileSystemAccessRule("Users",
                                           FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(motdFile, fSec);
                }
                catch (PlatformNotSupportedException) { } // no Users group to grant to here
                catch (Exception) { motdListStream.Close(); throw; }
            }

            XmlSerializer listSerializer = new XmlSerializer(typeof(List<MOTD>));

            using (motdListStream)
                listSerializer.Serialize(motdListStream, motdList);
        }

        /// <summary>
        /// Downloads over the local file, then reloads it. Because loadMOTDList swallows its own
        /// errors, a downloaded file that won't parse gives an empty list with no log entry.
        /// </summary>
        public void downloadLatestMOTD(Preferences prefs)
        {
            // do not delete the old motd file, because if there is a downalod error, we end up with no motds
            try
            {
                System.IO.Directory.CreateDirectory(motdFile.Substring(0, motdFile.LastIndexOf('\\')));
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile("http://updates.example/tunerfree_motd/TunerFreeMOTD.dat", motdFile);
                }
                loadMOTDList();
            }
            catch (System.Exception ex)
            {
                prefs.LogToFile(ex.Message);
            }

        }
    }

    public class MOTD
    {
        public string messageText;
        public string messageTitle;
        public string imageURL;
        public int priority;
        public DateTime expiryDate;

        /// <summary>
        /// XmlSerializer calls this and then sets only the fields found in the file. So an entry
        /// with no expiry date expires a day after it is loaded, one with no priority counts once,
        /// and messageTitle stays null.
        /// </summary>
        public MOTD()
        {
            messageText = "";
            imageURL = "";
            priority = 1;
            expiryDate = System.DateTime.Now.AddDays(1);
        }

        public MOTD(string messageTitle, string messageText, string imageURL, int priority, DateTime expiryDate)
        {
            this.messageTitle = messageTitle;
            this.messageText = messageText;
            this.imageURL = imageURL;
            this.priority = priority;
            this.expiryDate = expiryDate;
        }

    }
}
