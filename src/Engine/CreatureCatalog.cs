/*
 * Builds a fixed catalog of creature entries, each a species, palette and form with a rarity tier
 * and a label, and serves lookups and draws from it. All runs BuildAll once, laying out four
 * groups of 48 scored base candidates ranked into tiers 0 to 3, two tier-4 extras, and every
 * palette of the species from index 12 on with a scored tier of 2 to 4. Entries are ShopItem2
 * records with reused fields: WeaponIndex is the group, ThemeIndex the species, Rarity the
 * palette, Stock the form, PriceIndex the tier, and Level the entry's position in All.
 * PickDailySelection seeds its generator from a day number so each day maps to one seed, while
 * RollCreature draws from the shared random source. FormatName assembles labels from Species and
 * FormNames in the current language.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Strings = AppHost.StringTable;

namespace Engine;

/// <summary>
/// Creature species with their colour palettes and forms. The entries are built once, in four groups,
/// each entry carrying a rarity tier and a unique label.
/// </summary>
public static class CreatureCatalog
{
    /// <summary>
    /// BaseSpeciesCount matches the 12 base species that BuildAll cycles through with i % 12, which
    /// is also the index where the further species begin.
    /// </summary>
    public const int MaxPoolSize = 500, BaseSpeciesCount = 12;

    /// <summary>
    /// Cache behind All; filled on first access and never rebuilt, so labels keep the language that
    /// was active at that moment.
    /// </summary>
    static List<ShopItem2> all;

    /// <summary>
    /// Indexed by tier 0 to 4, the value stored in PriceIndex. A new array is built and translated
    /// on every access, so it follows language changes, unlike the cached labels.
    /// </summary>
    public static string[] RarityNames => new[]
    {
        Translator.Translate(Strings.sT()), Translator.Translate(Strings.su()), Translator.Translate(Strings.sW()),
        Translator.Translate(Strings.sx()), Translator.Translate(Strings.sZ()),
    };

    /// <summary>
    /// Indexed by form, the value stored in Stock; its ten entries line up with FormWeights, whose
    /// length BuildAll uses as the form count. Entry 0 is used as is, without translation.
    /// </summary>
    public static string[] FormNames => new[]
    {
        Strings.aI(), Translator.Translate(Strings.Ta()), Translator.Translate(Strings.TC()), Translator.Translate(Strings.Td()),
        Translator.Translate(Strings.TF()), Translator.Translate(Strings.Tg()), Translator.Translate(Strings.TI()),
        Translator.Translate(Strings.Tj()), Translator.Translate(Strings.TL()), Translator.Translate(Strings.Tm()),
    };

    /// <summary>
    /// Casting to uint turns a negative index into a very large value, so one comparison rejects
    /// both negative and too-large indices. Calling it builds the catalog if needed.
    /// </summary>
    public static bool IsValidIndex(int idx) => (uint)idx < All.Count;

    /// <summary>Display name of a species / palette / form combination.</summary>
    public static string FormatName(int species, int palette, int form)
    {
        // Every index must be in range for its array, otherwise the lookup throws; the variable
        // tierName holds the species name.
        string formNames = FormNames[form];
        string paletteName = Species[species].Palettes[palette].Name;
        string tierName = Species[species].Name;
        bool ja = Translator.Lang == Lang.Ja;
        // In Japanese the palette and species names are joined directly; other languages put
        // Strings.YE() between them.
        string name = ja ? paletteName + tierName : paletteName + Strings.YE() + tierName;
        // A form whose name has length zero adds nothing, so that form yields just the palette and
        // species.
        if (formNames.Length > 0) name += (ja ? Strings.abm() : Strings.BU()) + formNames;
        return name;
    }

    /// <summary>
    /// Lazy: the first read of All, IsValidIndex, EntriesInGroup or either draw pays for the whole
    /// build.
    /// </summary>
    public static List<ShopItem2> All => all ??= BuildAll();

    static List<ShopItem2> BuildAll()
    {
        var list = new List<ShopItem2>();
        var usedLabels = new HashSet<string>();
        // Ten, taken from FormWeights, so FormNames must keep the same length for any form index
        // to be valid there.
        int formCount = FormWeights.Length;

        // Base species: 48 scored candidates per group, ranked into rarity tiers, plus two top-tier extras.
        for (int group = 0; group < 4; group++)
        {
            var candidates = new List<(int Species, int Palette, int Form, float Score)>();
            // 48 candidates are 12 base species in four rounds (round = i / 12). Palette shifts
            // with round and group; form mixes i, group and round. Example: group 0, i = 13 gives
            // species 1, palette 1 % 4 = 1, form (91 + 0 + 1) % 10 = 2.
            for (int i = 0; i < 48; i++)
            {
                int species = i % 12;
                int palette = (i / 12 + group) % Species[species].Palettes.Length;
                int form = (i * 7 + group * 3 + i / 12) % formCount;
                // If the exact combination was already produced in this group, the form is moved
                // on by three places once.
                if (candidates.Any(c => c.Species == species && c.Palette == palette && c.Form == form))
                    form = (form + 3) % formCount;
                // A new generator for each candidate, seeded only from group and i, so the seed
                // does not depend on time or build order.
                var rng = new XorShiftRandom((ulong)(group * 1000 + i + 17));
                // Species tier and form weight set a base and the random part spreads it. Example:
                // tier 3 with form weight 2 gives 0.66 + 0.36 = 1.02 before the random term is
                // added.
                float score = Species[species].Tier * 0.22f + FormWeights[form] * 0.18f + rng.NextFloat() * 0.6f;
                candidates.Add((species, palette, form, score));
            }

            // Candidate indices sorted by ascending score, so rank 0 is the lowest score; ties
            // keep index order.
            var order = Enumerable.Range(0, candidates.Count).OrderBy(k => candidates[k].Score).ToList();
            var rarity = new int[48];
            // Upper rank bounds per tier: ranks 0 to 14 are tier 0, 15 to 28 tier 1, 29 to 39 tier
            // 2 and 40 to 47 tier 3, so each group has 15, 14, 11 and 8 of them.
            int[] thresholds = { 15, 29, 40, 48 };
            for (int rank = 0; rank < order.Count; rank++)
            {
                // Example: rank 30 is first below 40, at index 2, so tier 2. FindIndex gives -1
                // only for rank 48 or more, which the fallback maps to 3.
                int tier = Array.FindIndex(thresholds, t => rank < t);
                rarity[order[rank]] = tier < 0 ? 3 : tier;
            }

            // Labels are kept unique only within one group, so the set starts empty for each group
            // here.
            usedLabels.Clear();
            for (int i = 0; i < 50; i++)
            {
                int species, palette, form, tier;
                if (i < 48)
                {
                    species = candidates[i].Species;
                    palette = candidates[i].Palette;
                    form = candidates[i].Form;
                    tier = rarity[i];
                }
                else
                {
                    // The two extras after the 48 candidates are species 2 with form 7 and species
                    // 4 with form 8, always tier 4, with the palette chosen by group.
                    species = i == 48 ? 2 : 4;
                    palette = group % Species[species].Palettes.Length;
                    form = i == 48 ? 7 : 8;
                    tier = 4;
                }
                // All tier-4 entries and every third index (2, 5, 8, …) are featured;
                // PickDailySelection leaves featured entries out.
                bool featured = tier == 4 || i % 3 == 2;
                string label = FormatName(species, palette, form);
                // A label already used in this group gets the Strings.abN() suffix appended.
                if (usedLabels.Contains(label)) label += Strings.abN();
                usedLabels.Add(label);
                // Level is set from the running count, so it always equals the entry's index in
                // All; PickDailySelection compares entries by Level.
                list.Add(new ShopItem2
                {
                    Level = list.Count, WeaponIndex = group, ThemeIndex = species, Rarity = palette,
                    Stock = form, PriceIndex = tier, IsFeatured = featured, Label = label,
                });
            }
        }

        // Further species: every palette once per group, with a scored rarity of 2..4.
        for (int group = 0; group < 4; group++)
        {
            // Starts from the labels the first phase gave this group, so labels here are also
            // unique against the base entries.
            usedLabels = new HashSet<string>(list.Where(e => e.WeaponIndex == group).Select(e => e.Label));
            // Counts across all further species of the group and drives the every-third featured
            // rule below.
            int added = 0;
            for (int species = 12; species < Species.Length; species++)
            {
                for (int palette = 0; palette < Species[species].Palettes.Length; palette++)
                {
                    // The 70000 offset keeps these seeds apart from the first phase, whose seeds
                    // stay below 3100.
                    var rng = new XorShiftRandom((ulong)(70000 + group * 997 + species * 31 + palette));
                    // Palette 0 gets form 0 when species + group is even; every other case gets a
                    // form from 1 to 9. Example: species 13, group 0, palette 1 gives 1 + 44 % 9 =
                    // 9.
                    int form = palette == 0 && (species + group) % 2 == 0 ? 0 : 1 + (species * 3 + palette * 5 + group * 7) % (formCount - 1);
                    float score = rng.NextFloat() + (Species[species].Tier - 2) * 0.15f + FormWeights[form] * 0.08f;
                    // Example: random 0.5, species tier 3 and form weight 2 give 0.5 + 0.15 + 0.16
                    // = 0.81, above 0.55 but not 0.92, so tier 3. Tiers 0 and 1 never occur in
                    // this phase.
                    int tier = score > 0.92f ? 4 : score > 0.55f ? 3 : 2;
                    bool featured = tier == 4 || added % 3 == 2;
                    string label = FormatName(species, palette, form);
                    if (usedLabels.Contains(label)) label += Strings.abN();
                    usedLabels.Add(label);
                    list.Add(new ShopItem2
                    {
                        Level = list.Count, WeaponIndex = group, ThemeIndex = species, Rarity = palette,
                        Stock = form, PriceIndex = tier, IsFeatured = featured, Label = label,
                    });
                    added++;
                }
            }
        }
        // Four groups of 50 base entries, then 24 further entries per group from the six species
        // with index 12 and up, each having four palettes.
        return list;
    }

    /// <summary>
    /// A new list on each call, in catalog order; a group with no entries gives an empty list.
    /// </summary>
    public static List<ShopItem2> EntriesInGroup(int group) => All.Where(e => e.WeaponIndex == group).ToList();

    /// <summary>
    /// Takes the local calendar date, time of day dropped, and counts whole days from the epoch in
    /// the code; earlier dates give negative numbers.
    /// </summary>
    public static int DaysSinceEpoch(DateTime? date = null) =>
        (int)Math.Floor(((date ?? DateTime.Now).Date - new DateTime(1970, 1, 1)).TotalDays);

    /// <summary>
    /// Local midnight at the start of the next day, the moment DaysSinceEpoch() next grows by one.
    /// </summary>
    public static DateTime GetTomorrow(DateTime? date = null) => (date ?? DateTime.Now).Date.AddDays(1);

    /// <summary>
    /// The daily selection: drawn deterministically per <paramref name="day"/> (days since epoch) from the non-featured entries,
    /// capped at <paramref name="max"/>, always starting with one entry of rarity 3 or higher when there is one.
    /// </summary>
    public static List<ShopItem2> PickDailySelection(int? day = null, int max = 30)
    {
        // The same day always gives the same seed, so every player sees the same list on that day
        // as long as the catalog is the same. The multiplication is done in ulong and wraps on
        // overflow.
        var rng = new XorShiftRandom((ulong)(day ?? DaysSinceEpoch()) * 2654435761ul + 977ul);
        // Only non-featured entries take part, so tier 4, which is always featured, never appears
        // here.
        var pool = All.Where(e => !e.IsFeatured).ToList();
        var list = new List<ShopItem2>();
        var hi = pool.Where(e => e.PriceIndex >= 3).ToList();
        // The first pick comes from tier 3 and up when such entries exist; it counts toward its
        // group's cap below.
        if (hi.Count > 0) list.Add(hi[rng.NextInt(0, hi.Count - 1)]);
        // Number of distinct groups in the pool, never below 1, so the division below is always
        // defined.
        int tierCount = Math.Max(1, pool.Select(e => e.WeaponIndex).Distinct().Count());
        // Example: 4 groups and max 30 give cap = 30 / 4 + 2 = 9, so 36 places can cover the 30
        // wanted.
        int cap = Math.Max(2, max / tierCount + 2); // roughly even shares per group
        // Draws until the list reaches max or the pool size; if the group caps allow fewer
        // entries, it stops after 5000 draws with a shorter list.
        for (int safety = 0; list.Count < Math.Min(max, pool.Count) && safety < 5000; safety++)
        {
            var e = pool[rng.NextInt(0, pool.Count - 1)];
            // Skips entries already chosen, by Level, and entries whose group has reached its cap.
            if (!list.Any(t => t.Level == e.Level) && list.Count(t => t.WeaponIndex == e.WeaponIndex) < cap) list.Add(e);
        }
        return list;
    }

    /// <summary>A random entry, its rarity weighted by <see cref="RarityWeights"/>.</summary>
    public static ShopItem2 RollCreature()
    {
        // Uses the shared random source, so unlike the daily selection each call differs.
        double r = System.Random.Shared.NextDouble();
        int tier = 0;
        // Walks the cumulative weights. Example: r = 0.80 minus 0.46 leaves 0.34, minus 0.30
        // leaves 0.04, which is below 0.15, so tier 2. If r is never below a weight, tier ends as
        // the last index.
        for (int t = 0; t < RarityWeights.Length; t++) { if (r < RarityWeights[t]) { tier = t; break; } r -= RarityWeights[t]; tier = t; }
        // Featured entries count here. If no entry has the tier, the draw falls back to the whole
        // catalog.
        var pool = All.Where(e => e.PriceIndex == tier).ToList(); if (pool.Count == 0) pool = All;
        return pool[System.Random.Shared.Next(pool.Count)];
    }

    /// <summary>
    /// One colour per tier, indexed like RarityNames.
    /// </summary>
    public static readonly Color[] RarityColors =
    {
        new(0.70f, 0.72f, 0.75f),
        new(0.30f, 0.60f, 1.00f),
        new(0.72f, 0.35f, 1.00f),
        new(1.00f, 0.62f, 0.15f),
        new(1.00f, 0.20f, 0.35f),
    };

    /// <summary>
    /// One value per tier, indexed like RarityNames.
    /// </summary>
    public static readonly int[] RarityCosts = { 900, 1800, 3500, 6500, 12000 };

    /// <summary>Draw weights per rarity (sum = 1).</summary>
    public static readonly double[] RarityWeights = { 0.46, 0.30, 0.15, 0.07, 0.02 };

    /// <summary>
    /// One weight per form index; BuildAll adds it to the scores in both phases, so weighted forms
    /// move candidates toward higher tiers.
    /// </summary>
    public static readonly int[] FormWeights = { 0, 1, 1, 2, 1, 1, 1, 2, 2, 1 };

    /// <summary>
    /// Built when the type is initialised, so these translated names stay in that language. Order
    /// matters: indices 0 to 11 are the base species, 2 and 4 feed the tier-4 extras, and the third
    /// constructor argument is the species tier used in scoring.
    /// </summary>
    public static readonly ThemeDefinition[] Species =
    {
        new(Strings.abn(), Translator.Translate(Strings.TO()), 2, new ThemePalette[]
        {
            new(Translator.Translate(Strings.qf()), new Vector3(0, 0.95f, 1), new Vector3(1, 0.1f, 0.85f), new Vector3(0.02f, 0.02f, 0.03f)),
            new(Translator.Translate(Strings.Tp()), new Vector3(0.6f, 1, 0.1f), new Vector3(0, 1, 0.6f), new Vector3(0.02f, 0.025f, 0.02f)),
            new(Translator.Translate(Strings.TR()), new Vector3(1, 0.5f, 0.05f), new Vector3(1, 0.05f, 0.4f), new Vector3(0.03f, 0.02f, 0.02f)),
            new(Translator.Translate(Strings.Ts()), new Vector3(1, 0.05f, 0.05f), new Vector3(1, 0.4f, 0), new Vector3(0.03f, 0.01f, 0.01f)),
            new(Translator.Translate(Strings.Gi()), new Vector3(0.3f, 0.3f, 1), new Vector3(0.85f, 0.2f, 1), new Vector3(0.02f, 0.02f, 0.04f)),
        }),
        new(Strings.abO(), Translator.Translate(Strings.Tt()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.TV()), new Vector3(1, 0.18f, 0.02f), new Vector3(1, 0.75f, 0.2f), new Vector3(0.05f, 0.04f, 0.035f)),
            new(Translator.Translate(Strings.Tw()), new Vector3(0.1f, 0.4f, 1), new Vector3(0.6f, 0.9f, 1), new Vector3(0.03f, 0.035f, 0.05f)),
            new(Translator.Translate(Strings.TY()), new Vector3(0.1f, 1, 0.3f), new Vector3(0.8f, 1, 0.4f), new Vector3(0.03f, 0.045f, 0.03f)),
            new(Translator.Translate(Strings.Tz()), new Vector3(0.7f, 0.1f, 1), new Vector3(1, 0.5f, 1), new Vector3(0.04f, 0.03f, 0.05f)),
        }),
        new(Strings.abo(), Translator.Translate(Strings.tB()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.tc()), new Vector3(0, 0.85f, 0), new Vector3(0.6f, 1, 0.9f), new Vector3(0.5f, 0.5f, 0.5f)),
            new(Translator.Translate(Strings.tE()), new Vector3(0.5f, 0.35f, 0), new Vector3(1, 0.95f, 0.95f), new Vector3(0.8f, 0.8f, 0.8f)),
            new(Translator.Translate(Strings.tf()), new Vector3(0.2f, 0.6f, 0), new Vector3(1, 0.7f, 0.9f), new Vector3(0.6f, 0.6f, 0.7f)),
            new(Translator.Translate(Strings.tH()), new Vector3(0.7f, 1, 0), new Vector3(0.5f, 0.3f, 1), new Vector3(0.3f, 0.3f, 0.4f)),
        }),
        new(Strings.abP(), Translator.Translate(Strings.ti()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.tK()), new Vector3(1, 0.74f, 0.32f), new Vector3(1, 0.85f, 0.5f), new Vector3(0.02f, 0.018f, 0.015f)),
            new(Translator.Translate(Strings.tl()), new Vector3(0.88f, 0.9f, 0.95f), new Vector3(0.7f, 0.9f, 1), new Vector3(0.02f, 0.02f, 0.025f)),
            new(Translator.Translate(Strings.tN()), new Vector3(1, 0.55f, 0.48f), new Vector3(1, 0.7f, 0.7f), new Vector3(0.03f, 0.015f, 0.02f)),
            new(Translator.Translate(Strings.to()), new Vector3(1, 0.74f, 0.32f), new Vector3(0.3f, 1, 0.6f), new Vector3(0, 0.08f, 0.05f)),
        }),
        new(Strings.abp(), Translator.Translate(Strings.tQ()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.tr()), new Vector3(0.25f, 0.05f, 0.6f), new Vector3(0.05f, 0.3f, 0.9f), new Vector3(0.012f, 0.006f, 0.025f)),
            new(Translator.Translate(Strings.tT()), new Vector3(0.7f, 0.05f, 0.1f), new Vector3(1, 0.45f, 0.1f), new Vector3(0.025f, 0.005f, 0.008f)),
            new(Translator.Translate(Strings.tu()), new Vector3(0, 0.5f, 0.35f), new Vector3(0.2f, 0.9f, 0.9f), new Vector3(0.004f, 0.02f, 0.018f)),
            new(Translator.Translate(Strings.tW()), new Vector3(0.5f, 0.55f, 0.8f), new Vector3(0.9f, 0.95f, 1), new Vector3(0.03f, 0.03f, 0.045f)),
        }),
        new(Strings.abQ(), Translator.Translate(Strings.tx()), 2, new ThemePalette[]
        {
            new(Translator.Translate(Strings.tZ()), new Vector3(0.3f, 0.85f, 1), new Vector3(0.45f, 0.7f, 0.9f), new Vector3(0.9f, 0.97f, 1)),
            new(Translator.Translate(Strings.Ua()), new Vector3(0.7f, 0.5f, 1), new Vector3(0.6f, 0.55f, 0.9f), new Vector3(0.95f, 0.92f, 1)),
            new(Translator.Translate(Strings.UC()), new Vector3(0.3f, 1, 0.75f), new Vector3(0.45f, 0.85f, 0.75f), new Vector3(0.9f, 1, 0.96f)),
        }),
        new(Strings.abq(), Translator.Translate(Strings.Ud()), 1, new ThemePalette[]
        {
            new(Translator.Translate(Strings.UF()), new Vector3(0.55f, 1, 0.1f), new Vector3(0.9f, 1, 0.3f), new Vector3(0.02f, 0.035f, 0.015f)),
            new(Translator.Translate(Strings.Ug()), new Vector3(0.9f, 0.1f, 1), new Vector3(1, 0.5f, 0.8f), new Vector3(0.03f, 0.015f, 0.035f)),
            new(Translator.Translate(Strings.UI()), new Vector3(1, 0.55f, 0.05f), new Vector3(1, 0.85f, 0.2f), new Vector3(0.035f, 0.025f, 0.012f)),
        }),
        new(Strings.abR(), Translator.Translate(Strings.Uj()), 2, new ThemePalette[]
        {
            new(Translator.Translate(Strings.UL()), new Vector3(0.55f, 0.8f, 1), new Vector3(1, 1, 1), new Vector3(0.03f, 0.035f, 0.045f)),
            new(Translator.Translate(Strings.Um()), new Vector3(1, 0.85f, 0.2f), new Vector3(1, 1, 0.8f), new Vector3(0.035f, 0.03f, 0.02f)),
            new(Translator.Translate(Strings.UO()), new Vector3(1, 0.15f, 0.1f), new Vector3(1, 0.7f, 0.6f), new Vector3(0.035f, 0.015f, 0.015f)),
            new(Translator.Translate(Strings.UP()), new Vector3(0.75f, 0.3f, 1), new Vector3(0.95f, 0.85f, 1), new Vector3(0.03f, 0.02f, 0.04f)),
        }),
        new(Strings.abr(), Translator.Translate(Strings.UQ()), 0, new ThemePalette[]
        {
            new(Translator.Translate(Strings.Ur()), new Vector3(1, 0.1f, 0.05f), new Vector3(1, 1, 1), new Vector3(0.05f, 0.05f, 0.055f)),
            new(Translator.Translate(Strings.UT()), new Vector3(0.1f, 0.5f, 1), new Vector3(1, 1, 1), new Vector3(0.05f, 0.05f, 0.06f)),
            new(Translator.Translate(Strings.Uu()), new Vector3(1, 0.8f, 0.05f), new Vector3(0.05f, 0.05f, 0.05f), new Vector3(0.05f, 0.05f, 0.05f)),
            new(Translator.Translate(Strings.UW()), new Vector3(0.9f, 0.95f, 1), new Vector3(0.6f, 0.6f, 0.6f), new Vector3(0.08f, 0.08f, 0.09f)),
        }),
        new(Strings.abS(), Translator.Translate(Strings.Ux()), 1, new ThemePalette[]
        {
            new(Translator.Translate(Strings.UZ()), new Vector3(1, 0.55f, 0.75f), new Vector3(1, 0.8f, 0.5f), new Vector3(0.04f, 0.02f, 0.04f)),
            new(Translator.Translate(Strings.Uz()), new Vector3(1, 0.8f, 0.88f), new Vector3(1, 0.85f, 0.5f), new Vector3(0.85f, 0.82f, 0.84f)),
            new(Translator.Translate(Strings.uB()), new Vector3(1, 0.2f, 0.35f), new Vector3(1, 0.75f, 0.3f), new Vector3(0.1f, 0.02f, 0.03f)),
            new(Translator.Translate(Strings.uC()), new Vector3(1, 0.75f, 0.3f), new Vector3(1, 0.95f, 0.7f), new Vector3(0.05f, 0.04f, 0.03f)),
        }),
        new(Strings.abs(), Translator.Translate(Strings.ud()), 0, new ThemePalette[]
        {
            new(Translator.Translate(Strings.uF()), new Vector3(0.2f, 0.9f, 1), new Vector3(0.35f, 0.37f, 0.4f), new Vector3(0.12f, 0.13f, 0.14f)),
            new(Translator.Translate(Strings.ug()), new Vector3(0.4f, 0.8f, 1), new Vector3(0.85f, 0.88f, 0.92f), new Vector3(0.6f, 0.63f, 0.68f)),
            new(Translator.Translate(Strings.uI()), new Vector3(0.5f, 1, 0.2f), new Vector3(0.16f, 0.24f, 0.1f), new Vector3(0.08f, 0.12f, 0.06f)),
            new(Translator.Translate(Strings.uj()), new Vector3(1, 0.2f, 0.8f), new Vector3(0.25f, 0.1f, 0.45f), new Vector3(0.06f, 0.03f, 0.12f)),
        }),
        new(Strings.abT(), Translator.Translate(Strings.uL()), 1, new ThemePalette[]
        {
            new(Translator.Translate(Strings.um()), new Vector3(1, 0.45f, 0.05f), new Vector3(1, 0.75f, 0.25f), new Vector3(0.02f, 0.015f, 0.01f)),
            new(Translator.Translate(Strings.uO()), new Vector3(0.9f, 0.9f, 0.95f), new Vector3(0.6f, 0.85f, 1), new Vector3(0.015f, 0.015f, 0.02f)),
            new(Translator.Translate(Strings.uP()), new Vector3(0.15f, 0.4f, 1), new Vector3(0.4f, 0.8f, 1), new Vector3(0.01f, 0.012f, 0.025f)),
            new(Translator.Translate(Strings.up()), new Vector3(1, 0.75f, 0.25f), new Vector3(1, 0.95f, 0.6f), new Vector3(0.02f, 0.015f, 0.01f)),
        }),
        new(Strings.abt(), Translator.Translate(Strings.Es()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.eb()), new Vector3(0, 0.9f, 1), new Vector3(1, 0.1f, 0.75f), new Vector3(0.03f, 0.032f, 0.04f)),
            new(Translator.Translate(Strings.eD()), new Vector3(1, 0.45f, 0.02f), new Vector3(1, 0.9f, 0.2f), new Vector3(0.04f, 0.035f, 0.03f)),
            new(Translator.Translate(Strings.ee()), new Vector3(0.75f, 0.9f, 1), new Vector3(0.2f, 0.5f, 1), new Vector3(0.012f, 0.012f, 0.016f)),
            new(Translator.Translate(Strings.eG()), new Vector3(0.4f, 1, 0.1f), new Vector3(0.65f, 0.15f, 1), new Vector3(0.025f, 0.03f, 0.025f)),
        }),
        new(Strings.abU(), Translator.Translate(Strings.EU()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.eh()), new Vector3(1, 0.78f, 0.4f), new Vector3(1, 0.9f, 0.7f), new Vector3(0.85f, 0.82f, 0.78f)),
            new(Translator.Translate(Strings.eJ()), new Vector3(1, 0.74f, 0.3f), new Vector3(0.6f, 0.5f, 1), new Vector3(0.06f, 0.06f, 0.07f)),
            new(Translator.Translate(Strings.ek()), new Vector3(0.9f, 0.92f, 1), new Vector3(0.7f, 0.6f, 1), new Vector3(0.7f, 0.68f, 0.85f)),
            new(Translator.Translate(Strings.eM()), new Vector3(1, 0.6f, 0.5f), new Vector3(1, 0.5f, 0.7f), new Vector3(0.85f, 0.7f, 0.72f)),
        }),
        new(Strings.abu(), Translator.Translate(Strings.Ev()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.en()), new Vector3(0.3f, 0.9f, 1), new Vector3(0.9f, 0.95f, 1), new Vector3(0.02f, 0.025f, 0.04f)),
            new(Translator.Translate(Strings.eP()), new Vector3(0.6f, 0.1f, 1), new Vector3(1, 0.5f, 0.1f), new Vector3(0.015f, 0.01f, 0.025f)),
            new(Translator.Translate(Strings.eq()), new Vector3(0.1f, 1, 0.6f), new Vector3(0.2f, 0.5f, 1), new Vector3(0.01f, 0.025f, 0.025f)),
            new(Translator.Translate(Strings.eS()), new Vector3(1, 0.15f, 0.1f), new Vector3(1, 0.8f, 0.3f), new Vector3(0.03f, 0.012f, 0.012f)),
        }),
        new(Strings.abV(), Translator.Translate(Strings.EX()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.et()), new Vector3(1, 0.72f, 0.28f), new Vector3(1, 0.4f, 0.1f), new Vector3(0.012f, 0.012f, 0.014f)),
            new(Translator.Translate(Strings.eV()), new Vector3(0.85f, 0.9f, 1), new Vector3(0.4f, 0.7f, 1), new Vector3(0.015f, 0.015f, 0.02f)),
            new(Translator.Translate(Strings.ew()), new Vector3(1, 0.12f, 0.15f), new Vector3(1, 0.6f, 0.2f), new Vector3(0.02f, 0.008f, 0.01f)),
            new(Translator.Translate(Strings.eY()), new Vector3(0.15f, 0.45f, 1), new Vector3(0.5f, 0.9f, 1), new Vector3(0.008f, 0.012f, 0.025f)),
        }),
        new(Strings.abv(), Translator.Translate(Strings.Ey()), 2, new ThemePalette[]
        {
            new(Translator.Translate(Strings.ez()), new Vector3(0, 1, 0.9f), new Vector3(1, 0.1f, 0.4f), new Vector3(0.04f, 0.04f, 0.05f)),
            new(Translator.Translate(Strings.FB()), new Vector3(1, 0.1f, 0.1f), new Vector3(1, 1, 1), new Vector3(0.02f, 0.02f, 0.02f)),
            new(Translator.Translate(Strings.Fc()), new Vector3(1, 0.3f, 0.85f), new Vector3(0.2f, 0.9f, 1), new Vector3(0.08f, 0.05f, 0.12f)),
            new(Translator.Translate(Strings.FE()), new Vector3(0.2f, 1, 0.3f), new Vector3(0.7f, 1, 0.6f), new Vector3(0.01f, 0.02f, 0.012f)),
        }),
        new(Strings.abW(), Translator.Translate(Strings.eA()), 3, new ThemePalette[]
        {
            new(Translator.Translate(Strings.Ff()), new Vector3(0.35f, 0.65f, 1), new Vector3(0.9f, 0.95f, 1), new Vector3(0.03f, 0.035f, 0.045f)),
            new(Translator.Translate(Strings.FH()), new Vector3(1, 0.4f, 0.05f), new Vector3(1, 0.85f, 0.4f), new Vector3(0.04f, 0.03f, 0.025f)),
            new(Translator.Translate(Strings.Fi()), new Vector3(0.7f, 0.2f, 1), new Vector3(1, 0.6f, 1), new Vector3(0.03f, 0.02f, 0.04f)),
            new(Translator.Translate(Strings.FK()), new Vector3(0.05f, 1, 0.8f), new Vector3(0.6f, 1, 0.95f), new Vector3(0.02f, 0.035f, 0.035f)),
        }),
    };
}
