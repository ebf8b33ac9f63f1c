/*
 * Encodes and decodes the subset of DNS wire format used for multicast DNS discovery on the local
 * network. BuildQuery and BuildResponse assemble packets from label arrays and DnsRecord values,
 * using the big-endian writers and WriteLabels. ParseMessage reads a received datagram back into a
 * DnsMessage with ReadUInt16 and ReadLabels. Decoding is bounded throughout: packet size, section
 * counts, label counts and compression jumps are all capped, and out-of-range data yields null
 * instead of an exception. GetHostLabel and TruncateUtf8 produce label text within the byte limits
 * the encoder expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Engine;

/// <summary>
/// Minimal DNS / Multicast DNS wire-format encoder and decoder used for LAN discovery.
/// All multi-byte integers use network byte order (big-endian) per DNS wire format.
/// </summary>
public static class DnsPacket
{
    /// <summary>Multicast DNS port.</summary>
    public const int MdnsPort = 5353;

    /// <summary>QTYPE PTR (12) for service-type browsing queries.</summary>
    public const ushort TypePtr = 12;

    /// <summary>QTYPE SRV (33) for instance host and port resolution.</summary>
    public const ushort TypeSrv = 33;

    /// <summary>QTYPE TXT (16) from RFC 1035 section 3.2.2.</summary>
    public const ushort TypeTxt = 16;

    /// <summary>QTYPE A (1) for IPv4 address records.</summary>
    public const ushort TypeA = 1;

    /// <summary>QTYPE ANY (255).</summary>
    public const ushort TypeAny = 255;

    /// <summary>QCLASS IN (1) with the mDNS unicast-response bit not set.</summary>
    private const ushort DnsClassInet = 1;

    /// <summary>IPv4 well-known mDNS group (224.0.0.251).</summary>
    public static readonly IPAddress MulticastAddress = IPAddress.Parse("224.0.0.251");

    /// <summary>DNS-SD service name labels.</summary>
    public static readonly string[] ServiceNames =
        [AppHost.StringTable.aAz(), AppHost.StringTable.aaA(), AppHost.StringTable.aaa()];

    /// <summary>
    /// Big-endian read of two bytes: 0x84 then 0x00 gives 0x8400. Callers must ensure o + 1 is in
    /// range.
    /// </summary>
    private static int ReadUInt16(byte[] b, int o) => b[o] << 8 | b[o + 1];

    /// <summary>Compares DNS label sequences case-insensitively, including the empty root label.</summary>
    public static bool NamesEqual(string[]? a, string[]? b)
    {
        // Arrays of different length never match; two empty arrays compare equal.
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>UTF-8 prefix under the 63-byte DNS label limit.</summary>
    public static string TruncateUtf8(string v, int max = 63)
    {
        // Walks whole runes, so a multi-byte character is never split. With max 4, "aé€" keeps a
        // (1 byte) and é (2 bytes), then stops because € needs 3 more.
        StringBuilder sb = new();
        int bytes = 0;
        foreach (Rune rune in v.EnumerateRunes())
        {
            int size = rune.Utf8SequenceLength;
            if (bytes + size > max)
            {
                break;
            }

            sb.Append(rune.ToString());
            bytes += size;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes each label as a length byte followed by its UTF-8 bytes, capped at 63 because the top
    /// two bits of a length byte mark a compression pointer. A final zero byte marks the root; no
    /// compression is ever written.
    /// </summary>
    private static void WriteLabels(List<byte> dst, string[] labels)
    {
        foreach (string labelText in labels)
        {
            byte[] label = Encoding.UTF8.GetBytes(labelText);
            int len = Math.Min(63, label.Length);
            dst.Add((byte)len);
            for (int i = 0; i < len; i++)
            {
                dst.Add(label[i]);
            }
        }

        dst.Add(0);
    }

    /// <summary>
    /// Only the low 16 bits are written, high byte first.
    /// </summary>
    private static void WriteUInt16(List<byte> dst, int v)
    {
        dst.Add((byte)(v >> 8));
        dst.Add((byte)v);
    }

    private static void WriteUInt32(List<byte> dst, uint v)
    {
        dst.Add((byte)(v >> 24));
        dst.Add((byte)(v >> 16));
        dst.Add((byte)(v >> 8));
        dst.Add((byte)v);
    }

    /// <summary>Query with one or more questions, used to browse hosts.</summary>
    public static byte[] BuildQuery(ushort id, params (string[] qn, ushort qt)[] qs)
    {
        // Header: id, flags 0 for a standard query, the question count, then zero answer,
        // authority and additional counts.
        List<byte> buf = [];
        WriteUInt16(buf, id);
        WriteUInt16(buf, 0);
        WriteUInt16(buf, qs.Length);
        WriteUInt16(buf, 0);
        WriteUInt16(buf, 0);
        WriteUInt16(buf, 0);
        foreach (var (qn, qt) in qs)
        {
            WriteLabels(buf, qn);
            WriteUInt16(buf, qt);
            WriteUInt16(buf, DnsClassInet);
        }

        return buf.ToArray();
    }

    /// <summary>
    /// Authoritative response: echoes the questions, then answer records followed by additional records.
    /// </summary>
    public static byte[] BuildResponse(
        ushort id,
        IList<(string[] qn, ushort qt)>? echo,
        IList<DnsRecord> ptr,
        IList<DnsRecord> extra)
    {
        List<byte> buf = [];
        WriteUInt16(buf, id);
        // 0x8400 sets the response bit and the authoritative-answer bit, with opcode and response
        // code 0.
        WriteUInt16(buf, 0x8400);
        WriteUInt16(buf, echo?.Count ?? 0);
        WriteUInt16(buf, ptr.Count);
        WriteUInt16(buf, 0);
        WriteUInt16(buf, extra.Count);
        if (echo != null)
        {
            foreach (var (qn, qt) in echo)
            {
                WriteLabels(buf, qn);
                WriteUInt16(buf, qt);
                WriteUInt16(buf, DnsClassInet);
            }
        }

        // Answers are written before extras so the byte order matches the ANCOUNT and ARCOUNT
        // values in the header.
        foreach (DnsRecord r in ptr.Concat(extra))
        {
            WriteLabels(buf, r.Labels);
            WriteUInt16(buf, r.RecordType);
            // PTR records use plain class IN. Other types set the top class bit, which mDNS treats
            // as cache-flush for unique records.
            WriteUInt16(buf, r.RecordType == TypePtr ? 1 : 0x8001);
            WriteUInt32(buf, r.Ttl);

            // Record data is built separately so its length can be written before it.
            List<byte> rdata = [];
            switch (r.RecordType)
            {
                case TypePtr:
                    // Targets must be set for PTR and SRV records, and Address for A records; a
                    // null value throws here.
                    WriteLabels(rdata, r.Targets!);
                    break;
                case TypeSrv:
                    WriteUInt16(rdata, 0); // priority
                    WriteUInt16(rdata, 0); // weight
                    WriteUInt16(rdata, r.Port);
                    WriteLabels(rdata, r.Targets!);
                    break;
                case TypeA:
                    rdata.AddRange(r.Address!.GetAddressBytes());
                    break;
                default:
                    // Any other type, TXT included, gets a single zero byte, which encodes one
                    // empty TXT string.
                    rdata.Add(0);
                    break;
            }

            WriteUInt16(buf, rdata.Count);
            buf.AddRange(rdata);
        }

        return buf.ToArray();
    }

    // Follow at most 16 compression jumps so malformed labels cannot create an unbounded parser loop.
    private static string[]? ReadLabels(byte[] b, ref int offset)
    {
        List<string> labels = [];
        int o = offset;
        int jumps = 0;
        // After the first pointer, the caller's offset stays just past that 2-byte pointer,
        // because the rest of the name lives elsewhere in the packet.
        bool jumped = false;
        while (true)
        {
            if (o >= b.Length)
            {
                return null;
            }

            int len = b[o];
            if (len == 0)
            {
                o++;
                break;
            }

            // The top bits 11 mark a pointer with a 14-bit target; C0 0C jumps to offset 12, the
            // first name after the header.
            if ((len & 0xc0) == 0xc0)
            {
                if (o + 1 >= b.Length || ++jumps > 16)
                {
                    return null;
                }

                int target = (len & 0x3f) << 8 | b[o + 1];
                if (!jumped)
                {
                    offset = o + 2;
                }

                jumped = true;
                if (target >= b.Length)
                {
                    return null;
                }

                o = target;
                continue;
            }

            // Top bits 01 or 10 are rejected, as are labels that overrun the buffer. The count
            // check runs before each add, so names longer than 33 labels fail.
            if ((len & 0xc0) != 0 || o + 1 + len > b.Length || labels.Count > 32)
            {
                return null;
            }

            labels.Add(Encoding.UTF8.GetString(b, o + 1, len));
            o += 1 + len;
        }

        // Without a jump, the offset advances past the terminating zero byte.
        if (!jumped)
        {
            offset = o;
        }

        return labels.ToArray();
    }

    /// <summary>Defensive DNS decoder: all malformed lengths and compression jumps return null.</summary>
    public static DnsMessage? ParseMessage(byte[]? b)
    {
        // 12 bytes is the fixed header size; anything shorter, or larger than 9000 bytes, is
        // refused.
        if (b == null || b.Length < 12 || b.Length > 9000)
        {
            return null;
        }

        try
        {
            DnsMessage p = new()
            {
                Id = (ushort)ReadUInt16(b, 0),
                IsResponse = (b[2] & 0x80) != 0
            };
            int qd = ReadUInt16(b, 4), an = ReadUInt16(b, 6), ns = ReadUInt16(b, 8), ar = ReadUInt16(b, 10);
            // Caps on section counts bound the work done for a single packet.
            if (qd > 64 || an + ns + ar > 256)
            {
                return null;
            }

            int o = 12;
            for (int i = 0; i < qd; i++)
            {
                // Each question is a name followed by 4 bytes of type and class; the class is read
                // past but not kept.
                string[]? qn = ReadLabels(b, ref o);
                if (qn == null || o + 4 > b.Length)
                {
                    return null;
                }

                p.Questions.Add((qn, (ushort)ReadUInt16(b, o)));
                o += 4;
            }

            // Answer, authority and additional records are all collected into Answers without
            // distinction.
            for (int i = 0; i < an + ns + ar; i++)
            {
                string[]? name = ReadLabels(b, ref o);
                if (name == null || o + 10 > b.Length)
                {
                    return null;
                }

                ushort type = (ushort)ReadUInt16(b, o);
                uint ttl = (uint)b[o + 4] << 24 | (uint)b[o + 5] << 16 | (uint)b[o + 6] << 8 | b[o + 7];
                int rl = ReadUInt16(b, o + 8);
                o += 10;
                if (o + rl > b.Length)
                {
                    return null;
                }

                // The end comes from RDLENGTH, so parsing moves to the next record however much of
                // the data the switch consumed. A bad target leaves Targets null but the record is
                // still added.
                int end = o + rl;
                DnsRecord r = new() { Labels = name, RecordType = type, Ttl = ttl };
                int rs = o;
                switch (type)
                {
                    case TypePtr:
                        r.Targets = ReadLabels(b, ref rs);
                        break;
                    // SRV data is priority, weight and port, 2 bytes each, then the target. rl >=
                    // 7 requires at least one target byte; priority and weight are ignored.
                    case TypeSrv when rl >= 7:
                        r.Port = (ushort)ReadUInt16(b, o + 4);
                        rs = o + 6;
                        r.Targets = ReadLabels(b, ref rs);
                        break;
                    // An A record is decoded only with exactly 4 data bytes; otherwise Address
                    // stays null.
                    case TypeA when rl == 4:
                        r.Address = new IPAddress(new[] { b[o], b[o + 1], b[o + 2], b[o + 3] });
                        break;
                }

                p.Answers.Add(r);
                o = end;
            }

            return p;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Builds a DNS-safe host label from the machine name.</summary>
    public static string GetHostLabel()
    {
        string label;
        try
        {
            // GetHostName can throw a socket error, in which case a fallback string from the
            // string table is used.
            label = Dns.GetHostName();
        }
        catch (Exception)
        {
            label = AppHost.StringTable.aI();
        }

        StringBuilder sb = new(AppHost.StringTable.aAY());
        // Only the part before the first dot is used, keeping ASCII letters, digits and hyphens;
        // "My_PC.local" contributes "MyPC".
        foreach (char ch in label.Split('.')[0])
        {
            if ((ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') ||
                ch == '-')
            {
                sb.Append(ch);
            }
        }

        // The length check includes the prefix seeded above, and a short result gets an extra
        // string appended.
        if (sb.Length <= 3)
        {
            sb.Append(AppHost.StringTable.aAy());
        }

        // The result is capped at 40 UTF-8 bytes.
        return TruncateUtf8(sb.ToString(), 40);
    }

    /// <summary>Resource record (PTR, SRV, A or other).</summary>
    public sealed class DnsRecord
    {
        /// <summary>
        /// Targets applies to PTR and SRV, Port to SRV and Address to A; the empty default for
        /// Labels encodes as the root name.
        /// </summary>
        public string[] Labels = [];
        public ushort RecordType;
        public uint Ttl;
        public string[]? Targets;
        public ushort Port;
        public IPAddress? Address;
    }

    /// <summary>Decoded DNS message.</summary>
    public sealed class DnsMessage
    {
        public ushort Id;
        public bool IsResponse;
        /// <summary>
        /// Questions keep only the name and type.
        /// </summary>
        public readonly List<(string[], ushort)> Questions = [];
        public readonly List<DnsRecord> Answers = [];
    }
}
