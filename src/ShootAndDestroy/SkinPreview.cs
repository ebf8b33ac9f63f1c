/*
 * Renders still pictures of weapon skins for the store cards and the case reel. Requests queue up
 * in order and are rendered one at a time in a SkinStudio added under the host node that Main
 * registers at start: the studio draws once, its image is copied into a texture, cached by skin id
 * and handed to the request's callback, and the studio is freed. Squircle makes the rounded,
 * rarity-tinted backdrop that sits behind a picture.
 */
using System;
using System.Collections.Generic;
using Engine;
using Godot;

namespace ShootAndDestroy;

public static class SkinPreview
{
    static Node? host;
    static readonly Dictionary<int, Texture2D> pictures = new();
    static readonly Dictionary<Color, Texture2D> backdrops = new();
    static readonly Queue<(ShopItem2 Skin, Action<Texture2D> Done)> queue = new();
    static SkinStudio? studio;
    static (ShopItem2 Skin, Action<Texture2D> Done) current;
    static int framesLeft;

    /// <summary>
    /// Requests not yet delivered, the one being rendered included.
    /// </summary>
    public static int Pending => queue.Count + (studio != null ? 1 : 0);

    /// <summary>
    /// Registers the node the render studios are added under and starts serving the queue once per
    /// frame; called once, at start.
    /// </summary>
    public static void A(Node node)
    {
        node.GetTree().ProcessFrame += Pump;
        host = node;
    }

    /// <summary>
    /// Drops every request still waiting, e.g. when the cards that asked for them are gone.
    /// </summary>
    public static void A() => queue.Clear();

    /// <summary>
    /// A control of the given size with the skin's rarity backdrop and, once rendered, its picture;
    /// rect is the picture's TextureRect.
    /// </summary>
    public static Control Load(ShopItem2 skin, Vector2 size, out TextureRect rect)
    {
        var frame = new TextureRect
        {
            Texture = Squircle(CreatureCatalog.RarityColors[skin.PriceIndex]),
            CustomMinimumSize = size,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var picture = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        picture.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        frame.AddChild(picture);
        rect = picture;
        // The control may be freed before its picture is ready.
        Load(skin, texture => { if (GodotObject.IsInstanceValid(picture)) picture.Texture = texture; });
        return frame;
    }

    /// <summary>
    /// Calls done with the skin's picture: at once when it was rendered before, otherwise once its
    /// turn in the queue comes.
    /// </summary>
    public static void Load(ShopItem2 skin, Action<Texture2D> done)
    {
        if (pictures.TryGetValue(skin.Level, out Texture2D? picture))
        {
            done(picture);
            return;
        }
        queue.Enqueue((skin, done));
    }

    /// <summary>
    /// A rounded-square backdrop, brightest in the middle, in the given colour or a neutral grey
    /// for null. One texture is kept per colour.
    /// </summary>
    public static Texture2D Squircle(Color? tint)
    {
        Color color = tint ?? new Color(0.5f, 0.52f, 0.55f);
        if (backdrops.TryGetValue(color, out Texture2D? texture)) return texture;
        texture = UiFactory.CreateTextureFromPixels(64, (u, v) =>
        {
            float x = MathF.Abs(u * 2f - 1f), y = MathF.Abs(v * 2f - 1f);
            float shape = x * x * x * x + y * y * y * y;
            if (shape > 1f) return new Color(0f, 0f, 0f, 0f);
            return color.Lerp(Colors.Black, 0.55f + 0.35f * shape) with { A = 0.9f };
        });
        backdrops[color] = texture;
        return texture;
    }

    /// <summary>
    /// Runs once per frame: collects a finished render, or starts the next request. A studio is
    /// drawn once and read two frames later, when its image is ready.
    /// </summary>
    static void Pump()
    {
        if (host == null || !GodotObject.IsInstanceValid(host)) return;
        if (studio != null)
        {
            if (--framesLeft > 0) return;
            Texture2D picture = ImageTexture.CreateFromImage(studio.GetTexture().GetImage());
            pictures[current.Skin.Level] = picture;
            studio.QueueFree();
            studio = null;
            current.Done(picture);
            return;
        }
        while (queue.Count > 0)
        {
            current = queue.Dequeue();
            // An earlier request for the same skin may have filled the cache meanwhile.
            if (pictures.TryGetValue(current.Skin.Level, out Texture2D? cached))
            {
                current.Done(cached);
                continue;
            }
            studio = new SkinStudio(new Vector2I(480, 270), true) { RenderTargetUpdateMode = SubViewport.UpdateMode.Once };
            studio.Show(current.Skin.WeaponIndex, current.Skin);
            // The same resting angle the armory starts from.
            studio.Pivot.Quaternion = new Quaternion(Vector3.Up, 1.8907964f) * new Quaternion(Vector3.Right, -0.06f);
            host.AddChild(studio);
            framesLeft = 2;
            return;
        }
    }
}
