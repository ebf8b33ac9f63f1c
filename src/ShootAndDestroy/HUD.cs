/*
 * Draws the heads-up overlay each frame from the state of `GameSession` and `GameSettings`.
 * `SetHitMarker`, `ShowPopup`, `ShowBanner` and `ShowNotice` only store text and start countdown
 * timers. `_Process` counts those timers down, averages the frame rate and calls `QueueRedraw`, so
 * `_Draw` runs every frame and reads the timers both to decide what is shown and to fade it.
 * `_Draw` paints in layers, and later calls land on top: difficulty tint and sighting arrows, the
 * sector line and FPS text, then (only with a session and `hudVisible`) bodycam text, scope,
 * crosshair, hit marker, weapon and status panels, popups, scoreboard or hint, the controls hint,
 * and finally `DrawTraining` for managed matches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

public sealed partial class HUD : Control
{
    /// <summary>
    /// Most of the overlay depends on this; while it is null, `_Draw` stops right after the FPS
    /// counter.
    /// </summary>
    public Game GameSession;
    
    /// <summary>
    /// Seconds left on the hit marker; the draw keeps full opacity until the last 0.12 s.
    /// </summary>
    private float hitMarkerTime;
    private bool hitMarkerKill;
    private bool hitMarkerCritical;
    private float announceTime;
    private string announceMain = ""; private string announceSub = ""; private bool announceKill;
    private float centerMsgTime;
    private string centerMain = ""; private string centerSub = "";
    private float infoTime; private string infoMessage = "";
    /// <summary>
    /// The controls hint counts down only while `hudVisible` is true, and it is drawn only then, so
    /// its 10 seconds are spent only while it can be seen.
    /// </summary>
    public float controlsHintTimer = 10f; public bool hudVisible;
    private float fpsTimer; private int fpsFrames; private string fpsText = "";
    /// <summary>
    /// Cached scope vignette and the control size it was built for; it is rebuilt only when `Size`
    /// changes.
    /// </summary>
    private ImageTexture _vignette; private Vector2 _vignetteSize;

    public HUD()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Ignore lets mouse input pass through the full-screen overlay to whatever lies beneath
        // it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetHitMarker(bool kill, bool critical)
    {
        // With the setting off, nothing changes, so a marker that is already running still plays
        // out.
        if (!GameSettings.Instance.HitMarker) return;
        // Kill markers stay up nearly twice as long (0.35 s against 0.18 s).
        hitMarkerTime = kill ? 0.35f : 0.18f;
        hitMarkerKill = kill;
        hitMarkerCritical = critical;
    }

    public void ShowPopup(bool kill, float money, int coins)
    {
        // This passes true as the kill flag and the popup's own kill value as the critical flag,
        // so every popup shows the longer, red kill-style marker.
        SetHitMarker(true, kill);
        announceMain = Translator.Translate(kill ? "Announcement_Kill" : "Announcement_Coins");
        announceKill = kill;
        // The "0" format rounds the money to whole units, so 3 coins and 149.6 give "+3 · 150$".
        announceSub = $"+{coins} · {money:0}$";
        announceTime = 1.6f;
    }

    public void ShowBanner(string main, string sub)
    {
        centerMain = Translator.Translate(main); centerSub = Translator.Translate(sub);
        // 3.2 must match the constant in the fade formula in `_Draw`, or the fade-in would be cut
        // short.
        centerMsgTime = 3.2f;
    }

    public void ShowNotice(string message)
    {
        infoMessage = Translator.Translate(message);
        infoTime = 2.5f;
    }

    public override void _Process(double delta)
    {
        float d = (float)delta;
        // Timers may go slightly below zero and then stop; every reader tests for > 0.
        if (hitMarkerTime > 0) hitMarkerTime -= d;
        if (announceTime > 0) announceTime -= d;
        if (centerMsgTime > 0) centerMsgTime -= d;
        if (infoTime > 0) infoTime -= d;
        if (controlsHintTimer > 0 && hudVisible) controlsHintTimer -= d;
        fpsTimer += d; fpsFrames++;
        // This averages over about half a second. For example, 31 frames in 0.516 s gives "60
        // FPS", and then both counters restart.
        if (fpsTimer > 0.5f) { fpsText = $"{fpsFrames / fpsTimer:0} FPS"; fpsTimer = 0; fpsFrames = 0; }
        // Redrawing every frame keeps the timers, blinking text and clock animated even when
        // nothing else changes.
        QueueRedraw();
    }

    void Txt(Font f, float x, float y, string text, int size, Color col, HorizontalAlignment align = HorizontalAlignment.Left, bool shadow = true)
    {
        // The width is measured by hand because `DrawString` is called left-aligned with no width
        // limit, so alignment is done by shifting x.
        float w = f.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        // Center puts the midpoint of the text at x, and Right puts its end at x.
        float px = align == HorizontalAlignment.Center ? x - w / 2f : align == HorizontalAlignment.Right ? x - w : x;
        // The shadow sits 1 px down and to the right, and its alpha follows the text alpha (55%),
        // so the two fade together.
        if (shadow) DrawString(f, new Vector2(px + 1, y + 1f), text, HorizontalAlignment.Left, -1, size, new Color(0, 0, 0, col.A * 0.55f));
        DrawString(f, new Vector2(px, y), text, HorizontalAlignment.Left, -1, size, col);
    }

    /// <summary>
    /// Builds a black RGBA texture where only alpha is written: fully opaque outside a circle of
    /// radius r, and shaped by `SmoothStep` on dist / r inside it.
    /// </summary>
    void CacheVignette(Vector2 size)
    {
        // Each side is at least 16 px, so a zero or tiny control size still gives a valid image.
        int w = Math.Max(16, (int)size.X), h = Math.Max(16, (int)size.Y);
        // 0.47 of the shorter side is the same radius `_Draw` uses for the reticle, so the scope
        // lines end at the vignette's edge.
        float r = Math.Min(w, h) * 0.47f;
        // The new array is zero-filled, so the RGB channels stay black.
        var data = new byte[w * h * 4];
        float cx = w / 2f, cy = h / 2f;
        // Each row writes only its own slice of the buffer, so the rows can run in parallel
        // without locking.
        Parallel.For(0, h, y => {
            for (int x = 0; x < w; x++)
            {
                // Distance is measured from the pixel center (+0.5), which keeps the circle
                // symmetric.
                float dist = MathF.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                float a = dist > r ? 1f : MathHelper.SmoothStep(0.82f, 1f, dist / r) * 0.85f;
                // For example, dist = r - 0.5 gives an alpha of 0.925.
                if (dist > r - 1f && dist <= r) a = MathHelper.Lerp(0.85f, 1f, dist - (r - 1f)); // 1px outer AA ring
                int i = (y * w + x) * 4;
                // Clamping before scaling keeps the byte cast inside 0–255.
                data[i + 3] = (byte)(MathHelper.Clamp(a, 0, 1) * 255);
            }
        });
        _vignette = ImageTexture.CreateFromImage(Image.CreateFromData(w, h, false, Image.Format.Rgba8, data));
        // The stored size is the unclamped `Size`, so the comparison in `_Draw` matches on later
        // frames.
        _vignetteSize = size;
    }

    public override void _Draw()
    {
        GameSettings cfg = GameSettings.Instance;
        string Key(GameAction action) => KeyLabels.KeyName(cfg.GetKeyBinding(action));
        Vector2 sz = Size;
        float w = sz.X, h = sz.Y;
        Font bold = UiFonts.Bold, reg = UiFonts.Regular;
        Color white = Colors.White;

        if (GameSession != null && GameSession.DamageFlash > 0.01f)
        {
            float rage = MathHelper.Clamp(GameSession.DamageFlash, 0f, 1f);
            // Six nested edge bands share one tint, so layers pile up and the color darkens toward
            // the border. With a 1080 px short side, the widest band is 5/6·1080·0.18 + 4 = 166
            // px.
            for (int i = 0; i < 6; i++)
            {
                float band = i / 6f * MathF.Min(w, h) * 0.18f;
                var tint = new Color(0.55f, 0, 0, rage * 0.09f);
                DrawRect(new Rect2(0f, 0, w, band + 4), tint);
                DrawRect(new Rect2(0f, h - band - 4, w, band + 4), tint);
                DrawRect(new Rect2(0f, 0, band + 4, h), tint);
                DrawRect(new Rect2(w - band - 4, 0, band + 4, h), tint);
            }
            // Each sighting becomes a red triangle 140 px from the center. A relative angle of 0
            // gives direction (0, -1), straight up the screen. Alpha grows with age: at age 0.7 it
            // is 0.5·0.85 = 0.425.
            foreach (var (ang, age) in GameSession.BotSightings)
            {
                float rel = ang - GameSession.Yaw;
                var d = new Vector2(-MathF.Sin(rel), -MathF.Cos(rel));
                var c = new Vector2(w / 2f, h / 2f) + d * 140f;
                // p is perpendicular to d, so the tip reaches 22 px outward and the base is 28 px
                // wide.
                var p = new Vector2(-d.Y, d.X);
                var a = new Color(1f, 0.15f, 0.1f, MathHelper.Clamp(age / 1.4f, 0, 1) * 0.85f);
                DrawColoredPolygon(new[] { c + d * 22f, c + p * 14f, c - p * 14f }, a);
            }
        }

        if (GameSession != null && GameSession.HasCustomOrigin && !GameSession.IsSpectating)
            Txt(bold, w / 2, 34, Translator.Translate(GameSession.Kills <= 0 ? $"SECTOR {GameSession.Stats.Sector}" : $"SECTOR {GameSession.Stats.Sector}   Hostiles {GameSession.EnemiesLeft}   Bounty ~{GameSession.Kills}"), 15, white, HorizontalAlignment.Center);

        // This is drawn before the early return, so the FPS counter shows even with no session or
        // a hidden HUD.
        if (cfg.ShowFPS) Txt(UiFonts.Mono, w - 16, 26, fpsText, 12, new Color(0.5f, 1f, 0.5f, 0.85f), HorizontalAlignment.Right, false);

        if (GameSession == null || !hudVisible) return;
        if (cfg.Bodycam && cfg.BodycamOverlay)
        {
            // The tick count uses integer math, so the value flips every 800 ms (100000 / 125) and
            // blinks the dot.
            Txt(UiFonts.Mono, w - 28, 52, Time.GetTicksMsec() * 125 / 100000 % 2 == 0 ? "REC  ●" : "REC  ", 15, new Color(1, 0.2f, 0.15f, 1), HorizontalAlignment.Right, false);
            // Invariant culture keeps the timestamp format the same in every locale.
            Txt(UiFonts.Mono, w - 28, 72, DateTime.Now.ToString("yyyy.MM.dd  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  ", 15, white, HorizontalAlignment.Right, false);
            Txt(UiFonts.Mono, 28, h - 21, "welbevia  /  rec", 12, new Color(1, 1, 1, 0.8f), HorizontalAlignment.Left, false);
        }

        var center = new Vector2(w / 2, h / 2);
        Weapon wpn = GameSession.Weapons[GameSession.WeaponIndex];

        if (GameSession.Scoped)
        {
            // The vignette is built on first use and again after any resize.
            if (_vignette == null || _vignetteSize != sz) CacheVignette(sz);
            DrawTextureRect(_vignette, new Rect2(Vector2.Zero, sz), false);
            float radius = Math.Min(w, h) * 0.47f;
            var ink = new Color(0.02f, 0.02f, 0.02f, 0.95f);
            // Thin 1.4 px cross lines span the full scope diameter. Thick 6 px posts, 55% of the
            // radius long, come in from the left, right and bottom edges.
            base.DrawRect(new Rect2(center.X - radius, center.Y - 0.7f, radius * 2, 1.4f), ink);
            base.DrawRect(new Rect2(center.X - 0.7f, center.Y - radius, 1.4f, radius * 2), ink);
            float post = radius * 0.55f;
            base.DrawRect(new Rect2(center.X - radius, center.Y - 3, post, 6), ink);
            base.DrawRect(new Rect2(center.X + radius - post, center.Y - 3, post, 6), ink);
            base.DrawRect(new Rect2(center.X - 3, center.Y + radius - post, 6, post), ink);
            // Five dots on each axis arm, spaced 7.5% of the radius apart, reach out to 37.5%.
            for (int mark = 1; mark <= 5; mark++)
                foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    DrawCircle(new Vector2(center.X + dx * mark * radius * 0.075f, center.Y + dy * mark * radius * 0.075f), 2.2f, ink);
        }

        // The crosshair is hidden once aiming passes 0.45.
        if (GameSession.AimAmount <= 0.45f && cfg.ShowCrosshair)
        {
            // CurrentSpread in degrees is turned to radians and divided by tan(fov/2), then scaled to
            // half the width and halved, with a cap of 60 px. For example, recoil 2, FOV 90 and
            // width 1920 give 0.0349·960·0.5 ≈ 16.8 px.
            float dynPx = cfg.ChDynamic ? MathF.Min(60f, GameSession.CurrentSpread * MathF.PI / 180f / MathF.Tan((float)cfg.Fov * MathF.PI / 360f) * w / 2 * 0.5f) : 0;
            CrosshairDrawer.DrawCrosshair(this, center, dynPx, 1f);
        }
        if (hitMarkerTime > 0)
        {
            float a = MathF.Min(1, hitMarkerTime / 0.12f);
            Color col = hitMarkerKill ? new Color(1f, 0.15f, 0.1f, a) : hitMarkerCritical ? new Color(1, 0.85f, 0.3f, a) : new Color(1, 1, 1, a);
            // Strokes start farther out and close in as time runs out: a kill marker starts at 7 +
            // 0.35·20 = 14 px and ends at 7 px.
            float off = 7 + MathF.Max(0, hitMarkerTime) * 20f;
            float len = hitMarkerKill ? 12 : 9;
            float th = hitMarkerKill ? 2.5f : 2f;
            for (int i = 0; i < 4; i++)
            {
                // The four strokes lie on the diagonals at 45°, 135°, 225° and 315°.
                float ang = MathF.PI / 4 + i * MathF.PI / 2;
                var dir = new Vector2(MathF.Cos(ang), MathF.Sin(ang));
                var p1 = center + dir * (off - len / 2);
                var p2 = center + dir * (off + len / 2);
                DrawLine(p1, p2, col, th, true);
            }
        }

        // Ammo turns red at or below a fifth of the clip, using integer division (clip 30 gives
        // 6). It is right-aligned at w-92 while the reserve count starts at w-86, leaving a 6 px
        // gap.
        Txt(bold, w - 92, h - 44, wpn.AmmoLoaded.ToString(), 46, wpn.AmmoLoaded <= wpn.Data.MagazineSize / 5 ? new Color(1, 0.35f, 0.25f, 1) : white, HorizontalAlignment.Right);
        Txt(reg, w - 86, h - 44, $"/ {GameSession.Ammo2}", 20, new Color(1, 1, 1, 0.7f), HorizontalAlignment.Left);
        Txt(bold, w - 40, h - 100, $"{wpn.Data.WeaponId} · {wpn.Data.ModeName}", 18, white, HorizontalAlignment.Right);
        Txt(reg, w - 40, h - 84, wpn.Data.DisplayName, 12, new Color(1, 1, 1, 0.6f), HorizontalAlignment.Right);
        // For example, 0.5 s of cooldown left with a 2 s `ReloadTime` shows 75%; the int cast
        // truncates.
        if (GameSession.ReloadTimer > 0) Txt(bold, w / 2, h / 2 + 70, Translator.TranslateWithArguments("Reloading {0}%", new object[] { (int)((1f - GameSession.ReloadTimer / wpn.Data.ReloadTime) * 100f) }), 14, white, HorizontalAlignment.Center);

        // The charge bar is shown only while charge is below full or the player is crouching.
        if (GameSession.StaminaLevel < 0.999f || GameSession.IsExhausted)
        {
            base.DrawRect(new Rect2(32, h - 51, 240, 6), new Color(0, 0, 0, 0.45f));
            Color tcol = GameSession.IsExhausted ? new Color(1, 0.2f, 0.15f, 1) : GameSession.StaminaLevel < 0.3f ? new Color(1, 0.7f, 0.2f, 1) : white;
            base.DrawRect(new Rect2(32, h - 51, 240 * MathF.Max(0, GameSession.StaminaLevel), 6), tcol);
            // Alpha swings between 0.1 and 1.0 at 8 rad/s and is used only for the offline label.
            float flash = 0.55f + 0.45f * MathF.Sin((float)Time.GetTicksMsec() / 1000f * 8);
            Txt(bold, 32, h - 58, Translator.Translate(GameSession.IsExhausted ? "THRUSTER OFFLINE" : "THRUSTER"), 11,
                GameSession.IsExhausted ? new Color(1, 0.35f, 0.3f, flash) : new Color(1, 1, 1, 0.75f), HorizontalAlignment.Left);
        }
        base.DrawRect(new Rect2(32, h - 82, 240, 8), new Color(0, 0, 0, 0.45f));
        // The bar assumes health on a 0–100 scale, so 50 fills 120 of the 240 px. `Max` keeps the
        // width from going negative, and the bar turns red below 35.
        base.DrawRect(new Rect2(32, h - 82, 240 * MathF.Max(0, GameSession.Health) / 100, 8), GameSession.Health < 35 ? new Color(1, 0.2f, 0.15f, 1) : new Color(0.95f, 0.95f, 0.95f, 1));
        Txt(bold, 32, h - 90, Translator.TranslateWithArguments("HULL {0:0}%", new object[] { GameSession.Health }), 12, white, HorizontalAlignment.Left);
        var stats = GameSession.Stats;
        // These are ratios as percentages, with a zero guard; Hits 3 over Shots 12 gives 25.
        float aMem = stats.Shots > 0 ? (float)stats.Hits / stats.Shots * 100 : 0;
        float yMem = stats.Kills > 0 ? (float)stats.Headshots / stats.Kills * 100 : 0;
        // The template is translated with its arguments filled in, then split on '\n' into lines
        // drawn 20 px apart.
        string[] statLines = Translator.TranslateWithArguments("cartridges: {0} ({1:0} f.cap)\ndebris {2} f.cap / {3} b.cap (max 15)", new object[] { stats.Kills, stats.Deaths, aMem, yMem }).Split('\n');
        for (int i = 0; i < statLines.Length; i++)
            Txt(bold, 28, 54 + i * 20, statLines[i], 14, white, HorizontalAlignment.Left);

        if (announceTime > 0)
        {
            // The popup fades over its last 0.4 s. Its size pops in: at 1.6 s the scale is 1.3
            // (font 31), shrinking to 24 by 1.4 s.
            float announceAnim = MathF.Min(1, announceTime / 0.4f);
            float scale = 1 + MathF.Max(0, announceTime - 1.4f) * 1.5f;
            Txt(bold, w / 2, h * 0.68f, announceMain, (int)(24 * scale),
                announceKill ? new Color(1, 0.3f, 0.2f, announceAnim) : new Color(1, 1, 1, announceAnim), HorizontalAlignment.Center);
            Txt(reg, w / 2, h * 0.68f + 22, announceSub, 14, new Color(1, 1, 1, announceAnim), HorizontalAlignment.Center);
        }
        if (centerMsgTime > 0)
        {
            // The banner fades in over its first 0.25 s and out over its last 0.6 s; at 3.1 s
            // left, alpha is 0.4.
            float a = MathF.Min(1, MathF.Min(centerMsgTime / 0.6f, (3.2f - centerMsgTime) / 0.25f));
            Txt(bold, w / 2, h * 0.36f, centerMain, 44, new Color(1, 1, 1, a), HorizontalAlignment.Center);
            Txt(reg, w / 2, h * 0.36f + 30, centerSub, 16, new Color(1, 1, 1, a), HorizontalAlignment.Center);
        }

        GameSettings settings = GameSettings.Instance;
        string KeyAlt(GameAction action) => KeyLabels.KeyName(settings.GetKeyBinding(action));
        // The first four rows are the weapon slots. Four tool entries follow, and thermal and drone
        // add "EMPTY" when unavailable.
        string[] slotChars = { KeyAlt(GameAction.Weapon1) + " Slots", KeyAlt(GameAction.Weapon2) + " ExplosionSynonim", KeyAlt(GameAction.Weapon3) + " Artifacts", KeyAlt(GameAction.Weapon4) + " Ex", Translator.Translate(KeyAlt(GameAction.Knife) + " Knife"), Translator.Translate($"{KeyAlt(GameAction.Grenade)} GREN {GameSession.GrenadeCount}"), Translator.Translate(KeyAlt(GameAction.Thermal) + " THERM ") + (GameSession.HasThermal ? "" : Translator.Translate("EMPTY")), Translator.Translate(KeyAlt(GameAction.Drone) + " DRONE ") + (GameSession.DroneReady ? "" : Translator.Translate("EMPTY")) };
        // A gun highlights its weapon row. Any tool not listed in the switch falls to row 7, the
        // drone.
        int slotCur = GameSession.ActiveTool switch { Tool.Gun => GameSession.WeaponIndex, Tool.Knife => 4, Tool.Grenade => 5, Tool.Thermal => 6, _ => 7 };
        for (int i = 0; i < slotChars.Length; i++)
        {
            bool cur = i == slotCur;
            // Grenade, thermal and drone rows dim to 0.3 alpha when they cannot be used.
            bool dim = (i == 5 && GameSession.GrenadeCount == 0) || (i == 6 && !GameSession.HasThermal) || (i == 7 && !GameSession.DroneReady);
            Color col = cur ? new Color(1, 0.55f, 0.3f, 1) : new Color(1, 1, 1, dim ? 0.3f : 0.65f);
            Txt(bold, w - 40, h - 268 + i * 19, (cur ? "◆ " : "") + slotChars[i], 13, col, HorizontalAlignment.Right);
        }
        Txt(bold, w - 28, 98, Translator.Translate($"PARTS {GameSession.Coins}"), 16, new Color(1, 0.82f, 0.3f, 1), HorizontalAlignment.Right);
        if (GameSession.ShowScoreboard)
        {
            var lines = GameSession.Scoreboard.Split('\n');
            float wPanel = 0;
            // The panel is as wide as the widest line at size 18 plus 60 px, with 28 px per line.
            foreach (var l in lines) wPanel = MathF.Max(wPanel, bold.GetStringSize(l, HorizontalAlignment.Left, -1, 18).X);
            wPanel += 60;
            float hPanel = lines.Length * 28 + 24;
            base.DrawRect(new Rect2(w / 2 - wPanel / 2, 60, wPanel, hPanel), new Color(0, 0, 0, 0.62f));
            for (int i = 0; i < lines.Length; i++)
                Txt(bold, w / 2, 94 + i * 28, lines[i], 18, white, HorizontalAlignment.Center);
        }
        else if (!string.IsNullOrEmpty(GameSession.HintText))
        {
            // The hint box is 20 px wider than the text on each side.
            float cw = bold.GetStringSize(GameSession.HintText, HorizontalAlignment.Left, -1, 19).X;
            base.DrawRect(new Rect2(w / 2 - cw / 2 - 20, 57, cw + 40, 42), new Color(0, 0, 0, 0.55f));
            Txt(bold, w / 2, 85, GameSession.HintText, 19, white, HorizontalAlignment.Center);
        }
        if (infoTime > 0)
        {
            // Alpha equals the remaining time, capped at 1, so the notice fades over its final
            // second.
            Txt(bold, w / 2, h * 0.75f, infoMessage, 17, new Color(1, 1, 1, MathF.Min(1, infoTime)), HorizontalAlignment.Center);
        }
        if (controlsHintTimer > 0)
        {
            string hint = Translator.Translate($"{Key(GameAction.Forward)}{Key(GameAction.Left)}{Key(GameAction.Back)}{Key(GameAction.Right)} move  {Key(GameAction.Sprint)} run  {Key(GameAction.Crouch)} crouch  {Key(GameAction.Reload)} reload  {Key(GameAction.Aim)} scope");
            Txt(reg, w / 2, h - 30, hint, 13, new Color(1, 1, 1, 0.85f * MathF.Min(1, controlsHintTimer)), HorizontalAlignment.Center);
        }
        // Match standings are drawn last, so they sit on top of everything else.
        DrawTraining(GameSession, w, h);
    }

    static string FormatTime(float seconds)
    {
        // Time is rounded up and negatives clamp to zero: 61.2 gives "1m 02", and -3 gives "0m
        // 00".
        int s = (int)MathF.Ceiling(MathF.Max(0, seconds));
        return $"{s / 60}m {s % 60:00}";
    }

    void DrawTraining(Game g, float w, float h)
    {
        Session match = g.Match;
        // Only managed matches draw anything here.
        if (match == null || !match.Managed) return;
        var bold = UiFonts.Bold; var reg = UiFonts.Regular;
        var white = new Color(1, 1, 1, 1);
        var gold = new Color(1f, 0.82f, 0.3f, 1);
        var orange = new Color(1f, 0.55f, 0.3f, 1);
        bool training = match.Mode == AppHost.StringTable.cc();

        if (!g.ShowScoreboard)
        {
            // Outside the playing phase (cl) the clock shows 0m 00.
            string line = training
                ? Translator.Translate("wave " + match.Room + "   left " + FormatTime(match.Phase == AppHost.StringTable.cl() ? match.Left : 0f))
                : Translator.Translate("left " + FormatTime(match.Phase == AppHost.StringTable.cl() ? match.Left : 0f));
            var rows = new System.Collections.Generic.List<(string text, Color col)>();
            // This is -1 when the local player is not in the scores.
            int me = match.Scores.FindIndex(e => e.Id == match.LocalId);
            for (int i = 0; i < Math.Min(5, match.Scores.Count); i++)
            {
                var e = match.Scores[i];
                // The local player is shown in orange and the leader in gold; the local color
                // takes priority.
                rows.Add((Translator.Translate($"{i + 1}. {e.Name}   {e.Level}"), e.Id == match.LocalId ? orange : i == 0 ? gold : white));
            }
            // A local player ranked below the top five gets an extra row showing their real rank.
            if (me >= 5) rows.Add((Translator.Translate($"{me + 1}. {match.Scores[me].Name}   {match.Scores[me].Level}"), orange));
            float wPanel = bold.GetStringSize(line, HorizontalAlignment.Left, -1, 15).X;
            foreach (var r in rows) wPanel = Mathf.Max(wPanel, bold.GetStringSize(r.text, HorizontalAlignment.Left, -1, 14).X);
            wPanel += 36;
            // The height is a 30 px header, 20 px per row and 8 px of padding.
            float hPanel = 30 + rows.Count * 20 + 8;
            base.DrawRect(new Rect2(w / 2 - wPanel / 2, 10, wPanel, hPanel), new Color(0, 0, 0, 0.45f));
            Txt(bold, w / 2, 31, line, 15, white, HorizontalAlignment.Center);
            for (int i = 0; i < rows.Count; i++)
                Txt(bold, w / 2, 54 + i * 20, rows[i].text, 14, rows[i].col, HorizontalAlignment.Center);
        }

        if (match.Phase == AppHost.StringTable.@do())
        {
            Rect2 r = new Rect2(0, h * 0.28f, w, 190);
            base.DrawRect(r, new Color(0, 0, 0, 0.7f));
            Txt(bold, w / 2, h * 0.28f + 46, Translator.Translate(training ? "Training_Complete" : "VICTORY"), 22, white, HorizontalAlignment.Center);
            // An empty `DisplayName` shows the "no time" text instead.
            string placeText = string.IsNullOrEmpty(match.DisplayName) ? Translator.Translate("no time") : Translator.Translate("TIME " + match.DisplayName);
            Txt(bold, w / 2, h * 0.28f + 112, placeText, 46, gold, HorizontalAlignment.Center);
            Txt(bold, w / 2, h * 0.28f + 158, Translator.Translate($"{match.Capacity} PARTS"), 22, white, HorizontalAlignment.Center);
        }
        else if (match.Phase == AppHost.StringTable.ch())
        {
            float cw = 520, ch = 250;
            float px = w / 2 - cw / 2, py = h / 2 - ch / 2;
            base.DrawRect(new Rect2(px, py, cw, ch), new Color(0, 0, 0, 0.75f));
            Txt(bold, w / 2, py + 44, Translator.Translate("MILESTONES"), 24, white, HorizontalAlignment.Center);
            Txt(reg, w / 2, py + 74, Translator.Translate("Time " + FormatTime(match.Left)), 14, new Color(1, 1, 1, 0.75f), HorizontalAlignment.Center);
            for (int i = 0; i < 3; i++)
            {
                // `Vote` is 1-based here, so a value outside 1–3 highlights no row.
                bool cur = match.Vote == i + 1;
                float ry = py + 104 + i * 44;
                base.DrawRect(new Rect2(px + 30, ry, cw - 60, 36), cur ? new Color(1f, 0.55f, 0.3f, 0.35f) : new Color(1, 1, 1, 0.08f));
                Txt(bold, px + 48, ry + 25, $"{i + 1} · {NetworkHelpers.GetLevelLabel(i + 1)}", 18, cur ? orange : white, HorizontalAlignment.Left);
                // `Votes` is read at indexes 0–2, so it needs at least three entries.
                Txt(bold, px + cw - 48, ry + 25, Translator.Translate($"{match.Votes[i]} PARTS"), 18, white, HorizontalAlignment.Right);
            }
        }
    }
}
