// Stand-in of the RotaryHeart Serializable Dictionary: a dictionary that the inspector could edit; here a plain
// Dictionary with the key and value lists that a serializer would store.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RotaryHeart.Lib.SerializableDictionary
{
    [Serializable]
    public class SerializableDictionaryBase<TKey, TValue> : Dictionary<TKey, TValue>
    {

        public void CopyFrom(IDictionary<TKey, TValue> source)
        {
            Clear();
            foreach (var pair in source) Add(pair.Key, pair.Value);
        }
    }
}
