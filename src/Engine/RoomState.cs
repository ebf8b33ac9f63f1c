/*
 * Defines a single flat JSON message type for all game messages. The t field names the kind, and
 * each kind fills only some of the nullable fields. Serialize and Deserialize convert to and from
 * UTF-8 bytes and return null instead of throwing. ToFloats and ToVector3 move Godot vectors into
 * and out of three-element float arrays.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace Engine;

public sealed class RoomState
{
    /// <summary>
    /// When writing, null properties are left out. When reading, numbers written as JSON strings
    /// are rejected, and nesting deeper than 8 levels fails.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 8
    };

    [JsonPropertyName("t")] public string Kind { get; set; } = "";
    [JsonPropertyName("id")] public int? Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("ver")] public int? Version { get; set; }
    [JsonPropertyName("map")] public int? Map { get; set; }
    /// <summary>
    /// Properties without JsonPropertyName, such as players, pitch and victim, use their C# name
    /// unchanged as the JSON key, since no naming policy is set.
    /// </summary>
    public List<ProfileSummary> players { get; set; }

    [JsonPropertyName("p")] public float[] Position { get; set; }
    [JsonPropertyName("v")] public float[] Velocity { get; set; }
    [JsonPropertyName("yaw")] public float? Yaw { get; set; }
    public float? pitch { get; set; }
    public float? crouch { get; set; }
    [JsonPropertyName("w")] public int? WeaponSlot { get; set; }
    public bool? alive { get; set; }

    [JsonPropertyName("o")] public float[] Aim { get; set; }
    [JsonPropertyName("d")] public float[] Direction { get; set; }
    public int? victim { get; set; }
    [JsonPropertyName("dmg")] public float? Damage { get; set; }
    [JsonPropertyName("zone")] public int? Zone { get; set; }

    public int? killer { get; set; }
    [JsonPropertyName("head")] public bool? HeadShot { get; set; }

    [JsonPropertyName("msg")] public string Message { get; set; }
    [JsonPropertyName("sk")] public int? Streak { get; set; }

    [JsonPropertyName("room")] public string Room { get; set; }
    [JsonPropertyName("mode")] public string Mode { get; set; }
    public string phase { get; set; }
    [JsonPropertyName("left")] public float? TimeLeft { get; set; }
    public List<ProfileDetail> scores { get; set; }
    public int[] votes { get; set; }

    [JsonPropertyName("k")] public int? Kills { get; set; }

    public byte[] Serialize()
    {
        try { return JsonSerializer.SerializeToUtf8Bytes(this, Opts); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Rejects empty input and anything of MaxPayloadBytes or more, so 59999 bytes is the largest
    /// accepted. Malformed JSON, a null result or an empty t all give null.
    /// </summary>
    public static RoomState Deserialize(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0 || data.Length >= NetworkHelpers.MaxPayloadBytes) return null;
        try
        {
            RoomState m = JsonSerializer.Deserialize<RoomState>(data, Opts);
            if (m == null || string.IsNullOrEmpty(m.Kind)) return null;
            return m;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Non-finite components become 0, so (1, NaN, 2) is sent as [1, 0, 2]. Magnitude is not
    /// limited here, so ToVector3 returns null for a 20000 that this wrote.
    /// </summary>
    public static float[] ToFloats(Vector3 v) => new[] { Finite(v.X), Finite(v.Y), Finite(v.Z) };
    private static float Finite(float f) => float.IsFinite(f) ? f : 0f;

    /// <summary>
    /// Returns null unless there are exactly three finite components, each under 10000 in absolute
    /// value: [0, 9999.5, 0] passes, while [0, 10000, 0] and [0, 0] do not.
    /// </summary>
    public static Vector3? ToVector3(float[] a)
    {
        if (a == null || a.Length != 3) return null;
        foreach (float f in a)
        {
            if (!float.IsFinite(f) || MathF.Abs(f) >= 10000f) return null;
        }
        return new Vector3(a[0], a[1], a[2]);
    }
}
