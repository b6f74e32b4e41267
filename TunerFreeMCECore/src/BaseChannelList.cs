/*
 * Builds the ordered channel list the add-in shows. load reads the saved settings and passes each
 * built-in source to addChannels, which adds that source's channels when the source is switched
 * on, or always for "ALL". It then appends every channel the plug-in manager reports. Each entry
 * is a BaseChannelListItem that only forwards the fields of its PluginChannel. The list is empty
 * until load runs, and each load replaces it. Order follows the calls: BBC TV, Alba, radio, ITV,
 * Channel 4, Five, MSN, Hulu, then plug-ins.
 */
using System;
using System.Collections.Generic;

namespace TunerFreeMCECore
{
    /// <summary>
    /// The add-in's channel list: the built-in sources' channels, then the visible channels that
    /// the installed and additional plug-ins declare. Provider "" holds the built-in channels of
    /// the sources switched on in the settings; "ALL" holds every one.
    /// </summary>
    public class BaseChannelList
    {
        /// <summary>
        /// Replaced whole by every load, so Count is 0 until load has been called once.
        /// </summary>
        private List<BaseChannelListItem> _items = new List<BaseChannelListItem>();

        public BaseChannelList()
        {
        }

        /// <summary>
        /// Leaves the list empty; load still has to be called to fill it.
        /// </summary>
        public BaseChannelList(string provider)
        {
        }

        /// <summary>
        /// Any provider other than "ALL", including "", gives the list filtered by the source
        /// switches; plug-in channels are added in every case.
        /// </summary>
        public void load(string provider)
        {
            // A new list on each call, so loading twice does not repeat channels.
            _items = new List<BaseChannelListItem>();
            // An empty directory makes loadPreferences use the assembly's own folder; only the
            // source switches are read from it here.
            Preferences prefs = new Preferences();
            prefs.loadPreferences("");
            // Only the exact string "ALL" bypasses the switches; case matters.
            bool all = provider == "ALL";

            // Each switch is compared with "1", so any other stored value, "" included, hides the
            // whole source.
            addChannels(all || prefs.getBBC == "1", "UK",
                "BBC One", "bbc_one", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc1.png",
                "BBC Two", "bbc_two", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc2.png",
                "BBC Three", "bbc_three", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc3.png",
                "BBC Four", "bbc_four", "http://www.bbc.co.uk/tv/channels_common/1/images/channelfoot/bbc4.png",
                "CBBC", "cbbc", "http://www.bbc.co.uk/iplayer/framework/img/ch/cbbc.gif",
                "CBeebies", "cbeebies", "http://www.bbc.co.uk/iplayer/framework/img/ch/cbeebies.gif",
                "BBC News", "bbc_news24", "http://www.bbc.co.uk/iplayer/framework/img/ch/bbc_news.gif",
                "BBC HD", "bbc_hd", "resx://TunerFreeMCE/TunerFreeMCE.Resources/bbc_hd_channel_logo");
            // Alba needs both switches: getBBC "0" with bbc_alba "1" still hides it.
            addChannels(all || (prefs.getBBC == "1" && prefs.bbc_alba == "1"), "UK",
                "BBC Alba", "bbc_alba", "http://www.bbc.co.uk/iplayer/img/nav/tv/bbc_alba.gif");

            // Name and code in pairs; the code also becomes the logo's file name, so the array
            // must keep an even length.
            string[] radio = { "Radio 1", "bbc_radio_one", "1Xtra", "bbc_1xtra", "Radio 2", "bbc_radio_two",
                "Radio 3", "bbc_radio_three", "Radio 4", "bbc_radio_four", "Five Live", "bbc_radio_five_live",
                "Five Live Sports Extra", "bbc_radio_five_live_sports_extra", "6 Music", "bbc_6music", "BBC 7", "bbc_7",
                "Asian Network", "bbc_asian_network", "BBC World Service", "bbc_world_service",
                "Radio Scotland", "bbc_radio_scotland", "Radio Foyle", "bbc_radio_foyle",
                "Radio Nan Gaidheal", "bbc_radio_nan_gaidheal", "Radio Ulster", "bbc_radio_ulster",
                "Radio Wales", "bbc_radio_wales", "Radio Cymru", "bbc_radio_cymru" };
            // Steps by two. At i = 2 this adds "1Xtra" with code "bbc_1xtra" and a logo file named
            // bbc_1xtra.gif.
            for (int i = 0; i < radio.Length; i += 2)
            {
                addChannels(all || prefs.bbc_radio == "1", "UK",
                    radio[i], radio[i + 1], "http://www.bbc.co.uk/iplayer/img/nav/radio/" + radio[i + 1] + ".gif");
            }

            addChannels(all || prefs.getITV == "1", "UK",
                "ITV 1", "ITV1", "http://www.itv.com/_data/simulcast/images/logo_itv1.gif",
                "ITV 2", "ITV2", "http://www.itv.com/_data/simulcast/images/logo_itv2.gif",
                "ITV 3", "ITV3", "http://www.itv.com/_data/simulcast/images/logo_itv3.gif",
                "ITV 4", "ITV4", "http://www.itv.com/_data/simulcast/images/logo_itv4.gif");
            addChannels(all || prefs.getC4 == "1", "UK",
                "Channel 4", "C4", "http://www.channel4.com/static/globalnav/images/c4-logo.gif",
                "E4", "E4", "http://www.channel4.com/about_c4/styleguide/assets/pf/e4-logo.gif",
                "More4", "More4", "http://www.channel4.com/media/generic/logos/more4_144x134.gif");
            addChannels(all || prefs.getFive == "1", "UK", "Five", "Five", "http://www2.five.tv/media/image/12051817.gif");
            addChannels(all || prefs.getMSN == "1", "UK", "MSN", "MSN", "resx://TunerFreeMCE/TunerFreeMCE.Resources/msn_small");
            // Hulu is the only built-in channel marked "US"; all the others are "UK".
            addChannels(all || prefs.getHulu == "1", "US", "Hulu", "HULU", "resx://TunerFreeMCE/TunerFreeMCE.Resources/hulu_small");

            // The manager is disposed once its channels are copied into items.
            using (PluginManager plugins = new PluginManager())
            {
                plugins.loadPluginChannels();
                foreach (PluginChannel channel in plugins.getPluginChannels())
                {
                    _items.Add(new BaseChannelListItem(channel));
                }
            }
        }

