using System.Runtime.InteropServices;

namespace FentaTec.Core.Collections;

public static class DictionaryExtensions
{
    /// <summary>One probe: insert a new value if the key is absent, hand the dictionary's own value back.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // The slot is a reference into the dictionary's storage, so writing it stores the new
        // value without a second lookup.
        ref TValue slot = ref CollectionsMarshal.GetValueRefOrAddDefault(dictionary, key, out bool existed)!;
        if (!existed)
        {
            slot = new TValue();
        }

        // For a value type this is a copy, so changes to the returned value do not reach the
        // dictionary.
        return slot;
    }

    /// <summary>Hand back the existing value, or build one with <paramref name="make"/> and insert it.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> make)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        ArgumentNullException.ThrowIfNull(make);
        // This takes two lookups on a miss, and make must not change the dictionary while it runs.
        if (!dictionary.TryGetValue(key, out TValue? value))
        {
            value = make(key);
            dictionary[key] = value;
        }

        return value;
    }
}
