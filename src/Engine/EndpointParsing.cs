/*
 * Turns typed server addresses into ServerAddress values, either a plain host and port or a ws or
 * wss URL, and formats them back into text the parser accepts. Actions posted or scheduled here
 * run only when RunPending is called, which drains both. Other helpers clean player names, pick a
 * team label and list local IPv4 addresses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Engine;

/// <summary>
/// Equality covers all four members. Two plain addresses with the same host and port are equal,
/// since both have a null Url.
/// </summary>
public readonly struct ServerAddress : IEquatable<ServerAddress>
{
    public bool IsWebSocket { get; init; }
    public string Host { get; init; }
    public int Port { get; init; }
    public Uri Url { get; init; }

    public ServerAddress(bool ws, string host, int port, Uri url) { IsWebSocket = ws; Host = host; Port = port; Url = url; }
    public override string ToString()
    {
        var b = new System.Text.StringBuilder();
        b.Append("EndPoint { Ws = ");
        b.Append(IsWebSocket);
        b.Append(", Host = ");
        b.Append(Host);
        b.Append(", Port = ");
        b.Append(Port);
        b.Append(", Url = ");
        b.Append(Url);
        b.Append(" }");
        return b.ToString();
    }

    public bool Equals(ServerAddress other)
    {
        return EqualityComparer<bool>.Default.Equals(IsWebSocket, other.IsWebSocket)
            && EqualityComparer<string>.Default.Equals(Host, other.Host)
            && EqualityComparer<int>.Default.Equals(Port, other.Port)
            && EqualityComparer<Uri>.Default.Equals(Url, other.Url);
    }

    public override bool Equals(object obj) => obj is ServerAddress other && Equals(other);

    public override int GetHashCode()
    {
        int hash = EqualityComparer<bool>.Default.GetHashCode(IsWebSocket);
        hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Host);
        hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Port);
        hash = hash * -1521134295 + EqualityComparer<Uri>.Default.GetHashCode(Url);
        return hash;
    }

    public static bool operator ==(ServerAddress left, ServerAddress right) => left.Equals(right);
    public static bool operator !=(ServerAddress left, ServerAddress right) => !(left == right);

    public void Deconstruct(out bool ws, out string host, out int port, out Uri url)
    {
        ws = IsWebSocket;
        host = Host;
        port = Port;
        url = Url;
    }
}

public static class NetworkHelpers
{
    public const int DefaultPort = 47777;
    public const string ServiceType = "_shootdestroy._tcp";
    public const int ProtocolVersion = 2;
    public const int JsonMaxDepth = 8;
    public const int MaxPayloadBytes = 60000;

    /// <summary>
    /// Seconds since _clock started when NetworkHelpers was first used. ScheduleAfter deadlines are
    /// measured on this clock.
    /// </summary>
    public static double Now => _clock.Elapsed.TotalSeconds;
    public static void PostToMainThread(Action a) => _queue.Enqueue(a);

    /// <summary>
    /// ScheduleAfter(0.5, a) at Now 10.0 stores 10.5, and a runs on the first RunPending call at or
    /// after that time.
    /// </summary>
    public static void ScheduleAfter(double seconds, Action a) => _delayed.Add((Now + seconds, a));

    /// <summary>
    /// Runs at most 2000 queued actions per call and leaves the rest for later, then runs every
    /// timed action that is due. Exceptions are printed and swallowed, so one failure does not stop
    /// the rest. Due items are removed before they run, so one that reschedules with zero delay
    /// waits for the next call.
    /// </summary>
    public static void RunPending()
    {
        for (int i = 0; i < 2000 && _queue.TryDequeue(out Action a); i++)
        {
            try { a(); } catch (Exception e) { Godot.GD.PrintErr("[protocol] " + e.Message); }
        }
        if (_delayed.Count == 0) return;
        double now = Now;
        List<(double at, Action a)> due = _delayed.FindAll(t => t.at <= now);
        if (due.Count == 0) return;
        _delayed.RemoveAll(t => t.at <= now);
        foreach (var (at, a) in due)
        {
            try { a(); } catch (Exception e) { Godot.GD.PrintErr("[protocol] " + e.Message); }
        }
    }

    private static bool IsBadRune(System.Text.Rune r)
    {
        System.Globalization.UnicodeCategory c = System.Text.Rune.GetUnicodeCategory(r);
        return c == System.Globalization.UnicodeCategory.Control || c == System.Globalization.UnicodeCategory.Format;
    }

    /// <summary>
    /// Drops runes in the Control or Format categories, then trims spaces and tabs, so ' Al\nex '
    /// becomes 'Alex'. Null or empty input gives an empty string.
    /// </summary>
    public static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (System.Text.Rune r in s.EnumerateRunes())
        {
            if (IsBadRune(r)) continue;
            sb.Append(r.ToString());
        }
        return sb.ToString().Trim(' ', '\t');
    }

    public static string SanitizeName(string s)
    {
        string n = Sanitize(s ?? "");
        if (n.Length == 0) return "Player";
        return TakeTextElements(n, 16);
    }

    /// <summary>
    /// Counts StringInfo text elements, not chars, so a letter with a combining accent or a
    /// surrogate pair is never split. Stops after maxBytes elements.
    /// </summary>
    public static string TakeTextElements(string s, int maxBytes)
    {
        var en = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < maxBytes && en.MoveNext(); i++)
            sb.Append(en.GetTextElement());
        return sb.ToString();
    }

    /// <summary>
    /// The index is clamped to 1..3, so the empty first entry is never chosen: 0 or a negative
    /// value gives the RED label, and 7 gives GOLD.
    /// </summary>
    public static string GetLevelLabel(int t) => new[] { "", Translator.Translate("RED"), Translator.Translate("BLUE"), Translator.Translate("GOLD") }[Math.Clamp(t, 1, 3)];

    /// <summary>
    /// Allows 1 to 253 ASCII letters, digits, dots, hyphens and colons, not starting with a hyphen
    /// or a dot. Colons let IPv6 literals through.
    /// </summary>
    private static bool IsPlausibleHost(string s)
    {
        if (s.Length == 0 || s.Length > 253 || s[0] == '-' || s[0] == '.') return false;
        foreach (char c in s)
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                || c == '.' || c == '-' || c == ':')) return false;
        return true;
    }

    /// <summary>
    /// Input is trimmed and must be 1 to 255 characters long. Ports must be plain digits from 1 to
    /// 65535; when no port is given, DefaultPort is used.
    /// </summary>
    public static (string host, int port)? ParseHostPort(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0 || s.Length > 255) return null;
        string host = s;
        int port = DefaultPort;
        // '[::1]:8080' gives host ::1 and port 8080, and '[::1]' keeps the default port. Anything
        // after ']' other than ':port' is rejected.
        if (s.StartsWith('['))
        {
            int close = s.IndexOf(']');
            if (close < 0) return null;
            host = s.Substring(1, close - 1);
            string rest = s.Substring(close + 1);
            if (rest.Length > 0)
            {
                if (rest[0] != ':' || !ushort.TryParse(rest.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out ushort p2) || p2 == 0) return null;
                port = p2;
            }
        }
        else if (System.Linq.Enumerable.Count(s, ch => ch == ':') == 1)
        {
            // 'example.org:9000' splits into its host and port 9000. A missing or zero port after
            // the colon fails.
            int colon = s.IndexOf(':');
            host = s.Substring(0, colon);
            if (!ushort.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out ushort p)) return null;
            if (p == 0) return null;
            port = p;
        }
        // Input with no colon, or with two or more such as 'fe80::1', reaches here whole as the
        // host, with DefaultPort.
        if (!IsPlausibleHost(host)) return null;
        return (host, port);
    }

    public static ServerAddress? ParseAddress(string s)
    {
        string str = (s ?? "").Trim();
        string lower = str.ToLowerInvariant();

        // The prefix test ignores case. Any other input goes through ParseHostPort and gets a null
        // Url.
        if (lower.StartsWith("ws://") || lower.StartsWith("wss://"))
        {
            if (str.Length > 255) return null;
            if (!Uri.TryCreate(str, UriKind.Absolute, out Uri u)) return null;
            if (u.Scheme != "ws" && u.Scheme != "wss") return null;
            // Rejects user info and any '#' or '@' anywhere in the text, even inside a path.
            if (!string.IsNullOrEmpty(u.UserInfo) || str.Contains('#') || str.Contains('@')) return null;
            string host = u.Host;
            // ParseHostPort only checks the host here. Its result is dropped, and the host is kept
            // as Uri reports it.
            if (ParseHostPort(host) is null) return null;
            if (u.Port is <= 0 or >= 65536) return null;
            return new ServerAddress(ws: true, host: host, port: u.Port, url: u);
        }

        var hp = ParseHostPort(str);
        if (hp is null) return null;
        return new ServerAddress(ws: false, host: hp.Value.host, port: hp.Value.port, url: null);
    }

    public static string FormatAddress(ServerAddress ep)
    {
        // The output parses back: a host containing ':' is bracketed, so ::1 on 47777 becomes
        // '[::1]:47777'.
        if (ep.IsWebSocket) return ep.Url.AbsoluteUri;
        if (ep.Host.Contains(':')) return "[" + ep.Host + "]:" + ep.Port;
        return ep.Host + ":" + ep.Port;
    }

    /// <summary>
    /// Gathers distinct IPv4 addresses from interfaces that are up and not loopback; with
    /// forMulticast, only multicast-capable interfaces count. An exception during enumeration
    /// returns what was gathered so far, possibly nothing.
    /// </summary>
    public static List<IPAddress> GetLocalAddresses(bool forMulticast = false)
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (forMulticast && !nic.SupportsMulticast) continue;
                foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(u.Address)) continue;
                    if (!list.Contains(u.Address)) list.Add(u.Address);
                }
            }
        }
        catch (Exception) { }
        return list;
    }

    public static List<string> GetLocalAddressStrings()
    {
        var list = new List<string>();
        foreach (IPAddress a in GetLocalAddresses())
        {
            string ip = a.ToString();
            if (!ip.StartsWith("127.0.0.1")) list.Add(ip);
        }
        return list;
    }

    /// <summary>
    /// ConcurrentQueue lets PostToMainThread enqueue from any thread. _delayed is a plain list that
    /// both ScheduleAfter and RunPending change.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> _queue = new();
    private static readonly List<(double at, Action a)> _delayed = new();
    private static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
}
