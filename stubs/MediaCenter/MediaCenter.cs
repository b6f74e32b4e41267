// Stand-in for Media Center's host library (Microsoft.MediaCenter.dll). Media Center is a host
// program and renderer that is not rebuilt: these types only let the add-in's code run, and keep
// what the host was asked to do (pages, dialogs, media, schedule requests) so that a run can be read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Microsoft.MediaCenter.Hosting;

namespace Microsoft.MediaCenter
{
    public enum MediaType
    {
        Video,
        Audio,
        Playlist
    }

    public enum PageId
    {
        ExtensibilityUrl
    }

    public enum DialogButtons
    {
        Ok = 1
    }

    /// <summary>
    /// Custom buttons answer 100, 101, 102 in the order they were given.
    /// </summary>
    public enum DialogResult
    {
        None = 0,
        Ok = 1
    }

    public delegate void DialogClosedCallback(DialogResult result);

    public class MediaCenterEnvironment
    {
        private MediaExperience _mediaExperience = new MediaExperience();

        /// <summary>Each dialog shown, as "caption: text".</summary>
        public List<string> DialogsShown = new List<string>();

        /// <summary>The answer a dialog with a callback gets; the caller may set it first.</summary>
        public DialogResult NextDialogResult = DialogResult.Ok;

        /// <summary>Each PlayMedia request, as "type: media".</summary>
        public List<string> MediaPlayed = new List<string>();

        /// <summary>Each NavigateToPage request, as "page: target".</summary>
        public List<string> PagesNavigated = new List<string>();

        public MediaExperience MediaExperience
        {
            get { return _mediaExperience; }
        }

        public void Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
        {
            // Records the dialog instead of showing it, and ignores the buttons, timeout and modal
            // flag; Media Center displays the dialog on screen.
            DialogsShown.Add(caption + ": " + text);
        }

        public void Dialog(string text, string caption, IEnumerable buttons, int timeout, bool isModal, string imagePath, DialogClosedCallback callback)
        {
            DialogsShown.Add(caption + ": " + text);
            if (callback != null)
            {
                // The callback runs at once, before Dialog returns, with NextDialogResult; in
                // Media Center it runs only when the user closes the dialog.
                callback(NextDialogResult);
            }
        }

        public bool PlayMedia(MediaType mediaType, object media, bool addToQueue)
        {
            // Plays nothing and always returns true, so a failed playback can't happen here,
            // unlike in Media Center.
            MediaPlayed.Add(mediaType + ": " + media);
            MediaCollection collection = media as MediaCollection;
            if (collection != null)
            {
                collection.IsActive = true;
            }
            return true;
        }

        public bool NavigateToPage(PageId pageId, object pageParameters)
        {
            // Only records the request; Media Center leaves the add-in's page for the one named.
            PagesNavigated.Add(pageId + ": " + pageParameters);
            return true;
        }
    }

    public class MediaExperience
    {
        private MediaTransport _transport = new MediaTransport();

        /// <summary>How often full screen was asked for.</summary>
        public int FullScreenRequests;

        public MediaTransport Transport
        {
            get { return _transport; }
        }

        public void GoToFullScreen()
        {
            FullScreenRequests++;
        }

        public void GetMediaCollection(MediaCollection collection)
        {
        }
    }

    public class MediaTransport
    {
        public float PlayRate { get; set; }
    }

    public class MediaCollection
    {
        public List<string> Items = new List<string>();

        public bool IsActive { get; set; }

        public void Clear()
        {
            Items.Clear();
        }

        public void AddItem(string media)
        {
            Items.Add(media);
        }
    }
}

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
        private static AddInHost _current = new AddInHost();
        private MediaCenterEnvironment _environment = new MediaCenterEnvironment();
        private ApplicationContext _context = new ApplicationContext();

        public static AddInHost Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public MediaCenterEnvironment MediaCenterEnvironment
        {
            get { return _environment; }
        }

        public ApplicationContext ApplicationContext
        {
            get { return _context; }
        }
    }

    public class ApplicationContext
    {
        public bool SingleInstance { get; set; }

        /// <summary>Whether CloseApplication was called.</summary>
        public bool Closed;

        public void CloseApplication()
        {
            // Only sets Closed; in Media Center this closes the add-in's application.
            Closed = true;
        }
    }

    /// <summary>
    /// Keeps the page it was sent to, with its properties, and the pages before it.
    /// </summary>
    public class PageSession
    {
        /// <summary>The session that last went to a page, for the host to read.</summary>
        public static PageSession Last;

        public string CurrentPage;
        public IDictionary<string, object> CurrentProperties;
        public List<KeyValuePair<string, IDictionary<string, object>>> History = new List<KeyValuePair<string, IDictionary<string, object>>>();

        public void GoToPage(string source, IDictionary<string, object> uiProperties)
        {
            GoToPage(source, null, uiProperties);
        }

        public void GoToPage(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
        {
            if (CurrentPage != null)
            {
                History.Add(new KeyValuePair<string, IDictionary<string, object>>(CurrentPage, CurrentProperties));
            }
            LoadPage(source, sourceData, uiProperties);
        }

        protected void LoadPage(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
        {
            CurrentPage = source;
            CurrentProperties = uiProperties;
            Last = this;
        }
    }

    public class HistoryOrientedPageSession : PageSession
    {
        public void BackPage()
        {
            if (History.Count > 0)
            {
                KeyValuePair<string, IDictionary<string, object>> previous = History[History.Count - 1];
                History.RemoveAt(History.Count - 1);
                LoadPage(previous.Key, null, previous.Value);
            }
        }
    }
}

namespace Microsoft.MediaCenter.TV.Scheduling
{
    public enum ConflictResolutionPolicy
    {
        AllowConflict
    }

    public class ScheduleRequest
    {
        public string Title;
    }

    public class EventSchedule
    {
        /// <summary>Every schedule request made, in order.</summary>
        public static List<ScheduleRequest> Requests = new List<ScheduleRequest>();

        public void CreateScheduleRequest(XmlReader request, ConflictResolutionPolicy policy, string description, out ScheduleRequest scheduleRequest)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(request);
            scheduleRequest = new ScheduleRequest();
            foreach (XmlElement key in doc.GetElementsByTagName("key"))
            {
                if (key.GetAttribute("field").EndsWith("#title"))
                {
                    scheduleRequest.Title = key.InnerText;
                }
            }
            Requests.Add(scheduleRequest);
        }
    }
}

namespace Microsoft.MediaCenter.AddIn
{
    internal class AddInNamespace
    {
    }
}
