/*
 * Adds an in-place remove-by-predicate to ObservableCollection and returns the same collection, so
 * calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace EvviLio.ClassExtentions {
    static class ObservableCollectionExtentions {

        public static ObservableCollection<T> RemoveChoice<T>(this ObservableCollection<T> coll, Func<T, bool> condition) {
            // ToList takes the matches first, because removing items while enumerating the live
            // collection would throw.
            foreach (var item in coll.Where(condition).ToList()) {
                coll.Remove(item);
            }

            return coll;
        }
    }
}
