/*
 * Verifies installed files at startup. VerifyManifest loads a JSON manifest from the given
 * directory, checks its shape and limits, and checks its signature over the text built by
 * BuildManifestText. It then rehashes every listed file with ComputeFileHash and compares each
 * result with the manifest. Failures come back as a false flag plus a message instead of an
 * exception, so a caller can pass ExeDir and, on failure, call ShowErrorAndQuit.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Avatars
{
    /// Checks the shipped files against a signed manifest of SHA-256 hashes.
    public static class IntegrityVerifier
    {
        public const string IntegrityTag = "ShootAndDestroy.integrity";
        private const string FormatVersion = "sad-win-integrity-v1";

        /// <summary>
        /// Deserialized with the default case-sensitive matching, so the JSON keys must be exactly
        /// files and sig; files maps relative paths to hex hashes.
        /// </summary>
        private sealed class IntegrityManifest
        {
            public Dictionary<string, string> files { get; set; }

            [JsonPropertyName("sig")]
            public string Signature { get; set; }
        }

        /// Canonical text covered by the manifest signature.
        public static string BuildManifestText(IDictionary<string, string> aa)
        {
            // The text is a fixed header followed by one newline-prefixed path, tab, hash entry
            // per file, so {b:"2", a:"1"} gives header, then "\na\t1", then "\nb\t2".
            var ab = new StringBuilder(AppHost.StringTable.Eh());
            // Culture-stable ordinal ordering: the signature is over these exact bytes.
            foreach (var ad in aa.Keys.OrderBy(key => key, StringComparer.Ordinal))
            {
                ab.Append('\n').Append(ad).Append('\t').Append(aa[ad]);
            }

            return ab.ToString();
        }

        private static string ComputeFileHash(string aa)
        {
            using var ab = File.OpenRead(aa);
            // Streams the file instead of loading it whole, and yields 64 lowercase hex
            // characters, which is the length VerifyManifest requires of every manifest hash.
            return Convert.ToHexString(SHA256.HashData(ab)).ToLowerInvariant();
        }

        public static (bool, string) VerifyManifest(string aa)
        {
            try
            {
                var ab = Path.Combine(aa, AppHost.StringTable.EI());
                var ac = new FileInfo(ab);
                if (ac.Exists == false) { return (false, AppHost.StringTable.Ei()); }
                // The size cap keeps an oversized manifest from being read and parsed; the entry
                // count is capped at 2000 below.
                if (ac.Length > 256_000L) { return (false, AppHost.StringTable.EJ()); }

                var ad = JsonSerializer.Deserialize<IntegrityManifest>(File.ReadAllText(ab));
                if (ad?.files == null || ad.Signature == null || ad.files.Count == 0 || ad.files.Count > 2000) { return (false, AppHost.StringTable.Ej()); }
                foreach (var (ag, ah) in ad.files)
                {
                    // Every entry must be a relative path without the given token and have a
                    // 64-character hex hash before any path is combined with the directory.
                    if (ag.Contains(AppHost.StringTable.EK()) || Path.IsPathRooted(ag) || ah.Length != 64 || ah.All(Uri.IsHexDigit) == false) { return (false, AppHost.StringTable.Ek()); }
                }
                // This specific entry must be listed, so a manifest that omits it fails even when
                // its signature is valid.
                if (ad.files.ContainsKey(AppHost.StringTable.EL()) == false) { return (false, AppHost.StringTable.El()); }

                // Trust is anchored in the signed manifest; the files are checked against it.
                if (Ed25519Verifier.VerifyEncoded(Encoding.UTF8.GetBytes(BuildManifestText(ad.files)), ad.Signature) == false) { return (false, AppHost.StringTable.EM()); }
                // Hashing runs only after the signature check passes. The first missing or
                // mismatched file ends the check and its path is appended to the message; the
                // comparison ignores case, so uppercase manifest hashes also match.
                foreach (var (ag, ah) in ad.files)
                {
                    var ai = Path.Combine(aa, ag.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(ai) == false) { return (false, AppHost.StringTable.Em() + ag); }
                    if (string.Equals(ComputeFileHash(ai), ah, StringComparison.OrdinalIgnoreCase) == false) { return (false, AppHost.StringTable.EN() + ag); }
                }

                return (true, AppHost.StringTable.aI());
            }
            catch (Exception ex)
            {
                // Any I/O, JSON or hashing exception becomes a failure result that carries only
                // the exception's type name.
                return (false, AppHost.StringTable.En() + ex.GetType().Name);
            }
        }

        public static bool IsWindowsExport()
        {
            return OS.HasFeature(AppHost.StringTable.EO()) && OS.GetName() == AppHost.StringTable.BT();
        }

        /// <summary>
        /// The null-forgiving operator assumes the executable path always has a parent directory.
        /// </summary>
        public static string ExeDir => Path.GetDirectoryName(OS.GetExecutablePath())!;

        public static void ShowErrorAndQuit(SceneTree aa)
        {
            GD.Print(AppHost.StringTable.Eo());
            OS.Alert(global::Engine.Translator.Translate(AppHost.StringTable.EP()), global::Engine.Translator.Translate(AppHost.StringTable.Ep()));
            // Quit is requested only after logging and the alert, and the tree stops at the end of
            // the current frame.
            aa.Quit(0);
        }
    }
}
