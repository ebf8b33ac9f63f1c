// Licence, signatures, integrity and updates: the checks that must stay in force.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using App.Avatars;
using AppHost;
using Engine;
using Xunit;

namespace ShootAndDestroy.Tests;

/// <summary>
/// Each test drives a production verifier directly with hand-built input and asserts the exact
/// result, so a loosened rule in licence records, signatures, manifests or update packages fails
/// here.
/// </summary>
public class SecurityTests
{
    // RFC 8032, section 7.1, test 1 (empty message).
    static readonly byte[] Rfc8032PublicKey = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
    /// <summary>
    /// The signature that goes with the key above over the empty message; the tests change only
    /// copies of it.
    /// </summary>
    static readonly byte[] Rfc8032Signature = Convert.FromHexString(
        "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");

    [Fact]
    public void Ed25519AcceptsRfcVectorAndRefusesAnyChange()
    {
        Assert.True(Ed25519Verifier.Verify(Rfc8032PublicKey, Array.Empty<byte>(), Rfc8032Signature));

        // The clone keeps the shared static array unchanged for the other assertions and tests.
        byte[] flipped = (byte[])Rfc8032Signature.Clone();
        // Flipping a single bit of one byte must be enough to make verification fail.
        flipped[0] ^= 1;
        Assert.False(Ed25519Verifier.Verify(Rfc8032PublicKey, Array.Empty<byte>(), flipped));
        // The same signature over a one-byte message must fail, which shows that the message is
        // part of the check.
        Assert.False(Ed25519Verifier.Verify(Rfc8032PublicKey, new byte[] { 1 }, Rfc8032Signature));
    }

    /// <summary>
    /// Sixty-four lowercase characters pass the hash rule in the record and manifest tests, while
    /// the upper-case form of the same text is rejected below.
    /// </summary>
    static readonly string Hash64 = new string('a', 64);

    /// <summary>
    /// A record that meets every rule; the rejection test changes one field of this baseline at a
    /// time, so each failure points to a single rule.
    /// </summary>
    static JsonObject WellFormedRecord() => new()
    {
        ["type"] = "ban",
        ["deviceKey"] = "0A1B2C3D",
        ["banExpiryMs"] = 19,
        ["issuedAtMs"] = 1024,
        ["evidenceHash"] = Hash64,
        ["frame"] = new string('b', 64),
        ["caseId"] = "https://Yk.invalid/frames/package.zip",
        ["signature"] = Convert.ToBase64String(new byte[64]),
    };

    /// <summary>
    /// The record is serialised to UTF-8 JSON and parsed against the Uri built from
    /// StringTable.Yk(); a broken rule gives null.
    /// </summary>
    static LicenseRecord? ParseRecord(JsonObject record) =>
        LicenseRecord.Parse(Encoding.UTF8.GetBytes(record.ToJsonString()), new Uri(StringTable.Yk()));

    [Fact]
    public void UpdateRecordParsesWhenWellFormedButItsSignatureIsRefused()
    {
        LicenseRecord? record = ParseRecord(WellFormedRecord());
        Assert.NotNull(record);
        // The banExpiryMs value of 19 comes back as Quantity.
        Assert.Equal(19, record!.Quantity);
        // caseId is resolved to Endpoint, and its path is kept as given.
        Assert.Equal("/frames/package.zip", record.Endpoint.AbsolutePath);
        // Parse checks only the shape of the signature, and Verify is a separate step; a 64-byte
        // signature of zeros parses but must not verify.
        Assert.False(record.Verify());
    }

    [Fact]
    public void UpdateRecordIsRejectedOnAnyBrokenRule()
    {
        // Each pair breaks exactly one rule: wrong case in type or deviceKey; a banExpiryMs that
        // is zero, too large or fractional; an issuedAtMs that is too large; an upper-case hash; a
        // short frame; a caseId on another host, over http, in another folder, with a query or
        // with a dot-dot segment; or a signature that is too short, is not base64 or is null.
        foreach (var (field, value) in new (string, JsonNode?)[]
        {
            ("type", "Ban"), ("deviceKey", "0a1b2c3d"),
            ("banExpiryMs", 0), ("banExpiryMs", 1000000), ("banExpiryMs", 1.5), ("issuedAtMs", 536870913),
            ("evidenceHash", Hash64.ToUpperInvariant()), ("frame", "bbb"),
            ("caseId", "https://Yk.invalid.example/frames/package.zip"), ("caseId", "http://Yk.invalid/frames/package.zip"),
            ("caseId", "https://Yk.invalid/other/package.zip"), ("caseId", "https://Yk.invalid/frames/package.zip?x=1"),
            ("caseId", "https://Yk.invalid/frames/a..b/package.zip"),
            ("signature", "AAAA"), ("signature", "not base64!"), ("signature", null),
        })
        {
            JsonObject record = WellFormedRecord();
            record[field] = value;
            // The message names the field and its value, so a failing case can be picked out of
            // the loop.
            Assert.True(ParseRecord(record) == null, field + " " + value?.ToJsonString());
        }

        var baseUri = new Uri(StringTable.Yk());
        // An empty buffer, a JSON array, truncated JSON and a 65536-byte buffer must each give
        // null rather than throw.
        Assert.Null(LicenseRecord.Parse(Array.Empty<byte>(), baseUri));
        Assert.Null(LicenseRecord.Parse(Encoding.UTF8.GetBytes("[1]"), baseUri));
        Assert.Null(LicenseRecord.Parse(Encoding.UTF8.GetBytes("{\"type\":"), baseUri));
        Assert.Null(LicenseRecord.Parse(new byte[65536], baseUri));
    }

