/*
 * Stand-in for the timing SDK that src/LoopExample/LoopExample.cs imports, with only the members it
 * calls. An MTA logs in to the timing server (stubs/TimingServer) over TCP and reads its records, a
 * line each; background threads queue the notifications, which ProcessMessageQueue hands on.
 */
using MylapsSDK.Containers;
using MylapsSDK.Containers.generics;
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using static MylapsSDK.MylapsSDKLibrary.CONNECTIONSTATE;
using static MylapsSDK.MylapsSDKLibrary.MDP_NOTIFY_TYPE;

namespace MylapsSDK.MylapsSDKLibrary
{
	public enum MDP_NOTIFY_TYPE { MDP_NOTIFY_NEW, MDP_NOTIFY_CURRENT_COMPLETE }

	public enum CONNECTIONSTATE { CONNECTIONSTATE_CONNECTING, CONNECTIONSTATE_CONNECTFAILED, CONNECTIONSTATE_CONNECTED, CONNECTIONSTATE_AUTHENTICATEFAILED, CONNECTIONSTATE_CONNECTIONESTABLISHED, CONNECTIONSTATE_CONNECTIONLOST, CONNECTIONSTATE_RECONNECTING, CONNECTIONSTATE_DISCONNECTED }

	public enum MTAOBJECTDATA { MTA_LOOPDATA }

	/// <summary>
	/// MTA_TRANSPONDER brings the passing triggers that transponders raise.
	/// </summary>
	public enum MTAEVENTDATA { MTA_LOOPTRIGGER, MTA_LOOPSTATUS, MTA_PASSING, MTA_TRANSPONDER }
}

namespace MylapsSDK.Objects
{
	public class AvailableAppliance
	{
		public string Name { get; internal set; }

		public string ReleaseName { get; internal set; }
	}

	public class Loop
	{
		public uint ID { get; }

		public string Name { get; }

		public string Description { get; }

		/// <summary>
		/// "loop &lt;utc&gt; &lt;id&gt; &lt;name&gt; &lt;description&gt;"; the description may hold spaces.
		/// </summary>
		internal Loop(string record)
		{
			string[] fields = record.Split(new[] { ' ' }, 5);
			ID = uint.Parse(fields[2]);
			Name = fields[3];
			Description = fields[4];
		}
	}

	/// <summary>
	/// "&lt;kind&gt; &lt;utc&gt; &lt;loop id&gt; ...", stamped by the server in microseconds since 1970-01-01 UTC.
	/// </summary>
	public abstract class Record
	{
		internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		internal string[] Fields;

		public long UTCTime => long.Parse(Fields[1]);

		public uint LoopID => uint.Parse(Fields[2]);

		public DateTime UTCTimeAsDateTime => Epoch.AddTicks(UTCTime * 10);

		public DateTime TimeOfDayAsDateTime => UTCTimeAsDateTime.ToLocalTime();

		protected double Number(int field) => double.Parse(Fields[field], CultureInfo.InvariantCulture);
	}

	public class Passing : Record
	{
		public uint TransponderID => uint.Parse(Fields[3]);

		public ushort Hits => ushort.Parse(Fields[5]);

		public double GetStrength() => Number(4);
	}

	public class LoopTrigger : Record
	{
		public double GetStrength() => Number(3);
	}

	public class LoopStatus : Record
	{
		public double GetNoiseTranx() => Number(3);
	}

	public class PassingTrigger : Record
	{
		/// <summary>
		/// The record's type; hides object.GetType.
		/// </summary>
		public new string GetType() => Fields[3];
	}
}

namespace MylapsSDK.Containers.generics
{
	public class NotifyContainer<T, S>
	{
		public event Action<MDP_NOTIFY_TYPE, T, S> NotifyHandlers;

		internal void Notify(MDP_NOTIFY_TYPE nType, T data, S subject) => NotifyHandlers?.Invoke(nType, data, subject);
	}
}

namespace MylapsSDK.Containers
{
	public class LoopContainer : NotifyContainer<List<Loop>, MTA>
	{
		public List<Loop> All { get; internal set; } = new List<Loop>();
	}

	public class PassingContainer : NotifyContainer<List<Passing>, EventData> { }

	public class PassingTriggerContainer : NotifyContainer<List<PassingTrigger>, EventData> { }

	public class LoopTriggerContainer : NotifyContainer<LoopTrigger, EventData> { }

	public class LoopStatusContainer : NotifyContainer<LoopStatus, EventData> { }
}

namespace MylapsSDK
{
	public class SDK : IDisposable
	{
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

		public event Action<MDP_NOTIFY_TYPE, AvailableAppliance, SDK> NotifyApplianceHandlers;

