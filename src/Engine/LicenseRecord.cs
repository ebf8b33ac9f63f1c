/*
 * Turns a server JSON body into a LicenseRecord only when every field passes strict checks, and
 * checks its signature on a separate call. Parse reads fields through ReadString and ReadLong,
 * which give null for a missing key or a wrong JSON kind, and rejects on the first failed rule, so
 * callers get either a fully filled record or null. Parse checks only the signature's length, so
 * Verify must still be called on the returned record. SignedText rebuilds the signed string from
 * the stored fields in a fixed order, and changing that order makes every valid signature fail.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Avatars;

namespace Engine;

/// <summary>
/// A record signed by the server. The signature covers SignedText: the
/// fields joined with line breaks. The signature travels as standard base64
/// text. Any deviation in the received data means the record is rejected.
/// </summary>
public sealed class LicenseRecord
{
    /// <summary>
    /// Exactly eight uppercase hex characters, so a lowercase key is rejected.
    /// </summary>
    private static readonly Regex KeyFormat = new("^[A-F0-9]{8}$");
    /// <summary>
    /// Sixty-four lowercase hex characters, required for both Nonce and Challenge: the form in which
    /// UpdateManager compares the package and manifest hashes.
    /// </summary>
    private static readonly Regex HashFormat = new("^[a-f0-9]{64}$");

    /// <summary>
    /// The fields the signature covers, joined the way the server wrote them.
    /// </summary>
    public string SignedText => string.Join(
        "\n",
        ProductId, LicenseKey, Quantity.ToString(), OriginUrl, IssuedAt.ToString(), Nonce, Challenge);

    public string ProductId;
    public string LicenseKey;
    public string OriginUrl;
    public string Nonce;
    public string Challenge;
    public int    Quantity;
    public long   IssuedAt;
    public Uri    Endpoint;
    public byte[] Signature;

    /// <summary>
    /// Strict parse of the server's JSON. Returns null on any deviation in
    /// shape, range, format, origin or signature length.
    /// </summary>
    public static LicenseRecord? Parse(byte[] body, Uri base_)
    {
        // Rejects an empty body or one of 64 KiB or more before any JSON parsing is attempted.
        if (body == null || body.Length is 0 or >= 65536)
        {
            return null;
        }

        try
        {
            // Deeper nesting than eight levels throws, and the outer catch turns that into null.
            using var json = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Each JSON name maps to a differently named field, for example "caseId" to OriginUrl.
            // Any of them may still be null here, and the checks below reject those cases.
            var parsed = new LicenseRecord
            {
                ProductId   = ReadString(root, "type"),
                LicenseKey  = ReadString(root, "deviceKey"),
                OriginUrl   = ReadString(root, "caseId"),
                Nonce       = ReadString(root, "evidenceHash"),
                Challenge   = ReadString(root, "frame"),
            };
            // ProductId must be exactly "ban", with ordinal case.
            if (parsed.ProductId != "ban" || parsed.LicenseKey == null || !KeyFormat.IsMatch(parsed.LicenseKey))
            {
                return null;
            }

            long? quantity = ReadLong(root, "banExpiryMs");
            // Accepts 1 to 999,999, checked before the cast so the int conversion can never
            // overflow.
            if (quantity is not ( > 0 and < 1_000_000 ))
            {
                return null;
            }

            parsed.Quantity = (int)quantity.Value;

            var issuedAt = ReadLong(root, "issuedAtMs");
            // Accepts 1 to 536,870,912 inclusive. A fractional value or one outside Int64 already
            // came back as null from ReadLong and fails here too.
            if (issuedAt is not ( > 0 and <= 536_870_912 ))
            {
                return null;
            }

            parsed.IssuedAt = issuedAt.Value;

            if (parsed.Nonce == null || !HashFormat.IsMatch(parsed.Nonce) || parsed.Challenge == null || !HashFormat.IsMatch(parsed.Challenge))
            {
                return null;
            }

            // OriginUrl must be at most 300 characters and parse as an absolute URI.
            if (parsed.OriginUrl == null || parsed.OriginUrl.Length > 300 || !Uri.TryCreate(parsed.OriginUrl, UriKind.Absolute, out var frameUri))
            {
                return null;
            }

            // scheme+host+port, never a string-prefix check — "https://host"
            // would otherwise also match "https://host.evil.com/...".
            if (frameUri.Scheme != base_.Scheme || frameUri.Host != base_.Host || frameUri.Port != base_.Port)
            {
                return null;
            }

            if (!frameUri.AbsolutePath.StartsWith("/frames/") || frameUri.Query.Length > 0 || frameUri.Fragment.Length > 0 || frameUri.UserInfo.Length > 0)
            {
                return null;
            }

            // Any "..", even inside a name such as "a..b", rejects the record.
            if (frameUri.AbsolutePath.Contains(".."))
            {
                return null;
            }

            // Endpoint keeps the parsed URI while OriginUrl keeps the raw string, and SignedText
            // uses the raw string as received.
            parsed.Endpoint = frameUri;
            var sigB64 = ReadString(root, "signature");
            if (sigB64 == null)
            {
                return null;
            }

            try
            {
                // Text that is not valid base64 throws FormatException, which becomes null just
                // below.
                parsed.Signature = Convert.FromBase64String(sigB64);
            }
            catch (FormatException)
            {
                return null;
            }

            // The signature must decode to exactly 64 bytes.
            if (parsed.Signature.Length != 64)
            {
                return null; // Ed25519
            }

            return parsed;
        }
        catch (Exception)
        {
            // Any other exception, such as a JsonException from malformed JSON, also gives null.
            return null;
        }
    }

    /// <summary>
    /// Checks the Ed25519 signature over SignedText.
    /// </summary>
    public bool Verify()
        => Ed25519Verifier.VerifyEncoded(System.Text.Encoding.UTF8.GetBytes(SignedText), Convert.ToBase64String(Signature));

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string, so a JSON null or a number
    /// is refused.
    /// </summary>
    private static string? ReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static long? ReadLong(JsonElement root, string name)
    {
        // Gives null unless the value is a JSON number that fits in an Int64, so 1.5 or 1e30 is
        // refused.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
        {
            return null;
        }

        return number;
    }
}
