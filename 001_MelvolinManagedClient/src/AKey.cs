using System;

namespace Melvolin.ManagedClient
{
    /// <summary>
    ///  represents an MELVOLIN access key
    /// </summary>
    public struct AKey : IComparable<AKey>
    {
        /// <summary>
        /// A default AKey leaves Name and Key null; String.Compare orders null before any string,
        /// but ToString throws on it.
        /// </summary>
        public AKey(string name, string key)
        {
            Name = name;
            Key = key;
        }

        /// <summary>
        /// gets the display name of the AKey
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// gets the access key. Do not disclose to third parties.
        /// </summary>
        public string Key { get; internal set; }

        #region IComparable<AKey> members

        /// <summary>
        /// tests this instance objects with otherand returns a value
        /// less than, equal to, or greater than zero, if this object is less than, equal
        /// to, or greater than otyher
        /// </summary>
        /// <param name="other">the other</param>
        /// <returns>result of comparison</returns>
        /// <remarks>
        /// first compares names, if names match the keys will be tested.
        /// </remarks>
        public int CompareTo(AKey other)
        {
            // Orders by name first and by key only as a tie-breaker, so two keys with the same
            // display name still get a stable, total order.
            int retval = String.Compare(Name, other.Name, StringComparison.InvariantCulture);
            if (retval != 0)
                return retval;

            return String.Compare(Key, other.Key, StringComparison.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// Shows only the first five characters of the key, so a key shorter than five characters
        /// or a null key makes this throw instead of returning text.
        /// </summary>
        public override string ToString()
        {
            // Do not disclose full key
            return "AKey " + Name + ", Key=" + Key.Substring(0, 5) + "...";
        }
    }
}
