using System.Collections;
using System.Collections.Generic;

namespace ColorMine.ColorSpaces.Conversions.Utility
{
    public partial class MunsellTable : IEnumerable<MunsellDat>, IEnumerable
    {
        private HashSet<MunsellDat> items;

        /// <summary>
        /// Order follows the HashSet, not insertion order. Duplicates have already been removed by
        /// the set.
        /// </summary>
        public IEnumerator<MunsellDat> GetEnumerator()
        {
            foreach (var item in items)
                yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
