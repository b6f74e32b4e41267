using System;
using System.Collections.Generic;

namespace TunerFreeMCECore
{
    /// <summary>
    /// The channels that the installed and additional plug-ins declare, for the add-in's channel
    /// list. Provider "" (the visible list) and "ALL" (the full list) both hold every visible one.
    /// </summary>
    public class BaseChannelList
    {
        private List<BaseChannelListItem> _items = new List<BaseChannelListItem>();

        public BaseChannelList()
        {
        }

        public BaseChannelList(string provider)
        {
        }

        public void load(string provider)
        {
            _items = new List<BaseChannelListItem>();
            using (PluginManager plugins = new PluginManager())
            {
                plugins.loadPluginChannels();
                foreach (PluginChannel channel in plugins.getPluginChannels())
                {
                    _items.Add(new BaseChannelListItem(channel));
                }
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public BaseChannelListItem this[int index]
        {
            get { return _items[index]; }
        }
    }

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
