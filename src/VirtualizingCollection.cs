/*
 * Presents a long list as a read-only IList of wrappers whose rows are loaded a page at a time
 * from an IItemsProvider. Reading an index maps it to a page, renews touch times, evicts idle
 * pages and asks RequestPage for that page and sometimes a neighbour. A subclass supplies
 * RequestPage and UpdateCache and passes fetched rows to UpdatePage, which merges them and raises
 * a Reset. Every mutating list member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace DataVirtualization
{
    /// <summary>
    /// FetchCount returns the total row count; FetchRange returns up to pageCount rows starting at
    /// startIndex.
    /// </summary>
    public interface IItemsProvider<T>
    {
        int FetchCount();

        IEnumerable<T> FetchRange(int startIndex, int pageCount);
    }

    public class VirtualizingCollection<T> : IList<DataWrapper<T>>, IList, INotifyCollectionChanged, IDisposable
        where T : class
    {
        private readonly IItemsProvider<T> _itemsProvider;        

        private readonly int _pageSize = 100;

        private readonly long _pageTimeout = 10000;

        protected Dictionary<int, DataPage<T>> Pages { get; set; } = new Dictionary<int, DataPage<T>>();

        /// <summary>
        /// Wrappers dropped from the end of a page during Merge, keyed by their row, so a row that
        /// moves to another page keeps its wrapper.
        /// </summary>
        IDictionary<T, DataWrapper<T>> remaining_items_cache = new Dictionary<T, DataWrapper<T>>();

        /// <summary>
        /// Stays -1 until a count is fetched. Only the constructor that takes a timeout fetches
        /// one; with the other two constructors, enumeration yields nothing until UpdatePage sets
        /// the count.
        /// </summary>
        private int mCount = -1;

        public VirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize, int pageTimeout)
        {
            _itemsProvider = itemsProvider;
            _pageSize = pageSize;
            _pageTimeout = pageTimeout;
            
            Count = FetchCount();
        }

        public VirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize)
        {
            _itemsProvider = itemsProvider;
            _pageSize = pageSize;
        }

        public VirtualizingCollection(IItemsProvider<T> itemsProvider)
        {
            _itemsProvider = itemsProvider;
        }

        public IItemsProvider<T> ItemsProvider
        {
            get { return _itemsProvider; }
        }



        public int PageSize
        {
            get { return _pageSize; }
        }

        public long PageTimeout
        {
            get { return _pageTimeout; }
        }

        public int Count
        {
            get { return mCount; }            
            protected set
            {
                if (mCount != value)
                {
                    mCount = value;
                }
            }
        }

        #region IList<DataWrapper<T>> Members

        public DataWrapper<T> this[int index]
        {
            get { return GetItem(index); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Example with PageSize 100 and Count 1000: index 270 is page 2, offset 70. Pages 1 to 3
        /// are touched, stale pages are evicted and page 2 is requested. Because 70 is past the
        /// middle and 2 &lt; 10, page 3 is prefetched as well. At offset exactly 50 neither
        /// neighbour is requested.
        /// </summary>
        protected DataWrapper<T> GetItem(int _index)
        {
            int pageIndex = _index / PageSize;
            int pageOffset = _index % PageSize;
            int lCount = Count;

            TouchPage(pageIndex - 1);
            TouchPage(pageIndex + 1);
            // For index 0, the touch of its own page and the eviction are skipped.
            if (_index != 0)
            {
                TouchPage(pageIndex);
                CleanUpPages(new object[] { true });
            }

            RequestPage(pageIndex, lCount);

            if (pageOffset > (PageSize / 2) && pageIndex < (Count / PageSize))
            {
                RequestPage(pageIndex + 1, lCount);
            }

            if (pageOffset < (PageSize / 2) && pageIndex > 0)
            {
                RequestPage(pageIndex - 1, lCount);
            }

            // A fetched page may hold fewer rows than the offset. In that case a throwaway loading
            // wrapper is returned, with the in-page offset as its index.
            if (Pages[pageIndex].Items.Count > pageOffset)
            {
                return Pages[pageIndex].Items[pageOffset];
            }
            else
            {
                return new DataWrapper<T>(pageOffset); // return fake item
            }
        }

        
        protected void TouchPage(object _page_index )
        {
            DataPage<T> lPage = null;
            if (Pages.TryGetValue((int)_page_index, out lPage))
            {
                lPage.TouchTime = DateTime.Now;
            }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }

        #endregion

        #region IEnumerable<DataWrapper<T>> Members

        public IEnumerator<DataWrapper<T>> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ICollection<DataWrapper<T>> Members

        public void Add(DataWrapper<T> item)
        {
            throw new NotSupportedException();
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        bool IList.Contains(object value)
        {
            return Contains(value as DataWrapper<T>);
        }

        public bool Contains(DataWrapper<T> item)
        {
            foreach (DataPage<T> page in Pages.Values)
            {
                if (page.Items.Contains(item)) return true;
            }
            
            return false;
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }



        int IList.IndexOf(object value)
        {
            return IndexOf(value as DataWrapper<T>);
        }

        public int IndexOf(DataWrapper<T> item)
        {
            foreach (KeyValuePair<int, DataPage<T>> page in Pages)
            {
                int index = page.Value.Items.IndexOf(item);
                if (index != -1)
                {
                    // The absolute index is PageSize times the page key plus the position. Lookup
                    // is by wrapper reference, as DataWrapper does not override Equals.
                    return (PageSize * page.Key) + index;
                }
            }

            return -1;
        }

        public void Insert(int index, DataWrapper<T> item)
        {
            throw new NotSupportedException();
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, value as DataWrapper<T>);
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        public bool Remove(DataWrapper<T> item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(DataWrapper<T>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        #endregion

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void UpdateCollection()
        {
            UpdateCache();
        }

        /// <summary>
        /// _args is an object[] whose first element is a bool. Page 0 is never removed, and a page
        /// with a bound wrapper is always kept. With true, pages touched within PageTimeout ms are
        /// kept too; with false, age does not matter. Keys are copied first so pages can be removed
        /// inside the loop.
        /// </summary>
        protected void CleanUpPages(object _args)
        {
            bool update_by_timeout = (bool)(((object[])_args)[0]);
            foreach (int key in Pages.Keys.ToArray())
            {
                if (key != 0)
                {
                    DataPage<T> page = null;
                    if (Pages.TryGetValue(key, out page))
                    {
                        if (update_by_timeout && (DateTime.Now - page.TouchTime).TotalMilliseconds <= this.PageTimeout)
                            continue;
                        if(!page.IsInUse)
                            Pages.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// The base versions throw, so GetItem and UpdateCollection work only through a subclass
        /// that overrides these.
        /// </summary>
        protected virtual void RequestPage(int _page_index, int _count)
        {
            throw new NotSupportedException();
        }

        protected virtual void UpdateCache()
        {
            throw new NotSupportedException();
        }

        protected void UpdatePage(object _args)
        {
            var lArgs = (object[])_args;
            var lPageIndex = (int)lArgs[0];
            var lItems = (IEnumerable<T>)lArgs[1];
            int lCount = (int)lArgs[2];

            DataPage<T> updatedPage;
            // When no page exists yet, the target page is created from the new count: count 250
            // and page 2 give a 50-wrapper page starting at 200.
            if (Pages.Count == 0 && lCount != 0)
            {
                var pageLength = Math.Min(PageSize, lCount - (lPageIndex * PageSize));
                DataPage<T> lPageToFill = new DataPage<T>(lPageIndex * PageSize, pageLength);
                Pages.Add(lPageIndex, lPageToFill);
            }

            // If the page was evicted while its rows were being fetched, the rows are discarded,
            // but the count is still updated.
            if (Pages.TryGetValue(lPageIndex, out updatedPage))
            {
                updatedPage.Merge(lItems, remaining_items_cache);
            }

            Count = lCount;

            // Reset makes bound views read all items again, which goes through GetItem and can
            // request more pages.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected IEnumerable<T> FetchPage(int pageIndex)
        {
            // Always asks for a full page; the provider may return fewer rows near the end.
            return ItemsProvider.FetchRange(pageIndex * PageSize, PageSize);
        }


        protected int FetchCount()
        {

            return ItemsProvider.FetchCount();

        }

        public virtual void Dispose()
        {
        }
    }
}
