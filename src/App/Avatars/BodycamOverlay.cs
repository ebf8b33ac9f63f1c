/*
 * builds and drives the bodycam feed overlay: CreateOverlay makes a hidden full-screen rect
 * carrying DistortionShader, and UpdateOverlay, meant to be called every frame, shows or hides it
 * from the camera state and settings and pushes the shader inputs. the shader samples the screen
 * texture, so it warps whatever was drawn beneath the rect. the rect's material has to stay the
 * ShaderMaterial made here, because the update casts to it.
 */
using Engine;
using Godot;
using ShootAndDestroy;

namespace App.Avatars
{
    // small helpers for the cosmetic post process + per-frame visual state
    public static class BodycamOverlay
    {
        // barrel + tiny chromatic aberration, then dropout desaturation/contrast/red bleed for low hp,
        // hot red vignette with damage, and animated static noise so the feed reads as a camera
        public const string DistortionShader =
@"
shader_type canvas_item;
render_mode unshaded;

uniform sampler2D screen_tex : hint_screen_texture, filter_linear, repeat_disable;
uniform vec4 bc_params = vec4(0.3, 0.0, 0.07, 0.0);
uniform float bc_time = 0.0;

float bc_hash(vec2 p) {
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

void fragment() {
    float k = bc_params.x;
    float dmg = bc_params.y;
    float grain = bc_params.z;
    float low = bc_params.w;
    vec2 size = 1.0 / SCREEN_PIXEL_SIZE;
    float aspect = size.x / size.y;
    vec2 uv = SCREEN_UV;
    vec2 p = uv * 2.0 - 1.0;
    float r2 = (p.x * p.x * aspect * aspect + p.y * p.y) / (aspect * aspect);
    float f = (1.0 + k * r2) / (1.0 + k);
    float ca = 0.0045 * (0.4 + k) * r2;
    vec2 uvR = (p * f * (1.0 + ca)) * 0.5 + 0.5;
    vec2 uvG = (p * f) * 0.5 + 0.5;
    vec2 uvB = (p * f * (1.0 - ca)) * 0.5 + 0.5;
    vec3 c = vec3(texture(screen_tex, uvR).r, texture(screen_tex, uvG).g, texture(screen_tex, uvB).b);
    vec3 rim = (texture(screen_tex, uvG + vec2(0.0015, 0.0)).rgb + texture(screen_tex, uvG - vec2(0.0015, 0.0)).rgb
              + texture(screen_tex, uvG + vec2(0.0, 0.0015)).rgb + texture(screen_tex, uvG - vec2(0.0, 0.0015)).rgb) * 0.25;
    c = mix(c, rim, clamp(r2 * 0.9, 0.0, 0.7));
    vec2 q = abs(p * f);
    float inside = 1.0 - smoothstep(0.975, 1.0, max(q.x, q.y));
    float lum = dot(c, vec3(0.299, 0.587, 0.114));
    c = mix(vec3(lum), c, clamp(0.78 - low * 0.65, 0.0, 1.0));
    c = c * c * (3.0 - 2.0 * c) * 0.35 + c * 0.65;
    c = (c - 0.5) * 1.1 + 0.5;
    c += vec3(-0.012, 0.004, 0.018) * (1.0 - lum);
    float vig = 1.0 - smoothstep(0.35, 1.55, length(p * vec2(1.0, 0.92)));
    c *= mix(0.32, 1.0, vig);
    float edge = 1.0 - vig;
    c = mix(c, vec3(0.55, 0.02, 0.02), clamp(dmg * (0.25 + edge * 0.9), 0.0, 0.85));
    float t = fract(bc_time * 37.0);
    float n = bc_hash(uv * size + vec2(t * 517.0)) - 0.5;
    float nc = bc_hash(uv * size * 0.5 + vec2(t * 131.0)) - 0.5;
    c += vec3(n * grain) * (1.2 - lum) + vec3(nc, -nc, nc * 0.5) * grain * 0.25;
    c *= 1.0 - 0.012 * sin(uv.y * size.y * 1.5 + bc_time * 40.0) * grain * 10.0;
    c = clamp(c, vec3(0.0), vec3(1.0)) * inside;
    COLOR = vec4(c, 1.0);
}
";

        // builds the fullscreen feed rect. it ignores input and stays hidden until the player
        // actually looks through the camera.
        public static ColorRect CreateOverlay()
        {
            // each call builds its own Shader and material, so separate overlays never share
            // parameter state.
            ShaderMaterial material = new ShaderMaterial { Shader = new Shader { Code = DistortionShader } };

            ColorRect ColorRect = new ColorRect();
            ColorRect.Name = "CameraFeed";
            // the fragment shader writes its own opaque COLOR, so this transparent color is not
            // what ends up on screen.
            ColorRect.Color = new Color(1f, 1f, 1f, 0f);
            // Ignore lets mouse input pass through to the ui under the feed.
            ColorRect.MouseFilter = Control.MouseFilterEnum.Ignore;
            ColorRect.Material = material;
            ColorRect.Visible = false;
            // FullRect anchors stretch the rect over its whole parent, so the effect covers the
            // entire view.
            ColorRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            return ColorRect;
        }

        // visibility + shader params. shown only while the camera is up; damage/low power come from game state.
        public static void UpdateOverlay(ColorRect ColorRect, Game game, bool cameraActive)
        {
            GameSettings settings = GameSettings.Instance;
            // all three must hold: camera up, bodycam enabled in settings, and a live game.
            bool flag = cameraActive && settings.Bodycam && game != null;
            // only write Visible when it actually changes.
            if (ColorRect.Visible != flag)
            {
                ColorRect.Visible = flag;
            }

            if (!flag)
            {
                // hidden frames skip the parameter work, and this return also keeps a null game
                // from reaching GetCrosshairState below.
                return;
            }

            Vector2 vector = game.GetCrosshairState();
            // this cast throws if the material was swapped for anything other than a
            // ShaderMaterial.
            ShaderMaterial obj = (ShaderMaterial)ColorRect.Material;
            // packs x = warp strength (the setting times 0.55, so 1 gives 0.55), y = red damage
            // tint from the crosshair state's X, z = grain at 0.07 or off, w = greyscale amount
            // from the crosshair state's Y.
            obj.SetShaderParameter("bc_params", new Vector4((float)settings.BodycamDistortion * 0.55f, vector.X, settings.BodycamGrain ? 0.07f : 0f, vector.Y));
            // milliseconds wrapped at 1,000,000 and then scaled to seconds, e.g. 1,234,567 ms
            // gives 234.567, which keeps the float small enough to stay precise for the shader's
            // time-driven noise and scanlines.
            obj.SetShaderParameter("bc_time", (float)(Time.GetTicksMsec() % 1000000) / 1000f);
        }
    }
}
