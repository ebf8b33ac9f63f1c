/*
 * Holds a player's match statistics: shots fired, hits, headshot kills, kills, deaths, score and
 * the current sector; all start at zero, Sector at one.
 */
namespace App.Avatars;


public sealed class Bounds
{
    public int Shots = 0,
               Hits = 0,
               Headshots = 0,
               Kills = 0,
               Deaths = 0,
               Score = 0,
               Sector = 1;
}
