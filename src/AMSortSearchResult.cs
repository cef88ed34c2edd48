/*
 * Orders search results by Rank, highest first, for sorts that take an IComparer.
 */
namespace OblaRel.WebParts {
    using System.Collections.Generic;
    internal class AMSortSearchResult : IComparer<AMSearchResult> {
        /// <summary>
        /// Returning -1 when x has the larger Rank puts x earlier: ranks 3 and 7 sort as 7, then 3.
        /// </summary>
        public int Compare(AMSearchResult x, AMSearchResult y) {
            // A null sorts before anything non-null; two nulls compare equal.
            if (x == null) {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            else if (y == null)
                return 1;
            else
                if (x.Rank == y.Rank)
                    return 0;

            else if (x.Rank > y.Rank)
                return -1;
            else return 1;

        }
    }
}
