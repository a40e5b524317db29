/*
 * Compares two lists as bags of values, ignoring order but counting repeats, and gives a hash
 * built from their items that does not depend on order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valbevel.RalraVia.Utils
{
    public static class ListsComparer
    {
        /// <summary>
        /// Two nulls are equal, one null against a list is not, and lists of different lengths
        /// differ at once. Otherwise each item of the first list has its count compared in both
        /// lists, so [a, b] equals [b, a]; the cost grows with the square of the length.
        /// </summary>
        public static bool CheckListsEquality<T>(IList<T> first, IList<T> second)
        {
            if (first == null && second == null)
            {
                return true;
            }

            if (first == null && second != null ||
                first != null && second == null ||
                first.Count != second.Count)
            {
                return false;
            }

            // Each value must occur as often in both lists, so [a, a, b] and [a, b, b] differ.
            return first.All(item => first.Count(x => EqualityComparer<T>.Default.Equals(x, item)) == second.Count(x => EqualityComparer<T>.Default.Equals(x, item)));
        }

        /// <summary>
        /// XORs the item hashes, so order does not matter and [a, b] hashes like [b, a]. A pair of
        /// equal items cancels out: [a, a] hashes to 0, the same as an empty or null list. A null
        /// item throws on GetHashCode.
        /// </summary>
        public static int GetListElementsHashCode<T>(IList<T> list)
        {
            if (list == null || list.Count == 0)
            {
                return 0;
            }

            int hashList = list.First().GetHashCode();
            for (int i = 1; i < list.Count; i++)
            {
                hashList ^= list[i].GetHashCode();
            }

            return hashList;
        }
    }
}
