/*
 * Pushes the player's activity text to a local peer over a named pipe from one background worker
 * thread. Send trims and records the text on the caller's thread, then hands a (details, state,
 * stop) tuple to a bounded queue that RunLoop drains. Only the worker and its timed reads touch
 * pipe, lastSent and lastConnectAttempt. Each message is a frame written by WriteFrame and
 * answered by one frame consumed by ReadFrame. Any failure drops the pipe through Disconnect, so a
 * later update reconnects.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using Godot;
using StringTable = AppHost.StringTable;

namespace App.Avatars;

// Desktop-side Rich Presence bridge: builds the presence payload and streams it over a named pipe
public sealed class TelemetryPipeClient
{
	public const string ChannelId = "000000000000000000";
	/// <summary>
	/// Capacity 8; Send trims older entries so the newest update always fits.
	/// </summary>
	private readonly BlockingCollection<(string? details, string? state, bool stop)> queue = new(new ConcurrentQueue<(string?, string?, bool)>(), 8);
	/// <summary>
	/// Fixed at construction, so every update carries the same start timestamp.
	/// </summary>
	private readonly long startTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	private Thread? worker;
	private NamedPipeClientStream? pipe;
	private DateTime lastConnectAttempt = DateTime.MinValue;
	private string lastSent = StringTable.aI();
	private string lastRequested = StringTable.aI();

	public static readonly TelemetryPipeClient Instance = new();

	public string LastRequested
	{
		get
		{
			return lastRequested;
		}
		private set
		{
			lastRequested = value;
		}
	}

	public bool Enabled
	{
		get
		{
			// True only when the OS name matches the table value and the client id from Bt() has
			// at least 15 characters; otherwise Send records the text but starts no thread.
			return OS.GetName() == StringTable.BT() && !(StringTable.Bt().Length < 15);
		}
	}

	public void Send(string? details, string? state)
	{
		string text = Truncate(details ?? StringTable.aI(), 120);
		string stateText = Truncate(state ?? StringTable.aI(), 120);
		LastRequested = text + StringTable.BU() + stateText;

		if (!Enabled)
			return;

		if (worker == null)
		{
			worker = new Thread(RunLoop)
			{
				IsBackground = true,
				Name = StringTable.Bu()
			};
			worker.Start();
		}

		// Drops the oldest entries until at most two remain; e.g. with 5 queued, three are removed
		// before the new one is added.
		while (queue.Count > 2 && queue.TryTake(out _)) { }
		queue.TryAdd((text, stateText, false));
	}

	public void Stop()
	{
		if (!Enabled || worker == null)
			return;

		// The worker reaches this sentinel after any pending updates; Join waits at most 1.5 s so
		// shutdown cannot hang on the pipe.
		queue.TryAdd((null, null, true));
		worker.Join(1500);
	}

	private static string Truncate(string value, int maxLength)
	{
		return value.Length <= maxLength ? value : value[..maxLength];
	}

	private void RunLoop()
	{
		foreach (var (Item1, Item2, Item3) in queue.GetConsumingEnumerable())
		{
			string item = Item1!;
			string item2 = Item2!;
			bool item3 = Item3;
			try
			{
				// Stop item: sends the command with no activity, then closes the pipe and ends the
				// loop.
				if (item3)
				{
					if (pipe != null)
					{
						WriteFrame(1u, new
						{
							cmd = StringTable.BV(),
							args = new
							{
								pid = System.Environment.ProcessId
							},
							nonce = Guid.NewGuid().ToString()
						});
					}

					Disconnect();
					break;
				}

				// An unchanged pair is skipped while connected; because Disconnect resets
				// lastSent, the same text is sent again after a reconnect.
				string text = item + StringTable.Bv() + item2;
				if (text == lastSent && pipe != null)
					continue;

				if (pipe == null)
				{
					// At most one connect attempt per 10 seconds; updates arriving in between are
					// dropped, not delayed.
					if ((DateTime.UtcNow - lastConnectAttempt).TotalSeconds < 10.0)
						continue;

					lastConnectAttempt = DateTime.UtcNow;
					if (!TryConnect())
						continue;
				}

				// Values shorter than two characters get BW() appended.
				var obj = new
				{
					details = item.Length >= 2 ? item : item + StringTable.BW(),
					state = item2.Length >= 2 ? item2 : item2 + StringTable.BW(),
					timestamps = new
					{
						start = startTimestamp
					},
					assets = new
					{
						large_image = StringTable.Bw(),
						large_text = StringTable.BX()
					}
				};

				// Opcode 1 carries a command; lastSent changes only when both the write and one
				// reply frame succeed.
				if (WriteFrame(1u, new
				{
					cmd = StringTable.BV(),
					args = new
					{
						pid = System.Environment.ProcessId,
						activity = obj
					},
					nonce = Guid.NewGuid().ToString()
				}) && ReadFrame())
				{
					lastSent = text;
				}
				else
				{
					Disconnect();
				}
			}
			catch (Exception)
			{
				Disconnect();
			}
		}
	}

	private bool TryConnect()
	{
		for (int i = 0; i < 10; i++)
		{
			// Tries pipe names ending in 0 through 9, each with a 300 ms connect timeout, and
			// keeps the first that completes the handshake.
			NamedPipeClientStream namedPipeClientStream = new(StringTable.Bx(), StringTable.BY() + i, PipeDirection.InOut, PipeOptions.None);
			try
			{
				namedPipeClientStream.Connect(300);
				// Assigned before the handshake because WriteFrame and ReadFrame read this field.
				pipe = namedPipeClientStream;
				if (WriteFrame(0u, new
				{
					v = 1,
					client_id = StringTable.Bt()
				}) && ReadFrame())
				{
					return true;
				}
			}
			catch (Exception)
			{
			}

			// Disconnect clears the field; the explicit Dispose also covers a Connect that threw
			// before pipe was assigned.
			Disconnect();
			namedPipeClientStream.Dispose();
		}

		return false;
	}

	private bool WriteFrame(uint opcode, object payload)
	{
		if (pipe == null)
			return false;

		byte[] array = JsonSerializer.SerializeToUtf8Bytes(payload);
		// Frame layout: 4-byte opcode, 4-byte payload length, then UTF-8 JSON; a 20-byte payload
		// gives a 28-byte frame, written in the machine's byte order.
		byte[] array2 = new byte[8 + array.Length];
		BitConverter.TryWriteBytes(array2.AsSpan(0, 4), opcode);
		BitConverter.TryWriteBytes(array2.AsSpan(4, 4), (uint)array.Length);
		array.CopyTo(array2, 8);
		pipe.Write(array2, 0, array2.Length);
		pipe.Flush();
		return true;
	}

	// Reads one discord frame (header and payload) from the pipe
	private bool ReadFrame()
	{
		if (pipe == null)
			return false;

		byte[] array = new byte[8];
		if (!ReadWithTimeout(array, 8))
			return false;

		// A length above int.MaxValue casts to a negative int, hence the < 0 check; replies of 64
		// KiB or more close the connection.
		int num = (int)BitConverter.ToUInt32(array, 4);
		if (num is < 0 or >= 65536)
		{
			Disconnect();
			return false;
		}

		return ReadWithTimeout(new byte[num], num);
	}

	// Bounded read so a slow or stalled Discord just aborts the exchange instead of blocking forever
	private bool ReadWithTimeout(byte[] buffer, int length)
	{
		var operation = new ReadOperation
		{
			owner = this,
			buffer = buffer,
			expectedLength = length,
			bytesRead = 0,
			doneEvent = new ManualResetEventSlim()
		};
		new Thread(operation.Run)
		{
			IsBackground = true
		}.Start();
		if (!operation.doneEvent.Wait(2000))
		{
			Disconnect();
			return false;
		}

		// A read that hits end of stream early leaves bytesRead short, so a partial frame counts
		// as failure.
		return operation.error == null && operation.bytesRead == operation.expectedLength;
	}

	private void Disconnect()
	{
		try
		{
			pipe?.Dispose();
		}
		catch (Exception)
		{
		}

		pipe = null;
		lastSent = StringTable.aI();
	}

	private sealed class ReadOperation
	{
		public TelemetryPipeClient owner;
		public byte[] buffer;
		public int bytesRead;
		public int expectedLength;
		public Exception? error;
		public ManualResetEventSlim? doneEvent;

		public void Run()
		{
			try
			{
				while (bytesRead < expectedLength)
				{
					// Read may return fewer bytes than asked, so the loop continues until
					// expectedLength is reached or Read returns zero.
					int num = owner.pipe!.Read(buffer, bytesRead, expectedLength - bytesRead);
					if (num <= 0)
						break;

					bytesRead += num;
				}
			}
			catch (Exception value)
			{
				error = value;
			}

			// Set on every path, including errors, so the waiting thread is released as soon as
			// the read ends.
			doneEvent!.Set();
		}
	}
}
