// Settings side without the engine: preference stores, input state, the profile's file, coins and codes.
using System;
using System.IO;
using System.Text.Json;
using App.Avatars;
using Connections;
using Engine;
using Xunit;
using Strings = AppHost.StringTable;

namespace ShootAndDestroy.Tests;

/// <summary>
/// Covers preference stores, per-frame input, and the Settings2 profile's file, suspension, coins
/// and codes, with static Settings2 state set by each test that needs it.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void MemoryStoreGivesDefaultsForMissingAndWrongTypedKeys()
    {
        var store = new MemoryPreferenceStore();
        Assert.False(store.GetFlag("none"));
        Assert.Null(store.GetString("none"));
        Assert.Empty(store.GetStringArray("none"));

        store.SetString("text", "yes");
        store.SetFlag("flag", true);
        // A getter of a different type returns its own default rather than converting, so the
        // string "yes" does not read as true.
        Assert.False(store.GetFlag("text"));
        Assert.Empty(store.GetStringArray("text"));
        Assert.Null(store.GetString("flag"));

        // After removal the flag reads as false again.
        store.RemoveValue("flag");
        Assert.False(store.GetFlag("flag"));
    }

    [Fact]
    public void PersistentStoreReadsWrongTypedFileValuesAsDefaults()
    {
        string home = Path.Combine(Path.GetTempPath(), "sad-prefs-" + Guid.NewGuid().ToString("N"));
        // XDG_DATA_HOME is process-wide, so the old value is restored in finally to keep other
        // tests from reading this temporary folder.
        string? old = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            string file = Path.Combine(home, Strings.AppFolder(), Strings.SettingsFileName());
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Each key holds a value of the wrong type for its getter: a number for the flag, a
            // boolean for the text, a mixed array and a string in place of a list.
            File.WriteAllText(file, "{\"flag\":1,\"text\":false,\"list\":[\"a\",2,\"b\"],\"notList\":\"a\"}");
            var store = new PersistentPreferenceStore();
            Assert.False(store.GetFlag("flag"));
            Assert.Null(store.GetString("text"));
            // Non-string items are dropped, and the array's strings are still returned.
            Assert.Equal(new[] { "a", "b" }, store.GetStringArray("list"));
            Assert.Empty(store.GetStringArray("notList"));

            store.SetFlag("flag", true);
            Assert.True(store.GetFlag("flag"));
            // Writing one value keeps the other values already in the file.
            Assert.Equal(new[] { "a", "b" }, store.GetStringArray("list"));

            File.WriteAllText(file, "not json");
            // After the file is corrupted, the flag set above reads false, so the store does not
            // keep returning the earlier value.
            Assert.False(store.GetFlag("flag"));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void InputStateKeepsHeldKeysAcrossFramesAndPressesForOneFrame()
    {
        var input = new InputState();
        input.Press(87);
        input.AxisX = 3f; input.Trigger = 1f;
        // A key's first press counts in PressedThisFrame.
        Assert.Contains(87, input.PressedThisFrame);

        // ResetFrame clears the presses, AxisX and Trigger but keeps held keys.
        input.ResetFrame();
        input.Press(87); // still held: not a new press
        Assert.Empty(input.PressedThisFrame);
        Assert.Contains(87, input.HeldKeys);
        Assert.Equal(0f, input.AxisX);
        Assert.Equal(0f, input.Trigger);

        // Only a release followed by another press counts as a new press.
        input.Release(87);
        input.Press(87);
        Assert.Contains(87, input.PressedThisFrame);

        // ClearAll also drops held keys.
        input.ClearAll();
        Assert.Empty(input.HeldKeys);
        Assert.Empty(input.PressedThisFrame);
    }

    [Fact]
    public void ProfileSaveWritesSignedEnvelopeAndClosesLegacyPath()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sad-profile-" + Guid.NewGuid().ToString("N"));
        var device = new MemoryPreferenceStore();
        // Device and FilePathOverride are static and shared by every Settings2, so they are set
        // before the profile is built, and the path is reset in finally.
        Settings2.Device = device;
        Settings2.FilePathOverride = Path.Combine(dir, "profile.dat");
        try
        {
            var profile = new Settings2();
            profile.AddCoins(250);
            profile.Save();

            using var envelope = JsonDocument.Parse(File.ReadAllBytes(Settings2.FilePathOverride));
            // The envelope has version 2, a 32-byte sig, and data as base64-encoded JSON that
            // holds the coins.
            Assert.Equal(2, envelope.RootElement.GetProperty("v").GetInt32());
            Assert.Equal(32, Convert.FromBase64String(envelope.RootElement.GetProperty("sig").GetString()!).Length);
            using var data = JsonDocument.Parse(Convert.FromBase64String(envelope.RootElement.GetProperty("data").GetString()!));
            Assert.Equal(250, data.RootElement.GetProperty("coins").GetInt32());
            // Saving also sets the device flag named by aae().
            Assert.True(device.GetFlag(Strings.aae()));
        }
        finally
        {
            Settings2.FilePathOverride = null!;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void StoredSuspensionSurvivesAMissingFileAndOnlyAValidSignatureLiftsIt()
    {
        var device = new MemoryPreferenceStore();
        // The aaD() flag on the device is enough, with no profile file at the path, for the loaded
        // profile to be suspended.
        device.SetFlag(Strings.aaD(), true);
        Settings2.Device = device;
        Settings2.FilePathOverride = Path.Combine(Path.GetTempPath(), "sad-none-" + Guid.NewGuid().ToString("N"), "profile.dat");
        try
        {
            Settings2 profile = Settings2.Load();
            Assert.True(profile.Suspended);
            string caseId = profile.CaseId;
            Assert.Equal(caseId, profile.CaseId); // the id shown is the id an unlock is checked against

            // Text that is not base64, 63 or 64 zero bytes and a 204-character string are all
            // refused.
            Assert.False(profile.TryUnlock("not base64!"));
            Assert.False(profile.TryUnlock(Convert.ToBase64String(new byte[63])));
            Assert.False(profile.TryUnlock(Convert.ToBase64String(new byte[64])));
            Assert.False(profile.TryUnlock(new string('A', 204)));
            // A failed unlock leaves both the profile and the device flag suspended.
            Assert.True(profile.Suspended);
            Assert.True(device.GetFlag(Strings.aaD()));
        }
        finally
        {
            Settings2.FilePathOverride = null!;
        }
    }

    [Fact]
    public void CoinsNeitherGoNegativeNorOverflow()
    {
        var profile = new Settings2();
        profile.AddCoins(100);
        // A negative amount is refused, and the balance does not grow.
        Assert.False(profile.TrySpendCoins(-1));
        // Spending more than the balance fails and leaves it at 100, and spending exactly 100
        // brings it to 0.
        Assert.False(profile.TrySpendCoins(101));
        Assert.True(profile.TrySpendCoins(100));
        Assert.Equal(0, profile.Coins);

        // MaxCoins - 10 plus 5000 is clamped to MaxCoins.
        profile.SetCoins(Settings2.MaxCoins - 10);
        profile.AddCoins(5000);
        Assert.Equal(Settings2.MaxCoins, profile.Coins);
    }

    [Fact]
    public void RedeemRefusesUnknownOverlongAndTooFastCodes()
    {
        // A fresh device store means no earlier redeem attempt counts toward TooFast.
        Settings2.Device = new MemoryPreferenceStore();
        var profile = new Settings2();
        Assert.Equal((Settings2.RedeemKind.Invalid, 0), profile.Redeem("NOT-A-CODE"));
        // An immediate retry is refused as TooFast before the code is checked.
        Assert.Equal((Settings2.RedeemKind.TooFast, 0), profile.Redeem("NOT-A-CODE"));
        // Straight after that, an overlong code is reported as Invalid rather than TooFast, so the
        // length check comes first.
        Assert.Equal((Settings2.RedeemKind.Invalid, 0), profile.Redeem(new string('x', 65)));
        Assert.Equal(0, profile.Coins);
    }
}
