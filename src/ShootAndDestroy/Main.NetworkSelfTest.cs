/*
 * Drives a scripted self-test as a frame-driven state machine inside Main. At frame 1540,
 * ProcessFrame runs PrintSelfTest, which exercises the encoders, parsers and the mDNS responder
 * and browser offline. It then starts a local host, joins it and moves through numbered phases.
 * Each phase either returns to wait for a condition or a per-phase limit measured from
 * lastTickTime, or it logs results, takes the next action and sets phase and lastTickTime for the
 * next frame. State shared across frames lives in fields such as phase, lastTickTime, the
 * baselines, the peer sessions and nameTask, and optional phases run only when their environment
 * variables are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using App.Avatars;
using Connections;
using Engine;
using Godot;
using AppHost;

namespace ShootAndDestroy {
public partial class Main : Node3D {
	/// <summary>
	/// Runs within the single frame that starts the test and only prints; each sample set is mapped
	/// through a CallbackCache describer and joined so that one GD.Print line holds the whole set.
	/// </summary>
	private void PrintSelfTest() {
		var names = new[] {
			StringTable.yG(), StringTable.yg(), StringTable.yH(), StringTable.yh(), StringTable.yI(), StringTable.yi(),
			StringTable.yJ(), StringTable.yj(), StringTable.yK(), StringTable.aI(), StringTable.yk(),
		};
		GD.Print(StringTable.yL(), string.Join(StringTable.YE(), names.Select(CallbackCache.DescribeNameSample)));
		var texts = new[] {
			StringTable.yl(), StringTable.yM(), StringTable.ym(), StringTable.yN(), StringTable.yn(), StringTable.yO(),
		};
		GD.Print(StringTable.yo(), string.Join(StringTable.YE(), texts.Select(CallbackCache.DescribeTextSample)));
		GD.Print(StringTable.yP(), NetworkHelpers.SanitizeName(StringTable.yp()), StringTable.yQ(), NetworkHelpers.SanitizeName(StringTable.yq()), StringTable.yQ(),
			NetworkHelpers.SanitizeName(StringTable.yR()), StringTable.xn());
		// Every field gets a fixed, distinct value so the SerializeToText output shows which fields
		// are carried through.
		var state = new RoomState {
			Kind = StringTable.cj(),
			Id = 3,
			Position = RoomState.ToFloats(new Vector3(1.5f, 0.25f, -7f)), Velocity = RoomState.ToFloats(Vector3.Zero),
			Yaw = 0.5f, pitch = -0.1f, crouch = 0f, WeaponSlot = 2, alive = true, Streak = 17,
		};
		GD.Print(StringTable.yr(), SerializeToText(state));
		// Every read below uses ?., so a null parse result or a missing players list prints blanks
		// instead of throwing; players?[0] still needs a non-empty list when the list exists.
		var parsed = RoomState.Deserialize(Encoding.UTF8.GetBytes(StringTable.yS()));
		GD.Print(StringTable.ys(), parsed?.Kind, StringTable.yT(), parsed?.Id,
			StringTable.Ye(), parsed?.Map, StringTable.yt(), parsed?.players?.Count, StringTable.yU(), parsed?.players?[0].Name);
		var addresses = new[] { StringTable.yu(), StringTable.yV(), StringTable.yv(), StringTable.yW(), StringTable.yw(), };
		GD.Print(StringTable.yX(), string.Join(StringTable.dZ(), addresses.Select(CallbackCache.DescribeAddressSample)));
		// ToVector3 gets one valid triple and three edge cases: a NaN component, a large
		// coordinate (20000) and a two-element array; only HasValue is printed for each.
		GD.Print(StringTable.yx(), RoomState.ToVector3(new float[] { 1f, 2f, 3f }).HasValue, StringTable.yY(), RoomState.ToVector3(new float[] { float.NaN, 0f, 0f }).HasValue,
			StringTable.yy(), RoomState.ToVector3(new float[] { 20000f, 0f, 0f }).HasValue, StringTable.yZ(), RoomState.ToVector3(new float[] { 1f, 2f }).HasValue);
		// ParseServers also gets 20000 zero bytes, and the count of entries it yields from that
		// input is printed.
		var servers = ServerList.ParseServers(Encoding.UTF8.GetBytes(StringTable.yz()));
		GD.Print(StringTable.ZA(), string.Join(StringTable.BU(), servers.Select(CallbackCache.DescribeServer)), StringTable.yy(), ServerList.ParseServers(new byte[20000]).Count);
		var responder = new MdnsResponder(StringTable.Za() + NetworkHelpers.GetLevelLabel(2), 47777);
		// A query with id 7 for record type 12 (PTR in DNS) on the service names is built to bytes
		// and parsed back, so BuildAnswers sees the same form a network peer would send.
		var query = DnsPacket.ParseMessage(DnsPacket.BuildQuery(7, new (string[], ushort)[] { (DnsPacket.ServiceNames, (ushort)12) }));
		var (answers, additional) = responder.BuildAnswers(query, 10u, new List<IPAddress>() {
			IPAddress.Parse(StringTable.yG())
		});
		// The response reuses id 7 and the parsed questions, is parsed again and is fed to a fresh
		// MdnsBrowser, so the printed service list comes from a full encode and decode round trip.
		var response = DnsPacket.BuildResponse(7, query.Questions, answers, additional);
		var parsedResponse = DnsPacket.ParseMessage(response);
		var browser = new MdnsBrowser();
		browser.HandleMessage(parsedResponse);
		GD.Print(StringTable.ZB(), query.Questions.Count, StringTable.Zb(), answers.Count, StringTable.ZC(), additional.Count, StringTable.Zc(), response.Length,
			StringTable.ZD(), string.Join(StringTable.dZ(), browser.Services.Select(CallbackCache.DescribeService)));
		// A PTR record from the service names to the responder's instance with Ttl 0; in mDNS a
		// zero TTL announces a record's removal, so the count printed after HandleMessage shows
		// whether the browser drops the service.
		var records = new List<DnsPacket.DnsRecord> {
			new DnsPacket.DnsRecord {
				Labels = DnsPacket.ServiceNames,
				RecordType = 12,
				Ttl = 0,
				Targets = new[] { responder.InstanceName }.Concat(DnsPacket.ServiceNames).ToArray(),
			},
		};
		var goodbye = DnsPacket.ParseMessage(DnsPacket.BuildResponse(0, null, records, new List<DnsPacket.DnsRecord>()));
		browser.HandleMessage(goodbye);
		// Seed 5 makes the 64 random bytes repeatable; bytes 4 and 5 are the big-endian question
		// count of a DNS header, and setting them to 1 makes the parser go past the count into the
		// random body.
		var noise = new byte[64];
		new Random(5).NextBytes(noise);
		noise[4] = 0;
		noise[5] = 1;
		// Each 'あ' is three UTF-8 bytes, so the 40-character input is 120 bytes against a 63-byte
		// limit; 63 is exactly 21 characters, so a printed count that is a multiple of three shows
		// no character was split.
		GD.Print(StringTable.Zd(), browser.Services.Count, StringTable.YW(), DnsPacket.ParseMessage(noise) == null ? StringTable.Ze() : StringTable.ZE(), StringTable.ZF(),
			Encoding.UTF8.GetByteCount(DnsPacket.TruncateUtf8(new string('あ', 40), 63)));
	}
	/// <summary>
	/// Does nothing until frame 1540, which sets up the run and phase 1; after that, one phase step
	/// runs per call. lastTime is set only at frame 1540, so the 90-unit check caps the whole run,
	/// including phases whose own waits (60 in the update phases) would last longer.
	/// </summary>
	private void ProcessFrame(int frame) {
		// Captured before StartOnlineGame, so the frame-1540 log reports IsNet for the game that
		// was current before hosting.
		var initialGame = this.currentGame;
		var now = NetworkHelpers.Now;
		if (frame == 1540) {
			this.lastTime = now;
			PrintSelfTest();
			this.lobbyView = new MultiplayerView(CallbackCache.OnTestServerChosen, CallbackCache.OnTestServiceChosen, CallbackCache.OnTestLobbyJoin, CallbackCache.OnTestClose, CallbackCache.OnTestLobbyOptions) {
				Theme = this.theme
			};
			this.hud2.AddChild(this.lobbyView);
			ShowMessage(Translator.Translate(StringTable.fw()), Translator.Translate(StringTable.Jb()));
			FreeNode(ref this.dialogOverlay);
			// Hosts a game, then joins that same host on its BoundPort through playerStateSync, so
			// later phases exchange messages with themselves over the network.
			host = Session.StartHost(StringTable.cF(), 1, true, 0);
			ChangeDifficulty(host.MapNumber);
			StartOnlineGame(host);
			GD.Print(StringTable.Zf(), host.BoundPort, StringTable.Ww(), this.appState, StringTable.ZG(), initialGame.IsNet, StringTable.Zg());
			playerStateSync = Session.JoinAddress(StringTable.ZH(), host.BoundPort, StringTable.Zh());
			playerStateSync.PeerMessage = AddNotice;
			// A second, lower-level TcpConnection to the same port sends one RoomState with
			// Version 1; its handlers are attached before Start().
			var connection = new TcpConnection(StringTable.ZH(), host.BoundPort);
			connection.MessageReceived = LogEvent;
			connection.ErrorRaised = AppendLog;
			connection.Start();
			connection.EnqueueMessage(new RoomState {
				Kind = StringTable.ZI(),
				Name = StringTable.Zi(),
				Version = 1,
			});
			// lastTickTime marks host start; phase 1 prints the time since then multiplied by 1000
			// and truncated to int.
			this.phase = 1;
			this.lastTickTime = now;
			return;
		} else if (this.phase == 0)
			return;
		var game = this.currentGame;
		if (now - this.lastTime > 90) {
			GD.Print(StringTable.ZJ(), this.phase);
			// phase is also reset to 0, so any further calls return at the phase check while Quit
			// takes effect.
			GetTree().Quit();
			this.phase = 0;
			return;
		}
		// Waiting phases use "if the condition is unmet and the elapsed time is below the limit,
		// return", so a phase proceeds when its condition holds or its limit passes, and it logs
		// whatever state it finds, so a timeout still produces a log line.
		switch(this.phase) {
		case 1:
			// This phase has no limit of its own: it waits for a non-zero LocalId and at least one
			// remote player until the global 90-unit timeout.
			if (playerStateSync.LocalId == 0 || game.Players.Count == 0)
				break;
			GD.Print(StringTable.Zj(), playerStateSync.LocalId, StringTable.Ye(), playerStateSync.MapNumber, StringTable.ZK(),
				string.Join(StringTable.dZ(), playerStateSync.PlayerNames.OrderBy(CallbackCache.PlayerKey).Select(CallbackCache.PlayerEntryText)), StringTable.Zk(),
				string.Join(StringTable.dZ(), game.Players.Values.Select(CallbackCache.DescribePeer)), StringTable.Wr(),
				(int)((now - this.lastTickTime) * 1000));
			SendPlayerState(game, true);
			this.phase = 2;
			this.lastTickTime = now;
			return;
		case 2:
			var peer = game.Players.Values.FirstOrDefault();
			// Waits at least 45 frames after 1540 (at frame 1570, 30 < 45 keeps waiting) and until
			// the first remote player is alive with its GroundPosition within 0.2 of its Position,
			// sending local state every frame meanwhile.
			if (frame - 1540 < 45 || peer == null || !peer.IsAlive || (peer.Category.GroundPosition - peer.Position).Length() > 0.2f) {
				SendPlayerState(game, true);
				return;
			}
			GD.Print(StringTable.ZL(), peer.Category.GroundPosition,
				StringTable.Zl(), peer.Category.Root.Visible,
				StringTable.ZM(), peer.Category.Root.GetNodeOrNull(StringTable.cI()) != null,
				StringTable.Zm(), peer.Category.HeldWeapon?.Data.DisplayName,
				StringTable.ZN(), peer.Category.HeldWeapon?.SelectedIndex);
			// Aim is 1.5 above the peer's position, and Direction points from the peer to the
			// local player, normalized.
			playerStateSync.Send(new RoomState {
				Kind = StringTable.CE(), WeaponSlot = 1,
				Aim = RoomState.ToFloats(peer.Position + new Vector3(0f, 1.5f, 0f)),
				Direction = RoomState.ToFloats((game.PlayerPosition - peer.Position).Normalized()),
			});
			// Damage 30 to victim 0 in Zone 1 along +Z; phase 5 sends the same message shape with
			// Damage 9999 and Zone 0.
			playerStateSync.Send(new RoomState {
				Kind = StringTable.cL(),
				victim = 0,
				Damage = 30,
				Zone = 1,
				Direction = RoomState.ToFloats(new Vector3(0f, 0f, 1f)),
			});
			var chest = peer.Category.ChestWorld;
			var cameraPos = game.CameraPos;
			var direction = (chest - cameraPos).Normalized();
			// Casts a ray of length 500 from the camera toward the peer's chest; on a hit,
			// ApplyHit gets the hit player's Id, fields of the hit tuple and the current weapon's
			// Data, and xU is printed when nothing is hit.
			var hit = game.RaycastPlayers(cameraPos, direction, 500);
			GD.Print(StringTable.Zn(), hit.HasValue ? hit.Value.Item2.Item5 : StringTable.xU(), StringTable.yT(), hit?.Item1.Id);
			if (hit != null) {
				game.ApplyHit(hit.Value.Item1.Id, hit.Value.Item2.Item5, hit.Value.Item2.Item2, hit.Value.Item2.Item3, direction, game.Weapons[game.WeaponIndex].Data, hit.Value.Item2.Item1);
			}
			var toChest = chest - game.CameraPos;
			// atan2(-x, -z) gives 0 for a target along -Z, e.g. toChest (0, 0, -1), and π/2 for
			// (-1, 0, 0); pitch is asin of the normalized Y, e.g. Y = 0.5 gives about 0.524
			// radians.
			var yaw = Mathf.Atan2(-toChest.X, -toChest.Z);
			var pitch = Mathf.Asin(toChest.Normalized().Y);
			game.Yaw = yaw;
			game.ViewPitch = pitch;
			// Input.Press gets the fire binding here, and Input.Release gets the same binding on each
			// phase-3 frame.
			game.Input.Press(GameSettings.Instance.GetKeyBinding(GameAction.Fire));
			this.phase = 3;
			this.lastTickTime = now;
			return;
		case 3:
			game.Input.Release(GameSettings.Instance.GetKeyBinding(GameAction.Fire));
			if (now - this.lastTickTime < 0.6)
				return;
			GD.Print(StringTable.ZO(), game.Health,
				StringTable.Yh(), game.Stats.Hits, StringTable.YH(), game.Stats.Shots, StringTable.Zo(),
				string.Join(StringTable.dZ(), killFeed.Select(CallbackCache.DescribeMessage)));
			// Baselines are taken before the next message, so phase 4 prints a change in Stats.Kills
			// and phase 5 a change in Corpses.Count, not totals.
			this.baselineScore = game.Stats.Kills;
			this.baselineCount = game.Corpses.Count;
			playerStateSync.Send(new RoomState { Kind = StringTable.ck(), killer = 0, HeadShot = true, });
			this.phase = 4;
			this.lastTickTime = now;
			return;
		case 4:
			var target = game.Players.Values.First();
			// Continues once the first remote player's Category reports not alive, or after 3
			// units.
			if (target.Category.IsAlive && now - this.lastTickTime < 3)
				return;
			GD.Print(StringTable.ZP(), game.Stats.Kills - this.baselineScore,
				StringTable.Zp(), game.Stats.Headshots, StringTable.ZQ(), target.Category.IsAlive, StringTable.Yi(), target.Level);
			SendPlayerState(game, true);
			this.phase = 5;
			this.lastTickTime = now;
			return;
		case 5:
			var respawned = game.Players.Values.First();
			// Keeps sending local state while the peer is still down, for up to 3 units, then logs
			// the corpses added since the baseline and whether the newest corpse lacks the cI
			// child node.
			if (!respawned.Category.IsAlive && now - this.lastTickTime < 3) {
				SendPlayerState(game, true);
				return;
			}
			GD.Print(StringTable.Zq(), game.Corpses.Count - this.baselineCount,
				StringTable.ZR(), respawned.Category.IsAlive,
				StringTable.Zr(), game.Corpses.Count > 0 && game.Corpses[^1].Root.GetNodeOrNull(StringTable.cI()) == null);
			// Cleared so phase 7's checks see only kill-feed entries produced after this point.
			this.killFeed.Clear();
			playerStateSync.Send(new RoomState {
				Kind = StringTable.cL(),
				victim = 0,
				Damage = 9999,
				Zone = 0,
				Direction = RoomState.ToFloats(new Vector3(0f, 0f, 1f)),
			});
			this.phase = 6;
			this.lastTickTime = now;
			return;
		case 6:
			// Waits for the local game to report not alive, or for 3 units.
			if (game.IsAlive && now - this.lastTickTime < 3)
				return;
			GD.Print(StringTable.ZS(), game.IsAlive, StringTable.Yi(), game.Stats.Deaths, StringTable.wb(), game.Health);
			game.TimeSinceDeath = 4.19f;
			this.phase = 7;
			this.lastTickTime = now;
			return;
		case 7:
			// Waits, up to 3 units, while the local game is not alive or the kill feed has no
			// IsTrackedMessage entry.
			if (!game.IsAlive || !killFeed.Any(CallbackCache.IsTrackedMessage))
				if (now - this.lastTickTime < 3)
					return;
			GD.Print(StringTable.Zs(), game.IsAlive, StringTable.wb(), game.Health, StringTable.wC(), game.Ammo2,
				StringTable.ZT(), string.Join(StringTable.dZ(), killFeed.Where(CallbackCache.IsListedMessage).Select(CallbackCache.DescribeListedMessage)));
			// Input.Press and Input.Release both get Tab within one frame, and ShowScoreboard and the
			// Scoreboard text are read between the two calls.
			game.Input.Press((int)Key.Tab);
			GD.Print(StringTable.Zt(), game.ShowScoreboard, StringTable.ZU(), game.Scoreboard.Replace(StringTable.co(), StringTable.BU()));
			game.Input.Release((int)Key.Tab);
			playerStateSync.Stop2();
			this.phase = 8;
			this.lastTickTime = now;
			return;
		case 8:
			if (game.Players.Count > 0 && now - this.lastTickTime < 3)
				return;
			GD.Print(StringTable.Zu(), game.Players.Count, StringTable.ZK(), host.PlayerNames.Count, StringTable.ZV(), this.EventLog, StringTable.xn());
			QuitToTitle();
			GD.Print(StringTable.Zv(), game.IsNet, StringTable.Ww(), this.appState, StringTable.WX(), this.titleView != null);
			FreeNode(ref this.lobbyView);
			// The value must be two integers joined by ':'; e.g. "5000:6000" sets localPort 5000
			// and minPlayers 6000. Any other number of parts goes to phase 10, and int.Parse
			// throws on non-numeric parts.
			var endpoint = System.Environment.GetEnvironmentVariable(StringTable.ZW());
			if (!string.IsNullOrEmpty(endpoint)) {
				var parts = endpoint.Split(':');
				if (parts != null && parts.Length == 2) {
					this.localPort = int.Parse(parts[0]);
					this.minPlayers = int.Parse(parts[1]);
					peerOne = Session.JoinAddress(StringTable.ZH(), int.Parse(parts[0]), StringTable.Zw());
					peerOne.StateReceived = SetRoomInfo;
					// The second number is spliced between ZX and XC to form peerTwo's address,
					// and .Value needs ParseAddress to succeed.
					peerTwo = Session.Join(NetworkHelpers.ParseAddress(StringTable.ZX() + parts[1] + StringTable.XC()).Value, StringTable.Zx(), null, 0);
					peerTwo.StateReceived = SetRoundInfo;
					peerTwo.PeerMessage = AppendRoundInfo;
					this.phase = 9;
					this.lastTickTime = now;
				} else
					this.phase = 10;
			} else
				this.phase = 10;
			// break ends this call just as return does, because the switch is the method's last
			// statement; the next phase runs on the next frame.
			break;
		case 9:
			// Waits up to 6 units for both RoomInfo and RoundInfo. Until 6.5 units, while
			// RoundInfo lacks the ZY text, peerOne sends an alive state at Vector3.One each frame,
			// and between 6 and 6.5 one last send precedes the log.
			if (this.RoomInfo == null || this.RoundInfo == null)
				if (now - this.lastTickTime < 6)
					return;
			if (now - this.lastTickTime < 6.5 && this.RoundInfo != null && !this.RoundInfo.Contains(StringTable.ZY())) {
				peerOne.Send(new RoomState { Kind = StringTable.cj(), Position = RoomState.ToFloats(Vector3.One), alive = true });
				if (now - this.lastTickTime < 6)
					return;
			}
			GD.Print(StringTable.Zy(), this.RoomInfo ?? StringTable.xU(), StringTable.ZZ(), this.RoundInfo ?? StringTable.xU());
			peerOne.Stop2();
			peerTwo.Stop2();
			// lastTickTime is not reset, so phase 14's 7-unit wait counts from when phase 8 set
			// it.
			this.phase = 14;
			break;
		case 14:
			if (now - this.lastTickTime < 7)
				return;
			// CurrentMatch joins the second port again and goes to BeginSession, then arenaPeer
			// joins localPort as another player.
			CurrentMatch = Session.Join(NetworkHelpers.ParseAddress($"{StringTable.ZX()}{this.minPlayers}{StringTable.XC()}").Value, StringTable.Zz(), null, 0);
			BeginSession(CurrentMatch);
			arenaPeer = Session.JoinAddress(StringTable.ZH(), this.localPort, StringTable.ao());
			this.phase = 15;
			this.lastTickTime = now;
			return;
		case 15:
			// Proceeds when the game uses CurrentMatch, appState is Playing, a remote player
			// exists and arenaPeer has an id, or after 8 units; the message names
			// CurrentMatch.LocalId as killer.
			if (game.Match != this.CurrentMatch || this.appState != AppState.Playing || game.Players.Count < 1 || arenaPeer.LocalId == 0)
				if (now - this.lastTickTime < 8)
					return;
			arenaPeer.Send(new RoomState {
				Kind = StringTable.ck(), killer = CurrentMatch.LocalId, HeadShot = true,
			});
			this.phase = 16;
			this.lastTickTime = now;
			return;
		case 16:
			var entry = CurrentMatch.Scores.Find(IsCurrentMatchTarget);
			// Waits up to 3 units for the IsCurrentMatchTarget entry to reach Level 1, and -1 is
			// logged when no entry exists.
			if (entry == null || entry.Level < 1)
				if (now - this.lastTickTime < 3)
					return;
			GD.Print(StringTable.zA(), CurrentMatch.Mode, StringTable.za(), CurrentMatch.Phase, StringTable.zB(),
				CurrentMatch.Left <= 10.5f, StringTable.zb(),
				CurrentMatch.Scores.Count > 0 && CurrentMatch.Scores[0].Id == CurrentMatch.LocalId, StringTable.zC(),
				entry?.Level ?? -1, StringTable.yt(), CurrentMatch.Scores.Count, StringTable.zc(),
				game.Scoreboard.Replace(StringTable.co(), StringTable.BU()), StringTable.xn());
			this.phase = 17;
			this.lastTickTime = now;
			return;
		case 17:
			// Phases 17 and 18 wait for Phase to equal the @do and then the ch values, with limits
			// of 15 and 5 units.
			if (CurrentMatch.Phase != StringTable.@do())
				if (now - this.lastTickTime < 15)
					return;
			GD.Print(StringTable.zD(), CurrentMatch.Phase, StringTable.zd(), CurrentMatch.DisplayName, StringTable.zC(), CurrentMatch.Capacity,
				StringTable.zE(), game.NetFrozen);
			this.phase = 18;
			this.lastTickTime = now;
			return;
		case 18:
			if (CurrentMatch.Phase != StringTable.ch())
				if (now - this.lastTickTime < 5)
					return;
			game.Input.Press((int)Key.Key3);
			// Key3 goes to Input.Press while arenaPeer calls SetVote(3); phase 19 then calls Input.Release
			// with Key3.
			arenaPeer.SetVote(3);
			this.phase = 19;
			this.lastTickTime = now;
			return;
		case 19:
			game.Input.Release((int)Key.Key3);
			// Continues when Votes[2] reaches 2, or after 3 units.
			if (CurrentMatch.Votes[2] < 2 && now - this.lastTickTime < 3)
				return;
			GD.Print(StringTable.ze(), CurrentMatch.Phase, StringTable.zF(), CurrentMatch.Vote, StringTable.zf(), string.Join(StringTable.dZ(), CurrentMatch.Votes), StringTable.zE(), game.NetFrozen);
			this.phase = 20;
			this.lastTickTime = now;
			return;
		case 20:
			// Waits up to 10 units for Phase cl, Level.Stage 3 and a game still tied to
			// CurrentMatch.
			if (CurrentMatch.Phase != StringTable.cl() || currentGame.Level.Stage != 3 || currentGame.Match != CurrentMatch)
				if (now - this.lastTickTime < 10)
					return;
			GD.Print(StringTable.zG(), CurrentMatch.Phase, StringTable.xP(), currentGame.Level.Stage, StringTable.zg(), currentGame.Match == CurrentMatch, StringTable.zE(), currentGame.NetFrozen,
				StringTable.YI(), currentGame.Stats.Kills, StringTable.zH(), currentGame.Players.Count, StringTable.Ww(), this.appState);
			QuitToTitle();
			arenaPeer.Stop2();
			// probePeer joins with the zI text and 2, and phase 21 waits for Level.Stage to become 2
			// and for probePeer.Room to be set.
			probePeer = Session.Join(NetworkHelpers.ParseAddress($"{StringTable.ZX()}{this.minPlayers}{StringTable.XC()}").Value, StringTable.zh(), StringTable.zI(), 2);
			BeginSession(probePeer);
			this.phase = 21;
			this.lastTickTime = now;
			return;
		case 21:
			if (currentGame.Match != probePeer || probePeer.Room == null || currentGame.Level.Stage != 2)
				if (now - this.lastTickTime < 8)
					return;
			this.lobbyCode = probePeer.Room;
			var firstAddress = NetworkHelpers.ParseAddress($"{StringTable.zi()}{this.localPort}");
			// The room code that probePeer received is reused in lowercase, while sessionSlot9
			// uses the zK text; ErrorRaised goes to SetStatus and SetProfilePath, and phase 22
			// waits for ProfilePath.
			sessionSlot8 = Session.Join(firstAddress.Value, StringTable.zJ(), this.lobbyCode?.ToLowerInvariant(), 0);
			sessionSlot8.ErrorRaised = this.SetStatus;
			var secondAddress = NetworkHelpers.ParseAddress($"{StringTable.zi()}{this.localPort}");
			sessionSlot9 = Session.Join(secondAddress.Value, StringTable.zj(), StringTable.zK(), 0);
			sessionSlot9.ErrorRaised = SetProfilePath;
			this.phase = 22;
			this.lastTickTime = now;
			return;
		case 22:
			if (currentGame.Players.Count < 1 || this.ProfilePath == null)
				if (now - this.lastTickTime < 5)
					return;
			GD.Print(StringTable.zk(), probePeer.Mode, StringTable.zL(), Session.IsValidRoomCode(this.lobbyCode), StringTable.xP(), currentGame.Level.Stage, StringTable.zl(), currentGame.Players.Count,
				StringTable.zM(), sessionSlot8.Mode, StringTable.zm(), this.ProfilePath, StringTable.xn());
			this.phase = 23;
			this.lastTickTime = now;
			return;
		case 23:
			// Waits up to 16 units for appState to return to Title, then frees the dialog and
			// stops both sessions.
			if (this.appState != AppState.Title)
				if (now - this.lastTickTime < 16)
					return;
			GD.Print(StringTable.zN(), this.appState, StringTable.zn(), probePeer.Phase, StringTable.ZG(), currentGame.IsNet, StringTable.zO(), this.StatusText != null);
			FreeNode(ref this.dialogOverlay);
			sessionSlot8.Stop2();
			sessionSlot9.Stop2();
			this.phase = 10;
			break;
		case 10:
			GD.Print(StringTable.zo());
			RunStartupDiagnostics();
			var updateUri = System.Environment.GetEnvironmentVariable(StringTable.zP());
			var updateDirectory = System.Environment.GetEnvironmentVariable(StringTable.zp());
			// The update phases run only when both variables are set; each CheckForUpdate task is
			// stored in nameTask and polled on later frames.
			if (!string.IsNullOrEmpty(updateUri) && !string.IsNullOrEmpty(updateDirectory)) {
				UpdateManager.UpdateUri = new Uri(updateUri);
				UpdateManager.ExecutableDirectory = updateDirectory;
				UpdateManager.MinimumAllowedVersion = 11;
				UpdateManager.ShouldProceed = CallbackCache.AllowUpdate;
				UpdateManager.ApplyAction = SetResult;
				// VerifyManifest is printed before the check (Item2) and again in phase 11
				// (Item1).
				GD.Print(StringTable.zQ(), IntegrityVerifier.VerifyManifest(updateDirectory).Item2);
				this.nameTask = UpdateManager.CheckForUpdate(false);
				this.phase = 11;
				this.lastTickTime = now;
				return;
			} else
				this.phase = 12;
			break;
		case 11:
			// Result is read only when IsCompleted, since Task.Result on an unfinished task would
			// block the frame; after 60 units, zR is printed instead.
			if (!this.nameTask.IsCompleted)
				if (now - this.lastTickTime < 60)
					return;
			GD.Print(StringTable.zq(), this.nameTask.IsCompleted ? this.nameTask.Result : StringTable.zR(), StringTable.zr(), this.ResultText, StringTable.zS(),
				IntegrityVerifier.VerifyManifest(UpdateManager.ExecutableDirectory).Item1);
			// Repeats the check with MinimumAllowedVersion 99 instead of 11, so phase 13 logs the
			// outcome under the raised minimum.
			UpdateManager.ResetState();
			UpdateManager.MinimumAllowedVersion = 99;
			this.nameTask = UpdateManager.CheckForUpdate(false);
			this.phase = 13;
			this.lastTickTime = now;
			return;
		case 13:
			if (!this.nameTask.IsCompleted)
				if (now - this.lastTickTime < 20)
					return;
			GD.Print(StringTable.zs(), this.nameTask.IsCompleted ? this.nameTask.Result : StringTable.zR());
			var installDirectory = System.Environment.GetEnvironmentVariable(StringTable.zT());
			var profileDirectory = System.Environment.GetEnvironmentVariable(StringTable.zt());
			if (!string.IsNullOrEmpty(installDirectory) && !string.IsNullOrEmpty(profileDirectory)) {
				UpdateManager.ExecutableDirectory = installDirectory;
				UpdateManager.UserProfileDirectory = profileDirectory;
				UpdateManager.ResetState();
				UpdateManager.MinimumAllowedVersion = 11;
				UpdateManager.OnInstalled = BuildResult;
				// Cleared so any ResultText printed in phase 30 was set after this point.
				this.ResultText = null;
				this.nameTask = UpdateManager.CheckForUpdate(true);
				this.phase = 30;
				this.lastTickTime = now;
				return;
			} else
				this.phase = 12;
			break;
		case 30:
			if (!this.nameTask.IsCompleted)
				if (now - this.lastTickTime < 60)
					return;
			GD.Print(StringTable.zU(), this.nameTask.IsCompleted ? this.nameTask.Result : StringTable.zR(), StringTable.YE(), this.ResultText, StringTable.zu(), UpdateManager.Blocking);
			var alternateUri = System.Environment.GetEnvironmentVariable(StringTable.zV());
			if (!string.IsNullOrEmpty(alternateUri)) {
				UpdateManager.UpdateUri = new Uri(alternateUri);
				// ExecutableDirectory returns to the zp directory used in phase 10 before the
				// alternate URI is checked.
				UpdateManager.ExecutableDirectory = System.Environment.GetEnvironmentVariable(StringTable.zp());
				UpdateManager.ResetState();
				UpdateManager.MinimumAllowedVersion = 11;
				this.nameTask = UpdateManager.CheckForUpdate(true);
				this.phase = 31;
				this.lastTickTime = now;
				return;
			} else
				this.phase = 12;
			break;
		case 31:
			if (!this.nameTask.IsCompleted)
				if (now - this.lastTickTime < 60)
					return;
			GD.Print(StringTable.zv(), this.nameTask.IsCompleted ? this.nameTask.Result : StringTable.zR(), StringTable.zW(), UpdateManager.Busy);
			this.phase = 12;
			break;
		case 12:
			GD.Print(StringTable.zw());
			this.phase = 0;
			GetTree().Quit();
			break;
		}
	}
}
}