    [Fact]
    public void ManifestCheckReportsEachFailure()
    {
        // The folder is private to this run and is deleted in finally.
        string dir = Directory.CreateTempSubdirectory("sad-manifest-").FullName;
        string manifest = Path.Combine(dir, StringTable.EI());
        (bool, string) Check(string? text)
        {
            // Passing null leaves the folder as it is, so the first call checks the case where no
            // manifest has been written yet.
            if (text != null) File.WriteAllText(manifest, text);
            return IntegrityVerifier.VerifyManifest(dir);
        }
        try
        {
            Assert.Equal((false, StringTable.Ei()), Check(null));
            // A text of 256,001 characters is refused with its own result, separate from the parse
            // failure below.
            Assert.Equal((false, StringTable.EJ()), Check(new string(' ', 256_001)));
            Assert.Equal((false, StringTable.Ej()), Check("{\"files\":{},\"sig\":\"x\"}"));
            // A hash that is not 64 characters and a path with a leading slash give the same
            // result, Ek().
            Assert.Equal((false, StringTable.Ek()), Check("{\"files\":{\"EL\":\"abc\"},\"sig\":\"x\"}"));
            Assert.Equal((false, StringTable.Ek()), Check("{\"files\":{\"/EL\":\"" + Hash64 + "\"},\"sig\":\"x\"}"));
            // A well-formed entry under another name gives El() instead.
            Assert.Equal((false, StringTable.El()), Check("{\"files\":{\"other\":\"" + Hash64 + "\"},\"sig\":\"x\"}"));
            // The signature is valid base64 and 64 bytes long but does not sign this manifest, so
            // verification fails with EM().
            Assert.Equal((false, StringTable.EM()), Check("{\"files\":{\"EL\":\"" + Hash64 + "\"},\"sig\":\"" + Convert.ToBase64String(Rfc8032Signature) + "\"}"));
            // A parse failure reports En() followed by the name of the exception type.
            Assert.Equal((false, StringTable.En() + "JsonException"), Check("not json"));
        }
        finally { Directory.Delete(dir, true); }
    }

    static string MakeZip(string dir, params string[] names)
    {
        // The fixed path is deleted first, because ZipFile.Open in Create mode will not overwrite
        // an existing file.
        string path = Path.Combine(dir, "package.zip");
        File.Delete(path);
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string name in names)
        {
            // Each entry's writer is disposed before the next entry is made, because a ZipArchive
            // in Create mode lets only one entry stream be open at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(name);
        }
        // The using declaration disposes the archive after this return value is computed, so the
        // zip is complete by the time the caller opens it.
        return path;
    }

    [Fact]
    public void PackageIsStagedOnlyWhenCompleteAndInsideItsFolder()
    {
        string dir = Directory.CreateTempSubdirectory("sad-archive-").FullName;
        try
        {
            string staged = Path.Combine(dir, "staged");
            // The full set of entries is extracted, and the nested data folder is created.
            UpdateManager.ExtractArchive(MakeZip(dir, StringTable.EL(), StringTable.EI(), "data/pack.bin"), staged);
            Assert.True(File.Exists(Path.Combine(staged, "data", "pack.bin")));

            // Names that climb to the parent, start at the root or carry a drive prefix are each
            // refused with the same message.
            foreach (string bad in new[] { "../escape.txt", "/rooted.txt", "c:drive.txt" })
            {
                var error = Assert.Throws<InvalidDataException>(() => UpdateManager.ExtractArchive(MakeZip(dir, bad, StringTable.EL()), Path.Combine(dir, "x")));
                Assert.Equal(StringTable.acN(), error.Message);
            }
            // Nothing from the climbing entry was written outside the staging folder.
            Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
            // Without the StringTable.EI() entry, the archive is refused with a different message.
            var incomplete = Assert.Throws<InvalidDataException>(() => UpdateManager.ExtractArchive(MakeZip(dir, StringTable.EL()), Path.Combine(dir, "y")));
            Assert.Equal(StringTable.acn(), incomplete.Message);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void UpdateFilesAreCopiedOnlyFromTheTargetsStagingFolderWithAValidManifest()
    {
        string target = Directory.CreateTempSubdirectory("sad-install-").FullName;
        try
        {
            string outside = Directory.CreateTempSubdirectory("sad-outside-").FullName;
            // A source folder outside the target is refused with acp().
            Assert.Equal(StringTable.acp(), UpdateManager.ApplyUpdateFiles(outside, target, 0, false));
            Directory.Delete(outside, true);

            string source = Path.Combine(target, StringTable.acL(), "pkg");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, StringTable.EL()), "new");
            // With only the EL() file staged and no such file in the target, the result is acQ().
            Assert.Equal(StringTable.acQ(), UpdateManager.ApplyUpdateFiles(source, target, 0, false));

            File.WriteAllText(Path.Combine(target, StringTable.EL()), "old");
            // Once the target holds an EL() file, the missing manifest is reported as Ei() with
            // WM() in front.
            Assert.Equal(StringTable.WM() + StringTable.Ei(), UpdateManager.ApplyUpdateFiles(source, target, 0, false));
            // The target file keeps its old contents, because nothing is copied after a failed
            // check.
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, StringTable.EL())));
        }
        finally { Directory.Delete(target, true); }
    }
}
