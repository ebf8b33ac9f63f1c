/*
 * Gives weapon models themed shader materials and rebuilds their cosmetic attachment. Shaders are
 * built from a theme's code body and cached per theme, and each theme-and-palette pair gets three
 * cached materials that share that shader, one per slot. RebuildWeaponAttachments removes the
 * previous attachment and swaps every surface whose stock material maps to a slot for the matching
 * themed material. It then asks WeaponModelBuilder for a new attachment built from the same
 * materials. SetWeaponFloatParameter later changes one parameter on materials that are already
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShootAndDestroy;

namespace Engine;

public static class WeaponVisuals
{
    /// <summary>
    /// Keyed by the theme index as passed in, before any clamping.
    /// </summary>
    private static readonly Dictionary<int, Godot.Shader> shaderCache = new Dictionary<int, Godot.Shader>();
    /// <summary>
    /// Keyed by themeIndex * 100 + paletteIndex; each value holds three materials indexed by slot.
    /// </summary>
    private static readonly Dictionary<int, Godot.ShaderMaterial[]> materialCache = new Dictionary<int, Godot.ShaderMaterial[]>();
    /// <summary>
    /// Built on the first GetMaterialSlot call and reused afterwards.
    /// </summary>
    private static Dictionary<Godot.Material, int> materialSlots;

    public static string BuildShaderCode(int themeIndex)
    {
        // Out-of-range indexes are clamped to the first or last theme rather than throwing.
        ThemeDefinition theme = CreatureCatalog.Species[Math.Clamp(themeIndex, 0, CreatureCatalog.Species.Length - 1)];
        // The source is a shared prefix, the theme's body looked up by its Key, and a shared
        // suffix.
        return AppHost.StringTable.aDE() + ShaderSnippets.Bodies[theme.Key] + AppHost.StringTable.aDe();
    }

    public static Godot.Shader GetShader(int themeIndex)
    {
        if (shaderCache.TryGetValue(themeIndex, out Godot.Shader shader))
        {
            return shader;
        }
        shader = new Godot.Shader { Code = BuildShaderCode(themeIndex) };
        shaderCache[themeIndex] = shader;
        return shader;
    }

    public static Godot.ShaderMaterial[] GetWeaponMaterials(int themeIndex, int paletteIndex)
    {
        // Theme 3 with palette 2 gives key 302; SetWeaponFloatParameter rebuilds the same key from
        // an item's ThemeIndex and Rarity.
        int key = themeIndex * 100 + paletteIndex;
        if (materialCache.TryGetValue(key, out var materials))
        {
            return materials;
        }
        ThemeDefinition theme = CreatureCatalog.Species[Math.Clamp(themeIndex, 0, CreatureCatalog.Species.Length - 1)];
        ThemePalette palette = theme.Palettes[Math.Clamp(paletteIndex, 0, theme.Palettes.Length - 1)];
        materials = new Godot.ShaderMaterial[3];
        // The three materials differ only in the slot number set as the first parameter; the
        // second starts at 0 and the colours come from the palette.
        for (int slot = 0; slot < 3; slot++)
        {
            Godot.ShaderMaterial material = new Godot.ShaderMaterial
            {
                Shader = GetShader(themeIndex)
            };
            material.SetShaderParameter(AppHost.StringTable.aDF(), (float)slot);
            material.SetShaderParameter(AppHost.StringTable.aDf(), 0f);
            material.SetShaderParameter(AppHost.StringTable.aDG(), palette.Glow);
            material.SetShaderParameter(AppHost.StringTable.aDg(), palette.Second);
            material.SetShaderParameter(AppHost.StringTable.aDH(), palette.Base);
            materials[slot] = material;
        }
        materialCache[key] = materials;
        return materials;
    }

    /// <summary>
    /// Invalid item indexes are ignored, and only cached materials are touched: if
    /// GetWeaponMaterials has not yet run for this theme and rarity, nothing changes.
    /// </summary>
    public static void SetWeaponFloatParameter(int itemIndex, float value)
    {
        if (!CreatureCatalog.IsValidIndex(itemIndex))
        {
            return;
        }
        ShopItem2 item = CreatureCatalog.All[itemIndex];
        if (materialCache.TryGetValue(item.ThemeIndex * 100 + item.Rarity, out var materials))
        {
            Godot.ShaderMaterial[] array = materials;
            foreach (Godot.ShaderMaterial material in array)
            {
                material.SetShaderParameter(AppHost.StringTable.aDf(), value);
            }
        }
    }

    /// <summary>
    /// Maps a stock material to slot 0, 1 or 2, the primary, metal and polymer order that
    /// BuildWeaponModel reads; null or unlisted materials return -1 and are left unchanged.
    /// </summary>
    private static int GetMaterialSlot(Godot.Material material)
    {
        if (material == null)
        {
            return -1;
        }
        if (materialSlots == null)
        {
            Godot.Material[] slots = WeaponMaterials.Slots;
            // Indexer initialisation means that a material listed twice takes the later slot
            // instead of throwing.
            materialSlots = new Dictionary<Godot.Material, int>
            {
                [slots[0]] = 0,
                [slots[2]] = 1,
                [WeaponMaterials.Steel] = 1,
                [slots[1]] = 2,
                [slots[3]] = 2,
                [slots[4]] = 2,
                [slots[5]] = 2,
                [WeaponMaterials.Poly] = 2
            };
        }
        if (!materialSlots.TryGetValue(material, out var slot))
        {
            return -1;
        }
        return slot;
    }

    /// <summary>
    /// Depth-first walk that skips any subtree whose root has the attachment name, so a generated
    /// attachment is never re-skinned with the weapon body.
    /// </summary>
    private static void ForEachMeshInstance(Godot.Node node, Action<Godot.MeshInstance3D> action)
    {
        if (node.Name == AppHost.StringTable.Xk())
        {
            return;
        }
        if (node is Godot.MeshInstance3D meshInstance)
        {
            action(meshInstance);
        }
        Godot.Collections.Array<Godot.Node> children = node.GetChildren();
        for (int i = 0; i < children.Count; i++)
        {
            Godot.Node child = children[i];
            ForEachMeshInstance(child, action);
        }
    }

    public static void RebuildWeaponAttachments(ShopItem2 item, Weapon weapon)
    {
        // ToList copies the matches first, so the child list is not changed while it is being
        // enumerated.
        var attachments = weapon.ModelRoot.GetChildren().Where<Godot.Node>(m => m.Name == AppHost.StringTable.Xk()).ToList();

        foreach (var attachment in attachments)
        {
            // Detaching first takes the old attachment out of the tree at once; QueueFree alone
            // would leave it there until the end of the frame.
            attachment.GetParent().RemoveChild(attachment);
            attachment.QueueFree();
        }

        // A null item leaves materials null, so each override below becomes null and the surface
        // falls back to its mesh material.
        Godot.ShaderMaterial[] materials = (item == null) ? null : GetWeaponMaterials(item.ThemeIndex, item.Rarity);
        ForEachMeshInstance(weapon.ModelRoot, meshInstance =>
        {
            if (meshInstance.Mesh == null)
            {
                return;
            }
            for (int surface = 0; surface < meshInstance.Mesh.GetSurfaceCount(); surface++)
            {
                int slot = GetMaterialSlot(meshInstance.Mesh.SurfaceGetMaterial(surface));
                if (slot >= 0)
                {
                    meshInstance.SetSurfaceOverrideMaterial(surface, materials?[slot]);
                }
            }
        });

        weapon.SelectedIndex = item?.Level ?? (-1);
        // Zero or negative Stock means no attachment style, so the weapon keeps only its
        // re-skinned meshes.
        if (item == null || item.Stock <= 0)
        {
            return;
        }
        Godot.Node3D model = WeaponModelBuilder.BuildWeaponModel(item.Stock, weapon.Data.WeaponId, materials);
        // The next rebuild finds and removes this model by this name, and ForEachMeshInstance
        // skips it.
        model.Name = AppHost.StringTable.Xk();
        weapon.ModelRoot.AddChild(model);
        weapon.ApplyLayers(model);
    }
}
