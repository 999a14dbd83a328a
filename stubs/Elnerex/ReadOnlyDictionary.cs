// Stand-in for the maker's shared library (Elnerex): only the members O365Comm calls.
using System.Collections.Generic;

namespace Elnerex
{
    /// <summary>
    /// A read-only dictionary over the framework's own.
    /// </summary>
    public class ReadOnlyDictionary<K, V> : System.Collections.ObjectModel.ReadOnlyDictionary<K, V>
    {
        public ReadOnlyDictionary(IDictionary<K, V> dictionary)
            : base(dictionary)
        {
        }

        public static ReadOnlyDictionary<K, V> Empty()
        {
            return new ReadOnlyDictionary<K, V>(new Dictionary<K, V>());
        }
    }
}
