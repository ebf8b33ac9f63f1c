/*
 * Runs one match session either as the host, which listens on TCP, advertises itself through
 * MdnsResponder and relays traffic between admitted peers, or as a client holding a single
 * connection to a host. Host connections start out pending and become peers only after a version 2
 * hello, which assigns the next numeric id. After that, their messages are stamped with that id
 * and relayed. Clients apply the host's welcome and state messages to the phase, map, names, votes
 * and scores fields, then pass events to the Action callbacks. Once the session is stopped,
 * incoming and outgoing messages are ignored.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Connections;
using Godot;

namespace Engine
{
	public sealed class Session
	{
		public enum Role
		{
			Host,
			Client
		}

		/// <summary>
		/// Fixed at construction. Host-only branches in Send, Stop2 and the error text in OnError
		/// depend on it.
		/// </summary>
		public readonly Role LocalRole;

		public readonly string LocalName;

		/// <summary>
		/// Stays 0 on the host, which is also id 0 in PlayerNames and as a hit victim. A client
		/// takes its value from the welcome message.
		/// </summary>
		public int LocalId;

		public int MapNumber = 1;

		public Action<RoomState> PeerMessage;

		public Action<RoomState> StateReceived;

		public Action<string> NoticeRaised;

		public Action<string> ErrorRaised;

		public Action<int> MapChanged;

		public readonly Dictionary<int, string> PlayerNames = new Dictionary<int, string>();

		public string RoomCode;

		public string Mode;

		public string Room;

		public string Phase = AppHost.StringTable.aI();

		/// <summary>
		/// Absolute time in seconds on the Time.GetTicksMsec clock. Left counts down against it.
		/// </summary>
		public double PhaseDeadline;

		public int Capacity;

		/// <summary>
		/// Admitted peers by id. Ids start at 1 and are never reused, so 0 and -1 never name a
		/// peer.
		/// </summary>
		private readonly Dictionary<int, ConnectionBase> peers = new Dictionary<int, ConnectionBase>();

		/// <summary>
		/// Connections that have not yet sent a valid hello. There are at most 16 at once, and each
		/// is dropped after 10 seconds if it is still here.
		/// </summary>
		private readonly HashSet<ConnectionBase> pendingPeers = new HashSet<ConnectionBase>();

		private int nextPeerId = 1;

		private TcpListener listener;

		private CancellationTokenSource acceptCancellation;

		private MdnsResponder mdns;

		private ConnectionBase connection;

		private bool stopped;

		public List<ProfileDetail> Scores = new List<ProfileDetail>();

		public int[] Votes = new int[3];

		public int Vote;

		private int boundPort;

		public string DisplayName = AppHost.StringTable.aI();

		/// <summary>
		/// True only when Mode is one of the two values a welcome message is allowed to set. Phase,
		/// vote and score updates are applied only then.
		/// </summary>
		public bool Managed
		{
			get
			{
				if (!(Mode == AppHost.StringTable.cB()))
				{
					return Mode == AppHost.StringTable.cc();
				}
				return true;
			}
		}

		public bool Frozen
		{
			get
			{
				if (!Managed || (!(Phase == AppHost.StringTable.@do()) && !(Phase == AppHost.StringTable.ch())))
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Seconds left in the phase, floored at zero. For example, a deadline of 130.0 with the
		/// clock at 125.5 gives 4.5.
		/// </summary>
		public float Left => (float)Math.Max(0.0, PhaseDeadline - Time.GetTicksMsec() / 1000.0);

		private Session(Role role, string name)
		{
			LocalRole = role;
			LocalName = NetworkHelpers.SanitizeName(name);
		}

		public bool IsHost => LocalRole == Role.Host;

		public int PeerCount => peers.Count;

		public int BoundPort
		{
			get
			{
				return boundPort;
			}
			private set
			{
				boundPort = value;
			}
		}

		/// <summary>
		/// A code must be exactly six characters, each drawn from the set returned by
		/// StringTable.aiE(). Null fails.
		/// </summary>
		public static bool IsValidRoomCode(string code)
		{
			if (code == null || code.Length != 6 || code.Any((char ch) => !AppHost.StringTable.aiE().Contains(ch)))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Phases other than the three known ones are ignored entirely, so Phase and the deadline
		/// stay unchanged. A missing or non-finite time left counts as 0, and values are clamped to
		/// 0..7200 seconds, so 9000 becomes 7200.
		/// </summary>
		public void ApplyState(RoomState state)
		{
			string phase = state.phase;
			if (phase != AppHost.StringTable.cl() && phase != AppHost.StringTable.@do() && phase != AppHost.StringTable.ch())
			{
				return;
			}
			Phase = phase;
			float left = 0f;
			if (state.TimeLeft.HasValue && float.IsFinite(state.TimeLeft.Value))
			{
				left = Math.Clamp(state.TimeLeft.Value, 0f, 7200f);
			}
			PhaseDeadline = (double)Time.GetTicksMsec() / 1000.0 + (double)left;
			if (phase == AppHost.StringTable.@do())
			{
				// In this phase the name and Capacity are refreshed, with Capacity taken from
				// Kills and clamped to 0..100000.
				DisplayName = ((state.Name == null) ? AppHost.StringTable.aI() : NetworkHelpers.SanitizeName(state.Name));
				Capacity = Math.Clamp(state.Kills ?? 0, 0, 100000);
			}
			if (phase == AppHost.StringTable.ch())
			{
				Vote = 0;
				SetVotes(state.votes);
			}
		}

		/// <summary>
		/// Builds a new three-slot array instead of editing the current one. Missing slots stay 0,
		/// extra entries are dropped, and counts are clamped to 0..1000.
		/// </summary>
		public void SetVotes(int[] votes)
		{
			int[] array = new int[3];
			if (votes != null)
			{
				for (int i = 0; i < Math.Min(3, votes.Length); i++)
				{
					array[i] = Math.Clamp(votes[i], 0, 1000);
				}
			}
			Votes = array;
		}

		/// <summary>
		/// Keeps at most the first 64 entries and skips nulls. It copies each entry with a
		/// sanitized name and a clamped level and rank.
		/// </summary>
		public void SetScores(List<ProfileDetail> scores)
		{
			List<ProfileDetail> list = new List<ProfileDetail>();
			if (scores != null)
			{
				foreach (ProfileDetail item in scores.Take(64))
				{
					if (item != null)
					{
						list.Add(new ProfileDetail
						{
							Id = item.Id,
							Name = NetworkHelpers.SanitizeName(item.Name ?? AppHost.StringTable.aI()),
							Level = Math.Clamp(item.Level, 0, 100000),
							Rank = Math.Clamp(item.Rank, 0, 100000)
						});
					}
				}
			}
			Scores = list;
		}

		/// <summary>
		/// Sends only during the phase that ApplyState resets votes for, only for maps 1..3, and
		/// only when the choice differs from the one already sent.
		/// </summary>
		public void SetVote(int map)
		{
			if (Phase != AppHost.StringTable.ch() || map < 1 || map > 3 || map == Vote)
			{
				return;
			}
			Vote = map;
			Send(new RoomState
			{
				Kind = AppHost.StringTable.ch(),
				Map = map
			});
		}

		/// <summary>
		/// The host registers itself as player 0. The map is clamped to 1..3.
		/// </summary>
		public static Session StartHost(string name, int map, bool loopbackOnly = false, int port = 47777)
		{
			Session session = new Session(Role.Host, name)
			{
				MapNumber = Math.Clamp(map, 1, 3)
			};
			session.PlayerNames[0] = session.LocalName;
			TcpListener tcpListener;
			if (loopbackOnly)
			{
				tcpListener = new TcpListener(IPAddress.Loopback, port);
			}
			else
			{
				// This tries a dual-mode IPv6 listener so that IPv4 clients can connect too. If
				// that fails, it falls back to IPv4 on any address.
				try
				{
					tcpListener = new TcpListener(IPAddress.IPv6Any, port);
					tcpListener.Server.DualMode = true;
				}
				catch (System.Exception)
				{
					tcpListener = new TcpListener(IPAddress.Any, port);
				}
			}
			tcpListener.Start(16);
			session.listener = tcpListener;
			// Read back from the socket, so it holds the real port even when port 0 asks the
			// system to choose one.
			session.BoundPort = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
			session.acceptCancellation = new CancellationTokenSource();
			CancellationToken token = session.acceptCancellation.Token;
			// The accept loop runs on a pool task and passes each client to PostToMainThread
			// instead of touching session state itself. A failure not caused by cancellation
			// reports an error, and either way the loop ends.
			Task.Run(async () =>
			{
				while (!token.IsCancellationRequested)
				{
					TcpClient client;
					try
					{
						client = await tcpListener.AcceptTcpClientAsync(token).ConfigureAwait(false);
					}
					catch (System.Exception)
					{
						if (!token.IsCancellationRequested)
						{
							NetworkHelpers.PostToMainThread(() => session.ErrorRaised?.Invoke(Translator.Translate(AppHost.StringTable.aie())));
						}
						return;
					}
					NetworkHelpers.PostToMainThread(() => session.AcceptClient(client));
				}
			});
			if (!loopbackOnly)
			{
				// Advertises the host name plus a label for the chosen map on the bound port. This
				// is skipped for loopback-only sessions.
				session.mdns = new MdnsResponder(session.LocalName + AppHost.StringTable.aAU() + NetworkHelpers.GetLevelLabel(session.MapNumber), session.BoundPort);
				session.mdns.Start();
			}
			return session;
		}

		private void AcceptClient(TcpClient client)
		{
			// Extra clients are closed at once while 16 connections are already pending or after
			// the session has stopped.
			if (stopped || pendingPeers.Count >= 16)
			{
				try
				{
					client.Close();
				}
				catch (System.Exception)
				{
				}
				return;
			}
			TcpConnection peer = new TcpConnection(client);
			pendingPeers.Add(peer);
			// If the peer is still pending after 10 seconds, it never completed a valid hello and
			// is shut down. Admitted peers have already left the set, so Remove returns false for
			// them.
			NetworkHelpers.ScheduleAfter(10.0, () =>
			{
				if (pendingPeers.Remove(peer))
				{
					peer.Shutdown();
				}
			});
			peer.MessageReceived = message => HandlePeerMessage(message, peer);
			peer.ErrorRaised = error => RemovePeer(peer);
			peer.Start();
		}

		/// <summary>
		/// Linear scan by reference. This costs little because admission keeps the peer count below
		/// 8.
		/// </summary>
		private int? FindPeerId(ConnectionBase peer)
		{
			foreach (KeyValuePair<int, ConnectionBase> entry in peers)
			{
				if ((object)entry.Value == (object)peer)
				{
					return entry.Key;
				}
			}
			return null;
		}

		private void HandlePeerMessage(RoomState message, ConnectionBase peer)
		{
			if (stopped)
			{
				return;
			}
			int? peerId = FindPeerId(peer);
			// An unadmitted connection may only send the hello kind with Version 2, which matches
			// what CreateClient sends. Anything else gets an error reply, and shutdown is
			// scheduled 0.3 seconds later.
			if (!peerId.HasValue)
			{
				if (message.Kind != AppHost.StringTable.ZI() || message.Version != 2)
				{
					peer.EnqueueMessage(new RoomState
					{
						Kind = AppHost.StringTable.aAu(),
						Message = Translator.Translate(AppHost.StringTable.@is())
					});
					ScheduleShutdown(peer);
					return;
				}
				// This counts the host as a player. With 6 peers, 6 + 1 = 7 admits a seventh. With
				// 7 peers, 8 >= 8 rejects the next one, so there are at most 8 players in total.
				if (peers.Count + 1 >= 8)
				{
					peer.EnqueueMessage(new RoomState
					{
						Kind = AppHost.StringTable.aAu(),
						Message = Translator.Translate(AppHost.StringTable.iU())
					});
					ScheduleShutdown(peer);
					return;
				}
				int id = nextPeerId++;
				pendingPeers.Remove(peer);
				peers[id] = peer;
				string name = NetworkHelpers.SanitizeName(message.Name ?? AppHost.StringTable.aI());
				PlayerNames[id] = name;
				// The list includes the host and the newcomer, so the welcome gives a complete
				// roster.
				List<ProfileSummary> players = PlayerNames.Select(entry => new ProfileSummary
				{
					Id = entry.Key,
					Name = entry.Value
				}).ToList();
				peer.EnqueueMessage(new RoomState
				{
					Kind = AppHost.StringTable.aAV(),
					Id = id,
					Map = MapNumber,
					players = players
				});
				// Existing peers learn of the join. The newcomer is excluded because the welcome
				// already lists it.
				Broadcast(new RoomState
				{
					Kind = AppHost.StringTable.cK(),
					Id = id,
					Name = name
				}, id);
				PeerMessage?.Invoke(new RoomState
				{
					Kind = AppHost.StringTable.cK(),
					Id = id,
					Name = name
				});
				NoticeRaised?.Invoke(Translator.Translate(name + AppHost.StringTable.aAv()));
				return;
			}
			int sender = peerId.Value;
			// Overwrites whatever Id the peer sent, so relayed messages always carry the id of the
			// connection they came from.
			message.Id = sender;
			string kind = message.Kind;
			if (kind == AppHost.StringTable.cj() || kind == AppHost.StringTable.CE() || kind == AppHost.StringTable.ck())
			{
				Broadcast(message, sender);
				PeerMessage?.Invoke(message);
				return;
			}
			// Other kinds from peers are dropped. A hit needs a victim id.
			if (kind != AppHost.StringTable.cL() || !message.victim.HasValue)
			{
				return;
			}
			int victim = message.victim.Value;
			// Missing or non-finite damage becomes 0, and the result is clamped to 0..250, so NaN
			// becomes 0 and 900 becomes 250.
			float damage = 0f;
			if (message.Damage.HasValue && float.IsFinite(message.Damage.Value))
			{
				damage = message.Damage.Value;
			}
			message.Damage = Math.Clamp(damage, 0f, 250f);
			// Victim 0 is the host, so the hit is raised locally instead of being sent. Hits on
			// unknown ids are dropped.
			if (victim == 0)
			{
				PeerMessage?.Invoke(message);
				return;
			}
			if (peers.TryGetValue(victim, out ConnectionBase target))
			{
				target.EnqueueMessage(message);
			}
		}

		private static void ScheduleShutdown(ConnectionBase peer)
		{
			NetworkHelpers.ScheduleAfter(0.3, peer.Shutdown);
		}

		/// <summary>
		/// Called from a connection error. Pending connections are just forgotten. Admitted ones
		/// lose their id and name, and while the session runs, everyone is told.
		/// </summary>
		private void RemovePeer(ConnectionBase peer)
		{
			pendingPeers.Remove(peer);
			int? peerId = FindPeerId(peer);
			if (!peerId.HasValue)
			{
				return;
			}
			int id = peerId.Value;
			peers.Remove(id);
			// Read before removal so the notice can still use the name, with StringTable.cm() as
			// the fallback.
			string name = PlayerNames.TryGetValue(id, out string known) ? known : AppHost.StringTable.cm();
			PlayerNames.Remove(id);
			if (stopped)
			{
				return;
			}
			Broadcast(new RoomState
			{
				Kind = AppHost.StringTable.cJ(),
				Id = id
			}, id);
			PeerMessage?.Invoke(new RoomState
			{
				Kind = AppHost.StringTable.cJ(),
				Id = id
			});
			NoticeRaised?.Invoke(Translator.Translate(name + AppHost.StringTable.aAW()));
		}

		/// <summary>
		/// Passing -1 reaches every peer, because peer ids start at 1.
		/// </summary>
		private void Broadcast(RoomState message, int exceptId)
		{
			foreach (KeyValuePair<int, ConnectionBase> entry in peers)
			{
				if (entry.Key != exceptId)
				{
					entry.Value.EnqueueMessage(message);
				}
			}
		}

		public static Session Join(ServerAddress address, string name, string room = null, int map = 0)
		{
			ConnectionBase transport;
			if (!address.IsWebSocket)
			{
				transport = new TcpConnection(address.Host, address.Port);
			}
			else
			{
				transport = new WebSocketConnection(address.Url);
			}
			return CreateClient(transport, name, room, map);
		}

		public static Session JoinAddress(string host, int port, string name)
		{
			return CreateClient(new TcpConnection(host, port), name, null, 0);
		}

		/// <summary>
		/// Handlers are attached before Start so no early message or error is missed. The hello is
		/// queued right after.
		/// </summary>
		private static Session CreateClient(ConnectionBase transport, string name, string room, int map)
		{
			Session session = new Session(Role.Client, name)
			{
				connection = transport,
				RoomCode = room
			};
			transport.MessageReceived = session.OnMessage;
			transport.ErrorRaised = session.OnError;
			transport.Start();
			RoomState hello = new RoomState
			{
				Kind = AppHost.StringTable.ZI(),
				Name = session.LocalName,
				Version = 2
			};
			// Room and map are sent only when a room is given, and the map only when it is in
			// 1..3.
			if (!string.IsNullOrEmpty(room))
			{
				hello.Room = room;
				if (map >= 1 && map <= 3)
				{
					hello.Map = map;
				}
			}
			transport.EnqueueMessage(hello);
			return session;
		}

		private void OnMessage(RoomState message)
		{
			if (stopped)
			{
				return;
			}
			string kind = message.Kind;
			// The welcome sets the local id and map and merges up to 64 names. It accepts only the
			// two known modes and keeps Room only for the second mode with a valid code.
			if (kind == AppHost.StringTable.aAV())
			{
				LocalId = message.Id ?? 0;
				MapNumber = Math.Clamp(message.Map ?? 1, 1, 3);
				foreach (ProfileSummary player in (message.players ?? new List<ProfileSummary>()).Take(64))
				{
					if (player != null)
					{
						PlayerNames[player.Id] = NetworkHelpers.SanitizeName(player.Name);
					}
				}
				string mode = message.Mode;
				if (mode != AppHost.StringTable.cB() && mode != AppHost.StringTable.cc())
				{
					Mode = null;
				}
				else
				{
					Mode = message.Mode;
				}
				Room = ((Mode == AppHost.StringTable.cc() && IsValidRoomCode(message.Room)) ? message.Room : null);
				if (Managed)
				{
					ApplyState(message);
					if (message.votes != null)
					{
						SetVotes(message.votes);
					}
				}
				StateReceived?.Invoke(message);
			}
			else if (kind == AppHost.StringTable.cK())
			{
				if (message.Id.HasValue)
				{
					int id = message.Id.Value;
					string name = NetworkHelpers.SanitizeName(message.Name ?? AppHost.StringTable.aI());
					PlayerNames[id] = name;
					NoticeRaised?.Invoke(Translator.Translate(name + AppHost.StringTable.aAv()));
				}
				PeerMessage?.Invoke(message);
			}
			else if (kind == AppHost.StringTable.cJ())
			{
				if (message.Id.HasValue)
				{
					int id = message.Id.Value;
					// The notice is built before the name is removed, so it can still show the
					// leaving player.
					NoticeRaised?.Invoke(Translator.Translate((PlayerNames.TryGetValue(id, out var value) ? value : AppHost.StringTable.cm()) + AppHost.StringTable.aAW()));
					PlayerNames.Remove(id);
				}
				PeerMessage?.Invoke(message);
			}
			else if (kind == AppHost.StringTable.aAw())
			{
				if (Managed)
				{
					SetScores(message.scores);
				}
				PeerMessage?.Invoke(message);
			}
			else if (kind == AppHost.StringTable.aAX())
			{
				// Vote tallies are applied only during the voting phase. Otherwise they are
				// ignored and not passed on.
				if (Managed && Phase == AppHost.StringTable.ch())
				{
					SetVotes(message.votes);
				}
			}
			else if (kind == AppHost.StringTable.ci())
			{
				if (!Managed)
				{
					return;
				}
				ApplyState(message);
				// A state message without a map keeps the current one. In the phase from
				// StringTable.cl(), a different map raises MapChanged instead of PeerMessage.
				int map = Math.Clamp(message.Map ?? MapNumber, 1, 3);
				if (Phase == AppHost.StringTable.cl() && map != MapNumber)
				{
					MapNumber = map;
					MapChanged?.Invoke(map);
					return;
				}
				PeerMessage?.Invoke(message);
			}
			else if (kind == AppHost.StringTable.aAu())
			{
				// Host error text is sanitized and cut to 120 text elements. Empty text is
				// replaced with a translated default.
				OnError(string.IsNullOrEmpty(message.Message) ? Translator.Translate(AppHost.StringTable.iy()) : NetworkHelpers.TakeTextElements(NetworkHelpers.Sanitize(message.Message), 120));
			}
			else
			{
				PeerMessage?.Invoke(message);
			}
		}

		/// <summary>
		/// Runs once, because stopped is set first. A direct client with no managed mode and no
		/// room code gets a translated prefix before the error.
		/// </summary>
		private void OnError(string error)
		{
			if (!stopped)
			{
				stopped = true;
				connection?.Shutdown();
				string text = (LocalRole == Role.Client && !Managed && string.IsNullOrEmpty(RoomCode)) ? Translator.Translate(AppHost.StringTable.aAx() + error) : error;
				ErrorRaised?.Invoke(text);
			}
		}

		public void Send(RoomState message)
		{
			if (stopped)
			{
				return;
			}
			message.Id = LocalId;
			if (LocalRole == Role.Client)
			{
				connection?.EnqueueMessage(message);
				return;
			}
			// A host hit goes only to its victim peer. It is dropped if the victim is not a
			// connected peer.
			if (message.Kind == AppHost.StringTable.cL() && message.victim.HasValue)
			{
				if (peers.TryGetValue(message.victim.Value, out ConnectionBase target))
				{
					target.EnqueueMessage(message);
				}
				return;
			}
			Broadcast(message, -1);
		}

		public void Stop2()
		{
			// Also runs after OnError has already set stopped, because that path leaves connection
			// set. That lets a later call still clear everything.
			if (!stopped || connection != null || listener != null)
			{
				stopped = true;
				if (LocalRole == Role.Host)
				{
					// Each peer is sent an error notice and shut down 0.3 seconds later. Pending
					// connections close at once.
					foreach (ConnectionBase item in peers.Values.ToList())
					{
						item.EnqueueMessage(new RoomState
						{
							Kind = AppHost.StringTable.aAu(),
							Message = Translator.Translate(AppHost.StringTable.Jb())
						});
						NetworkHelpers.ScheduleAfter(0.3, item.Shutdown);
					}
					foreach (ConnectionBase item2 in pendingPeers.ToList())
					{
						item2.Shutdown();
					}
					try
					{
						acceptCancellation?.Cancel();
					}
					catch (System.Exception)
					{
					}
					try
					{
						listener?.Stop();
					}
					catch (System.Exception)
					{
					}
					mdns?.Stop();
				}
				else
				{
					connection?.Shutdown();
				}
				peers.Clear();
				pendingPeers.Clear();
				connection = null;
				listener = null;
				mdns = null;
			}
		}
	}
}
