/*
 * Stat block for a weapon: damage, fire mode, magazine and reload times, recoil, aim and sway
 * values, asset keys and viewmodel offsets. Four ready-made presets live in one shared static
 * array. Two computed properties derive the aim-down-sights position from AdsBase, AdsScale and
 * AdsDepth, and a mode label from the fire-mode flags.
 */
using Godot;
using ShootAndDestroy;

namespace Engine;

/// <summary>
/// Public fields with no validation, so every instance can be changed, including those in Presets.
/// </summary>
public sealed class WeaponStats
{
    public WeaponID WeaponId;
    public string DisplayName;
    public string IconPath;
    public float Damage;
    public float FireRate;
    public float SpreadFactor;
    public float MuzzleVelocity;
    /// <summary>
    /// ModelName is not involved here; ModeName reads these flags with IsBoltAction taking
    /// priority, so a weapon marked both bolt-action and automatic is labelled a sniper.
    /// </summary>
    public bool IsAutomatic;
    public bool IsBoltAction;
    public int MagazineSize;
    public float ReloadTime;
    /// <summary>
    /// This is separate from ReloadTime, and the presets set it equal or longer, for example 2.4
    /// against 2.3 for the M4A1 and 6.5 against 3.1 for the M24.
    /// </summary>
    public float ReloadTimeEmpty;
    public float RecoilKick;
    public float RecoilRecovery;
    public float AimDistance;
    public float AimSpeed;
    public float Sway;
    public float AdsFov;
    public float Inertia;
    public bool HasScope;
    public string ModelPath;
    public string ShotSoundPath;
    public float BulletMass;
    public Vector3 HipRefPos;
    public Vector3 AdsBase;
    public float AdsDepth;
    public Vector3 SightPosition;
    public Vector3 HandOffset;
    public float ShellEjectDistance;
    public float AimSmoothing;
    public float AdsSpeed;
    /// <summary>
    /// AdsPos applies this factor to all three AdsBase components but not to AdsDepth.
    /// </summary>
    public const float AdsScale = 0.7f;
    /// <summary>
    /// A single static array is shared by every caller, so changing a field on a preset changes it
    /// everywhere; the order is M4, AK, Glock, M24.
    /// </summary>
    public static readonly WeaponStats[] Presets = new[]
    {
        new WeaponStats { WeaponId = WeaponID.M4, DisplayName = "M4A1", IconPath = "M4A1", Damage = 31f, FireRate = 4f, SpreadFactor = 0.75f, MuzzleVelocity = 800f, IsAutomatic = true, IsBoltAction = false, MagazineSize = 30, ReloadTime = 2.3f, ReloadTimeEmpty = 2.4f, RecoilKick = 0.12f, RecoilRecovery = 2.2f, AimDistance = 0.275f, AimSpeed = 0.12f, Sway = 7.0f, AdsFov = 72.0f, Inertia = 0.18f, HasScope = false, ModelPath = AppHost.StringTable.f() + AppHost.StringTable.d(), ShotSoundPath = AppHost.StringTable.G(), BulletMass = 0.0098f, HipRefPos = new Vector3(0.13f, -0.135f, -0.33f), AdsBase = new Vector3(0, 0.125f, 0.03f), AdsDepth = 0.28f, SightPosition = new Vector3(0, 0.0450f, -0.68f), HandOffset = new Vector3(0.022f, 0.05f, -0.05f), ShellEjectDistance = 0.045f, AimSmoothing = 0.0048f, AdsSpeed = 1.0f },
        new WeaponStats { WeaponId = WeaponID.AK, DisplayName = "AK-47", IconPath = "AKMS", Damage = 36f, FireRate = 4f, SpreadFactor = 0.75f, MuzzleVelocity = 600f, IsAutomatic = true, IsBoltAction = false, MagazineSize = 30, ReloadTime = 2.5f, ReloadTimeEmpty = 2.9f, RecoilKick = 0.18f, RecoilRecovery = 2.6f, AimDistance = 0.429f, AimSpeed = 0.2f, Sway = 6.5f, AdsFov = 76f, Inertia = 0.22f, HasScope = false, ModelPath = AppHost.StringTable.f() + AppHost.StringTable.E(), ShotSoundPath = AppHost.StringTable.g(), BulletMass = 0.0126f, HipRefPos = new Vector3(0.13f, -0.125f, -0.32f), AdsBase = new Vector3(0, 0.0875f, -0.16f), AdsDepth = 0.3f, SightPosition = new Vector3(0, 0.0220f, -0.76f), HandOffset = new Vector3(0.022f, 0.035f, -0.07f), ShellEjectDistance = 0.039f, AimSmoothing = 0.0056f, AdsSpeed = 1.2f },
        new WeaponStats { WeaponId = WeaponID.Glock, DisplayName = "Glock 19", IconPath = "G19", Damage = 26f, FireRate = 4f, SpreadFactor = 0.75f, MuzzleVelocity = 420f, IsAutomatic = false, IsBoltAction = false, MagazineSize = 17, ReloadTime = 1.6f, ReloadTimeEmpty = 1.6f, RecoilKick = 0.28f, RecoilRecovery = 1.3f, AimDistance = 0.632f, AimSpeed = 0.15f, Sway = 11f, AdsFov = 84f, Inertia = 0.14f, HasScope = false, ModelPath = AppHost.StringTable.f() + AppHost.StringTable.e(), ShotSoundPath = AppHost.StringTable.H(), BulletMass = 0.0154f, HipRefPos = new Vector3(0.1f, -0.1f, -0.36f), AdsBase = new Vector3(0, 0.0565f, 0.012f), AdsDepth = 0.28f, SightPosition = new Vector3(0, 0.0360f, -0.172f), HandOffset = new Vector3(0.014f, 0.046f, -0.035f), ShellEjectDistance = 0.019f, AimSmoothing = 0.0049f, AdsSpeed = 0.8f },
        new WeaponStats { WeaponId = WeaponID.M24, DisplayName = "M24 SWS", IconPath = "M24", Damage = 115f, FireRate = 3f, SpreadFactor = 0.78f, MuzzleVelocity = 50f, IsAutomatic = false, IsBoltAction = true, MagazineSize = 5, ReloadTime = 3.1f, ReloadTimeEmpty = 6.5f, RecoilKick = 0f, RecoilRecovery = 4.5f, AimDistance = 1.98f, AimSpeed = 0.3f, Sway = 5f, AdsFov = 11f, Inertia = 0.32f, HasScope = true, ModelPath = AppHost.StringTable.f() + AppHost.StringTable.F(), ShotSoundPath = AppHost.StringTable.h(), BulletMass = 0.028f, HipRefPos = new Vector3(0.13f, -0.14f, -0.30f), AdsBase = new Vector3(0, 0.115f, 0.18f), AdsDepth = 0.2f, SightPosition = new Vector3(0, 0.0520f, -0.78f), HandOffset = new Vector3(0.022f, 0.055f, -0.02f), ShellEjectDistance = 0.07f, AimSmoothing = 0.006f, AdsSpeed = 2.0f },
    };
    /// <summary>
    /// Negates the scaled AdsBase and pushes Z further back by AdsDepth. For the M4A1, AdsBase (0,
    /// 0.125, 0.03) gives (0, -0.0875, -(0.021 + 0.28)) = (0, -0.0875, -0.301). The value is
    /// computed fresh on each read.
    /// </summary>
    public Vector3 AdsPos => new Vector3(-AdsBase.X * AdsScale, -AdsBase.Y * AdsScale, -(AdsBase.Z * AdsScale + AdsDepth));
    /// <summary>
    /// Bolt-action is checked first; after that, automatic gives the rifle label and anything else
    /// the pistol label, as with the Glock 19.
    /// </summary>
    public string ModeName => IsBoltAction ? "BOLT-ACTION SNIPER" : (IsAutomatic ? "ASSAULT RIFLE" : "SEMI-AUTO PISTOL");
}
