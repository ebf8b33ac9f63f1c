/*
 * A mutable rectangle stored as a position (X, Y) plus Width and Height, with no checks.
 */
namespace App.Avatars;

public struct BoundsRect
{
    public float X;

    public float Y;

    public float Width;

    public float Height;

    public BoundsRect(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }
}
