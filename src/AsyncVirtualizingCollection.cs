/*
 * Loads pages of a virtual list on a background task while readers get placeholder wrappers at
 * once. The base GetItem calls RequestPage, which adds an empty page right away and queues a
 * fetch. The loop in RequestProcessorMain wakes on RequestProcessed, takes one request and runs
 * UpdatePageWork off the reader's thread. UpdatePageWork hands the fetched rows to UpdatePage
 * through the SynchronizationContext captured at construction. UpdateCache queues refreshes for
 * every cached page at the lowest priority, and Dispose signals RequestProcessingStopped, which
 * makes the loop drop the queue and end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

using System.ComponentModel;
using System.Runtime.CompilerServices;

using Usuals;

namespace DataVirtualization
{
    public class AsyncVirtualizingCollection<T> : VirtualizingCollection<T>, INotifyPropertyChanged, IDisposable where T : class
    {
        /// <summary>
        /// Set by Dispose. It is first in the wait array, so WaitAny reports it ahead of
        /// RequestProcessed when both are set.
        /// </summary>
        private ManualResetEvent RequestProcessingStopped
        { get; } = new ManualResetEvent(false);

        /// <summary>
        /// Starts signalled so the loop makes one pass at once. AddRequest sets it for each new
        /// request and ProcessNextRequest sets it again after a request runs, so the loop keeps
        /// draining until the queue is empty.
        /// </summary>
        private AutoResetEvent RequestProcessed 
        { get; } = new AutoResetEvent(true);

        private ReaderWriterLockSlim mPagesLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public AsyncVirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize, int pageTimeout)
            : base(itemsProvider, pageSize, pageTimeout)
        {
            // Captured here because UpdatePage must run on the constructing thread's context, not
            // on the worker.
            _synchronizationContext = SynchronizationContext.Current;

            RequestProcessor = Task.Factory.StartNew(() => RequestProcessorMain());
        }

        private Task RequestProcessor
        { get; set; }

        private const int mWaitTimeout = 5000;

        void RequestProcessorMain()
        {
            WaitHandle[] lEvents = { RequestProcessingStopped, RequestProcessed } ;
            var lOperationStatus = -1;
            do
            {
                // Returns 0 for the stop event, 1 for RequestProcessed, or WaitHandle.WaitTimeout
                // after 5000 ms, in which case the loop simply waits again.
                lOperationStatus = WaitHandle.WaitAny(lEvents, mWaitTimeout);
                switch (lOperationStatus)
                {
                    case WaitHandle.WaitTimeout:
                        break;
                    case StopProcessing:
                        lock (mRequestListLock)
                            mRequestCollection.Clear();
                        break;
                    case ProcessingRequired:
                        ProcessNextRequest();
                        break;                    
                }
            }
            while (lOperationStatus != StopProcessing);
        }

        const int StopProcessing = 0;
        const int ProcessingRequired = 1;

        object mRequestListLock = new object();
        /// <summary>
        /// Pending work as (action, argument) pairs. The end of the list is served first, so index
        /// 0 holds the lowest priority.
        /// </summary>
        IList<Tuple<Action<object>, object>> mRequestCollection = new List<Tuple<Action<object>, object>>();
        /// <summary>
        /// Takes the last request under the lock and removes every other queued UpdatePageWork
        /// entry for the same page, so a page requested many times while scrolling is fetched once.
        /// The action runs outside the lock so AddRequest is not blocked during a fetch.
        /// </summary>
        private void ProcessNextRequest()
        {
            Tuple<Action<object>, object> lRequest = null;
            lock (mRequestListLock)
            {
                var n = mRequestCollection.Count;
                if (n > 0)
                {
                    var index = n - 1;
                    lRequest = mRequestCollection[index];
                    mRequestCollection.RemoveAt(index);
                    CleanUpIdenticalRequests(lRequest.Item1, lRequest.Item2);
                }
            }
            if (lRequest != null)
            {
                var lAction = lRequest.Item1;
                var lParam = lRequest.Item2;
                try
                {
                    lAction(lParam);
                }
                catch (Exception)
                {
                    // A fetch or merge that throws leaves its rows loading until the page is asked
                    // for again, and the loop goes on with the next request.
                }
                RequestProcessed.Set();
            }
        }

        /// <summary>
        /// Priority example: with the queue [p3, p5], a normal request for p7 gives [p3, p5, p7]
        /// and runs next, while a lowest-priority refresh of p0 gives [p0, p3, p5, p7] and runs
        /// last.
        /// </summary>
        void AddRequest(Action<object> _action, object _param, bool _lowest_priority)
        {
            lock (mRequestListLock)
            {
                if (_lowest_priority)
                {
                    mRequestCollection.Insert(0, new Tuple<Action<object>, object>(_action,_param));
                }
                else
                {
                    mRequestCollection.Add(new Tuple<Action<object>, object> (_action, _param));
                }
                RequestProcessed.Set();
            }
        }

        protected override void UpdateCache()
        {
            // false makes CleanUpPages ignore page age, so every page with no bound wrapper is
            // dropped before the refresh.
            CleanUpPages(new object[] { false });
            var lPageIndexes = GetPageIDs();
            // With no page cached, page 0 is refreshed so the count and first rows are still
            // reloaded.
            if (lPageIndexes.Count == 0)
            {
                AddRequest(UpdatePageWork, 0, true);
            }
            else
            {
                foreach(var lIndex in lPageIndexes)
                    AddRequest(UpdatePageWork, lIndex, true);
            }
        }

        List<int> GetPageIDs()
        {
            List<int> ids = null;
            mPagesLock.ExecuteWithReadLock(() => { ids = Pages.Keys.ToList(); });
            return ids;
        }

        protected override void RequestPage(int _page_index, int _count)
        {
            // The placeholder page is added synchronously so that GetItem's Pages[pageIndex]
            // lookup right after finds it. A page already cached only has its touch time renewed.
            if (!Pages.ContainsKey(_page_index))
            {
                AddPage(new object[] { _page_index, _count });
                AddRequest(UpdatePageWork, _page_index, false);
            }
            else
            {
                TouchPage(_page_index);
            }
        }

        void UpdatePageWork(object _page_index)
        {
            var lPageIndex = (int)_page_index;
            IEnumerable<T> lItems = FetchPage(lPageIndex);
            var lCount = FetchCount();
            // Send blocks the worker until UpdatePage has merged the rows on the captured context,
            // so one request's merge finishes before the next request starts.
            SynchronizationContext.Send(UpdatePage, new object[] { _page_index, lItems, lCount });
        }

        private void AddPage(object _args)
        {
            mPagesLock.ExecuteWithWriteLock(() =>
            {
                var lArgs = (object[])_args;
                var lPageIndex = (int)lArgs[0];
                var lTotalCount = (int)lArgs[1];
                // Length is cut at the end of the list: with PageSize 100 and 250 rows, page 2
                // gets min(100, 250 - 200) = 50 wrappers indexed 200 to 249.
                var lPageLength = Math.Min(PageSize, lTotalCount - (lPageIndex * PageSize));
                var lPage = new DataPage<T>(lPageIndex * PageSize, lPageLength);
                Pages.Add(lPageIndex, lPage);
            });
        }

        protected SynchronizationContext SynchronizationContext
        {
            get { return _synchronizationContext; }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        #endregion
        #region IsLoading Property

        private bool _isLoading;

        /// <summary>
        /// Like IsInitializing below, raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (value != _isLoading)
                {
                    _isLoading = value;
                    NotifyPropertyChanged();
                }
            }
        }
        #endregion

        #region IsInitializing Property

        private readonly SynchronizationContext _synchronizationContext;

        private bool _isInitializing;

        public bool IsInitializing
        {
            get { return _isInitializing; }
            set
            {
                if (value != _isInitializing)
                {
                    _isInitializing = value;
                    NotifyPropertyChanged();
                }
            }
        }

        #endregion 

        /// <summary>
        /// Runs under mRequestListLock from ProcessNextRequest. Positions are collected first and
        /// removed from the back so earlier positions stay valid. Only page fetches are merged, and
        /// delegate equality matches UpdatePageWork bound to this instance.
        /// </summary>
        void CleanUpIdenticalRequests(Action <object> _action, object _param)
        {
            if (_action == UpdatePageWork)
            {
                var lPageToUpdate = (int)_param;
                List<int> lIndexesToRemove = new List<int>();
                int lPosition = 0;
                foreach (var item in mRequestCollection)
                {
                    if (item.Item1 == UpdatePageWork && (int)item.Item2 == lPageToUpdate)
                    {
                        lIndexesToRemove.Add(lPosition);
                    }
                    lPosition++;
                }
                foreach (var index in lIndexesToRemove.Reverse<int>())
                {
                    mRequestCollection.RemoveAt(index);
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the first call signals the worker; the flag makes later calls and the finalizer do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                RequestProcessingStopped.Set();

                disposedValue = true;
            }
        }

        ~AsyncVirtualizingCollection()
        {
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
