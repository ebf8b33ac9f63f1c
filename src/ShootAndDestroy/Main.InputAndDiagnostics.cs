/*
 * Routes Godot input events either to a pending key-rebind callback or to the running match, and
 * drives numbered self-test steps that print diagnostic values. _Input checks its cases in a fixed
 * order: the update-manager key block, a pending rebind, F3, the no-game case, Escape, the
 * not-playing case, and then forwarding of keys, buttons, wheel and captured motion to
 * currentGame.Input. RunDiagnosticStep maps a step number to a check, sends steps 1201–1529 to
 * RunTutorialStep and sends steps from 1540 on to ProcessFrame. RunTutorialStep presses a bound
 * action on one step and releases it on a later one. It saves baselines in fields (bestScore,
 * coins, killCount, deaths, markerPosition) that later steps subtract from. VerifyShopAndSkins
 * exercises weapon shaders, attachments, store buying, skin selection and outfit combinations,
 * then restores a default look.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Avatars;
using Godot;
using Strings = AppHost.StringTable;

namespace ShootAndDestroy;

public partial class Main : Node3D
{
	public override void _Input(Godot.InputEvent @event)
	{
		// While UpdateManager.Blocking is set, only key events are swallowed, so they reach
		// neither rebinding nor the game; mouse events still continue below.
		if (global::Engine.UpdateManager.Blocking && @event is Godot.InputEventKey)
		{
			GetViewport().SetInputAsHandled();
			return;
		}
		// A non-null ActionBindings.OnKey means a rebind is waiting. The method then always returns
		// here, so no event reaches the game, even one that matches neither case, such as mouse
		// motion or a key release.
		if (global::Engine.ActionBindings.OnKey != null)
		{
			switch (@event)
			{
			case Godot.InputEventKey bindKey when bindKey.Pressed && !bindKey.Echo:
				// Escape sends -1. Any other key sends its physical keycode when it has one, else
				// its logical keycode, which is the same choice the gameplay path makes below.
				global::Engine.ActionBindings.OnKey((bindKey.Keycode == Godot.Key.Escape) ? (-1) : (int)((bindKey.PhysicalKeycode != Godot.Key.None) ? bindKey.PhysicalKeycode : bindKey.Keycode));
				GetViewport().SetInputAsHandled();
				break;
			case Godot.InputEventMouseButton bindButton when bindButton.Pressed && bindButton.ButtonIndex != Godot.MouseButton.WheelUp && bindButton.ButtonIndex != Godot.MouseButton.WheelDown:
				// A mouse button is encoded as 1000 plus its button index, the same encoding the
				// gameplay path uses, so the left button (index 1) binds as 1001. Wheel notches
				// are excluded here and are handled as a counter during play.
				global::Engine.ActionBindings.OnKey(1000 + (int)bindButton.ButtonIndex);
				GetViewport().SetInputAsHandled();
				break;
			}
			return;
		}
		// F3 works whenever no rebind is pending, even before any game exists.
		if (@event is Godot.InputEventKey toggleKey && toggleKey.Pressed && !toggleKey.Echo && toggleKey.Keycode == Godot.Key.F3)
		{
			ToggleFullscreen();
			GetViewport().SetInputAsHandled();
			return;
		}
		// Every check below reads currentGame, so without a game the event passes on untouched.
		if (currentGame == null)
		{
			return;
		}
		if (@event is Godot.InputEventKey escapeKey && escapeKey.Pressed && !escapeKey.Echo && escapeKey.Keycode == Godot.Key.Escape)
		{
			OnBackPressed();
			GetViewport().SetInputAsHandled();
			return;
		}
		// Outside play and outside replay, only key releases are forwarded, through Input.Release.
		// Presses, mouse buttons and motion are dropped.
		if (!this.Playing && this.appState != AppState.Replay)
		{
			if (@event is Godot.InputEventKey releasedKey && !releasedKey.Pressed)
			{
				currentGame.Input.Release((int)((releasedKey.PhysicalKeycode != Godot.Key.None) ? releasedKey.PhysicalKeycode : releasedKey.Keycode));
			}
			return;
		}
		// The first press while the cursor is free only captures the mouse and is consumed, so
		// that click is not also forwarded as a button press.
		if (Godot.Input.MouseMode != Godot.Input.MouseModeEnum.Captured && @event is Godot.InputEventMouseButton clickEvent && clickEvent.Pressed)
		{
			SetMouseCaptured(true);
			GetViewport().SetInputAsHandled();
		}
		else
		{
			switch (@event)
			{
			case Godot.InputEventKey keyEvent:
			{
				// Echo repeats are skipped, so holding a key gives one Input.Press call and one
				// Input.Release call.
				if (keyEvent.Echo)
				{
					break;
				}
				// Uses the same physical-over-logical choice as rebinding, so a stored binding
				// compares equal to the code sent here.
				int keyCode = (int)((keyEvent.PhysicalKeycode != Godot.Key.None) ? keyEvent.PhysicalKeycode : keyEvent.Keycode);
				if (keyEvent.Pressed)
				{
					currentGame.Input.Press(keyCode);
				}
				else
				{
					currentGame.Input.Release(keyCode);
				}
				break;
			}
			case Godot.InputEventMouseButton buttonEvent:
				switch (buttonEvent.ButtonIndex)
				{
				// Wheel notches adjust Input.Trigger on press only: two up notches and one down notch
				// leave B one higher than before.
				case Godot.MouseButton.WheelUp:
					if (buttonEvent.Pressed)
					{
						currentGame.Input.Trigger++;
					}
					break;
				case Godot.MouseButton.WheelDown:
					if (buttonEvent.Pressed)
					{
						currentGame.Input.Trigger--;
					}
					break;
				default:
				{
					int buttonCode = 1000 + (int)buttonEvent.ButtonIndex;
					if (buttonEvent.Pressed)
					{
						currentGame.Input.Press(buttonCode);
					}
					else
					{
						currentGame.Input.Release(buttonCode);
					}
					break;
				}
				}
				break;
			case Godot.InputEventMouseMotion motionEvent:
				// Motion counts only while the mouse is captured. ScreenRelative deltas are added
				// to AxisX and AxisY rather than assigned, so several motion events in one frame sum
				// up.
				if (Godot.Input.MouseMode == Godot.Input.MouseModeEnum.Captured)
				{
					currentGame.Input.AxisX += motionEvent.ScreenRelative.X;
					currentGame.Input.AxisY += motionEvent.ScreenRelative.Y;
				}
				break;
			}
		}
	}

	/// <summary>
	/// The switch cases and the two range checks after it are independent. Step 1200 reaches
	/// RunTutorialStep through its own case, steps 1201–1529 through the range check, and steps
	/// from 1540 through ProcessFrame. A step matching no case and no range does nothing.
	/// </summary>
	private void RunDiagnosticStep(int step)
	{
		switch (step)
		{
		case 760:
		{
			// The stopwatch keeps running through the first print and CloseShop, so the printed
			// time covers those calls as well as NextStage.
			Stopwatch stageWatch = Stopwatch.StartNew();
			NextStage();
			Godot.GD.Print(new object[6]
			{
				Strings.Wp(),
				this.appState,
				Strings.WQ(),
				this.shopView != null,
				Strings.Wq(),
				currentGame.CurrentRound,
			});
			// The shop is closed only after the first print, so that print shows whether NextStage
			// left a shop view open.
			CloseShop();
			Godot.GD.Print(new object[14]
			{
				Strings.WR(),
				currentGame.Level.StageName,
				Strings.Wr(),
				stageWatch.ElapsedMilliseconds,
				Strings.WS(),
				currentGame.Level.Boxes.Count,
				Strings.WN(),
				currentGame.Level.Markers.Count,
				Strings.Ws(),
				currentGame.Level.Blockers.Count,
				Strings.WT(),
				currentGame.EnemiesLeft,
				Strings.Wt(),
				currentGame.Level.ItemSpawns.Count,
			});
			break;
		}
		case 860:
		{
			Godot.GD.Print(new object[8]
			{
				Strings.WU(),
				currentGame.Health,
				Strings.Wu(),
				currentGame.IsAlive,
				Strings.WV(),
				currentGame.BotShotCount,
				Strings.Wv(),
				currentGame.PlayerPosition,
			});
			CheckLocalizedLayouts();
			RunSaveRoundTrip();
			VerifyShopAndSkins();
			// The timer covers building a new Game, StartPlaying and StartTraining. SetCurrentGame
			// replaces currentGame, so every later value in this print comes from the training
			// game.
			Stopwatch trainingWatch = Stopwatch.StartNew();
			SetCurrentGame(new Game(global::Engine.MaterialTextures.Instance, 1));
			StartPlaying();
			currentGame.StartTraining();
			Godot.GD.Print(new object[10]
			{
				Strings.WW(),
				trainingWatch.ElapsedMilliseconds,
				Strings.Ww(),
				this.appState,
				Strings.WT(),
				currentGame.Enemies.Count,
				Strings.Wv(),
				currentGame.PlayerPosition,
				Strings.WX(),
				this.titleView == null,
			});
			break;
		}
		case 840:
		{
			// The hazard count is read before Pause and the replay, so it reflects the live match.
			int hazardCount = currentGame.Hazards.Count;
			Pause();
			StartReplay();
			bool replaying = this.appState == AppState.Replay && this.replayPlayer != null;
			string status = Strings.aI();
			if (replaying)
			{
				// Each of the three rounds sends key code 49+j around one 0.05 s update, calls
				// Input.ResetFrame, then runs four more updates. That makes 15 updates, or
				// 0.75 s of replay time, before Seek(0) rewinds and one more update sets Status.
				for (int j = 0; j < 3; j++)
				{
					currentGame.Input.Press(49 + j);
					this.replayPlayer.Update(0.05f, currentGame.Input);
					currentGame.Input.Release(49 + j);
					currentGame.Input.ResetFrame();
					for (int k = 0; k < 4; k++)
					{
						this.replayPlayer.Update(0.05f, currentGame.Input);
					}
				}
				this.replayPlayer.Seek(0f);
				this.replayPlayer.Update(0.05f, currentGame.Input);
				status = this.replayPlayer.Status;
			}
			// The camera is checked while the replay still runs, before StopReplay, and it is
			// false whenever the replay did not start.
			bool cameraActive = replaying && this.replayPlayer.Camera.IsCurrent();
			StopReplay();
			Godot.GD.Print(new object[14]
			{
				Strings.Wx(),
				hazardCount,
				Strings.WY(),
				replaying,
				Strings.Wy(),
				cameraActive,
				Strings.WZ(),
				status,
				Strings.Wz(),
				this.appState,
				Strings.wA(),
				this.pauseView != null,
				Strings.wa(),
				currentGame.Enemies.Count((Humanoid enemy) => enemy.IsAlive),
			});
			// Resume pairs with the Pause above, so later steps run in a playing match.
			Resume();
			break;
		}
		case 1000:
		{
			// The count is taken before the hits, so it prints the number of enemies with IsAlive set
			// before any damage. ToList fixes the chosen three, so the loop does not read Enemies
			// lazily while TakeHit runs.
			int targetCount = currentGame.Enemies.Count((Humanoid enemy) => enemy.IsAlive);
			foreach (Humanoid target in currentGame.Enemies.Where((Humanoid enemy) => enemy.IsAlive).Take(3).ToList())
			{
				target.TakeHit(500f, Zone.Head, new Godot.Vector3(0f, 0f, -1f), currentGame.ElapsedTime, false);
			}
			Godot.GD.Print(new object[8]
			{
				Strings.wB(),
				targetCount,
				Strings.wb(),
				currentGame.Health,
				Strings.WV(),
				currentGame.BotShotCount,
				Strings.wC(),
				currentGame.Ammo2,
			});
			break;
		}
		case 1200:
			Godot.GD.Print(new object[]
			{
				Strings.wc(),
				currentGame.Enemies.Count((Humanoid enemy) => enemy.IsAlive),
				Strings.wD(),
				currentGame.Enemies.Count,
			});
			// The enemy counts are printed before the tutorial setup for step 1200 starts.
			RunTutorialStep(step);
			break;
		case 1530:
		{
			// The first print shows the state after opening settings from a paused match, together
			// with the stored previous state.
			Pause();
			ShowSettings();
			Godot.GD.Print(new object[]
			{
				Strings.wd(),
				this.appState,
				Strings.wE(),
				this.previousState,
			});
			CloseSettings();
			StartReplay();
			bool replayStarted = this.appState == AppState.Replay && this.replayPlayer != null;
			// The second print is taken after QuitToTitle, so the replay player and overlay checks
			// show what quitting left behind, while replayStarted keeps the earlier result.
			QuitToTitle();
			Godot.GD.Print(new object[]
			{
				Strings.we(),
				replayStarted,
				Strings.wF(),
				this.replayPlayer != null,
				Strings.wf(),
				this.replayOverlay != null,
				Strings.Ww(),
				this.appState,
				Strings.wG(),
				currentGame.TitleCam.IsCurrent(),
				Strings.wg(),
				currentGame.Enemies.Count((Humanoid enemy) => enemy.IsAlive),
			});
			Godot.GD.Print(new object[]
			{
				Strings.wH(),
				this.appState,
				Strings.WX(),
				this.titleView != null,
				Strings.wh(),
				currentGame.HasCustomOrigin,
				Strings.WT(),
				currentGame.Enemies.Count,
			});
			break;
		}
		}
		// Step 1200 is excluded here because its own case already called RunTutorialStep, so it
		// runs only once.
		if (step > 1200 && step < 1530)
		{
			RunTutorialStep(step);
		}
		if (step >= 1540)
		{
			ProcessFrame(step);
		}
	}

	/// <summary>
	/// Every action follows a press-on-one-step, release-on-the-next pattern (1200/1201 Knife,
	/// 1205/1206 Fire, 1240/1241 Grenade, and so on). Print steps come later and read results after
	/// the steps in between have run.
	/// </summary>
	private void RunTutorialStep(int step)
	{
		Game game = currentGame;
		global::Engine.GameSettings settings = global::Engine.GameSettings.Instance;
		Godot.Transform3D transform3D = game.Camera.GlobalTransform;
		Godot.Vector3 forward = -transform3D.Basis.Z;
		// Dropping Y keeps placements on the ground plane: a forward of (0.6, -0.8, 0) becomes (1,
		// 0, 0).
		Godot.Vector3 flatForward = new Godot.Vector3(forward.X, 0f, forward.Z).Normalized();
		if (step == 1200)
		{
			// With 1000 coins, Thermal and Drone are each bought twice. The printed second results
			// show whether a repeat purchase succeeds.
			game.Coins = 1000;
			bool grenadeBought = game.TryPurchase(ShopItem.Grenade);
			bool magazineBought = game.TryPurchase(ShopItem.Magazine);
			bool thermalBought = game.TryPurchase(ShopItem.Thermal);
			bool thermalBoughtAgain = game.TryPurchase(ShopItem.Thermal);
			bool droneBought = game.TryPurchase(ShopItem.Drone);
			bool droneBoughtAgain = game.TryPurchase(ShopItem.Drone);
			Godot.GD.Print(new object[]
			{
				Strings.wI(),
				grenadeBought,
				Strings.wi(),
				magazineBought,
				Strings.wJ(),
				thermalBought,
				Strings.wj(),
				thermalBoughtAgain,
				Strings.wK(),
				droneBought,
				Strings.wj(),
				droneBoughtAgain,
				Strings.wk(),
				game.Coins,
				Strings.wL(),
				game.GrenadeCount,
				Strings.wC(),
				game.Ammo2,
			});
			// bestScore stores the coin balance and coins stores Ammo2, taken before the 77-coin
			// and 33-ammo pickups spawn, so step 1205 prints how much each balance changed.
			this.bestScore = game.Coins;
			this.coins = game.Ammo2;
			game.SpawnPickup(PickupKind.Coins, 77, game.PlayerPosition);
			game.SpawnPickup(PickupKind.Ammo, 33, game.PlayerPosition);
			Humanoid enemy = game.Enemies.FirstOrDefault((Humanoid candidate) => candidate.IsAlive);
			if (enemy != null)
			{
				// The first living enemy is stunned and put 1.3 units in front of the
				// player, ahead of the knife press.
				enemy.IsStunned = true;
				enemy.GroundPosition = game.PlayerPosition + flatForward * 1.3f;
			}
			// killCount stores Stats.Kills, so step 1240 prints its change since this step.
			this.killCount = game.Stats.Kills;
			game.Input.Press(settings.GetKeyBinding(GameAction.Knife));
		}
		if (step == 1201)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Knife));
		}
		if (step == 1205)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wl(),
				game.Coins - this.bestScore,
				Strings.wM(),
				game.Ammo2 - this.coins,
				Strings.wm(),
				game.Pickups.Count,
				Strings.wN(),
				game.ActiveTool,
			});
			Humanoid enemy2 = game.Enemies.FirstOrDefault((Humanoid candidate) => candidate.IsAlive);
			if (enemy2 != null)
			{
				// The enemy is placed 1.3 units ahead again before Fire is pressed.
				enemy2.GroundPosition = game.PlayerPosition + flatForward * 1.3f;
			}
			game.Input.Press(settings.GetKeyBinding(GameAction.Fire));
		}
		if (step == 1206)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Fire));
		}
		if (step == 1240)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wn(),
				game.Stats.Kills - this.killCount,
				Strings.wO(),
				game.IsInventoryOpen,
				Strings.wN(),
				game.ActiveTool,
			});
			// deaths stores GrenadeCount before the grenade key, and step 1300 prints it beside
			// the current count.
			this.deaths = game.GrenadeCount;
			game.Input.Press(settings.GetKeyBinding(GameAction.Grenade));
		}
		if (step == 1241)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Grenade));
		}
		if (step == 1300)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wo(),
				game.Debris.Count,
				Strings.wm(),
				game.GrenadeCount,
				Strings.wP(),
				this.deaths,
				Strings.wN(),
				game.ActiveTool,
			});
		}
		if (step == 1305)
		{
			game.Input.Press(settings.GetKeyBinding(GameAction.Knife));
		}
		if (step == 1306)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Knife));
		}
		if (step == 1335)
		{
			game.Ammo2 = 100;
			// Reserve Ammo2 is set to 100 with one round loaded before Reload is pressed.
			game.Weapons[game.WeaponIndex].AmmoLoaded = 1;
			game.Input.Press(settings.GetKeyBinding(GameAction.Reload));
		}
		if (step == 1336)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Reload));
		}
		if (step == 1360)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wp(),
				game.ActiveTool,
				Strings.wQ(),
				game.Weapons[game.WeaponIndex].ArmRoot?.Position,
				Strings.wq(),
				game.ReloadTimer.ToString(Strings.wR()),
				Strings.wi(),
				game.Weapons[game.WeaponIndex].ReceiverMesh?.Position,
			});
			// ReloadTimer is printed first and then set to 0.001.
			game.ReloadTimer = 0.001f;
		}
		if (step == 1365)
		{
			game.Input.Press(settings.GetKeyBinding(GameAction.Inspect));
		}
		if (step == 1366)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Inspect));
		}
		if (step == 1440)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wr(),
				game.Inspecting,
				Strings.wQ(),
				game.Weapons[game.WeaponIndex].ArmRoot?.Position,
				Strings.wS(),
				game.PlayerActor?.Root.Visible,
				Strings.ws(),
				game.Weapons[game.WeaponIndex].AmmoLoaded,
			});
		}
		if (step == 1445)
		{
			// markerPosition saves the player position before Drone is pressed. Forward is held
			// from 1446 to 1460, and step 1460 prints how far the player moved. Drone distance
			// prints as -1 when DronePosition has no value.
			this.markerPosition = game.PlayerPosition;
			game.Input.Press(settings.GetKeyBinding(GameAction.Drone));
		}
		if (step == 1446)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Drone));
			game.Input.Press(settings.GetKeyBinding(GameAction.Forward));
		}
		if (step == 1460)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.Forward));
			Godot.GD.Print(new object[]
			{
				Strings.wT(),
				game.DroneActive,
				Strings.wN(),
				game.ActiveTool,
				Strings.wt(),
				game.DronePosition.HasValue ? (game.DronePosition.Value - game.PlayerPosition).Length() : (-1f),
				Strings.wU(),
				(game.PlayerPosition - this.markerPosition).Length(),
				Strings.wu(),
				game.DroneBattery,
			});
			game.Input.Press(settings.GetKeyBinding(GameAction.View));
		}
		if (step == 1461)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.View));
		}
		if (step == 1463)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wV(),
				game.ThirdPerson,
				Strings.wv(),
				game.Camera.Position.Z,
				Strings.wW(),
				game.WeaponRoot.Visible,
				Strings.wS(),
				game.PlayerActor?.BodyMesh?.CastShadow,
			});
			// View and Drone are pressed together here and released at 1464, and step 1466 prints
			// the negated DroneActive.
			game.Input.Press(settings.GetKeyBinding(GameAction.View));
			game.Input.Press(settings.GetKeyBinding(GameAction.Drone));
		}
		if (step == 1464)
		{
			game.Input.Release(settings.GetKeyBinding(GameAction.View));
			game.Input.Release(settings.GetKeyBinding(GameAction.Drone));
		}
		if (step == 1466)
		{
			Godot.GD.Print(new object[]
			{
				Strings.ww(),
				!game.DroneActive,
				Strings.wN(),
				game.ActiveTool,
				Strings.wX(),
				game.ThirdPerson,
				Strings.wx(),
				this.fadeRect?.Visible,
				Strings.wY(),
				game.BodyRoot.Position.Y,
			});
		}
		if (step == 1480)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wy(),
				game.Debris.Count,
				Strings.wZ(),
				game.VisualEffects.ScorchCount,
			});
			// Debris and scorch counts are printed before StartRound. Step 1482 then moves the
			// player 6 units along flatForward.
			game.StartRound();
		}
		if (step == 1482)
		{
			game.PlayerPosition += flatForward * 6f;
		}
		if (step == 1490)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wz(),
				game.HintText,
				Strings.XA(),
				game.Enemies.Count((Humanoid enemy) => !enemy.IsAlive),
				Strings.Xa(),
				game.IsSpectating,
			});
		}
		if (step == 1491)
		{
			// Every enemy without IsAlive set takes a 500 head hit, and step 1520 prints the hint,
			// pickups and coins afterwards.
			foreach (Humanoid target in game.Enemies.Where((Humanoid enemy) => !enemy.IsAlive).ToList())
			{
				target.TakeHit(500f, Zone.Head, new Godot.Vector3(0f, 0f, -1f), game.ElapsedTime, false);
			}
		}
		if (step == 1520)
		{
			Godot.GD.Print(new object[]
			{
				Strings.wz(),
				game.HintText,
				Strings.XB(),
				game.Pickups.Count,
				Strings.wk(),
				game.Coins,
			});
		}
	}

	/// <summary>
	/// Prints the results of shader, attachment, store, skin and outfit checks, adding then freeing
	/// each view it creates under hud2. It ends with settings reset to Headwear, Outfit, Pants and
	/// VestStyle 0 and Gloves 1, whatever they were before.
	/// </summary>
	private void VerifyShopAndSkins()
	{
		List<string> brokenShaders = new List<string>();
		for (int i = 0; i < global::Engine.CreatureCatalog.Species.Length; i++)
		{
			// A species counts as broken when its shader does not expose exactly 5 uniforms. The
			// printed good count is the total minus the broken keys joined in the print.
			if (global::Engine.WeaponVisuals.GetShader(i).GetShaderUniformList().Count != 5)
			{
				brokenShaders.Add(global::Engine.CreatureCatalog.Species[i].Key);
			}
		}
		int attachmentCount = 0;
		int shaderMaterialCount = 0;
		foreach (Weapon weapon in currentGame.Weapons)
		{
			// For each weapon, applies one catalog entry per distinct Level among that weapon's
			// entries and adds the mesh children after each apply. Shader materials are counted
			// after the last apply, and the null rebuild then resets the weapon.
			foreach (global::Engine.ShopItem2 entry in global::Engine.CreatureCatalog.All
				.Where((global::Engine.ShopItem2 candidate) => candidate.WeaponIndex == currentGame.Weapons.IndexOf(weapon))
				.GroupBy((global::Engine.ShopItem2 candidate) => candidate.Level)
				.Select((IGrouping<int, global::Engine.ShopItem2> group) => group.First()))
			{
				global::Engine.WeaponVisuals.RebuildWeaponAttachments(entry, weapon);
				attachmentCount += weapon.ModelRoot.GetChildren().Count((Node child) => child is Godot.MeshInstance3D);
			}
			shaderMaterialCount += Main.CountShaderMaterials(weapon.ModelRoot);
			global::Engine.WeaponVisuals.RebuildWeaponAttachments(null, weapon);
		}
		// childTotal is read after every weapon has been rebuilt with null.
		int childTotal = currentGame.Weapons.Sum((Weapon weapon) => weapon.ModelRoot.GetChildCount());
		global::Engine.WeaponVisuals.SetWeaponFloatParameter(0, 1f);
		Godot.GD.Print(new object[]
		{
			Strings.Xb(),
			global::Engine.CreatureCatalog.Species.Length - brokenShaders.Count,
			Strings.XC(),
			global::Engine.CreatureCatalog.Species.Length,
			Strings.Xc(),
			string.Join(Strings.dZ(), brokenShaders),
			Strings.XD(),
			attachmentCount,
			Strings.Xd(),
			shaderMaterialCount,
			Strings.XE(),
			childTotal,
			Strings.Xe(),
			AudioSystem.Instance?.HasClip(Strings.ah()),
		});
		currentGame.ApplySkins();
		global::Engine.Settings2 shared = global::Engine.Settings2.Shared;
		// The balance is set to 10000 before buying, so coinsBefore - coinsAfter covers both
		// BuyItem and RollBulk(5).
		shared.SetCoins(10000);
		StoreView storeView = new StoreView(() => { })
		{
			Theme = this.theme
		};
		hud2.AddChild(storeView);
		// Takes the second entry of a 30-entry daily selection, so the selection must hold at
		// least two items.
		global::Engine.ShopItem2 item = global::Engine.CreatureCatalog.PickDailySelection(null, 30)[1];
		int coinsBefore = shared.Coins;
		storeView.BuyItem(item);
		bool owned = shared.Owned.Contains(item.Level);
		List<(global::Engine.ShopItem2, bool)> rolled = null;
		// rolled stays null if BulkRolled never fires, and the print then shows a null count.
		storeView.BulkRolled = delegate(List<(global::Engine.ShopItem2, bool)> pairs)
		{
			rolled = pairs;
		};
		storeView.RollBulk(5);
		int coinsAfter = shared.Coins;
		SkinsView skinsView = new SkinsView(() => { })
		{
			Theme = this.theme
		};
		hud2.AddChild(skinsView);
		skinsView.Weapon = item.WeaponIndex;
		skinsView.SelectWeapon(item.Level);
		currentGame.ApplySkins();
		Godot.GD.Print(new object[]
		{
			Strings.XF(),
			owned,
			Strings.Xf(),
			coinsBefore - coinsAfter,
			Strings.XG(),
			rolled?.Count,
			Strings.Xg(),
			shared.Equipped[item.WeaponIndex] == item.Level,
			Strings.XH(),
			currentGame.Weapons[item.WeaponIndex].SelectedIndex == item.Level,
			Strings.Xh(),
			currentGame.Weapons[item.WeaponIndex].ModelRoot.GetChildren().Any((Node child) => child is Godot.MeshInstance3D) == (item.Stock > 0),
			Strings.XI(),
			SkinPreview.Pending,
		});
		// Selecting -1 before removal clears the chosen skin, so no view is freed while still
		// selected.
		skinsView.SelectWeapon(-1);
		hud2.RemoveChild(storeView);
		storeView.QueueFree();
		hud2.RemoveChild(skinsView);
		skinsView.QueueFree();
		global::Engine.GameSettings settings = global::Engine.GameSettings.Instance;
		// Each combination is applied and the view model respawned; only the last one, (4, 0, 0,
		// 0, 1), is in effect for the locker print.
		foreach ((int headwear, int outfit, int pants, int vestStyle, int gloves) in new (int, int, int, int, int)[]
		{
			(1, 1, 1, 1, 0),
			(2, 3, 4, 3, 2),
			(3, 6, 5, 2, 1),
			(4, 0, 0, 0, 1),
		})
		{
			settings.Headwear = headwear;
			settings.Outfit = outfit;
			settings.Pants = pants;
			settings.VestStyle = vestStyle;
			settings.Gloves = gloves;
			global::Engine.AvatarAppearance.ApplyAppearance();
			currentGame.SpawnViewModel();
		}
		LockerView lockerView = new LockerView(() => { })
		{
			Theme = this.theme
		};
		hud2.AddChild(lockerView);
		Godot.GD.Print(new object[]
		{
			Strings.Xi(),
			currentGame.PlayerActor != null,
			Strings.XJ(),
			currentGame.PlayerActor?.Head.GetChildren().Any((Node child) => child is Godot.MeshInstance3D),
			Strings.Xj(),
			currentGame.PlayerActor?.SecondaryMesh?.Visible == false,
			Strings.XK(),
			((Godot.BaseMaterial3D)global::Engine.AvatarAppearance.GlovesMaterial).AlbedoTexture != null,
		});
		hud2.RemoveChild(lockerView);
		lockerView.QueueFree();
		settings.Headwear = 0;
		settings.Outfit = 0;
		settings.Pants = 0;
		settings.VestStyle = 0;
		settings.Gloves = 1;
		global::Engine.AvatarAppearance.ApplyAppearance();
		currentGame.SpawnViewModel();
	}

	/// <summary>
	/// Walks the tree depth first, counting mesh surfaces whose override material is a
	/// ShaderMaterial. Children named Strings.Xk() are skipped along with their whole subtree, and
	/// a MeshInstance3D without a Mesh adds nothing itself but its children are still visited.
	/// </summary>
	private static int CountShaderMaterials(Node node)
	{
		int count = 0;
		if (node is MeshInstance3D { Mesh: not null } meshInstance3D)
		{
			for (int i = 0; i < meshInstance3D.Mesh.GetSurfaceCount(); i++)
			{
				if (meshInstance3D.GetSurfaceOverrideMaterial(i) is Godot.ShaderMaterial)
				{
					count++;
				}
			}
		}
		foreach (Node child in node.GetChildren())
		{
			if (child.Name != (StringName)Strings.Xk())
			{
				count += Main.CountShaderMaterials(child);
			}
		}
		return count;
	}
}
