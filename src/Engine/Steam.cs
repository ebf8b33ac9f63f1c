/*
 * Plain data holders filled by System.Text.Json, where JsonPropertyName maps each property to its
 * JSON key. Name in both classes starts as StringTable.aI(), so it keeps that value when the JSON
 * has no name.
 */
using System.Text.Json.Serialization;
using AppHost;

namespace Engine;

public sealed class ProfileSummary
{
    private int id;

    [JsonPropertyName("id")]
    public int Id
    {
        get => id;
        set => id = value;
    }

    [JsonPropertyName("name")]
    public string Name
    {
        get => name;
        set => name = value;
    }

    private string name = StringTable.aI();
}

/// <summary>
/// Carries the summary fields plus level and rank, each left at 0 when the JSON omits its key.
/// </summary>
public sealed class ProfileDetail
{
    private int id;
    private int level;
    private int rank;

    [JsonPropertyName("id")]
    public int Id
    {
        get => id;
        set => id = value;
    }

    [JsonPropertyName("name")]
    public string Name
    {
        get => name;
        set => name = value;
    }

    [JsonPropertyName("k")]
    public int Level
    {
        get => level;
        set => level = value;
    }

    [JsonPropertyName("d")]
    public int Rank
    {
        get => rank;
        set => rank = value;
    }

    private string name = StringTable.aI();
}
