/*
 * Shows a 3D preview figure in its own SubViewport world next to a column of dropdowns, one per
 * option group. Each dropdown reads and writes an int property on GameSettings by reflection, then
 * reapplies the appearance and refreshes the preview's headwear. _Process spins the preview each
 * frame, and _ExitTree destroys it. The viewport and panel are laid out from the overlay's own
 * size: once deferred after construction, then again on every resize. The resume button saves
 * settings before calling the supplied callback.
 */
namespace ShootAndDestroy;

using System;
using System.Reflection;
using Godot;
using App.Avatars;
using Engine;

/// <summary>
/// Armory full-screen overlay: auto-rotating preview of the player-skin character in the gun locker
/// (iron lockers with vent slats, centre bench), spotlit over a dark backdrop + option panel.
/// </summary>
public partial class LockerView : ColorRect
{
	/// <summary>
	/// Each entry is (label key, GameSettings property name, item keys). An item's index in its
	/// array is the int stored in that property, so reordering items changes what saved values
	/// mean.
	/// </summary>
	public static readonly (string, string, string[])[] optionGroups =
	{
		(AppHost.StringTable.Sq(), AppHost.StringTable.qY(), new[] { AppHost.StringTable.SS(), AppHost.StringTable.Ra(), AppHost.StringTable.RC(), AppHost.StringTable.Rd(), AppHost.StringTable.RF(), AppHost.StringTable.Fl(), AppHost.StringTable.FN() }),
		(AppHost.StringTable.St(), AppHost.StringTable.SU(), new[] { AppHost.StringTable.SV(), AppHost.StringTable.Sw(), AppHost.StringTable.SY(), AppHost.StringTable.Sz(), AppHost.StringTable.Fl(), AppHost.StringTable.FN() }),
		(AppHost.StringTable.mD(), AppHost.StringTable.vw(), new[] { AppHost.StringTable.rm(), AppHost.StringTable.sB(), AppHost.StringTable.sc(), AppHost.StringTable.sE() }),
		(AppHost.StringTable.sf(), AppHost.StringTable.sG(), new[] { AppHost.StringTable.rm(), AppHost.StringTable.sH(), AppHost.StringTable.si(), AppHost.StringTable.sK(), AppHost.StringTable.Fo() }),
		(AppHost.StringTable.RI(), AppHost.StringTable.vX(), new[] { AppHost.StringTable.Rj(), AppHost.StringTable.sl(), AppHost.StringTable.Rm() }),
	};

	private readonly SubViewport ViewportNode;
	private readonly SubViewportContainer ContainerNode;
	private readonly Node3D WorldNode;
	private Humanoid preview;
	private float SpinAngle;

