/*
 * Records key codes as they are pressed and released, and answers action queries through each
 * GameAction's bound key. PressedThisFrame keeps new presses until ResetFrame clears it, so
 * calling that once per frame stops presses carrying over.
 */
namespace App.Avatars;

using Engine;
using ShootAndDestroy;

using System.Collections.Generic;


public sealed class InputState
{
    public readonly HashSet<int>
        HeldKeys = [],
        PressedThisFrame = [];
    public float AxisX,
                 AxisY,
                 Trigger;


    public void Press(int aa)
    {
        // Only a key not already held counts as a new press, so repeated Press calls while held
        // add nothing.
        if (!this.HeldKeys.Contains(aa))
            this.PressedThisFrame.Add(aa);

        this.HeldKeys.Add(aa);
    }
    /// <summary>
    /// A release leaves PressedThisFrame untouched.
    /// </summary>
    public void Release(int aa)
        => this.HeldKeys.Remove(aa);
    public bool IsHeld(GameAction aa)
        => this.HeldKeys.Contains(GameSettings.Instance.GetKeyBinding(aa));
    public bool WasPressedThisFrame(GameAction aa)
        => this.PressedThisFrame.Contains(GameSettings.Instance.GetKeyBinding(aa));
    /// <summary>
    /// Clears just newly pressed keys and saved leftover movement direction. EXCLUDES actively pressed keys
    /// </summary>
    public void ResetFrame()
    {
        this.PressedThisFrame.Clear();
        this.AxisX = 0.0F;
        this.AxisY = 0.0F;
        this.Trigger = 0.0F;
    }
    /// <summary>
    /// Resets the entire input state. INCLUDES actively pressed keys
    /// </summary>
    public void ClearAll()
    {
        this.HeldKeys.Clear();
        this.ResetFrame();
    }
}
