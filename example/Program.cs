using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DataVirtualization.Example
{
    /// <summary>
    /// The caller's provider: rows kept in memory, with a short delay that stands for a query,
    /// so a row can be seen while it is still loading.
    /// </summary>
    class CustomerProvider : IItemsProvider<string>
    {
        public List<string> Rows { get; } = Enumerable.Range(0, 250).Select(i => "cust-" + i).ToList();

        public int FetchCount()
        {
            return Rows.Count;
        }

        public IEnumerable<string> FetchRange(int startIndex, int pageCount)
        {
            Thread.Sleep(100);
            Console.WriteLine($"  provider: FetchRange({startIndex}, {pageCount})");
            return Rows.Skip(startIndex).Take(pageCount).ToList();
        }
    }

    static class Program
    {
        static void Main()
        {
            // Pages are merged on the context of the thread that builds the collection; without
            // one the merge has nowhere to go.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var lProvider = new CustomerProvider();
            var lCollection = new AsyncVirtualizingCollection<string>(lProvider, 100, 30000);
            var lPagesMerged = new SemaphoreSlim(0);
            lCollection.CollectionChanged += (_sender, _args) => lPagesMerged.Release();
            Console.WriteLine($"Count: {lCollection.Count}");

            var lRow = lCollection[5];
            Console.WriteLine($"row 5: IsLoading {lRow.IsLoading}");
            lPagesMerged.Wait(5000);
            foreach (var lIndex in new[] { 5, 6, 7 })
                Print(lCollection[lIndex]);

            // Offset 60 is past the middle of page 1, so page 2 is fetched too.
            Console.WriteLine($"row 160: IsLoading {lCollection[160].IsLoading}, row 210: IsLoading {lCollection[210].IsLoading}");
            lPagesMerged.Wait(5000);
            lPagesMerged.Wait(5000);
            Print(lCollection[160]);
            Print(lCollection[210]);

            // Pages 1 and 2 hold no bound wrapper, so the refresh drops them and re-fetches page 0.
            lProvider.Rows.Insert(0, "cust-new");
            lCollection.UpdateCollection();
            lPagesMerged.Wait(5000);
            Console.WriteLine($"after the insert, Count: {lCollection.Count}");
            foreach (var lIndex in new[] { 0, 1, 2 })
                Print(lCollection[lIndex]);

            lCollection.Dispose();
        }

        static void Print(DataWrapper<string> _row)
        {
            Console.WriteLine($"  #{_row.ItemNumber}: {_row.Data}");
        }
    }
}