	public LockerView(Action onResume)
	{
		// OwnWorld3D keeps the preview's lights, environment and camera apart from the game world
		// behind the overlay. With Stretch on, the container resizes the viewport, so this size
		// only holds until layout.
		SubViewport viewport = new SubViewport { OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa4X, Size = new Vector2I(960, 900) };
		ViewportNode = viewport;
		ContainerNode = new SubViewportContainer { Stretch = true };
		WorldNode = new Node3D();

		// Stop keeps mouse input from reaching controls behind the overlay.
		MouseFilter = MouseFilterEnum.Stop;
		Color = new Color(0.02f, 0.02f, 0.02f, 0.92f);
		SetAnchorsPreset(LayoutPreset.FullRect);

		// BuildScene fills WorldNode before it is parented, so the whole scene enters the tree in
		// one step.
		BuildScene();
		ViewportNode.AddChild(WorldNode);
		ContainerNode.AddChild(ViewportNode);
		AddChild(ContainerNode);

		VBoxContainer panel = UiFactory.CreateVBox(16, BoxContainer.AlignmentMode.Begin);
		AddChild(panel);
		panel.AddChild(UiFactory.CreateLabel(Translator.Translate(AppHost.StringTable.Sn()), 34, true, null));
		panel.AddChild(UiFactory.CreateLabel(Translator.Translate(AppHost.StringTable.SP()), 13, false, UiFactory.FaintColor));
		panel.AddChild(UiFactory.CreateSpacer(14f));

		GameSettings s = GameSettings.Instance;
		Type st = typeof(GameSettings);
		foreach (var (label, prop, items) in optionGroups)
		{
			string propName = prop;
			HBoxContainer row = UiFactory.CreateHBox(14);
			Label lbl = UiFactory.CreateLabel(Translator.Translate(label), 15, true, null);
			lbl.CustomMinimumSize = new Vector2(110, 0);
			lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(lbl);
			OptionButton opt = new OptionButton { CustomMinimumSize = new Vector2(260, 34), FocusMode = FocusModeEnum.None };
			opt.AddThemeFontSizeOverride(AppHost.StringTable.vv(), 14);
			foreach (string it in items)
			{
				opt.AddItem(Translator.Translate(it));
			}
			// The named property must exist and hold an int, since GetValue and the cast below
			// rely on both.
			var pi = st.GetProperty(propName);
			// Clamps a stored value that is out of range: with 4 items, 9 selects index 3 and -1
			// selects index 0.
			opt.Selected = Math.Clamp((int)pi.GetValue(s), 0, items.Length - 1);
			opt.ItemSelected += (long i) =>
			{
				// Writes through the current GameSettings.Instance. ApplyAppearance runs before
				// ApplyHeadwear, and only the preview's head is refreshed here.
				pi.SetValue(GameSettings.Instance, (int)i);
				AvatarAppearance.ApplyAppearance();
				if (preview != null)
				{
					AvatarAppearance.ApplyHeadwear(preview.Head);
				}
			};
			row.AddChild(opt);
			panel.AddChild(row);
		}
		panel.AddChild(UiFactory.CreateSpacer(18f));
		// Save runs before onResume, so settings are stored before play resumes.
		panel.AddChild(UiFactory.CreateButton(Translator.Translate(AppHost.StringTable.sN()), () => { GameSettings.Instance.Save(); onResume(); },
			17, true, 300f, 0f, false));

		Resized += () => PositionPanel(panel);
		// The deferred call gives the first layout once Size is set; after that, Resized keeps it
		// current.
		CallDeferred(LockerView.MethodName.LayoutPanels);
	}

	/// <summary>
	/// Finds the option panel by type, since it is the only VBoxContainer child.
	/// </summary>
	private void LayoutPanels()
	{
		foreach (Node child in GetChildren())
		{
			if (child is VBoxContainer vbox)
			{
				PositionPanel(vbox);
			}
		}
	}

	/// <summary>
	/// Example: a 1920x1080 overlay gives an 864x885.6 preview at (60, 97.2), and the panel starts
	/// at x = 974, vertically centred on its minimum height.
	/// </summary>
	private void PositionPanel(Control panel)
	{
		Vector2 vp = Size;
		Vector2 vpSize = new Vector2(vp.X * 0.45f, vp.Y * 0.82f);
		ContainerNode.Position = new Vector2(60, (vp.Y - vpSize.Y) / 2f);
		ContainerNode.Size = vpSize;
		Vector2 ms = panel.GetCombinedMinimumSize();
		panel.Position = new Vector2(ContainerNode.Position.X + vpSize.X + 50, (vp.Y - ms.Y) / 2f);
		panel.Size = ms;
	}

