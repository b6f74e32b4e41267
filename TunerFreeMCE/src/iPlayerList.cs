/*
 * Backs a Media Center virtual list of menu choices for browsing programs by day, by category, by
 * channel or by live ITV stream. Setting type fixes Count for that mode. OnRequestItem then builds
 * an iPlayerListData for each index it is asked for, holding a display name, a code and, for
 * channels, a logo URL. The channel providers to show are read once from the registry in the
 * constructor. Count and the channel index mapping both come from those four flags, so they must
 * be changed together. iPlayerListData holds one entry and loads its icon image the first time it
 * is read.
 */
using System;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using TunerFreeMCECore;
using Microsoft.Win32;

namespace TunerFreeMCE
{
    /// <summary>
    /// Our list that stores all the programs.
    /// </summary>
    public class iPlayerList : VirtualList
    {
        
        /// <summary>
        /// Current mode. Both the setter and OnRequestItem recognise only "date", "category",
        /// "channel" and "live". Any other value leaves Count unchanged, and OnRequestItem answers
        /// no index.
        /// </summary>
        private string _type;
        /// <summary>
        /// When true, channel mode adds an All entry at index 0 and moves every provider block down
        /// by one.
        /// </summary>
        private bool showAll = false;
        /// <summary>
        /// Provider flags. A provider is listed in channel mode only when its flag is exactly "1".
        /// They start as "1" and may be replaced from the registry in the constructor.
        /// </summary>
        private string getBBC = "1";
        private string getITV = "1";
        private string getC4 = "1";
        private string getFive = "1";
        public iPlayerList()
            : base()
        {
            // With ReleaseBehavior.Dispose, items the view releases are disposed, which is where
            // the Dispose override of iPlayerListData below takes effect.
            VisualReleaseBehavior = ReleaseBehavior.Dispose;
            EnableSlowDataRequests = false;
            this.Count = 1;  //1 until populated

            // The key is under HKEY_LOCAL_MACHINE and is opened read-only. If the key is absent,
            // OpenSubKey returns null and all four providers stay enabled. A value missing inside
            // an existing key also yields the default "1".
            string keyPath = "SOFTWARE\\MelriLio\\TunerFreeMCE";
            using (RegistryKey msKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (msKey != null)
                {
                    // The cast expects each value to be stored as a registry string. A value of
                    // another registry type would make the cast throw.
                    getBBC = (string)msKey.GetValue("getBBC","1");
                    getITV = (string)msKey.GetValue("getITV","1");
                    getC4= (string)msKey.GetValue("getC4","1");
                    getFive = (string)msKey.GetValue("getFive", "1");

                }
            }

        }

        /// <summary>
        /// Setting type also sets Count, which must equal the number of indices OnRequestItem
        /// answers in that mode. The provider flags are read in the constructor, so they are
        /// already settled when this setter runs.
        /// </summary>
        public string type
        {
            get { return _type; }
            set { 
            _type = value;
                // Date and category both have nine entries, matching indices 0 to 8 in
                // OnRequestItem.
                if (_type == "date")
                {
                    this.Count = 9;
                }
 
                else if (_type == "category")
                {
                    this.Count = 9;
                }
                else if (_type == "channel")
                {
                    // The channel count is the sum of the enabled providers, plus one for the All
                    // entry. Example: all four enabled and showAll false gives 7 + 4 + 1 + 1 = 13.
                    this.Count = 0;
		            if (showAll) { this.Count = 1;}
                    if (getBBC == "1")
                    {
                        // The increments 7, 4, 1 and 1 must match the case counts of the provider
                        // blocks in OnRequestItem and the amounts added to zCount there.
                        this.Count = this.Count + 7;
                    }
                    if (getITV == "1")
                    {
                        this.Count = this.Count + 4;
                    }
                    if (getC4 == "1")
                    {
                        this.Count = this.Count + 1;
                    }
                    if (getFive == "1")
                    {
                        this.Count = this.Count + 1;
                    }
                }
                else if (_type == "live")
                {
                    // Four live streams, answered at indices 0 to 3.
                    this.Count = 4;
                }
            }
        }

