/*
 * Shared materials for weapon viewmodels. Slots builds six vertex-coloured textured materials on
 * first access and caches the array. Red, White, Steel and Poly each create one material when
 * first read and keep it in a static field. Glove and Sleeve pass through the avatar appearance
 * materials. WithClearcoat and UseVertexColor change the material they are given and return that
 * same instance, so calls can be chained.
 */
using Godot;
using App.Avatars;

namespace Engine;

public static class WeaponMaterials
{
    static Material[] slots;
    public static Material[] Slots
    {
        get
        {
            // After the first build the same array and material instances are returned, so a
            // change to a slot material affects every mesh that uses it.
            if (slots is not null)
            {
                return slots;
            }

            MaterialTextures textures = MaterialTextures.Instance;
            StandardMaterial3D soot = MaterialFactory.CreateTexturedMaterial(textures.Soot, null, 0.5f, 0.6f, 3f, 1f, true);
            // The albedo texture is dropped right after creation, which leaves a flat grey albedo
            // while the other factory settings stay; the obsidian slot below does the same.
            soot.AlbedoTexture = null;
            soot.AlbedoColor = MaterialFactory.CreateRgbColor(0.36f, 0.36f, 0.37f, 1f);
            WithClearcoat(soot, 0.2f, 0.35f);
            StandardMaterial3D ice = MaterialFactory.CreateTexturedMaterial(textures.Ice, null, 0.8f, 0f, 2f, 1f, true);
            StandardMaterial3D obsidian = MaterialFactory.CreateTexturedMaterial(textures.Obsidian, null, 0.8f, 0.92f, 3f, 1f, true);
            obsidian.AlbedoTexture = null;
            obsidian.AlbedoColor = MaterialFactory.CreateRgbColor(0.34f, 0.35f, 0.37f, 1f);
            WithClearcoat(obsidian, 0.25f, 0.25f);
            StandardMaterial3D rust = WithClearcoat(MaterialFactory.CreateTexturedMaterial(textures.Rust, null, 0.8f, 0f, 1f, 1f, true), 0.6f, 0.2f);
            StandardMaterial3D copper = MaterialFactory.CreateTexturedMaterial(textures.Copper, null, 0.8f, 0f, 1f, 1f, true);
            StandardMaterial3D meadow = MaterialFactory.CreateTexturedMaterial(textures.Meadow, null, 0.8f, 0f, 1f, 1f, true);
            // The array order fixes the slot index, from 0 for soot to 5 for meadow.
            slots = new Material[]
            {
                UseVertexColor(soot),
                UseVertexColor(ice),
                UseVertexColor(obsidian),
                UseVertexColor(rust),
                UseVertexColor(copper),
                UseVertexColor(meadow),
            };
            return slots;
        }
    }
    /// <summary>
    /// Not cached here; each read returns whatever AvatarAppearance currently exposes.
    /// </summary>
    public static StandardMaterial3D Glove => AvatarAppearance.GlovesMaterial;
    public static StandardMaterial3D Sleeve => AvatarAppearance.OutfitMaterial;
    public static StandardMaterial3D Red => red ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = MaterialFactory.CreateRgbColor(1.0f, 0.1f, 0.05f, 1f),
    };
    public static StandardMaterial3D White => white ??= MaterialFactory.CreateColorMaterial(MaterialFactory.CreateGrayColor(0.95f), 0.4f, 0f, MaterialFactory.CreateGrayColor(0.25f));
    /// <summary>
    /// Built from the same texture and factory arguments as the obsidian slot, but as its own
    /// instance that keeps its albedo texture and has no vertex colour.
    /// </summary>
    public static StandardMaterial3D Steel => steel ??= WithClearcoat(MaterialFactory.CreateTexturedMaterial(MaterialTextures.Instance.Obsidian, null, 0.8f, 0.92f, 3f, 1f, true), 0.3f, 0.25f);
    public static StandardMaterial3D Poly => poly ??= MaterialFactory.CreateTexturedMaterial(MaterialTextures.Instance.Ice, null, 0.8f, 0f, 2f, 1f, true);
    /// <summary>
    /// Changes m in place and returns it, so it can wrap a factory call inline.
    /// </summary>
    public static StandardMaterial3D WithClearcoat(StandardMaterial3D m, float amount, float rough)
    {
        m.ClearcoatEnabled = true;
        m.Clearcoat = amount;
        m.ClearcoatRoughness = rough;
        return m;
    }
    static StandardMaterial3D UseVertexColor(StandardMaterial3D m)
    {
        // Vertex colours then drive the albedo of the slot materials.
        m.VertexColorUseAsAlbedo = true;
        return m;
    }
    static StandardMaterial3D red, white, steel, poly;
}
