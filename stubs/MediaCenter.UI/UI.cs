// Stand-in for Media Center's UI library (Microsoft.MediaCenter.UI.dll). Media Center is a host
// program and renderer that is not rebuilt: these types only let the add-in's code run, and keep
// what it asked for so that a run can be read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Microsoft.MediaCenter.UI
{
    /// <summary>
    /// This stub's Choice drops the description, while Media Center's Choice keeps it as the item's
    /// Description.
    /// </summary>
    public interface IModelItemOwner
    {
    }

    public interface IModelItem : IModelItemOwner
    {
    }

    public class ModelItem : IModelItem, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ModelItem()
        {
        }

        public ModelItem(IModelItemOwner owner)
        {
            Owner = owner;
        }

        public IModelItemOwner Owner { get; set; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            IsDisposed = true;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected void FirePropertyChanged(string property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }
    }

    public delegate void ItemRequestCallback(object sender, int index, object item);

    public delegate void DeferredHandler(object args);

    public enum ReleaseBehavior
    {
        Dispose,
        KeepReference,
        ReleaseReference
    }

    /// <summary>
    /// Keeps Count; the first read of an index asks OnRequestItem for the item (then
    /// OnRequestSlowData when slow data is on) and keeps what the callback hands back.
    /// </summary>
    public class VirtualList : ModelItem
    {
        private Dictionary<int, object> _items = new Dictionary<int, object>();

        public VirtualList()
        {
        }

        public int Count { get; set; }

        public bool EnableSlowDataRequests { get; set; }

        public ReleaseBehavior VisualReleaseBehavior { get; set; }

        public object this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                if (!_items.ContainsKey(index))
                {
                    OnRequestItem(index, (sender, itemIndex, item) => { _items[itemIndex] = item; });
                    if (EnableSlowDataRequests)
                    {
                        OnRequestSlowData(index);
                    }
                }
                object found;
                _items.TryGetValue(index, out found);
                return found;
            }
        }

        public bool IsItemAvailable(int index)
        {
            return _items.ContainsKey(index);
        }

        public void Clear()
        {
            _items.Clear();
            Count = 0;
        }

        protected virtual void OnRequestItem(int index, ItemRequestCallback callback)
        {
        }

        protected virtual void OnRequestSlowData(int index)
        {
        }
    }

    /// <summary>
    /// Runs deferred work before it returns: the worker, then its completion.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Sleeps on the calling thread for the delay and then calls the handler there, unlike
        /// Media Center, which queues the call for its UI thread and returns at once.
        /// </summary>
        public static void DeferredInvoke(DeferredHandler handler, object args, TimeSpan delay)
        {
            Thread.Sleep(delay);
            handler(args);
        }

        /// <summary>
        /// Runs both handlers on the calling thread in turn, whereas Media Center runs the worker
        /// on a background thread and the completion later on its UI thread.
        /// </summary>
        public static void DeferredInvokeOnWorkerThread(DeferredHandler worker, DeferredHandler done, object args)
        {
            worker(args);
            done(args);
        }
    }

    public class Image
    {
        public Image(string source)
        {
            Source = source;
        }

        public string Source { get; private set; }
    }

    public struct Color
    {
        public Color(int r, int g, int b)
            : this()
        {
            R = r;
            G = g;
            B = b;
        }

        public int R { get; private set; }
        public int G { get; private set; }
        public int B { get; private set; }
    }

    public class Rectangle
    {
    }

    public class Text
    {
    }

    public class Choice : ModelItem
    {
        public Choice(IModelItemOwner owner, string description)
            : base(owner)
        {
        }

        public IList Options { get; set; }

        public int ChosenIndex { get; set; }
    }

    public class BooleanChoice : ModelItem
    {
        public BooleanChoice(IModelItemOwner owner, string description)
            : base(owner)
        {
        }

        public bool Value { get; set; }
    }

    public class EditableText : ModelItem
    {
        public EditableText(IModelItemOwner owner, string description)
            : base(owner)
        {
            Value = "";
        }

        public string Value { get; set; }
    }

    public class ArrayListDataSet : ArrayList
    {
    }
}

namespace Microsoft.MediaCenter.UI.Controls
{
    internal class ControlsNamespace
    {
    }
}