        /// <summary>
        /// Populates this list with items.
        /// </summary>
        /// <param name="index">The index of the item that is requested.</param>
        /// <param name="callback">The callback to use to populate the item.</param>
        protected override void OnRequestItem(int index, ItemRequestCallback callback)
        {
            // A new item is built for every request. The callback is invoked only when some case
            // matches the index, so an index outside the mode's range gets no reply.
            iPlayerListData ListData = new iPlayerListData(this);
            string ChannelName = "";
            string ChannelCode = "";
            DateTime myDate;
            if (_type == "date")
            {
                ChannelName = "";
                ChannelCode = "";

                if (index < 7)
                {
                    // Indices 0 to 6 count days back from now. The time of day is carried along,
                    // but only the day name is used.
                    myDate = DateTime.Now.AddDays(-1 * index);
                    if (index == 0)
                    {
                        ChannelName = "Today";
                    }
                    else if (index == 1)
                    {
                        ChannelName = "Yesterday";
                    }
                    else
                    {
                        // Example: index 3 gives the full weekday name of three days ago, in the
                        // current culture, with the code "3".
                        ChannelName = myDate.ToString("dddd");
                    }
                    ChannelCode = index.ToString();
                }
                else if (index == 7)
                {
                    // Indices 7 and 8 carry fixed codes instead of a day offset.
                    ChannelName = "2 Weeks Ago";
                    ChannelCode = "2weeks";
                }
                else if (index == 8)
                {
                    ChannelName = "1 Month Ago";
                    ChannelCode = "1month";
                }

                ListData.setItem(ChannelName, ChannelCode);
                callback(this, index, ListData);
            }

            #region category
            else if (type == "category")
            {
                // Each code differs from its display name: some are HTML-escaped ("&amp;") or list
                // several comma-separated values. Keep the codes exactly as they are.
                switch (index)
                {

                    case 0:
                        ListData.setItem("Children's", "Children's");
                        callback(this, index, ListData);
                        break;
                    case 1:
                        ListData.setItem("Drama", "Drama");
                        callback(this, index, ListData);
                        break;
                    case 2:
                        ListData.setItem("Entertainment & Comedy", "Entertainment &amp; Comedy");
                        callback(this, index, ListData);
                        break;
                    case 3:
                        ListData.setItem("Factual", "Factual,Learning");
                        callback(this, index, ListData);
                        break;
                    case 4:
                        ListData.setItem("Music", "Music");
                        callback(this, index, ListData);
                        break;
                    case 5:
                        ListData.setItem("News & Weather", "News,Weather");
                        callback(this, index, ListData);
                        break;
                    case 6:
                        ListData.setItem("Religion & Ethics", "Religion &amp; Ethics");
                        callback(this, index, ListData);
                        break;
                    case 7:
                        ListData.setItem("Sport", "Sport");
                        callback(this, index, ListData);
                        break;
                    case 8:
                        ListData.setItem("Sign Zone", "Signed");
                        callback(this, index, ListData);
                        break;
                    default:
                        break;

                } //End of switch

            }



           
            #endregion

            #region channel

            else if (type == "channel")
            {
		        // zCount is the index of the last item before each provider block, and it grows
		        // after each block whether or not that block matched; each block matches from
		        // case 1. With everything enabled and showAll false, that gives BBC 0 to 6,
		        // ITV 7 to 10, Channel 4 at 11 and Five at 12. showAll puts All at 0 and shifts
		        // the rest by one.
		        int zCount = -1;
		        // With showAll, index 0 is answered here and zCount becomes 0. In the BBC block
		        // index 0 then gives 0, which no case matches, and index 1 gives BBC One.
		        if (showAll)
	    	    {
			        switch (index)
			        {
                        case 0:
            		    ListData.setItem("All", "all","http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc1.png");
            		    callback(this, index, ListData);
            		    break;
                    }
                    zCount = 0;
   		        }
		        if (getBBC == "1")
		        {
			        // index - zCount is the position inside this block. Example with everything
			        // enabled and showAll false: index 9 reaches ITV with zCount at 6, gives 3,
			        // and so yields ITV 3.
			        switch (index - zCount)
			        {
                        case 1:
                            ListData.setItem("BBC One", "bbc_one","http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc1.png");
                            callback(this, index, ListData);
                            break;
                        case 2:
                            ListData.setItem("BBC Two", "bbc_two", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc2.png");
                            callback(this, index, ListData);
                            break;
                        case 3:
                            ListData.setItem("BBC Three", "bbc_three", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc3.png");
                            callback(this, index, ListData);
                            break;
                        case 4:
                            ListData.setItem("BBC Four", "bbc_four", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc4.png");
                            callback(this, index, ListData);
                            break;
                        case 5:
                            ListData.setItem("CBBC", "cbbc", "http://www.bbc.co.uk/iplayer/framework/img/ch/cbbc.gif");
                            callback(this, index, ListData);
                            break;
                        case 6:
                            ListData.setItem("CBeebies", "cbeebies", "http://www.bbc.co.uk/iplayer/framework/img/ch/cbeebies.gif");
                            callback(this, index, ListData);
                            break;
                        case 7:
                            ListData.setItem("BBC News", "bbc_news24", "http://www.bbc.co.uk/iplayer/framework/img/ch/bbc_news.gif");
                            callback(this, index, ListData);
                            break;

			        } //End of switch

                    zCount = zCount + 7;
                } //End Bbc

                if (getITV == "1")
                {
                    switch (index - zCount)
                    {
                        case 1:
                            ListData.setItem("ITV 1", "ITV1", "http://www.itv.com/_data/simulcast/images/logo_itv1.gif");
                            callback(this, index, ListData);
                            break;
                        case 2:
                            ListData.setItem("ITV 2", "ITV2", "http://www.itv.com/_data/simulcast/images/logo_itv2.gif");
                            callback(this, index, ListData);
                            break;
                        case 3:
                            ListData.setItem("ITV 3", "ITV3", "http://www.itv.com/_data/simulcast/images/logo_itv3.gif");
                            callback(this, index, ListData);
                            break;
                        case 4:
                            ListData.setItem("ITV 4", "ITV4", "http://www.itv.com/_data/simulcast/images/logo_itv4.gif");
                            callback(this, index, ListData);
                            break;
                    } //End of switch

                    zCount = zCount + 4;
                } //End ITV

                // Example with only ITV and Channel 4 enabled: ITV starts from zCount -1 and
                // leaves it at 3, so index 4 gives 1 here and yields Channel 4. The setter's Count
                // is 4 + 1 = 5, which covers indices 0 to 4.
                if (getC4 == "1")
                {
                    switch (index - zCount)
                    {
                        case 1:
                            ListData.setItem("Channel 4", "C4", "http://www.channel4.com/static/globalnav/images/c4-logo.gif");
                            callback(this, index, ListData);
                            break;
                    }
                    zCount = zCount + 1;
                }//End C4

                if (getFive == "1")
                {
                    switch (index - zCount)
                    {
                        case 1:
                            ListData.setItem("Five", "Five", "http://www2.five.tv/media/image/12051817.gif");
                            callback(this, index, ListData);
                            break;
                        default:
                            break;
                    }
                    // After the last block, zCount equals Count minus one, the last valid index,
                    // whether showAll is true or false.
                    zCount = zCount + 1;
                } //End Five
            } //End of else if (type == "channel"

            #endregion

            #region live
            else if (type == "live")
            {
                // The live codes SIM1 to SIM4 reuse the ITV display names but not the channel-mode
                // codes. Count 4 covers these four cases.
                switch (index)
                {
                    case 0:
                        ListData.setItem("ITV 1", "SIM1");
                        callback(this, index, ListData);
                        break;
                    case 1:
                        ListData.setItem("ITV 2", "SIM2");
                        callback(this, index, ListData);
                        break;
                    case 2:
                        ListData.setItem("ITV 3", "SIM3");
                        callback(this, index, ListData);
                        break;
                    case 3:
                        ListData.setItem("ITV 4", "SIM4");
                        callback(this, index, ListData);
                        break;
                }
            }
            #endregion

        }
    }

    /// <summary>
    /// A structure with all the data for an entry.
    /// </summary>
    public class iPlayerListData : ModelItem
    {

        /// <summary>
        /// Set only through setItem. The properties below expose them read-only.
        /// </summary>
        private string _itemName;
        private string _itemCode;
        private string _iconUrl;
        /// <summary>
        /// Built from _iconUrl on the first read of IconImage and reused after that.
        /// </summary>
        private Image _iconImage;
        public iPlayerListData(IModelItem owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Used by the channel entries, which pass a logo URL.
        /// </summary>
        public void setItem(string itemName, string itemCode, string iconUrl)
        {
            this._itemName = itemName;
            this._itemCode = itemCode;
            this._iconUrl = iconUrl;
        }
        /// <summary>
        /// Used by the date, category and live entries, which carry no logo, so the icon URL is set
        /// empty.
        /// </summary>
        public void setItem(string itemName, string itemCode)
        {
            this._itemName = itemName;
            this._itemCode = itemCode;
            this._iconUrl = "";
        }
        public String ItemName
        {
            get { return _itemName; }
        }
        public String ItemCode
        {
            get { return _itemCode; }
        }

        public string IconUrl
        {
            get { return this._iconUrl; }
        }

        public Image IconImage
        {
            get
            {
                // The image is created only once. A later setItem changes _iconUrl but not an
                // image that has already been built.
                if (_iconImage == null)
                {
                    _iconImage = new Image(_iconUrl);
                }
                return _iconImage;
            }
        }


        /// <summary>
        /// Base disposal runs first. Then, only when disposing is true, the entry's strings and
        /// image are cleared so the released item no longer holds them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (_itemName != null)
                {
                    _itemName = null;
                }
                if (_itemCode != null)
                {
                    _itemCode = null;
                }
                if (_iconUrl != null)
                {
                    _iconUrl = null;
                }
                if (_iconImage != null)
                {
                    _iconImage = null;
                }
                
            }
        }

    }
}
