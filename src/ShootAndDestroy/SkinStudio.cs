/*
 * A small photo studio for one weapon: a SubViewport with its own world holding a lit, empty
 * backdrop, a Pivot node that carries the weapon model and a Camera that frames it. Show builds
 * the world model of a weapon from WeaponStats.Presets, skins it through WeaponVisuals the same way
 * a held weapon is skinned, and centres it on the Pivot. SkinsView turns the Pivot and moves the
 * Camera every frame; SkinPreview renders one still frame per skin from it.
 */
using Engine;
using Godot;

namespace ShootAndDestroy;

public partial class SkinStudio : SubViewport
{
    /// <summary>
    /// Camera distance per weapon index (M4, AK, Glock, M24) at the default zoom; Show places the
    /// camera at that distance times 1.08.
    /// </summary>
    static readonly float[] Distances = { 0.95f, 0.95f, 0.36f, 1.2f };

    /// <summary>
    /// Carries the weapon model; turning it turns the weapon about its centre.
    /// </summary>
    public readonly Node3D Pivot = new();
    /// <summary>
    /// Looks at the Pivot's origin from +Z.
    /// </summary>
    public readonly Camera3D Camera = new() { Fov = 40f, Current = true };

    /// <summary>
    /// With alpha, the background stays transparent so a backdrop below the viewport shows through.
    /// </summary>
    public SkinStudio(Vector2I size, bool alpha)
    {
        Size = size;
        TransparentBg = alpha;
        OwnWorld3D = true;
        Msaa3D = Msaa.Msaa4X;
        AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.ClearColor,
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = Colors.White,
                AmbientLightEnergy = 0.45f,
                TonemapMode = Godot.Environment.ToneMapper.Filmic,
            },
        });
        // A warm key light from the upper right and a cool fill from the left.
        AddChild(new DirectionalLight3D { LightEnergy = 1.6f, Rotation = new Vector3(-0.7f, 0.6f, 0f) });
        AddChild(new DirectionalLight3D { LightEnergy = 0.5f, LightColor = new Color(0.7f, 0.8f, 1f), Rotation = new Vector3(-0.3f, -1.9f, 0f) });
        AddChild(Pivot);
        AddChild(Camera);
    }

    /// <summary>
    /// Replaces the model on the Pivot with the given weapon (0 to 3) wearing the skin, or the
    /// default look for null, and puts the Camera at that weapon's default distance.
    /// </summary>
    public void Show(int weapon, ShopItem2? skin)
    {
        foreach (Node child in Pivot.GetChildren())
        {
            Pivot.RemoveChild(child);
            child.QueueFree();
        }
        var model = new Weapon(WeaponStats.Presets[weapon], false);
        WeaponVisuals.RebuildWeaponAttachments(skin, model);
        // The builders place the receiver near the origin with the muzzle toward -Z; shifting by
        // the midpoint of muzzle and stock centres the gun on the Pivot.
        var layout = WeaponModelBuilder.GetWeaponLayout(model.Data.WeaponId);
        model.Position = new Vector3(0f, -layout.Receiver.Y, -(layout.Muzzle.Z + layout.Stock.Z) / 2f);
        Pivot.AddChild(model);
        Camera.Transform = new Transform3D(Basis.Identity, new Vector3(0f, 0.06f, Distances[weapon] * 1.08f)).LookingAt(Vector3.Zero, Vector3.Up);
    }
}
