/*
 * Browses the local network for game sessions over multicast DNS and keeps a per-player state
 * record. Start opens one UDP socket per local address, and each socket gets a background receive
 * loop. A timer loop posts SendQuery to the main thread, and each receive loop posts parsed
 * responses to HandleMessage on the main thread, so the caches are only touched there. Answers
 * fill two caches: instances, from PTR and SRV records, and host addresses, from A records.
 * UpdateServices joins the two caches into Services and raises Changed only when that list
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Engine
{
	/// <summary>
	/// Multicast-DNS service browser: periodically queries the LAN for the game's service
	/// type, follows PTR -> SRV -> A answers and publishes the resolved endpoints.
	/// </summary>
	public sealed class MdnsBrowser
	{
		/// <summary>
		/// Raised on the main thread after UpdateServices finds the resolved list changed, by count
		/// or by any entry at the same position.
		/// </summary>
		public Action Changed;

		/// <summary>
		/// Cancelled by Stop, which ends both the receive loops and the query loop; SendQuery also
		/// checks it, so a query already posted does nothing after Stop.
		/// </summary>
		private CancellationTokenSource _cts;

		/// <summary>resolved endpoints, ordered by instance name</summary>
		public List<ServiceEndpoint> Services = new();

		// instance name -> target labels, port and last-seen time
		private readonly Dictionary<string, CacheRecord> _instances = new();

		// lower-case host name -> address and last-seen time
		private readonly Dictionary<string, (IPAddress Address, double Seen)> _addresses = new();

		private readonly List<UdpClient> _clients = new();

		/// <summary>
		/// Starts at a random value below 60000, and each query takes the next one, wrapping as a
		/// ushort.
		/// </summary>
		private ushort _nextQueryId = (ushort)Random.Shared.Next(1, 60000);

		/// <summary>
		/// Lower-cases the joined host labels so SRV targets and A records match whatever their
		/// case.
		/// </summary>
		private static string KeyFor(string[] labels)
		{
			return string.Join(AppHost.StringTable.Bx(), labels).ToLowerInvariant();
		}

		public void Start()
		{
			_cts = new CancellationTokenSource();
			CancellationToken token = _cts.Token;

			// If there are no local addresses, a single socket bound to IPAddress.Any is used
			// instead, with the default multicast interface.
			List<IPAddress> addresses = NetworkHelpers.GetLocalAddresses(true);
			if (addresses.Count == 0)
			{
				addresses.Add(IPAddress.Any);
			}

			foreach (IPAddress ip in addresses)
			{
				try
				{
					// Port 0 lets the system choose the port, so replies to this socket arrive on
					// that same port.
					UdpClient client = new UdpClient(new IPEndPoint(ip, 0));
					if (!ip.Equals(IPAddress.Any))
					{
						client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
							ip.GetAddressBytes());
					}
					client.MulticastLoopback = true;
					_clients.Add(client);

					Task.Run(async () =>
					{
						while (!token.IsCancellationRequested)
						{
							UdpReceiveResult result;
							try
							{
								result = await client.ReceiveAsync(token).ConfigureAwait(false);
							}
							catch (Exception)
							{
								// A failed receive only ends the loop once cancellation has been
								// requested; any other error skips to the next receive.
								if (token.IsCancellationRequested)
								{
									break;
								}
								continue;
							}

							DnsPacket.DnsMessage message = DnsPacket.ParseMessage(result.Buffer);
							// Queries from other hosts are dropped here, as are packets that did
							// not parse.
							if (message != null && message.IsResponse)
							{
								NetworkHelpers.PostToMainThread(() => this.HandleMessage(message));
							}
						}
					});
				}
				catch (Exception)
				{
					// ignored
				}
			}

			Task.Run(async () =>
			{
				int round = 0;
				while (!token.IsCancellationRequested)
				{
					NetworkHelpers.PostToMainThread(this.SendQuery);
					try
					{
						// fast sweeps right after start, then settle
						await Task.Delay(round++ < 3 ? 1000 : 3000, token).ConfigureAwait(false);
					}
					catch (Exception)
					{
						break;
					}
				}
			});
		}

		private void SendQuery()
		{
			if (_cts == null || _cts.IsCancellationRequested)
			{
				return;
			}

			List<(string[], ushort)> questions = new()
			{
				(DnsPacket.ServiceNames, (ushort)12) // PTR
			};

			// Each instance asks at most one follow-up question: an SRV query if its target is
			// unknown, or an A query if the target has no cached address yet.
			foreach (CacheRecord entry in _instances.Values)
			{
				if (entry.Labels == null)
				{
					// SRV for the instance
					questions.Add((new[] { entry.Name2 }.Concat(DnsPacket.ServiceNames).ToArray(), (ushort)33));
				}
				else if (!_addresses.ContainsKey(KeyFor(entry.Labels)))
				{
					// A for the target host
					questions.Add((entry.Labels, (ushort)1));
				}

				// Checked after each addition, so a query never holds more than 12 questions, the
				// PTR question included.
				if (questions.Count >= 12)
				{
					break;
				}
			}

			byte[] packet = DnsPacket.BuildQuery(_nextQueryId++, questions.ToArray());

			foreach (UdpClient client in _clients)
			{
				try
				{
					client.Send(packet, packet.Length, new IPEndPoint(DnsPacket.MulticastAddress, 5353));
				}
				catch (Exception)
				{
					// ignored
				}
			}

			// Stale entries are removed once per query round, and UpdateServices then runs even
			// when nothing arrived.
			this.ExpireStale();
		}

		public void HandleMessage(DnsPacket.DnsMessage message)
		{
			double now = NetworkHelpers.Now;

			// PTR records are handled in a separate first pass. A goodbye record, with TTL 0,
			// removes the instance.
			foreach (DnsPacket.DnsRecord record in message.Answers)
			{
				// PTR: service type -> instance name
				if (record.RecordType == 12 && DnsPacket.NamesEqual(record.Labels, DnsPacket.ServiceNames) &&
					record.Targets != null && record.Targets.Length == 4 &&
					DnsPacket.NamesEqual(record.Targets[1..], DnsPacket.ServiceNames))
				{
					string instance = record.Targets[0];
					if (record.Ttl == 0u)
					{
						_instances.Remove(instance);
					}
					else
					{
						if (!_instances.TryGetValue(instance, out CacheRecord entry))
						{
							_instances[instance] = entry = new CacheRecord { Name2 = instance };
						}
						// Only PTR answers refresh LastSeen. SRV answers for a known instance
						// leave it as it was, so an instance expires unless its PTR keeps
						// arriving.
						entry.LastSeen = now;
					}
				}
			}

			foreach (DnsPacket.DnsRecord record in message.Answers)
			{
				// SRV: instance -> target host and port
				if (record.RecordType == 33 && record.Labels.Length == 4 &&
					DnsPacket.NamesEqual(record.Labels[1..], DnsPacket.ServiceNames) &&
					record.Targets != null && record.Port > 0)
				{
					if (!_instances.TryGetValue(record.Labels[0], out CacheRecord entry))
					{
						_instances[record.Labels[0]] = entry = new CacheRecord
						{
							Name2 = record.Labels[0],
							LastSeen = now
						};
					}

					// A goodbye SRV removes the instance, even if this same record has just
					// created it.
					if (record.Ttl == 0u)
					{
						_instances.Remove(record.Labels[0]);
					}
					else
					{
						entry.Labels = record.Targets;
						entry.Port2 = record.Port;
					}
				}
				// A: host -> address
				else if (record.RecordType == 1 && record.Address != null)
				{
					if (record.Ttl == 0u)
					{
						_addresses.Remove(KeyFor(record.Labels));
					}
					else
					{
						_addresses[KeyFor(record.Labels)] = (record.Address, now);
					}
				}
			}

			this.UpdateServices();
		}

		private void ExpireStale()
		{
			double now = NetworkHelpers.Now;

			// Entries are collected into a list before removal so the dictionary is not changed
			// while it is enumerated. Instances expire when now minus LastSeen exceeds 12;
			// addresses expire when their age exceeds 120.
			foreach (string key in _instances.Where(kv => now - kv.Value.LastSeen > 12d).Select(kv => kv.Key).ToList())
			{
				_instances.Remove(key);
			}

			foreach (string key in _addresses.Where(kv => now - kv.Value.Seen > 120d).Select(kv => kv.Key).ToList())
			{
				_addresses.Remove(key);
			}

			this.UpdateServices();
		}

		private void UpdateServices()
		{
			List<ServiceEndpoint> found = new();

			foreach (CacheRecord entry in _instances.Values.OrderBy(e => e.Name2, StringComparer.Ordinal))
			{
				// An instance is listed only once both its SRV target and that target's A address
				// are known. The name is sanitized and cut to 48 text elements.
				if (entry.Labels != null && _addresses.TryGetValue(KeyFor(entry.Labels), out var address))
				{
					found.Add(new ServiceEndpoint(
						NetworkHelpers.TakeTextElements(NetworkHelpers.Sanitize(entry.Name2), 48),
						address.Address.ToString(),
						entry.Port2));
				}
			}

			// Compares by record-struct value. With an old list [A, B] and a new list [A, C], the
			// counts match, but index 1 differs, so changed is true.
			bool changed = found.Count != Services.Count || found.Where((s, i) => s != Services[i]).Any();
			Services = found;

			if (changed)
			{
				Changed?.Invoke();
			}
		}

		public void Stop()
		{
			try
			{
				_cts?.Cancel();
			}
			catch (Exception)
			{
				// ignored
			}

			foreach (UdpClient client in _clients)
			{
				try
				{
					client.Close();
				}
				catch (Exception)
				{
					// ignored
				}
			}

			_clients.Clear();
		}

		/// <summary>
		/// Has value equality, which the change check in UpdateServices relies on.
		/// </summary>
		public readonly record struct ServiceEndpoint(string Name, string Host, int Port);

		private sealed class CacheRecord
		{
			public string Name2;
			public string[] Labels;
			public int Port2;
			public double LastSeen;
		}
	}

	/// <summary>
	/// Holds one player's network state. It starts with IsEnabled true and TargetId -1, and the
	/// constructor stores the given name in Label and the header in Category.
	/// </summary>
	public sealed class NetworkPeer
	{
		public readonly int Id;
		public string Label;
		public App.Avatars.Humanoid Category;
		public Godot.Vector3 Position;
		public Godot.Vector3 Velocity;
		public float MaxSpeed;
		public float Acceleration;
		public int Score;
		public bool IsAlive;
		public int Lives;
		public int Level;
		public bool IsEnabled = true;
		public int TargetId = -1;

		public NetworkPeer(
			int id,
			string name,
			App.Avatars.Humanoid header)
		{
			this.Id = id;
			this.Label = name;
			this.Category = header;
		}
	}
}
