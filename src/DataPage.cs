/*
 * Holds one page of wrappers whose row indexes are absolute, starting at the page's first index.
 * The constructor fills it with empty placeholder wrappers. Merge later reconciles them with
 * fetched rows so a wrapper already bound to a row keeps following that row, and it parks dropped
 * wrappers in a cache shared across pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataVirtualization
{
    public class DataPage<T> where T : class
    {
        int mFirstIndex = 0;
        public DataPage(int firstIndex, int pageLength)
        {
            mFirstIndex = firstIndex;
            Items = new List<DataWrapper<T>>(pageLength);
            for (var i = 0; i < pageLength; i++)
            {
                Items.Add(new DataWrapper<T>(mFirstIndex + i));
            }
            TouchTime = DateTime.Now;
        }

        public IList<DataWrapper<T>> Items { get; private set; }

        public DateTime TouchTime { get; set; }

        /// <summary>
        /// A page counts as in use while any of its wrappers has a PropertyChanged subscriber, and
        /// CleanUpPages keeps such pages.
        /// </summary>
        public bool IsInUse => Items.Any(wrapper => wrapper.IsInUse);

        /// <summary>
        /// Example: with wrappers 100..102 and five rows, three are filled and wrappers 103 and 104
        /// are appended; with two rows, the third wrapper is removed.
        /// </summary>
        public void Populate(IList<T> newItems)
        {
            int i = 0;
            // One before the first index, so rows appended to an empty page start at mFirstIndex.
            var lTargetIndex = mFirstIndex - 1;
            for (i = 0; i < newItems.Count; i++)
            {
                if (i >= Items.Count)
                    break;

                Items[i].Data = newItems[i];
                lTargetIndex = Items[i].Index;
            }
            for (; i < newItems.Count; i++)
            {
                lTargetIndex++;
                Items.Add(new DataWrapper<T>(lTargetIndex) { Data = newItems[i] });
            }

            while (i < Items.Count)
            {
                Items.RemoveAt(Items.Count - 1);
            }
        }

        /// <summary>
        /// Example: wrappers [A, B, C] and rows [B, C]. At 0, B is moved up from further on, giving
        /// [B, A, C]; at 1, C is moved up, giving [B, C, A]. The trailing A is removed and stored
        /// in the cache, where a later merge of any page can reuse it. Matching relies on T's
        /// Equals and GetHashCode.
        /// </summary>
        public void Merge(IEnumerable<T> _new_items, IDictionary<T, DataWrapper<T>> _items_cache)
        {
            IList<DataWrapper<T>> old_items = this.Items;
            int i = 0;
            foreach (var current_item in _new_items)
            {
                if (old_items.Count > i)
                {
                    var current_wrapper = old_items[i];
                    if (current_wrapper.Data == null)
                    {
                        current_wrapper.Data = current_item;
                    }
                    else if (!current_wrapper.Data.Equals(current_item))
                    {
                        var item_to_move = old_items.Skip(i).Where(
                            item => item.Data?.Equals(current_item) ?? false).FirstOrDefault();
                        if (item_to_move != null)
                        {
                            old_items.Remove(item_to_move);
                        }
                        else
                        {
                            // The row is not on this page: reuse a wrapper parked by an earlier
                            // merge, taking it out of the cache, or else make a new one.
                            if(!_items_cache.TryGetValue(current_item, out item_to_move))
                            {
                                item_to_move = new DataWrapper<T>(mFirstIndex + i) { Data = current_item };
                            }
                            else
                            {
                                _items_cache.Remove(item_to_move.Data);
                            }
                        }
                        old_items.Insert(i, item_to_move);
                    }
                    // Wrappers shifted by an insert or a removal ahead of them are renumbered too.
                    old_items[i].SetIndex(mFirstIndex + i);
                }
                else
                {
                    old_items.Add(new DataWrapper<T>(mFirstIndex + i) { Data = current_item });
                }
                i++;
            }
            while (old_items.Count > i)
            {
                var index = old_items.Count - 1;
                var removed_item = old_items[index];
                // Only wrappers holding data are cached, and an existing cache entry for the same
                // row is kept.
                if (removed_item.Data != null && !_items_cache.ContainsKey(removed_item.Data))
                {
                    _items_cache[removed_item.Data] = removed_item;
                }
                old_items.RemoveAt(index);
            }
            this.TouchTime = DateTime.Now;
        }
    }
}
