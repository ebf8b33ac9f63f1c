/*
 * Keeps preferences in a dictionary only for the object's lifetime. Missing keys and values of
 * another type give the same defaults as the persistent store: false, null or an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine;

namespace Connections;

public sealed class MemoryPreferenceStore : IPreferenceStore
{
    readonly Dictionary<string, object> values = new();

    public bool GetFlag(string key)
    {
        return values.TryGetValue(key, out var value) && value is bool flag && flag;
    }

    public string GetString(string key)
    {
        return values.TryGetValue(key, out var value) ? value as string : null;
    }

    public string[] GetStringArray(string key)
    {
        if (values.TryGetValue(key, out var value) && value is string[] items) return items;
        return Array.Empty<string>();
    }

    public void SetFlag(string key, bool value)
    {
        values[key] = value;
    }

    public void SetString(string key, string value)
    {
        values[key] = value;
    }

    public void SetStringArray(string key, string[] value)
    {
        // Stores a copy so later changes to the caller's array don't alter the stored value,
        // although GetStringArray returns the stored array itself.
        values[key] = value.ToArray();
    }

    public void RemoveValue(string key)
    {
        values.Remove(key);
    }
}
