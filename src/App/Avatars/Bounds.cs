/*
 * Holds integer edges, padding and a scale; all start at zero, Scale at one.
 */
namespace App.Avatars;


public sealed class Bounds
{
    public int Left = 0,
               Right = 0,
               Top = 0,
               Bottom = 0,
               PaddingX = 0,
               PaddingY = 0,
               Scale = 1;
}
