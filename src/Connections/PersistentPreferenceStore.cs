/*
 * Stores preferences under the current user's registry key on Windows and in a JSON file under the
 * local application data folder elsewhere. Each getter and setter picks its backend through
 * OperatingSystem.IsWindows, so values written to one backend are never seen by the other. Read
 * failures yield defaults, and write failures are printed through GD.Print instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Engine;
using Godot;
using Microsoft.Win32;

namespace Connections;

public sealed class PersistentPreferenceStore : IPreferenceStore
{
    const string RegistryPath = @"Software\jalleria\ShootAndDestroy";

    static string FilePath => Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), AppHost.StringTable.AppFolder(), AppHost.StringTable.SettingsFileName());

    Dictionary<string, JsonElement> ReadDiskValues()
    {
        try
        {
            var file = new FileInfo(FilePath);
            // A missing, unreadable or malformed file is treated as empty, as is one of 64,000
            // bytes or more.
            if (file.Exists && file.Length < 64_000)
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception) { }
        return new();
    }

    /// <summary>
    /// Rewrites the whole file on each change. Existing entries are carried over as their parsed
    /// JsonElement values, so keys the update leaves alone are written back unchanged.
    /// </summary>
    void UpdateFile(Action<Dictionary<string, object>> update)
    {
        try
        {
            var document = ReadDiskValues().ToDictionary(item => item.Key, item => (object)item.Value);
            update(document);
            // Creates the settings folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(document));
        }
        catch (Exception error) { GD.Print(AppHost.StringTable.SettingsSaveFailed() + error.Message); }
    }

    object RegistryValue(string key)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var registry = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return registry?.GetValue(key);
        }
        catch (Exception) { return null; }
    }

    void WriteRegistryValue(string key, object value, RegistryValueKind kind)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { using var registry = Registry.CurrentUser.CreateSubKey(RegistryPath); registry.SetValue(key, value, kind); }
        catch (Exception error) { GD.Print(AppHost.StringTable.SettingsSaveFailed() + error.Message); }
    }

    public bool GetFlag(string key)
    {
        // SetFlag stores flags as DWORD 1 or 0, which read back as int, and any nonzero value
        // counts as true. In the file, only a JSON true counts.
        if (OperatingSystem.IsWindows()) return RegistryValue(key) is int value && value != 0;
        return ReadDiskValues().TryGetValue(key, out var value2) && value2.ValueKind == JsonValueKind.True;
    }

    public string GetString(string key)
    {
        if (OperatingSystem.IsWindows()) return RegistryValue(key) as string;
        return ReadDiskValues().TryGetValue(key, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    public string[] GetStringArray(string key)
    {
        // Multi-string registry values come back as string[], and anything else yields an empty
        // array. In the file, array items that are not strings are skipped.
        if (OperatingSystem.IsWindows()) return RegistryValue(key) as string[] ?? Array.Empty<string>();
        if (ReadDiskValues().TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()).ToArray();
        return Array.Empty<string>();
    }

    public void SetFlag(string key, bool value)
    {
        if (OperatingSystem.IsWindows()) WriteRegistryValue(key, value ? 1 : 0, RegistryValueKind.DWord);
        else UpdateFile(document => document[key] = value);
    }

    public void SetString(string key, string value)
    {
        if (OperatingSystem.IsWindows()) WriteRegistryValue(key, value, RegistryValueKind.String);
        else UpdateFile(document => document[key] = value);
    }

    public void SetStringArray(string key, string[] value)
    {
        if (OperatingSystem.IsWindows()) WriteRegistryValue(key, value, RegistryValueKind.MultiString);
        else UpdateFile(document => document[key] = value);
    }

    public void RemoveValue(string key)
    {
        if (OperatingSystem.IsWindows())
        {
            // The key is opened writable. throwOnMissingValue is false, so deleting an absent
            // value does nothing, and a missing key gives null and is skipped.
            try { using var registry = Registry.CurrentUser.OpenSubKey(RegistryPath, true); registry?.DeleteValue(key, false); }
            catch (Exception) { }
        }
        else UpdateFile(document => document.Remove(key));
    }
}
