/*
 * Downloads a JSON list of game servers on a background task and turns it into validated name and
 * address pairs for the UI. FetchServers reads at most 16 KiB plus one byte, checks the status
 * code, the scheme and the final host after any redirects, and passes the bytes to ParseServers,
 * which deserializes, filters and caps the rows. Network errors, timeouts and oversized bodies
 * become a null result. That result goes to the caller's callback through
 * NetworkHelpers.PostToMainThread. ParseServers is public, so it can also parse bytes obtained
 * some other way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Engine;

/// <summary>
/// Optional remote server list: HTTPS JSON from a stable URL. Only entries whose address
/// parses as a server address are kept.
/// </summary>
public sealed class ServerList
{
    /// <summary>Hosted list file.</summary>
    public const string ServerListUrl = "https://servers.example/updates/shoot-and-destroy/servers.json";

    /// <summary>One listed host.</summary>
    /// <param name="Name">Friendly label shown in the UI.</param>
    /// <param name="Address">Validated address taken from the server list.</param>
    public readonly record struct ServerEntry(string Name, string Address);

    // JSON model for the published server list payload.
    private sealed class ServerListDocument
    {
        /// <summary>
        /// System.Text.Json matches property names case-sensitively by default, so these lowercase
        /// names must equal the JSON keys exactly.
        /// </summary>
        public List<ServerRecord>? servers { get; set; }
    }

    /// <summary>Server row inside the published JSON file.</summary>
    private sealed class ServerRecord
    {
        /// <summary>
        /// When either key is missing or null, ParseServers skips the whole row.
        /// </summary>
        public string? name { get; set; }

        public string? address { get; set; }
    }

    /// <summary>Parses the list bytes into validated <see cref="ServerEntry">server rows</see>.</summary>
    public static List<ServerEntry> ParseServers(byte[]? bytes)
    {
        // Every rejection returns this list, empty or partly filled, so the method never returns
        // null.
        List<ServerEntry> list = [];
        // The 16 KiB (16384 byte) cap matches the download limit in FetchServers, so direct
        // callers get the same bound.
        if (bytes == null || bytes.Length > 16 * 1024)
        {
            return list;
        }

        ServerListDocument? feed;
        try
        {
            // MaxDepth 8 limits nesting; malformed or too-deep JSON throws, and the catch turns
            // that into an empty list.
            feed = JsonSerializer.Deserialize<ServerListDocument>(bytes, new JsonSerializerOptions { MaxDepth = 8 });
        }
        catch (Exception)
        {
            return list;
        }

        if (feed?.servers == null)
        {
            return list;
        }

        // Only the first 8 rows are examined, and skipped rows still count; if the first 3 rows
        // are invalid, at most 5 entries come back.
        foreach (ServerRecord row in feed.servers.Take(8))
        {
            // The null-conditional also covers JSON null elements inside the array.
            if (row?.address == null || row.name == null)
            {
                continue;
            }

            // Reject anything that is not a valid server address.
            if (!NetworkHelpers.ParseAddress(row.address).HasValue)
            {
                continue;
            }

            // A name that sanitizes to an empty string is replaced by a translated fallback label.
            string name = NetworkHelpers.Sanitize(row.name);
            // Validation ran on the untrimmed text, but the stored address has surrounding spaces
            // and tabs removed.
            list.Add(new ServerEntry(
                name.Length == 0 ? Translator.Translate(AppHost.StringTable.IY()) : NetworkHelpers.TakeTextElements(name, 32),
                row.address.Trim(' ', '\t')));
        }

        return list;
    }

    /// <summary>Fire-and-forget list download; the callback runs on the main thread.</summary>
    public static void FetchServers(Action<List<ServerEntry>?> onComplete) =>
        Task.Run(async () =>
        {
            // Stays null if anything below throws or the body is too large.
            List<ServerEntry>? entries = null;
            try
            {
                using SocketsHttpHandler handler = new()
                {
                    AllowAutoRedirect = true,
                    MaxAutomaticRedirections = 3,
                    ConnectTimeout = TimeSpan.FromSeconds(6)
                };
                using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(8) };
                // No-cache asks any intermediate cache for a fresh copy of the list.
                http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true
                };

                using HttpResponseMessage resp = await http
                    .GetAsync(ServerListUrl, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);

                // Verify the final HTTPS host so redirects cannot lead to an unexpected list.
                Uri? uri = resp.RequestMessage?.RequestUri;
                // The host is compared with the host of ServerListUrl, so a redirect to any other
                // host or to plain HTTP discards the response.
                if (resp.StatusCode != HttpStatusCode.OK || uri == null ||
                    uri.Host != new Uri(ServerListUrl).Host || uri.Scheme != Uri.UriSchemeHttps)
                {
                    // A refused list still reports back, as a null result, so the menu leaves its
                    // loading state.
                    NetworkHelpers.PostToMainThread(() => onComplete(null));
                    return;
                }

                // ResponseHeadersRead left the body unread, so it is pulled in chunks here and
                // never buffered beyond the array below.
                Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                try
                {
                    byte[] buf = new byte[16 * 1024 + 1];
                    int n = 0;
                    // The loop ends when the buffer is full or the stream reports no more data.
                    while (n < buf.Length)
                    {
                        var read = await stream.ReadAsync(buf.AsMemory(n)).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            break;
                        }

                        n += read;
                    }

                    // A 16 KiB+1 buffer detects overflow; anything beyond 16 KiB is refused.
                    if (n <= 16 * 1024)
                    {
                        // A 20000-byte body fills all 16385 slots, so n is 16385 and this branch
                        // is skipped; buf[..n] passes only the bytes actually read.
                        entries = ParseServers(buf[..n]);
                    }
                }
                finally
                {
                    // Runs even if a read throws, so the stream is released before the catch
                    // below.
                    await stream.DisposeAsync();
                }
            }
            catch (Exception)
            {
                // HttpClient timeouts surface as exceptions and end up here as a null result.
                entries = null;
            }

            // The callback is marshalled so UI code can touch Godot objects safely.
            NetworkHelpers.PostToMainThread(() => onComplete(entries));
        });
}