        /// <summary>
        /// Adds one source's channels, given as name, code and logo in turn, when it is enabled.
        /// </summary>
        private void addChannels(bool enabled, string country, params string[] channels)
        {
            // The switch sits in the loop condition, so a disabled source adds nothing. Channels
            // must come in threes; a count that is not a multiple of three throws at the last,
            // incomplete group.
            for (int i = 0; enabled && i < channels.Length; i += 3)
            {
                // Every built-in channel gets the same background and the "FLASH" type.
                _items.Add(new BaseChannelListItem(new PluginChannel(channels[i], channels[i + 1], channels[i + 2],
                    "resx://TunerFreeMCE/TunerFreeMCE.Resources/tunerfree_back", "FLASH", country, true)));
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// An index outside 0 to Count - 1 throws from the underlying list.
        /// </summary>
        public BaseChannelListItem this[int index]
        {
            get { return _items[index]; }
        }
    }

    /// <summary>
    /// A read-only view over one PluginChannel; it keeps no data of its own.
    /// </summary>
    public class BaseChannelListItem
    {
        private PluginChannel _channel;

        public BaseChannelListItem(PluginChannel channel)
        {
            _channel = channel;
        }

        public string ItemName
        {
            get { return _channel.ChannelName; }
        }

        public string ItemCode
        {
            get { return _channel.ChannelCode; }
        }

        public string IconUrl
        {
            get { return _channel.ChannelLogo; }
        }

        public string BackgroundUrl
        {
            get { return _channel.BackgroundLogo; }
        }

        public string Country
        {
            get { return _channel.Country; }
        }
    }
}
