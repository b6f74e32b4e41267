/*
 * Exposes the core channel and plugin data to the Media Center UI as model objects. ChannelList is
 * a VirtualList that has the core BaseChannelList load a provider's channels and copies its Count.
 * It builds a ChannelListData wrapper only when the UI asks for a given index. ChannelListData and
 * PluginItem forward text from their source objects and create Image objects the first time they
 * are read. PluginsUI mirrors the core AvailablePlugins entries as PluginItem models, each with a
 * BooleanChoice. Its save step writes changed choices back to the core objects, then installs and
 * saves only when something differs.
 */
using System;
using System.Collections.Generic;

using Microsoft.MediaCenter.UI;

namespace TunerFreeMCE
{
    /// <summary>
    /// Plain holder of three strings, which start as empty strings rather than null.
    /// </summary>
    public class OptionData
    {
        private string _id;
        private string _name;
        private string _code;

        public OptionData()
        {
            _id = "";
            _name = "";
            _code = "";
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }
    }

    public class ChannelList : VirtualList
    {

        private bool showAll;
        private string _provider;
        private TunerFreeMCECore.BaseChannelList _baseList;

        #region TunerFreeMCE Configuation
        private string getBBC = "1";
        private string getITV = "1";
        private string getC4 = "1";
        private string getFive = "1";
        private string getHulu = "1";
        private string bbc_radio = "1";
        private string fullBBCRadio = "0";
        private string autoFavorites = "1";
        private string showTwitter = "0";

        #endregion

        /// <summary>
        /// Uses an empty provider string; _baseList has to be created before load runs, because
        /// load calls into it.
        /// </summary>
        public ChannelList()
            : base()
        {
            _baseList = new TunerFreeMCECore.BaseChannelList();
            load("");
        }

        public ChannelList(string Provider)
            : base()
        {
            _baseList = new TunerFreeMCECore.BaseChannelList(Provider);
            load(Provider);
        }

        /// <summary>
        /// Each assignment reloads the whole list at once; the constructors never set _provider, so
        /// this reads null until it is first assigned.
        /// </summary>
        public string Provider
        {
            get { return _provider; }
            set {
                _provider = value;
                load(_provider);
            }
        }

        /// <summary>
        /// Clear drops the items already handed to the UI, the core list then reloads, and Count
        /// sets the range of indexes (0 to Count-1) the VirtualList may later request.
        /// </summary>
        public void load(string provider)
        {
            Clear();
            _baseList.load(provider);
            Count = _baseList.Count;
        }

        /// <summary>
        /// Called by the VirtualList when the UI needs an index; each call wraps the core item in a
        /// new ChannelListData owned by this list and returns it through the callback.
        /// </summary>
        protected override void OnRequestItem(int index, ItemRequestCallback callback)
        {
            ChannelListData channelListData = new ChannelListData(_baseList[index], this);
            callback(this, index, channelListData);
        }
    }

    /// <summary>
    /// Read-only UI view over one core channel item; the owner passed to the base ties its lifetime
    /// to the list.
    /// </summary>
    public class ChannelListData : ModelItem
    {
        private TunerFreeMCECore.BaseChannelListItem _baseItem;

        private Microsoft.MediaCenter.UI.Image _iconImage;
        private Microsoft.MediaCenter.UI.Image _backgroundImage;

        public ChannelListData(TunerFreeMCECore.BaseChannelListItem baseItem, IModelItem owner) : base(owner)
        {
            _baseItem = baseItem;
        }

        public string ItemName
        {
            get
            {
                return _baseItem.ItemName;
            }
        }

        public string ItemCode
        {
            get
            {
                return _baseItem.ItemCode;
            }
        }

        public string IconUrl
        {
            get
            {
                return _baseItem.IconUrl;
            }
        }

        public string BackgroundUrl
        {
            get
            {
                return _baseItem.BackgroundUrl;
            }
        }

        public string Country
        {
            get
            {
                return _baseItem.Country;
            }
        }

        /// <summary>
        /// Built from IconUrl on first read and cached, so a later change to the core item's URL is
        /// not picked up.
        /// </summary>
        public Microsoft.MediaCenter.UI.Image IconImage
        {
            get
            {
                if (_iconImage == null)
                {
                    _iconImage = new Microsoft.MediaCenter.UI.Image(IconUrl);
                }

                return _iconImage;
            }
        }

