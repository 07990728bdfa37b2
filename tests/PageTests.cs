/*
 * Tests DataWrapper, DataWrapperComparer and DataPage on their own, with no collection or
 * provider; Indexes lists the index of each wrapper a page holds.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DataVirtualization;
using Xunit;

namespace DataVirtualization.Tests
{
    public class PageTests
    {
        static IEnumerable<int> Indexes(DataPage<string> _page)
        {
            return _page.Items.Select(w => w.Index);
        }

        [Fact]
        public void WrapperRaisesANewIndexAndTracksSubscribers()
        {
            var lRow = new DataWrapper<string>(4);
            var lNames = new List<string>();
            PropertyChangedEventHandler lHandler = (_sender, _args) => lNames.Add(_args.PropertyName);
            lRow.PropertyChanged += lHandler;
            // A wrapper counts as in use while PropertyChanged has a subscriber.
            Assert.True(lRow.IsInUse);

            // Setting the current index raises nothing; only the change to 7 raises both names,
            // and ItemNumber is index + 1, so 8.
            lRow.SetIndex(4);
            lRow.SetIndex(7);

            Assert.Equal(new[] { "Index", "ItemNumber" }, lNames);
            Assert.Equal(8, lRow.ItemNumber);
            lRow.PropertyChanged -= lHandler;
            Assert.False(lRow.IsInUse);
        }

        [Fact]
        public void ComparerMatchesByDataAndNeverWithoutIt()
        {
            // Starts empty, so Populate adds all three wrappers.
            var lPage = new DataPage<string>(0, 0);
            lPage.Populate(new[] { "a", "a", "b" });
            var lComparer = new DataWrapperComparer<string>();
            var lEmpty = new DataWrapper<string>(0);

            // Distinct wrappers with equal data match.
            Assert.True(lComparer.Equals(lPage.Items[0], lPage.Items[1]));
            Assert.False(lComparer.Equals(lPage.Items[0], lPage.Items[2]));
            // A wrapper without data never matches, not even itself.
            Assert.False(lComparer.Equals(lEmpty, lEmpty));
            Assert.False(lComparer.Equals(lPage.Items[0], lEmpty));
        }

        [Fact]
        public void PopulateKeepsWrappersAppendsAndTrims()
        {
            // Three wrappers start at indexes 10 to 12; Populate keeps them, appends one at 13,
            // then trims to one while keeping the first.
            var lPage = new DataPage<string>(10, 3);
            var lFirst = lPage.Items[0];

            lPage.Populate(new[] { "a", "b", "c", "d" });
            Assert.Same(lFirst, lPage.Items[0]);
            Assert.Equal(new[] { 10, 11, 12, 13 }, Indexes(lPage));
            Assert.Equal("d", lPage.Items[3].Data);

            lPage.Populate(new[] { "x" });
            Assert.Same(lFirst, lPage.Items.Single());
            Assert.Equal("x", lFirst.Data);

            // An empty page still numbers appended wrappers from its start, 300.
            var lEmptied = new DataPage<string>(300, 0);
            lEmptied.Populate(new[] { "m", "n" });
            Assert.Equal(new[] { 300, 301 }, Indexes(lEmptied));
        }

        [Fact]
        public void MergeReusesMovedAndCachedWrappersAndRenumbers()
        {
            var lPage = new DataPage<string>(100, 3);
            var lCache = new Dictionary<string, DataWrapper<string>>();
            lPage.Merge(new[] { "a", "b", "c" }, lCache);
            var lA = lPage.Items[0];
            var lB = lPage.Items[1];
            var lC = lPage.Items[2];

            // c and a keep their wrappers and are renumbered from 100 in their new order, while b
            // leaves the page for the cache, keyed by its data.
            lPage.Merge(new[] { "c", "a" }, lCache);
            Assert.Equal(new[] { lC, lA }, lPage.Items);
            Assert.Equal(new[] { 100, 101 }, Indexes(lPage));
            Assert.Same(lB, lCache["b"]);

            // b comes back from the cache and z gets a new wrapper, which leaves the cache empty.
            lPage.Merge(new[] { "z", "b", "c", "a" }, lCache);
            Assert.Equal(new[] { "z", "b", "c", "a" }, lPage.Items.Select(w => w.Data));
            Assert.Equal(new[] { lB, lC, lA }, lPage.Items.Skip(1));
            Assert.Equal(new[] { 100, 101, 102, 103 }, Indexes(lPage));
            Assert.Empty(lCache);
        }
    }
}
