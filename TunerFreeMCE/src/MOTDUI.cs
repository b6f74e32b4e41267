/*
 * Shows message-of-the-day content to the Media Center UI through bindable properties. The
 * constructor loads the message list, picks the first message for the current preferences, and
 * fills the title, body and image. nextMessage moves through that same list. firstRun switches the
 * view to plugin information text instead. Every setter raises a property-change notification so
 * bound markup redraws.
 */
namespace TunerFreeMCE
{
    using TunerFreeMCECore;
    using System;
    using Microsoft.MediaCenter;
    using Microsoft.MediaCenter.Hosting;
    using Microsoft.MediaCenter.UI;
    using Microsoft.MediaCenter.UI.Controls;

    /// <summary>
    /// UI ModelItem defining behaviors and properties for the MOTD. Will route from PreferencesUI as backing class, as it is invoked from
    /// menu for viewing MOTDs
    /// </summary>
    public class MOTDUI : ModelItem
    {
        private PreferencesUI _prefsUI;
        private string _pluginText;
        private string _motdMessage;
        private string _motdTitle;
        private bool _showPlugins;
        private bool _showMOTD;
        private MOTDList _motdList;
        private MOTD _motd;
        private Image _motdImage;

        /// <summary>
        /// constructor to create UI model item
        /// </summary>
        /// <param name="prefsUI">reference to our PreferencesUI backing class</param>
        public MOTDUI(PreferencesUI prefsUI)
        {
            _prefsUI = prefsUI;
            _motdList = new MOTDList();
            _motdList.loadMOTDList();
            // The list is loaded on the line before, so the first message is picked from loaded
            // data, with the user's preferences passed in as input.
            _motd = _motdList.getFirstMessage(prefsUI._prefs);
            this.ShowMOTD = true;
            // Any "#PROGRAM_NAME" placeholder in the message body is replaced by the configured
            // program name before display.
            this.MOTDMessage = _motd.messageText.Replace("#PROGRAM_NAME", _prefsUI._prefs.ProgramName);
            this.MOTDTitle = _motd.messageTitle;
            this.MOTDImage = new Image(_motd.imageURL);
        }

        /// <summary>
        /// used when first run after MCE update is detected
        /// </summary>
        public void firstRun()
        {
            this.ShowPlugins = true;
            // The MOTD section is hidden while plugins are shown. MOTDMessage is reused to carry
            // the plugin text, and the title and image keep their earlier values.
            this.ShowMOTD = false;
            this.MOTDMessage = Prompts.PluginsInfo.Replace("#PROGRAM_NAME", _prefsUI._prefs.ProgramName);
        }

        /// <summary>
        /// retrieve next message to show
        /// </summary>
        public void nextMessage()
        {
            // Advances the shared _motdList. The title, body and image are then reset together so
            // the view shows one coherent message.
            _motd = _motdList.getNextMessage();
            this.MOTDMessage = _motd.messageText.Replace("#PROGRAM_NAME", _prefsUI._prefs.ProgramName);
            this.MOTDTitle = _motd.messageTitle;
            this.MOTDImage = new Image(_motd.imageURL);
        }

        //properties
        public bool ShowPlugins
        {
            get { return _showPlugins; }
            set { 
                _showPlugins = value;
                // Each setter passes its own property name to FirePropertyChanged. That string
                // must match the property name exactly for bindings to refresh.
                FirePropertyChanged("ShowPlugins");
            }
        }

        public bool ShowMOTD
        {
            get { return _showMOTD; }
            set
            {
                _showMOTD = value;
                FirePropertyChanged("ShowMOTD");
            }
        }

        public string MOTDTitle
        {
            get { return _motdTitle; }
            set
            {
                _motdTitle = value;
                FirePropertyChanged("MOTDTitle");
            }
        }

        public string MOTDMessage
        {
            get { return _motdMessage; }
            set
            {
                _motdMessage = value;
                FirePropertyChanged("MOTDMessage");
            }
        }

        public Image MOTDImage
        {
            get { return _motdImage; }
            set
            {
                _motdImage = value;
                FirePropertyChanged("MOTDImage");
            }
        }

        public string MOTDPageTitle
        {
            // Computed on every read and never announced through FirePropertyChanged. A later
            // program-name change appears only when the UI reads the property again.
            get { return Prompts.MOTDPageTitle.Replace("#PROGRAM_NAME", _prefsUI._prefs.ProgramName); }
        }

        //model item override
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // The image reference is dropped only on the managed-disposal path.
                if (_motdImage != null)
                    _motdImage = null;
            }
        }
    }
}