		public static SDK CreateSDK(string name) => new SDK();

		public MTA CreateMTA() => new MTA(this);

		/// <summary>
		/// Hands every queued notification to its handlers; isBlocking waits up to timeout for one.
		/// </summary>
		public void ProcessMessageQueue(bool isBlocking, TimeSpan timeout)
		{
			for (TimeSpan wait = isBlocking ? timeout : TimeSpan.Zero; _queue.TryTake(out Action notify, wait); wait = TimeSpan.Zero)
			{
				notify();
			}
		}

		/// <summary>
		/// Nothing to release: the threads are background threads and end with the process.
		/// </summary>
		public void Dispose()
		{
		}

		internal void Post(Action notify) => _queue.Add(notify);

		internal void Appliance(AvailableAppliance appliance) => Post(() => NotifyApplianceHandlers?.Invoke(MDP_NOTIFY_NEW, appliance, this));
	}

	public class MTA
	{
		private const int DefaultPort = 3097;

		private readonly SDK _sdk;

		private readonly List<EventData> _live = new List<EventData>();

		private bool _loopData;

		private string _hostname;

		private string _username;

		private string _password;

		public event Action<bool, MTA> NotifyConnectHandlers;

		public event Action<CONNECTIONSTATE, MTA> NotifyConnectionStateHandlers;

		public LoopContainer LoopContainer { get; } = new LoopContainer();

		internal MTA(SDK sdk)
		{
			_sdk = sdk;
		}

		/// <summary>
		/// MTA_LOOPDATA is the only object data there is.
		/// </summary>
		public void SubscribeToObjectData(MTAOBJECTDATA objectData)
		{
			_loopData = true;
		}

		public EventData CreateEventDataLive()
		{
			EventData eventData = new EventData(this, null);
			_live.Add(eventData);
			return eventData;
		}

		public EventData CreateEventDataResend(DateTime from, DateTime to) => new EventData(this, $"resend {Micros(from)} {Micros(to)}");

		public DateTime GetUTCTimeAsDateTime() => DateTime.UtcNow;