	/// <summary>Set up the locker room + preview character + lighting.</summary>
	private void BuildScene()
	{
		MaterialTextures textures = MaterialTextures.Instance;
		// Without textures, no scene is built and preview stays null, so the spin and headwear
		// refresh are skipped.
		if (textures == null)
		{
			return;
		}

		AvatarAppearance.ApplyAppearance();
		Mesh floor = PrimitiveMeshes.CreateQuad(8f, 8f, 2f, MaterialFactory.CreateTexturedMaterial(textures.Plaster, null, 0.8f, 0f, 1f, 1f, true));
		WorldNode.AddChild(new MeshInstance3D { Mesh = floor });

		var locker = MaterialFactory.CreateColorMaterial(new Color(0.32f, 0.38f, 0.42f), 0.45f, 0.7f, null);
		var slot = MaterialFactory.CreateColorMaterial(new Color(0.05f, 0.05f, 0.05f), 0.6f, 0f, null);
		// Seven 0.6-wide lockers sit 0.62 apart, from x = -1.86 to 1.86. Each has four slats and a
		// handle just in front of its face at z = -1.05.
		for (int i = -3; i <= 3; i++)
		{
			float x = i * 0.62f;
			AddBox(new Vector3(0.6f, 1.9f, 0.5f), new Vector3(x, 0.95f, -1.3f), locker);
			for (int v = 0; v < 4; v++)
			{
				AddBox(new Vector3(0.3f, 0.012f, 0.01f), new Vector3(x, 1.6f + v * 0.035f, -1.045f), slot);
			}
			AddBox(new Vector3(0.03f, 0.12f, 0.03f), new Vector3(x + 0.22f, 1.0f, -1.04f), slot);
		}
		AddBox(new Vector3(2.4f, 0.06f, 0.4f), new Vector3(0, 0.45f, -0.75f), MaterialFactory.CreateTexturedMaterial(textures.Weave, null, 0.8f, 0f, 1f, 1f, true));

		AvatarMeshCache cache = AvatarMeshCache.Get(textures);
		var av = new Humanoid(-2, Vector3.Zero, 0f, 1f, false);
		av.BodyMesh = (MeshInstance3D)cache.AddFigure(av, 0, 0, 0, true);
		cache.ApplyMeshes(av);
		// Poses the figure once here. Afterwards only _Process touches it, rotating its root.
		av.Build();
		av.StanceBlend = 1f;
		av.ApplyPose(av.CurrentPose);
		av.UpdateWeaponTransform();
		av.UpdateArmIk();
		av.ApplyBonePoses();
		// This 0.5 radian yaw is repeated as the base angle in _Process, so the spin continues
		// from it.
		av.Root.Rotation = new Vector3(0, 0.5f, 0);
		WorldNode.AddChild(av.Root);
		preview = av;

		SpotLight3D stage = new SpotLight3D
		{
			LightEnergy = 3.2f,
			SpotAngle = 35,
			SpotRange = 9,
			ShadowEnabled = true,
			ShadowBlur = 2
		};
		WorldNode.AddChild(stage);
		// Lights the figure from above, front and right, aimed at about chest height.
		stage.LookAtFromPosition(new Vector3(1.6f, 3.2f, 2.2f), new Vector3(0, 1f, 0), Vector3.Up);

		WorldNode.AddChild(new OmniLight3D
		{
			LightEnergy = 0.6f,
			LightColor = new Color(0.7f, 0.8f, 1f),
			OmniRange = 7,
			Position = new Vector3(-2, 1.6f, 1.5f)
		});

		WorldNode.AddChild(new WorldEnvironment
		{
			Environment = new Godot.Environment()
			{
				BackgroundMode = Godot.Environment.BGMode.Color,
				BackgroundColor = new Color(0.05f, 0.05f, 0.05f),
				AmbientLightSource = Godot.Environment.AmbientSource.Color,
				AmbientLightColor = Colors.White,
				AmbientLightEnergy = 0.3f,
				TonemapMode = Godot.Environment.ToneMapper.Filmic,
				TonemapExposure = 0.66f,
				SsaoEnabled = true,
				SsaoIntensity = 1.2f,
				GlowEnabled = true,
				GlowIntensity = 0.1f,
			},
		});

		Camera3D cam = new Camera3D { Fov = 34, Current = true };
		WorldNode.AddChild(cam);
		// Camera 3.6 in front at about waist height; the narrow 34 degree field of view frames the
		// figure.
		cam.LookAtFromPosition(new Vector3(0, 1.15f, 3.6f), new Vector3(0, 0.98f, 0), Vector3.Up);
	}

	private void AddBox(Vector3 size, Vector3 position, Material material)
	{
		WorldNode.AddChild(new MeshInstance3D
		{
			Mesh = new BoxMesh { Size = size, Material = material },
			Position = position
		});
	}

	public override void _Process(double delta)
	{
		if (preview != null)
		{
			// 2π/16 radians per second gives one full turn every 16 seconds. SpinAngle keeps
			// growing and is never wrapped.
			SpinAngle += (float)delta * Mathf.Pi * 2f / 16f;
			preview.Root.Rotation = new Vector3(0, 0.5f + SpinAngle, 0);
		}
	}

	public override void _ExitTree()
	{
		// Setting preview to null stops _Process and the dropdown handlers from using the
		// destroyed figure.
		preview?.Destroy();
		preview = null;
	}
}
