/*
 * Exercises AsyncVirtualizingCollection end to end against an in-memory provider. Each test builds
 * the collection through Build, touches rows through the indexer, then uses Resets to block until
 * one Reset notification per merged page arrives before asserting on the fetch log and the
 * wrappers. The provider's Gate can hold fetches back so a row is seen while loading, and FailNext
 * makes exactly one fetch throw.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using DataVirtualization;
using Xunit;

namespace DataVirtualization.Tests
{
    /// <summary>
    /// The caller's part: rows in memory, a log of each FetchRange and a gate that holds fetches
    /// back so a test can see a row while it is still loading.
    /// </summary>
    class RowsProvider : IItemsProvider<string>
    {
        public List<string> Rows { get; }
        /// <summary>
        /// Holds the start and size of each successful fetch; a concurrent queue because fetches
        /// complete while the test thread waits in Resets.
        /// </summary>
        public ConcurrentQueue<(int, int)> Fetches { get; } = new ConcurrentQueue<(int, int)>();
        /// <summary>
        /// Starts open, so fetches pass unless a test resets it.
        /// </summary>
        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);
        public bool FailNext { get; set; }

        public RowsProvider(int _count)
        {
            Rows = Enumerable.Range(0, _count).Select(i => "row-" + i).ToList();
        }

        public int FetchCount()
        {
            return Rows.Count;
        }

        public IEnumerable<string> FetchRange(int startIndex, int pageCount)
        {
            // Blocks the fetch until the test sets the gate.
            Gate.Wait();
            if (FailNext)
            {
                // Cleared before the throw, so only one fetch fails and a test can spin on the
                // flag turning false to know the failing fetch has run.
                FailNext = false;
                throw new InvalidOperationException("query failed");
            }
            // Logged only after the gate and the failure check, so a failed fetch leaves no entry.
            Fetches.Enqueue((startIndex, pageCount));
            // ToList takes a snapshot, so later edits to Rows cannot change a page already
            // returned.
            return Rows.Skip(startIndex).Take(pageCount).ToList();
        }
    }

    public class CollectionTests
    {
        static AsyncVirtualizingCollection<string> Build(RowsProvider _provider, int _pageSize = 100, int _pageTimeout = 10000)
        {
            // Installed before construction, since pages are merged on the context of the thread
            // that builds the collection.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return new AsyncVirtualizingCollection<string>(_provider, _pageSize, _pageTimeout);
        }

        /// <summary>
        /// Runs the action and waits, up to five seconds each by default, for as many Resets as
        /// pages it should merge.
        /// </summary>
        static bool Resets(VirtualizingCollection<string> _collection, int _count, Action _action, int _timeout = 5000)
        {
            var lResets = new SemaphoreSlim(0);
            NotifyCollectionChangedEventHandler lHandler = (_sender, _args) =>
            {
                // Only Reset counts, one per merged page.
                if (_args.Action == NotifyCollectionChangedAction.Reset)
                    lResets.Release();
            };
            // Subscribed before the action, and the semaphore keeps count, so a Reset raised
            // before the wait starts is not lost.
            _collection.CollectionChanged += lHandler;
            _action();
            // All stops at the first wait that times out, so the result is false when fewer than
            // _count Resets arrive, each within _timeout.
            var lAll = Enumerable.Range(0, _count).All(_ => lResets.Wait(_timeout));
            // Unsubscribed so later calls in the same test count only their own Resets.
            _collection.CollectionChanged -= lHandler;
            return lAll;
        }

        static int[] Starts(RowsProvider _provider)
        {
            return _provider.Fetches.Select(f => f.Item1).ToArray();
        }

        [Fact]
        public void LoadsAPageOnDemandIntoTheSameWrapper()
        {
            var lProvider = new RowsProvider(250);
            // Closed before the collection is built, so the fetch of page 0 blocks and row 5 is
            // still loading when read.
            lProvider.Gate.Reset();
            using var lCollection = Build(lProvider);
            // Count comes from FetchCount, which the gate does not hold back.
            Assert.Equal(250, lCollection.Count);

            var lRow = lCollection[5];
            Assert.True(lRow.IsLoading);
            var lNames = new List<string>();
            lRow.PropertyChanged += (_sender, _args) => lNames.Add(_args.PropertyName);

            Assert.True(Resets(lCollection, 1, () => lProvider.Gate.Set()));
            Assert.Equal(new[] { (0, 100) }, lProvider.Fetches);
            // The wrapper handed out while loading is filled in place rather than replaced.
            Assert.Same(lRow, lCollection[5]);
            Assert.Equal("row-5", lRow.Data);
            Assert.False(lRow.IsLoading);
            Assert.Contains("Data", lNames);
            Assert.Contains("IsLoading", lNames);

            // A fetch that throws leaves its rows loading, and later pages still load.
            lProvider.FailNext = true;
            // Page 1's fetch throws; spinning until FailNext clears confirms that fetch ran.
            _ = lCollection[150];
            Assert.True(SpinWait.SpinUntil(() => !lProvider.FailNext, 5000));
            // Offset 5 of page 2 is below its middle, yet only one Reset is awaited and row 150
            // stays loading, so the failed page is not filled here.
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[205]));
            Assert.True(lCollection[150].IsLoading);
        }

        [Fact]
        public void LoadsTheNeighbourPageOnTheSideOfTheMiddle()
        {
            var lProvider = new RowsProvider(280);
            using var lCollection = Build(lProvider);

            // Offset 50 is exactly the middle of page 1, so no neighbour is fetched.
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[150]));
            // Offset 60 is past the middle, so page 2 is fetched; offset 40 on the next line
            // fetches page 0.
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[160]));
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[140]));
            // Page 2 is the last whole page of Count / PageSize, so it asks for no page 3.
            _ = lCollection[270];

            Assert.Equal(new[] { 100, 200, 0 }, Starts(lProvider));
        }

        [Fact]
        public void EnumeratesEveryRowThroughTheIndexer()
        {
            var lProvider = new RowsProvider(250);
            using var lCollection = Build(lProvider);
            var lRows = new List<DataWrapper<string>>();

            // 250 rows at 100 per page span pages 0, 1 and 2, so three Resets; the wrappers
            // collected are filled in place as each page merges.
            Assert.True(Resets(lCollection, 3, () =>
            {
                foreach (var lRow in lCollection)
                    lRows.Add(lRow);
            }));

            Assert.Equal(Enumerable.Range(0, 250).Select(i => "row-" + i), lRows.Select(w => w.Data));
        }

        [Fact]
        public void RefreshMergesLoadedPagesAndDropsUnusedOnes()
        {
            var lProvider = new RowsProvider(250);
            using var lCollection = Build(lProvider);

            // With no page yet, page 0 is fetched.
            Assert.True(Resets(lCollection, 1, lCollection.UpdateCollection));
            // With the gate closed, row 0 can only have data if the refresh already loaded page 0.
            lProvider.Gate.Reset();
            Assert.Equal("row-0", lCollection[0].Data);
            lProvider.Gate.Set();
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[150]));
            // Offset 49 of page 2 is below the middle, but page 1 is already held, so one Reset.
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[249]));
            var lRow0 = lCollection[0];
            var lRow5 = lCollection[5];
            var lRow99 = lCollection[99];
            var lRow150 = lCollection[150];
            // A subscriber makes the wrapper in use, which keeps page 1 through the refresh.
            lRow150.PropertyChanged += (_sender, _args) => { };

            lProvider.Rows.InsertRange(0, new[] { "new-a", "new-b" });
            lProvider.Rows.Remove("row-5");
            lProvider.Fetches.Clear();
            // Two rows inserted and one removed give 250 + 2 - 1 = 251 rows; pages 0 and 1 are
            // re-fetched, so two Resets.
            Assert.True(Resets(lCollection, 2, lCollection.UpdateCollection));

            // Page 2 has no subscribed wrapper, so it is dropped and not fetched again.
            Assert.Equal(new[] { 0, 100 }, Starts(lProvider));
            Assert.Equal(251, lCollection.Count);
            Assert.Equal("new-a", lCollection[0].Data);
            // Row 0 shifts by the two inserted rows, and its wrapper is renumbered.
            Assert.Equal(2, lCollection.IndexOf(lRow0));
            Assert.Equal(2, lRow0.Index);
            // The removed row's wrapper is no longer found.
            Assert.Equal(-1, lCollection.IndexOf(lRow5));
            // Row 99 left page 0 and is taken back from the cache by page 1.
            Assert.Equal(100, lCollection.IndexOf(lRow99));
            Assert.Equal(100, lRow99.Index);
            // Row 150 moves by +2 - 1 to 151.
            Assert.Equal(151, lCollection.IndexOf(lRow150));
        }

        [Fact]
        public void ExpiredPagesAreDroppedUnlessPageZeroOrInUse()
        {
            var lProvider = new RowsProvider(100);
            // Ten rows per page and a 100 ms page timeout, so the sleeps below outlast it.
            using var lCollection = Build(lProvider, 10, 100);
            // Offsets 0 and 5 fetch no neighbour, so pages 0, 3 and 6 give three Resets.
            Assert.True(Resets(lCollection, 3, () =>
            {
                _ = lCollection[0];
                _ = lCollection[35];
                _ = lCollection[65];
            }));
            var lRow0 = lCollection[0];
            var lRow35 = lCollection[35];
            var lRow65 = lCollection[65];
            lRow65.PropertyChanged += (_sender, _args) => { };

            Thread.Sleep(250);
            _ = lCollection[0];
            // Reading an already loaded row after the timeout does not yet drop idle page 3.
            Assert.True(lCollection.Contains(lRow35));

            Thread.Sleep(250);
            // Loading page 9 is when the expired page 3 is seen dropped, while page 0 and page 6,
            // with its subscribed wrapper, remain.
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[95]));
            Assert.True(lCollection.Contains(lRow0));
            Assert.False(lCollection.Contains(lRow35));
            Assert.True(lCollection.Contains(lRow65));
        }

        [Fact]
        public void FindsLoadedWrappersOnly()
        {
            var lProvider = new RowsProvider(250);
            using var lCollection = Build(lProvider);
            DataWrapper<string> lRow = null;
            Assert.True(Resets(lCollection, 1, () => lRow = lCollection[150]));
            // Same index as a loaded row but another instance, so it is not found.
            var lStranger = new DataWrapper<string>(150);

            Assert.True(lCollection.Contains(lRow));
            Assert.Equal(150, lCollection.IndexOf(lRow));
            Assert.False(lCollection.Contains(lStranger));
            Assert.Equal(-1, lCollection.IndexOf(lStranger));
            // A view may ask with an object of its own, such as a placeholder.
            IList lList = lCollection;
            // Objects that are not wrappers give false and -1 rather than an exception.
            Assert.False(lList.Contains(new object()));
            Assert.Equal(-1, lList.IndexOf(new object()));
        }

        [Fact]
        public void RefusesEveryChange()
        {
            using var lCollection = Build(new RowsProvider(10));
            var lRow = new DataWrapper<string>(0);

            Assert.Throws<NotSupportedException>(() => lCollection.Add(lRow));
            Assert.Throws<NotSupportedException>(() => lCollection.Insert(0, lRow));
            Assert.Throws<NotSupportedException>(() => lCollection.Remove(lRow));
            Assert.Throws<NotSupportedException>(() => lCollection.RemoveAt(0));
            Assert.Throws<NotSupportedException>(() => lCollection.Clear());
            // CopyTo is refused along with the mutators.
            Assert.Throws<NotSupportedException>(() => lCollection.CopyTo(new DataWrapper<string>[1], 0));
            Assert.Throws<NotSupportedException>(() => lCollection[0] = lRow);
            Assert.Throws<NotSupportedException>(() => ((IList)lCollection).Insert(0, new object()));
        }

        [Fact]
        public void FetchesNothingAfterDispose()
        {
            var lProvider = new RowsProvider(250);
            var lCollection = Build(lProvider);
            Assert.True(Resets(lCollection, 1, () => _ = lCollection[0]));
            lCollection.Dispose();

            // The short timeout keeps the test quick; after Dispose no Reset comes and no fetch is
            // logged beyond page 0.
            Assert.False(Resets(lCollection, 1, () => _ = lCollection[150], 500));
            Assert.Equal(new[] { 0 }, Starts(lProvider));
        }
    }
}
