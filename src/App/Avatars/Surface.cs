/*
 * The material a ray or a step lands on; it picks impact effects, decals and sounds.
 */
namespace App.Avatars;

/// <summary>A surface's material; Default is what an untagged collider gives.</summary>
public enum Surface { Default, Concrete, Metal, Wood, Dirt, Sandbag, Glass, Rubber }