        public Microsoft.MediaCenter.UI.Image BackgroundImage
        {
            get
            {
                if (_backgroundImage == null)
                {
                    _backgroundImage = new Microsoft.MediaCenter.UI.Image(BackgroundUrl);
                }

                return _backgroundImage;
            }
        }
        /// <summary>
        /// References are dropped only when disposing is true; the finalizer path leaves the fields
        /// alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (_baseItem != null)
                {
                    _baseItem = null;
                }
                if (_iconImage != null)
                {
                    _iconImage = null;
                }
                if (_backgroundImage != null)
                {
                    _backgroundImage = null;
                }
            }
        }
    }

    public class PluginsUI : ModelItem
    {

        private List<PluginItem> _pluginItems;
        private TunerFreeMCECore.AvailablePlugins ap;
        private TunerFreeMCECore.Preferences _prefs;
        private bool _pluginsDownloaded = false;


        /// <summary>
        /// Loads the locally known plugin list through the core and builds one PluginItem per
        /// entry, all sharing this object's owner.
        /// </summary>
        public PluginsUI(IModelItemOwner owner, TunerFreeMCECore.Preferences prefs)
        {
            Owner = owner;

            PluginItems = new List<PluginItem>();

            _prefs = prefs;
            ap = new TunerFreeMCECore.AvailablePlugins();
            ap.loadAvailablePlugins();

            foreach (TunerFreeMCECore.AvailablePlugin apc in ap.availablePluginChannels)
            {
                PluginItem pi = new PluginItem(Owner, apc.PluginName, apc.PluginCode,apc.Description, apc.ImageURL,apc.Enabled);
                PluginItems.Add(pi);
            }
        }

        /// <summary>
        /// Downloads at most once per instance, as guarded by _pluginsDownloaded, but always
        /// rebuilds PluginItems from the core list; returns the download's change flag, so later
        /// calls return false.
        /// </summary>
        public bool downloadLatestPluginDetails()
        {
            bool changesMade = false;

            if (!_pluginsDownloaded)
            {
                //Try to download the latest copy of plugins
                changesMade = ap.downloadLatestPlugins(_prefs);
            }
            // Replacing the items resets every BooleanChoice to the core Enabled value, so toggles
            // that were not saved are lost.
            PluginItems.Clear();
    
            foreach (TunerFreeMCECore.AvailablePlugin apc in ap.availablePluginChannels)
            {
                PluginItem pi = new PluginItem(Owner, apc.PluginName, apc.PluginCode, apc.Description, apc.ImageURL, apc.Enabled);
                PluginItems.Add(pi);
            }

            _pluginsDownloaded = true;
            return changesMade;
        }



        /// <summary>
        /// Compares each UI item with its core plugin, copies differing flags across, installs
        /// those plugins, and writes the plugins file once at the end only if any flag changed.
        /// </summary>
        public bool savePlugins()
        {
            bool changesMade = false;
            TunerFreeMCECore.AvailablePlugin apc;


            foreach (PluginItem pi in _pluginItems)
            {
                // Matches on PluginCode and takes the first core entry with that code.
                apc = ap.availablePluginChannels.Find(delegate(TunerFreeMCECore.AvailablePlugin apc1) { return apc1.PluginCode.Equals(pi.PluginCode); });

                // Example: the core has Enabled true and the user unchecks the item, so the flag
                // becomes false, changesMade is set and installPlugin runs; it runs when a plugin
                // is disabled as well as when it is enabled.
                if (apc.Enabled != pi.EnabledFlag.Value)
                {
                    changesMade = true;
                    apc.Enabled = pi.EnabledFlag.Value;

                    apc.installPlugin(_prefs);
                }

            }

            //Save the new enabled status to the available plugins file.
            if (changesMade)
                ap.saveAvailablePlugins();

            return changesMade;
        }

        public List<PluginItem> PluginItems
        {
            get { return _pluginItems; }
            set { _pluginItems = value; }
        }
    }

    public class PluginItem : ModelItem
    {
	
        private string _pluginName;
        private string _pluginCode;
        private string _pluginDescription;
        private Microsoft.MediaCenter.UI.BooleanChoice _enabled;

        private Microsoft.MediaCenter.UI.Image _pluginThumb;
        private String _pluginImage;

        /// <summary>
        /// The BooleanChoice uses the plugin name as its description and starts from the stored
        /// enabled state.
        /// </summary>
        public PluginItem(IModelItemOwner owner,string pluginName, string pluginCode, string pluginDescription,string pluginImage, bool enabled)
        {
            Owner = owner;
            _pluginName = pluginName;
            _pluginCode = pluginCode;
            _pluginImage = pluginImage;
            _pluginDescription = pluginDescription;
            _enabled = new BooleanChoice(owner, _pluginName);
            _enabled.Value = enabled;

        }

        public string PluginName
        {
            get { return _pluginName; }
        }

        public string PluginCode
        {
            get { return _pluginCode; }
        }

        public string PluginDescription
        {
            get { return _pluginDescription; }
        }

        /// <summary>
        /// The setter raises a change notification so that UI bound to this property rebinds;
        /// changing the choice's Value does not go through this setter.
        /// </summary>
        public Microsoft.MediaCenter.UI.BooleanChoice EnabledFlag
        {
            get { return _enabled; }
            set {
                _enabled = value;
                FirePropertyChanged("EnabledFlag");
            }
        }

        /// <summary>
        /// Created from the image URL on first read and then reused.
        /// </summary>
        public Microsoft.MediaCenter.UI.Image PluginThumb
        {
            get
            {
                if (_pluginThumb == null)
                {
                    _pluginThumb = new Microsoft.MediaCenter.UI.Image(_pluginImage);
                }

                return _pluginThumb;
            }
        }

        /// <summary>
        /// Only the cached thumbnail reference is released, and only on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (_pluginThumb != null)
                {
                    _pluginThumb = null;
                }
               
            }
        }
    }
}
