/*
 * The device-level preference store that Settings2 keeps its flags, the case id and the redeemed
 * hashes in. A missing key, or a value of another type, reads as false, null or an empty array.
 */
namespace Engine;

/// <summary>A small key-value store for flags, strings and string arrays.</summary>
public interface IPreferenceStore
{
    bool GetFlag(string key);
    string GetString(string key);
    string[] GetStringArray(string key);
    void SetFlag(string key, bool value);
    void SetString(string key, string value);
    void SetStringArray(string key, string[] value);
    void RemoveValue(string key);
}