		/// <summary>
		/// The hostname may name a port as host:port.
		/// </summary>
		public void Connect(string hostname, string username, string password)
		{
			_hostname = hostname;
			_username = username;
			_password = password;
			new Thread(Run) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Asks the server, on a connection of its own, for the passings it holds in the window.
		/// </summary>
		internal void Resend(EventData eventData, string request) => new Thread(() =>
		{
			try
			{
				using (TcpClient client = Open())
				{
					StreamReader reader = Login(client, request);
					// The reply; after a refused login, Stored finds no "end".
					reader.ReadLine();
					List<Passing> passings = Stored(reader).Select(record => new Passing { Fields = record.Split(' ') }).ToList();
					_sdk.Post(() => Current(eventData.PassingContainer, passings, eventData));
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException)
			{
			}
		}) { IsBackground = true }.Start();

		/// <summary>
		/// Connects, and again whenever the connection fails or is lost, until a login is refused.
		/// </summary>
		private void Run()
		{
			for (CONNECTIONSTATE state = CONNECTIONSTATE_CONNECTING; ; state = CONNECTIONSTATE_RECONNECTING)
			{
				State(state);
				TcpClient client;
				try
				{
					client = Open();
				}
				catch (SocketException)
				{
					State(CONNECTIONSTATE_CONNECTFAILED);
					Thread.Sleep(1000);
					continue;
				}
				State(CONNECTIONSTATE_CONNECTED);
				using (client)
				{
					try
					{
						StreamReader reader = Login(client, "live");
						string[] reply = (reader.ReadLine() ?? "").Split(' ');
						if (reply[0] != "ok")
						{
							State(CONNECTIONSTATE_AUTHENTICATEFAILED);
							return;
						}
						_sdk.Appliance(new AvailableAppliance { Name = reply[1], ReleaseName = reply[2] });
						State(CONNECTIONSTATE_CONNECTIONESTABLISHED);
						Connected(true);
						List<Loop> loops = Stored(reader).Select(record => new Loop(record)).ToList();
						if (_loopData)
						{
							_sdk.Post(() =>
							{
								LoopContainer.All = loops;
								Current(LoopContainer, loops, this);
							});
						}
						for (string record; (record = reader.ReadLine()) != null; )
						{
							Dispatch(record);
						}
					}
					catch (IOException)
					{
					}
				}
				State(CONNECTIONSTATE_CONNECTIONLOST);
				Connected(false);
			}
		}

		/// <summary>
		/// Hands a live record to the loop container, or to each live stream subscribed to its kind.
		/// </summary>
		private void Dispatch(string record)
		{
			string[] fields = record.Split(' ');
			switch (fields[0])
			{
			case "loop":
				Loop loop = new Loop(record);
				if (_loopData)
				{
					_sdk.Post(() =>
					{
						LoopContainer.All = new List<Loop>(LoopContainer.All) { loop };
						LoopContainer.Notify(MDP_NOTIFY_NEW, new List<Loop> { loop }, this);
					});
				}
				break;
			case "passing":
				Passing passing = new Passing { Fields = fields };
				Live(MTAEVENTDATA.MTA_PASSING, eventData => eventData.PassingContainer.Notify(MDP_NOTIFY_NEW, new List<Passing> { passing }, eventData));
				break;
			case "looptrigger":
				LoopTrigger loopTrigger = new LoopTrigger { Fields = fields };
				Live(MTAEVENTDATA.MTA_LOOPTRIGGER, eventData => eventData.LoopTriggerContainer.Notify(MDP_NOTIFY_NEW, loopTrigger, eventData));
				break;
			case "loopstatus":
				LoopStatus loopStatus = new LoopStatus { Fields = fields };
				Live(MTAEVENTDATA.MTA_LOOPSTATUS, eventData => eventData.LoopStatusContainer.Notify(MDP_NOTIFY_NEW, loopStatus, eventData));
				break;
			case "passingtrigger":
				PassingTrigger passingTrigger = new PassingTrigger { Fields = fields };
				Live(MTAEVENTDATA.MTA_TRANSPONDER, eventData => eventData.PassingTriggerContainer.Notify(MDP_NOTIFY_NEW, new List<PassingTrigger> { passingTrigger }, eventData));
				break;
			}
		}

		private void Live(MTAEVENTDATA type, Action<EventData> notify)
		{
			foreach (EventData eventData in _live.Where(eventData => eventData.Subscribed(type)))
			{
				_sdk.Post(() => notify(eventData));
			}
		}

		/// <summary>
		/// What the server holds: NEW with the list unless it is empty, then CURRENT_COMPLETE with it.
		/// </summary>
		private static void Current<T, S>(NotifyContainer<List<T>, S> container, List<T> list, S subject)
		{
			if (list.Count > 0)
			{
				container.Notify(MDP_NOTIFY_NEW, list, subject);
			}
			container.Notify(MDP_NOTIFY_CURRENT_COMPLETE, list, subject);
		}

		private TcpClient Open()
		{
			string[] address = _hostname.Split(':');
			return new TcpClient(address[0], address.Length > 1 ? int.Parse(address[1]) : DefaultPort);
		}

		/// <summary>
		/// The server answers "ok &lt;name&gt; &lt;release&gt;" or "fail".
		/// </summary>
		private StreamReader Login(TcpClient client, string request)
		{
			new StreamWriter(client.GetStream()) { AutoFlush = true }.WriteLine($"{_username} {_password} {request}");
			return new StreamReader(client.GetStream());
		}

		/// <summary>
		/// The records the server holds come first, up to a line "end".
		/// </summary>
		private static IEnumerable<string> Stored(TextReader reader)
		{
			for (string record; (record = reader.ReadLine()) != "end"; )
			{
				yield return record ?? throw new IOException("The server closed the connection.");
			}
		}

		private void State(CONNECTIONSTATE state) => _sdk.Post(() => NotifyConnectionStateHandlers?.Invoke(state, this));

		private void Connected(bool isConnected) => _sdk.Post(() => NotifyConnectHandlers?.Invoke(isConnected, this));

		private static long Micros(DateTime time) => (time - Record.Epoch).Ticks / 10;
	}

	public class EventData
	{
		private readonly MTA _mta;

		/// <summary>
		/// The window that a resend stream asks for; null for a live stream.
		/// </summary>
		private readonly string _resend;

		private readonly HashSet<MTAEVENTDATA> _types = new HashSet<MTAEVENTDATA>();

		public LoopTriggerContainer LoopTriggerContainer { get; } = new LoopTriggerContainer();

		public LoopStatusContainer LoopStatusContainer { get; } = new LoopStatusContainer();

		public PassingContainer PassingContainer { get; } = new PassingContainer();

		public PassingTriggerContainer PassingTriggerContainer { get; } = new PassingTriggerContainer();

		internal EventData(MTA mta, string resend)
		{
			_mta = mta;
			_resend = resend;
		}

		/// <summary>
		/// A resend stream asks the server for at most count passings.
		/// </summary>
		public void SubscribeToEventData(MTAEVENTDATA type, uint count = uint.MaxValue)
		{
			_types.Add(type);
			if (_resend != null)
			{
				_mta.Resend(this, $"{_resend} {count}");
			}
		}

		internal bool Subscribed(MTAEVENTDATA type) => _types.Contains(type);
	}
}
