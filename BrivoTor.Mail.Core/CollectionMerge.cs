using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BrivoTor.Mail.Core;

// Folders time passes: what was "Inbox" in January holds different message numbers in
// March. Rebinding the view therefore replaces the collection, and WPF sees that as a reset
// and rebuilds every visible row — a visible scroll to the top each time.
public static class CollectionMerge
{
    // Brings `target` into agreement with `source` by moving, removing and inserting only
    // what differs, so unchanged rows keep their container and their place.
    public static void MergeFrom<T, TKey>(
        this ObservableCollection<T> target,
        IReadOnlyList<T> source,
        Func<T, TKey> key,
        // New messages have to go where a reader looks — the top when arrivals sort that
        // way — not after every message already there, some of them months old.
        Func<T, bool, bool>? insert = null)
    {
        if (insert != null)
        {
            var existing = target.Select(key).ToHashSet();

            // The in-between ones too: a reply that landed between two already-fetched
            // messages has to join them before the insertion pass looks for it.
            int last = -1;
            for (int i = source.Count - 1; i >= 0 && last < 0; i--)
                if (existing.Contains(key(source[i]))) last = i;

            var merged = new List<T>(source.Count);
            for (int i = 0; i < source.Count; i++)
                if (existing.Contains(key(source[i])) || insert(source[i], i > last))
                    merged.Add(source[i]);
            source = merged;
        }

        var wanted = source.Select(key).ToHashSet();
        for (int i = target.Count - 1; i >= 0; i--)
            if (!wanted.Contains(key(target[i])))
                target.RemoveAt(i);

        for (int i = 0; i < source.Count; i++)
        {
            TKey wantedKey = key(source[i]);
            if (i < target.Count && EqualityComparer<TKey>.Default.Equals(key(target[i]), wantedKey))
            {
                if (!Equals(target[i], source[i])) target[i] = source[i];
                continue;
            }

            // A message that changed place — a reply moving to the top — is moved, not
            // removed and added, so the container playing SourceUpdated goes with it.
            int found = IndexOf(target, wantedKey, key, i + 1);
            if (found < 0)
            {
                target.Insert(i, source[i]);
            }
            else
            {
                target.Move(found, i);
                if (!Equals(target[i], source[i])) target[i] = source[i];
            }
        }
    }

    static int IndexOf<T, TKey>(ObservableCollection<T> items, TKey k, Func<T, TKey> key, int start)
    {
        for (int i = start; i < items.Count; i++)
            if (EqualityComparer<TKey>.Default.Equals(key(items[i]), k)) return i;
        return -1;
    }
}
