/*
 * The pending key rebind of the settings window: while it is set, Main hands the next key or
 * mouse-button code to it instead of to the game (-1 for Escape, 1000 + button for the mouse).
 */
using System;

namespace Engine;

/// <summary>Holds the one rebind waiting for a key.</summary>
public static class ActionBindings
{
    /// <summary>The callback that receives the next input code; null when no rebind is waiting.</summary>
    public static Action<int>? OnKey;
}
