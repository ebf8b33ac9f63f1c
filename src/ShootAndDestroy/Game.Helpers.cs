/*
 * Weapon-slot hotkeys, a fixed hand offset, timing and spawn-distance checks, capsule mesh nodes,
 * and HUD messages for the game controller.
 */
using App.Avatars;
using System;
using Godot;
using System.Linq;

namespace ShootAndDestroy
{
    public sealed partial class Game : Node3D
    {
        private static readonly Vector3 HandOffset = new(0f, 0f, 0.052f);

        /// <summary>
        /// Row index is the slot index; each row pairs the top-row and keypad key.
        /// </summary>
        private static readonly Key[][] FireKeys = new[]
        {
            new[] { Key.Key1, Key.Kp1 },
            new[] { Key.Key2, Key.Kp2 },
            new[] { Key.Key3, Key.Kp3 },
        };

        /// <summary>
        /// An entry is due once its time is at or before ElapsedTime.
        /// </summary>
        private bool IsActionDue((float, Action) e) => e.Item1 <= ElapsedTime;
        private bool IsTimerElapsed((float, Action) e) => e.Item1 <= ElapsedTime;
        private bool IsFarFromTargets(Vector3 p)
        {
            var filter = new CloseRangeFilter { Center = p };
            // Distance ignores height; an offset of (3, 3) on X and Z gives about 4.24, which
            // passes.
            return Vec3(p.X - PlayerPosition.X, 0f, p.Z - PlayerPosition.Z).Length() > 4f
                && !Enemies.Any(filter.IsCloseRange);
        }

        /// <summary>
        /// For hL 2 and r 0.5, the capsule gets 2.5 and is shifted down by 1.
        /// </summary>
        internal static Node3D CreateMeshNode(float hL, float r, Material m) =>
            CreateMeshInstance(CreateCapsule(r, hL + r, m), Vec3(0f, -hL / 2f, 0f));

        /// <summary>
        /// Messages are dropped when there is no Hud.
        /// </summary>
        private void ShowHudMessage(string s) { if (Hud != null) Hud.ShowNotice(s); }

        /// <summary>Tests enemies against a candidate point.</summary>
        private sealed class CloseRangeFilter
        {
            public Vector3 Center;

            /// <summary>True when the enemy stands within 4 m of Center, height ignored.</summary>
            public bool IsCloseRange(Humanoid enemy) => Vec3(enemy.GroundPosition.X - Center.X, 0f, enemy.GroundPosition.Z - Center.Z).Length() < 4f;
        }
    }
}
