using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeTo
{
    /// <summary>
    /// Without duplicate checks, duplicate keys make Dictionary.Add throw ArgumentException.
    /// </summary>
    public class ModulCollections
    {
        #region /// <summary>Erstellt aus den beiden IEnumerables ein Dictionary ohne das ein Fehler auftritt. Fehler kann es aber immer noch wenn die Schlüssel mehrfach in keys enthalten sind.</summary>
        /// <summary>Erstellt aus den beiden IEnumerables ein Dictionary</summary>
        /// <typeparam name="TK">Datentyp der Werte in keys</typeparam>
        /// <typeparam name="TV">Datentyp der Werte in values</typeparam>
        /// <param name="keys">IEnumerable<TK>, Werte für den Key. Anzahl der Elemente muss übereinstimmen mit Values</param>
        /// <param name="values">IEnumerable<TV>, Werte für die Values. Anzahl der Elemente muss übereinstimmen mit Keys</param>
        public static Dictionary<TK, TV> mkDict<TK, TV>(IEnumerable<TK> keys, IEnumerable<TV> values)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            // Counts are compared first so ElementAt cannot run past values.
            if (keys.Count() != values.Count())
            {
                throw new ArgumentException("Die Anzahl der Elemente von keys und values muss identisch sein.");
            }
            Dictionary<TK, TV> dictionary = new Dictionary<TK, TV>();
            // Count and ElementAt may enumerate again on every step, which costs quadratic time
            // for plain sequences.
            for (int i = 0; i < keys.Count<TK>(); i++)
            {
                dictionary.Add(keys.ElementAt(i), values.ElementAt(i));
            }
            return dictionary;
        }


        /// <summary>Sortiert das Dictionary nach den Schlüsselwerten. Elemente, deren Schlüssel nicht in der Reihenfolgeliste vorhanden sind, werden dabei ausgelassen (ungültige Schlüssel entfernt)</summary>
        /// <param name="dict">Dictionary mit dem zu sortierenden Inhalt</param>
        /// <param name="order">IEnumerable mit den Schlüsseln in der gewünschten Reihenfolge</param>
        /// <returns>neues Dictionary mit sortiertem und gefiltertem Inhalt</returns>
        public static Dictionary<TK, TV> sortAndFilter<TK, TV>(Dictionary<TK, TV> dict, IEnumerable<TK> order)
        {
            Dictionary<TK, TV> newDict = new Dictionary<TK, TV>();
            TK[] orderArr = order.ToArray();
            // Keys missing from order are dropped before sorting, so the comparer never sees index
            // -1. The result relies on Dictionary keeping insertion order when nothing has been
            // removed.
            foreach (KeyValuePair<TK, TV> kv in dict.Where(kv => orderArr.Contains(kv.Key)).OrderBy(kv => kv.Key, new CustomComparer<TK>(orderArr)))
            {
                newDict.Add(kv.Key, kv.Value);
            }
            return newDict;
        }

        #endregion
    }

    /// <summary>
    /// Orders items by their position in the given list; items not in the list get -1 and sort
    /// first.
    /// </summary>
    public class CustomComparer<T> : IComparer<T>
    {
        private T[] order;

        public CustomComparer(IEnumerable<T> order)
        {
            this.order = order.ToArray();
        }
        public int Compare(T x, T y)
        {
            int xorder = Array.IndexOf(order, x);
            int yorder = Array.IndexOf(order, y);

            // Subtraction cannot overflow because both indices lie between -1 and the array
            // length.
            return xorder - yorder;
        }
    }
}
