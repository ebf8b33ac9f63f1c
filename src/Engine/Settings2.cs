/*
 * Keeps one shared, lazily loaded profile: coins, owned skins, one equipped skin per weapon slot,
 * a count of opened cases and hashes of redeemed codes. The profile is saved as a JSON payload
 * inside an HMAC-signed envelope. Load checks the envelope and accepts an unsigned legacy file
 * only once, then rewrites it signed. Any other bad file triggers a quarantine: the profile is
 * wiped, and a suspension flag and a case id go to the preference store until TryUnlock verifies a
 * signature over that id. Mutators set a dirty flag that Save or SaveIfDue flushes, and Redeem
 * either grants coins at once or parks a choice for ResolveChoice or CancelChoice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Avatars;
using Connections;
using Godot;

namespace Engine;

public sealed class Settings2
{
    public Settings2()
    {
    }

    /// <summary>
    /// Preference store for the suspension flag, the case id, the migrated-legacy flag and the
    /// redeemed hashes; it is kept apart from the save file, so deleting the file does not clear
    /// them.
    /// </summary>
    public static IPreferenceStore Device = new PersistentPreferenceStore();
    /// <summary>
    /// When set, Save never touches the file, and with the default store the device writes are
    /// skipped too.
    /// </summary>
    public static bool InMemoryOnly;
    public static string FilePathOverride;
    public const string RedeemedKey = "jalleria.redeemed";
    /// <summary>
    /// Ceiling enforced by the clamps in ApplyData, AddCoins and SetCoins, which repeat the
    /// literal.
    /// </summary>
    public const int MaxCoins = 999999999;
    private static Settings2 shared;
    private int coins;
    private int casesOpened;
    private bool suspended;
    private bool dirty;
    /// <summary>
    /// Hash of a choice code that Redeem accepted but that is not yet resolved; it is never
    /// persisted.
    /// </summary>
    private string pendingChoice;
    private readonly HashSet<int> owned = new();
    /// <summary>
    /// Index is the weapon slot 0-3 and -1 means empty; a skin may sit in slot i only when its
    /// WeaponIndex is i.
    /// </summary>
    private readonly int[] equipped = new[] { -1, -1, -1, -1 };
    /// <summary>
    /// Holds salted SHA-256 hex hashes, never the typed codes.
    /// </summary>
    private readonly HashSet<string> redeemed = new();
    private DateTime lastRedeemAttempt = DateTime.MinValue;
    private DateTime lastAutoSave = DateTime.MinValue;
    private static readonly string codeSalt = AppHost.StringTable.aaj();
    /// <summary>
    /// Keys are HashRedeemCode outputs and values are coin rewards, so a typed code is matched only
    /// through its hash.
    /// </summary>
    private static readonly Dictionary<string, int> coinCodes = new()
    {
        [AppHost.StringTable.aaK()] = 500000,
        [AppHost.StringTable.aak()] = 2000,
    };
    private static readonly Dictionary<string, int> choiceCodes = new()
    {
        [AppHost.StringTable.aaL()] = 3000,
    };

    /// <summary>
    /// Built by Load on first access; after ClearShared the next access reads the file again.
    /// </summary>
    public static Settings2 Shared => shared ?? (shared = Load());

    public static void ClearShared()
    {
        shared = null;
    }

    public int Coins
    {
        get => coins;
        private set => coins = value;
    }

    public IReadOnlyCollection<int> Owned => owned;

    public IReadOnlyList<int> Equipped => equipped;

    public int CasesOpened
    {
        get => casesOpened;
        private set => casesOpened = value;
    }

    public bool HasSkins => owned.Count > 0;

    public bool Suspended
    {
        get => suspended;
        private set => suspended = value;
    }

    public static string FilePath => FilePathOverride ?? ProjectSettings.GlobalizePath(AppHost.StringTable.aaC());

    /// <summary>
    /// False only when InMemoryOnly is set and Device is the default persistent store, so a
    /// substitute store still receives writes in memory-only runs.
    /// </summary>
    private static bool WritesDevice => !InMemoryOnly || !(Device is PersistentPreferenceStore);

    private static byte[] DeriveMacKey()
    {
        byte[] aesKey = new byte[32];
        byte[] macKey = new byte[32];
        return aesKey.Zip(macKey, (x, y) => (byte)(x ^ y)).Concat(Encoding.UTF8.GetBytes(AppHost.StringTable.aac())).ToArray();
    }

    /// <summary>
    /// Signs the raw payload bytes and stores payload and signature as base64 in an envelope with
    /// version 2.
    /// </summary>
    private static byte[] Seal(byte[] v)
    {
        byte[] w = HMACSHA256.HashData(DeriveMacKey(), v);
        return JsonSerializer.SerializeToUtf8Bytes(
            new SaveEnvelope { Version2 = 2, Data = Convert.ToBase64String(v), Signature = Convert.ToBase64String(w) });
    }

    /// <summary>
    /// A false result means the bytes are not an envelope at all (not JSON, or data or sig
    /// missing), so Load may try them as a legacy file. True with w null means an envelope whose
    /// version, base64, signature or payload failed. True with w set means the payload verified.
    /// </summary>
    private static bool TryUnseal(byte[] v, out SaveData w)
    {
        w = null;
        SaveEnvelope x;
        try { x = JsonSerializer.Deserialize<SaveEnvelope>(v); }
        catch (Exception) { return false; }
        if (x == null || x.Data == null || x.Signature == null)
            return false;
        try
        {
            if (x.Version2 != 2)
                return true;
            byte[] y = Convert.FromBase64String(x.Data);
            byte[] z = Convert.FromBase64String(x.Signature);
            // FixedTimeEquals takes the same time wherever the bytes differ.
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(DeriveMacKey(), y), z))
                return true;
            w = JsonSerializer.Deserialize<SaveData>(y);
        }
        catch (Exception) { w = null; }
        return true;
    }

    private static bool IsValidHash(string v)
    {
        // Matches the 64-character hex form that HashRedeemCode produces; char.IsAsciiHexDigit
        // also accepts uppercase.
        return v != null && v.Length == 64 && v.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Sanitises untrusted data. For example, coins of -5 become 0, and an equipped id counts only
    /// if it is owned and its slot matches. Only the first 64 redeemed entries are kept, and
    /// invalid ones still use up part of that 64.
    /// </summary>
    private void ApplyData(SaveData v)
    {
        Coins = Math.Clamp(v.Coins, 0, 999999999);
        owned.Clear();
        // Where runs before Take, so only valid indices count toward the catalog-size cap, and
        // duplicates collapse in the set.
        foreach (int value in (v.Owned ?? new List<int>()).Where(CreatureCatalog.IsValidIndex).Take(CreatureCatalog.All.Count))
            owned.Add(value);
        List<int> list = v.Equipped ?? new List<int>();
        // Slots missing from a short list stay -1 because the instance is new.
        for (int i = 0; i < Math.Min(4, list.Count); i++)
        {
            int item = list[i];
            if (item >= 0 && owned.Contains(item) && CreatureCatalog.All[item].WeaponIndex == i)
                equipped[i] = item;
        }
        redeemed.Clear();
        foreach (string item in (v.Redeemed ?? new List<string>()).Take(64).Where(IsValidHash))
            redeemed.Add(item);
        CasesOpened = Math.Clamp(v.CasesOpened, 0, 1000000);
    }

    public static Settings2 Load()
    {
        Settings2 settings = new Settings2();
        IPreferenceStore store = Device;
        // Read before the file, so a stored suspension survives even a valid save.
        if (store.GetFlag(AppHost.StringTable.aaD()))
            settings.Suspended = true;
        FileInfo fileInfo = new FileInfo(FilePath);
        // Files over 512000 bytes are quarantined without being read.
        if (fileInfo.Exists && fileInfo.Length > 512000L)
        {
            settings.Quarantine(AppHost.StringTable.aad());
            return settings;
        }
        byte[] array;
        try
        {
            array = fileInfo.Exists ? File.ReadAllBytes(FilePath) : null;
        }
        catch (Exception)
        {
            array = null;
        }
        if (array == null)
        {
            return settings;
        }
        if (TryUnseal(array, out var w))
        {
            // An envelope that fails verification is never treated as legacy data.
            if (w == null)
            {
                settings.Quarantine(AppHost.StringTable.aaE());
                return settings;
            }
            settings.ApplyData(w);
        }
        else
        {
            SaveData saveData = null;
            // The legacy path is open only until the first successful Save sets this flag; after
            // that an unsigned file is quarantined.
            if (!store.GetFlag(AppHost.StringTable.aae()))
            {
                try
                {
                    saveData = JsonSerializer.Deserialize<SaveData>(array);
                }
                catch (Exception)
                {
                    saveData = null;
                }
            }
            if (saveData == null)
            {
                settings.Quarantine(AppHost.StringTable.aaF());
                return settings;
            }
            settings.ApplyData(saveData);
            // Rewrites the legacy data in signed form, which also sets the flag that closes the
            // legacy path.
            settings.Save(true);
            GD.Print(AppHost.StringTable.aaf());
        }
        // Copies hashes from the file into the store so they outlive a later loss of the file.
        settings.SyncDeviceRedeemed();
        return settings;
    }

    /// <summary>
    /// Wipes coins, skins, slots and case count but keeps redeemed hashes. It then sets the flag
    /// and a fresh case id, moves the bad file aside within the same directory and force-saves the
    /// empty profile.
    /// </summary>
    private void Quarantine(string v)
    {
        GD.Print(AppHost.StringTable.aaG() + v);
        Suspended = true;
        Coins = 0;
        owned.Clear();
        for (int i = 0; i < 4; i++)
            equipped[i] = -1;
        CasesOpened = 0;
        if (!WritesDevice)
            return;
        IPreferenceStore store = Device;
        store.SetFlag(AppHost.StringTable.aaD(), true);
        // A new id on each quarantine means an unlock code for an earlier id no longer verifies.
        store.SetString(AppHost.StringTable.xA(), GenerateCaseId());
        if (!InMemoryOnly)
        {
            try
            {
                string destFileName = Path.Combine(Path.GetDirectoryName(FilePath), AppHost.StringTable.XN());
                if (File.Exists(FilePath))
                    File.Move(FilePath, destFileName, overwrite: true);
            }
            catch (Exception)
            {
            }
        }
        Save(force: true);
    }

    /// <summary>
    /// Draws 12 characters uniformly from the table alphabet with RandomNumberGenerator.GetInt32
    /// and joins them in groups of four. The CaseId length check of 14 fits this format when the
    /// separator is one character.
    /// </summary>
    private static string GenerateCaseId()
    {
        char[] array = new char[12];
        for (int i = 0; i < 12; i++)
            array[i] = AppHost.StringTable.aag()[System.Security.Cryptography.RandomNumberGenerator.GetInt32(AppHost.StringTable.aag().Length)];
        string text = new string(array);
        return text.Substring(0, 4) + AppHost.StringTable.Ea() + text.Substring(4, 4) + AppHost.StringTable.Ea() + text.Substring(8, 4);
    }

    /// <summary>
    /// Returns the stored id when it has the expected length; otherwise it generates one and stores
    /// it when WritesDevice is true, so without storage each read yields a different id.
    /// </summary>
    public string CaseId
    {
        get
        {
            string text = Device.GetString(AppHost.StringTable.xA());
            if (text != null && text.Length == 14)
                return text;
            text = GenerateCaseId();
            if (WritesDevice)
                Device.SetString(AppHost.StringTable.xA(), text);
            return text;
        }
    }

    public bool TryUnlock(string v)
    {
        // Null falls back to a fixed table string, and all whitespace is removed so pasted line
        // breaks do not matter.
        string text = new string((v ?? AppHost.StringTable.aI()).Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (text.Length > 200)
            return false;
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return false;
        }
        // Ed25519 signatures are exactly 64 bytes.
        if (signature.Length != 64)
            return false;
        if (!Ed25519Verifier.Verify(Convert.FromBase64String(AppHost.StringTable.By()), Encoding.UTF8.GetBytes(AppHost.StringTable.aaH() + CaseId), signature))
            return false;
        // Lifts the suspension only; the data wiped by Quarantine is not restored. Removing the
        // case id makes a later quarantine issue a new one.
        Suspended = false;
        if (WritesDevice)
        {
            Device.RemoveValue(AppHost.StringTable.aaD());
            Device.RemoveValue(AppHost.StringTable.xA());
        }
        Save(force: true);
        GD.Print(AppHost.StringTable.aah());
        return true;
    }

    /// <summary>
    /// Does nothing in memory-only mode or when the profile is neither dirty nor forced. Sorted
    /// lists give identical output for identical state.
    /// </summary>
    public void Save(bool force = false)
    {
        if (InMemoryOnly || !(dirty || force))
            return;
        byte[] array = Seal(JsonSerializer.SerializeToUtf8Bytes(
            new SaveData
            {
                Coins = Coins,
                Owned = owned.OrderBy(x => x).ToList(),
                Equipped = equipped.ToList(),
                Redeemed = redeemed.OrderBy(x => x, StringComparer.Ordinal).ToList(),
                CasesOpened = CasesOpened,
            }));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string path = FilePath + AppHost.StringTable.aaI();
            // Writing to a temporary file and then moving it over the target leaves the previous
            // save intact if the write fails.
            File.WriteAllBytes(path, array);
            File.Move(path, FilePath, overwrite: true);
            // Restricts the file to owner read and write on non-Windows systems.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Cleared only after success, so a failed save keeps the profile dirty for SaveIfDue
            // to retry.
            dirty = false;
            if (WritesDevice && !Device.GetFlag(AppHost.StringTable.aae()))
                Device.SetFlag(AppHost.StringTable.aae(), true);
        }
        catch (Exception ex)
        {
            GD.Print(AppHost.StringTable.aai() + ex.Message);
        }
    }

    public void SaveIfDue()
    {
        // Allows at most one save per 4 seconds; the timestamp is set before saving, so a failed
        // save also waits.
        if (!dirty || (DateTime.UtcNow - lastAutoSave).TotalSeconds <= 4.0)
            return;
        lastAutoSave = DateTime.UtcNow;
        Save();
    }

    public void AddCoins(int v)
    {
        if (v <= 0)
            return;
        // Adding in long avoids int overflow; for example, 999999000 plus 5000 is capped at
        // 999999999.
        Coins = (int)Math.Min(999999999L, (long)Coins + v);
        dirty = true;
    }

    public bool TrySpendCoins(int v)
    {
        // Negative amounts are refused; spending the exact balance is allowed.
        if (v < 0 || Coins < v)
            return false;
        Coins -= v;
        dirty = true;
        return true;
    }

    public void SetCoins(int v)
    {
        Coins = Math.Clamp(v, 0, 999999999);
        dirty = true;
    }

    public void AddSkin(int v)
    {
        if (CreatureCatalog.IsValidIndex(v))
        {
            owned.Add(v);
            dirty = true;
        }
    }

    /// <summary>
    /// An out-of-range slot is ignored and a negative skin clears the slot. A skin that is not
    /// owned or belongs to another weapon leaves the slot as it was, yet the call still marks the
    /// profile dirty and saves.
    /// </summary>
    public void EquipSkin(int v, int w)
    {
        if (w < 0 || w >= equipped.Length)
            return;
        if (v < 0)
            equipped[w] = -1;
        else if (owned.Contains(v) && CreatureCatalog.All[v].WeaponIndex == w)
            equipped[w] = v;
        dirty = true;
        Save();
    }

    public void RecordCaseOpened()
    {
        // Unbounded here; ApplyData clamps the count to 1000000 on load.
        casesOpened++;
        dirty = true;
    }

    /// <summary>
    /// Builds a new set on each read from the first 64 stored entries that pass IsValidHash.
    /// </summary>
    private HashSet<string> DeviceRedeemed =>
        new(Device.GetStringArray(AppHost.StringTable.aaJ()).Take(64).Where(IsValidHash));

    /// <summary>
    /// Read-modify-write of the stored list, written back in ordinal order.
    /// </summary>
    private void RecordDeviceRedeemed(string v)
    {
        if (!WritesDevice)
            return;
        HashSet<string> hashSet = DeviceRedeemed;
        hashSet.Add(v);
        Device.SetStringArray(AppHost.StringTable.aaJ(), hashSet.OrderBy(x => x, StringComparer.Ordinal).ToArray());
    }

    private void SyncDeviceRedeemed()
    {
        if (!WritesDevice)
            return;
        HashSet<string> hashSet = DeviceRedeemed;
        // Writes only when the file holds hashes the store lacks.
        if (!redeemed.IsSubsetOf(hashSet))
            Device.SetStringArray(AppHost.StringTable.aaJ(), hashSet.Union(redeemed).OrderBy(x => x, StringComparer.Ordinal).ToArray());
    }

    private static string HashRedeemCode(string v)
    {
        // The salt goes in front of the code, and the lowercase hex output matches what
        // IsValidHash and the code tables expect.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(codeSalt + v))).ToLowerInvariant();
    }

    public string PendingChoice
    {
        get => pendingChoice;
        private set => pendingChoice = value;
    }

    public (RedeemKind, int) Redeem(string code)
    {
        string text = (code ?? AppHost.StringTable.aI()).Trim();
        // Overlong input is rejected before the rate limit, so it does not reset the timer.
        if (text.Length > 64)
            return (RedeemKind.Invalid, 0);
        // Attempts within one second of the last one are refused before any hashing.
        if ((DateTime.UtcNow - lastRedeemAttempt).TotalSeconds <= 1.0)
            return (RedeemKind.TooFast, 0);
        lastRedeemAttempt = DateTime.UtcNow;
        string text2 = HashRedeemCode(text);
        if (!coinCodes.ContainsKey(text2) && !choiceCodes.ContainsKey(text2))
            text2 = HashRedeemCode(text.ToLowerInvariant());
        if (choiceCodes.TryGetValue(text2, out var value))
        {
            if (redeemed.Contains(text2) || DeviceRedeemed.Contains(text2))
            {
                // Copies a record held only in the store into the local set, so a later save
                // writes it to the file.
                redeemed.Add(text2);
                return (RedeemKind.Used, 0);
            }
            // Nothing is granted yet; the pending hash waits for ResolveChoice or CancelChoice.
            PendingChoice = text2;
            return (RedeemKind.Choice, value);
        }
        if (!coinCodes.TryGetValue(text2, out var value2))
            return (RedeemKind.Invalid, 0);
        if (redeemed.Contains(text2) || DeviceRedeemed.Contains(text2))
        {
            redeemed.Add(text2);
            return (RedeemKind.Used, 0);
        }
        // Records the code in both places before granting and then forces a save, so the grant and
        // its record are written together.
        redeemed.Add(text2);
        RecordDeviceRedeemed(text2);
        AddCoins(value2);
        Save(force: true);
        return (RedeemKind.Ok, value2);
    }

    /// <summary>
    /// Always consumes the pending choice and returns null if there is none, if it is unknown or if
    /// it was already redeemed. When accepted, it picks a random unowned premium skin, else any
    /// unowned skin. With no skin or a decline, coins are paid instead: for example, the 3000 code
    /// with every skin owned returns (3000, null), and a granted skin returns (0, item).
    /// </summary>
    public (int, ShopItem2)? ResolveChoice(bool accept)
    {
        string text = PendingChoice;
        PendingChoice = null;
        if (text == null || !choiceCodes.TryGetValue(text, out var value) || redeemed.Contains(text) || DeviceRedeemed.Contains(text))
            return null;
        ShopItem2 item = null;
        if (accept)
        {
            List<ShopItem2> list = CreatureCatalog.All.Where(IsUnownedPremium).ToList();
            if (list.Count == 0)
                list = CreatureCatalog.All.Where(IsUnowned).ToList();
            if (list.Count > 0)
                item = list[Random.Shared.Next(list.Count)];
        }
        redeemed.Add(text);
        RecordDeviceRedeemed(text);
        if (item != null)
            AddSkin(item.Level);
        else
            AddCoins(value);
        Save(force: true);
        return (item == null ? value : 0, item);
    }

    public void CancelChoice()
    {
        PendingChoice = null;
    }

    private bool IsUnownedPremium(ShopItem2 v)
    {
        // Premium means PriceIndex 2.
        return v.PriceIndex == 2 && !owned.Contains(v.Level);
    }

    private bool IsUnowned(ShopItem2 v)
    {
        return !owned.Contains(v.Level);
    }

    /// <summary>
    /// Payload schema. Load ignores Version; the envelope carries its own version.
    /// </summary>
    private sealed class SaveData
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("coins")]
        public int Coins { get; set; }

        [JsonPropertyName("owned")]
        public List<int> Owned { get; set; } = new();

        [JsonPropertyName("equipped")]
        public List<int> Equipped { get; set; } = new() { -1, -1, -1, -1 };

        [JsonPropertyName("redeemed")]
        public List<string> Redeemed { get; set; } = new();

        [JsonPropertyName("casesOpened")]
        public int CasesOpened { get; set; }
    }

    /// <summary>
    /// Signed wrapper whose data field holds the base64 payload and whose sig field holds the
    /// base64 HMAC.
    /// </summary>
    private sealed class SaveEnvelope
    {
        [JsonPropertyName("v")]
        public int Version2 { get; set; }

        [JsonPropertyName("data")]
        public string Data { get; set; }

        [JsonPropertyName("sig")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// Result of Redeem; Choice carries the coin alternative offered for a pending choice.
    /// </summary>
    public enum RedeemKind
    {
        Ok = 0,
        Used = 1,
        Invalid = 2,
        TooFast = 3,
        Choice = 4,
    }
}
