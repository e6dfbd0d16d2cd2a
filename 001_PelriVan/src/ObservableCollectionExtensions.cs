/*
 * Sorts an observable collection in place and bulk-replaces its contents by writing to the
 * underlying list, then raising one reset notification instead of one per item. Sorting moves
 * items, so bound views see moves rather than a rebuild.
 */
using Flurl.Http;
using System.Collections.ObjectModel;

namespace PelriVan;

internal static class ObservableCollectionExtensions
{
    public static void Sort<T>(this ObservableCollection<T> collection, IComparer<T> comparer)
    {
        Global.Safe("LoadPatient", async () =>
        {
            var sortedList = new List<T>(collection);
            // The sorted copy gives each item's target position, and the loop moves items there in
            // turn, so earlier positions stay settled. E.g. [c,a,b]: a moves 1→0 giving [a,c,b],
            // then b moves 2→1 giving [a,b,c].
            sortedList.Sort(comparer);
            for (int i = 0; i < sortedList.Count; i++)
            {
                var index = collection.IndexOf(sortedList[i]);
                if (index != i)
                {
                    collection.Move(index, i);
                }
            }
        });
    }
}

public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Writing to Items skips per-item events; the Count, indexer and Reset notifications below
        // let bindings refresh once.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);

        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    public void ReplaceRange(int startIndex, IReadOnlyList<T> items, int count)
    {
        if (startIndex < 0 || count <= 0)
            return;

        var changed = false;

        // Only existing slots are overwritten, and the loop stops at the collection's end, so it
        // never adds items.
        for (int i = 0; i < count && i < items.Count; i++)
        {
            int index = startIndex + i;
            if (index >= Items.Count)
                break;

            Items[index] = items[i];
            changed = true;
        }

        // If nothing was written, no notification is raised.
        if (!changed)
            return;

        // Notify that items changed (batch update)
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
