/*
 * Connects to a timing server through the MYLAPS SDK and echoes what it reports to the console.
 * Main checks the arguments. Run then creates the SDK and MTA, registers callbacks on the loop
 * container and on a live event stream, connects, and starts a thread that pumps the SDK message
 * queue. The main thread meanwhile reads typed commands until quit. Callbacks print each
 * notification as text and, when _json is set, as JSON. A start time shared between the clear and
 * resend commands bounds the window of resent passings.
 */
using Newtonsoft.Json;
using MylapsSDK;
using MylapsSDK.Containers;
using MylapsSDK.Containers.generics;
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.Objects;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LoopExample
{
	internal class LoopExample
	{
		private static string VERSION = "0.9.4";

		/// <summary>
		/// Main requires the fourth argument to equal this value before anything else runs.
		/// </summary>
		private static string _key = "break";

		/// <summary>
		/// These defaults apply only when Run gets fewer than three arguments; from Main it always
		/// gets four, so all three are overwritten.
		/// </summary>
		private static string _hostname = "";

		private static string _username = "admin";

		private static string _password = "admin";

		/// <summary>
		/// Initialized to true and never assigned in this class, so every JSON branch below always
		/// runs.
		/// </summary>
		private static bool _json = true;

		/// <summary>
		/// Set once in Run and reused by the loops, clear and resend commands.
		/// </summary>
		private MTA _mta;

		private static void NotifyAppliance(MDP_NOTIFY_TYPE nType, AvailableAppliance appliance, SDK subject)
		{
			Console.WriteLine($"[{nType}]: name='{appliance.Name}', release='{appliance.ReleaseName}'");

            if (_json)
            {
                Console.WriteLine("Appliance found: " + JsonConvert.SerializeObject(appliance));
            }
        }

		/// <summary>
		/// Walks the loop container as the MTA currently holds it and prints each loop between
		/// dashed lines; only the loops command calls this.
		/// </summary>
		private void PrintLoops(MTA mta)
		{
			Console.WriteLine("-----------------------------printLoops---------------------------------");
			foreach (Loop loop in mta.LoopContainer.All)
			{
				Console.WriteLine($"Loop info [{loop.ID}, {loop.Name}, {loop.Description}]");
                if (_json)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(loop));
                }
            }
			Console.WriteLine("------------------------------------------------------------------------");
		}

		private void NotifyConnection(bool isConnected, MTA subject)
		{
			Console.WriteLine("Connection Status: Stream is " + (isConnected ? "connected" : "disconnected"));
		}

		/// <summary>
		/// Maps each connection state to a fixed message; any state not listed here prints nothing.
		/// </summary>
		private void NotifyConnectionState(CONNECTIONSTATE connectionState, MTA subject)
		{
			switch (connectionState)
			{
			case CONNECTIONSTATE.CONNECTIONSTATE_CONNECTING:
				Console.WriteLine("Connection State Message: Trying to connect to the server");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_CONNECTFAILED:
				Console.WriteLine("Connection State Message: The connection failed to establish (end-point)");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_CONNECTED:
				Console.WriteLine("Connection State Message: The connection is opened, trying to authenticate the user");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_AUTHENTICATEFAILED:
				Console.WriteLine("Connection State Message: Failed to authenticate the user");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_CONNECTIONESTABLISHED:
				Console.WriteLine("Connection State Message: The client receives streaming data");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_CONNECTIONLOST:
				Console.WriteLine("Connection State Message: The client stopped receiving streaming data");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_RECONNECTING:
				Console.WriteLine("Connection State Message: Trying to reconnect to the server");
				break;
			case CONNECTIONSTATE.CONNECTIONSTATE_DISCONNECTED:
				Console.WriteLine("Connection State Message: The user explicitly killed the connection");
				break;
			}
		}

		/// <summary>
		/// Copies the loop ID and noise value into a TracksideLoopStatus and prints it as JSON
		/// whether or not _json is set.
		/// </summary>
		private void NotifyLoopStatus(MDP_NOTIFY_TYPE nType, LoopStatus loopStatus, EventData eventData)
		{
            TracksideLoopStatus tracksideLoopStatus = new TracksideLoopStatus()
            {
                LoopID = loopStatus.LoopID,
                NoiseTranx = loopStatus.GetNoiseTranx()
            };
            Console.WriteLine("LoopStatus: " + JsonConvert.SerializeObject(tracksideLoopStatus));
        }

		private void NotifyLoop(MDP_NOTIFY_TYPE nType, List<Loop> loopList, MTA subject)
		{
			// A CURRENT_COMPLETE notification gets only a marker line; any other type prints every
			// loop in the list.
			if (nType != MDP_NOTIFY_TYPE.MDP_NOTIFY_CURRENT_COMPLETE)
			{
				foreach (Loop loop in loopList)
				{
					Console.WriteLine($"NotifyLoop [{nType}] Loop info [{loop.ID}, {loop.Name}, {loop.Description}]");
				}
			}
			else
			{
				Console.WriteLine("NotifyLoop [" + nType + "]");
			}
            // The whole list is serialized in both branches, including the list that comes with
            // CURRENT_COMPLETE.
            if (_json)
            {
                Console.WriteLine("Loop List: " + JsonConvert.SerializeObject(loopList));
            }
        }

		private void NotifyPassing(MDP_NOTIFY_TYPE nType, List<Passing> passingList, EventData subject)
		{
			// Same split as NotifyLoop: CURRENT_COMPLETE gets a marker, other types print each
			// passing.
			if (nType != MDP_NOTIFY_TYPE.MDP_NOTIFY_CURRENT_COMPLETE)
			{
				foreach (Passing passing in passingList)
				{
					// Strength is shown in dBm as GetStrength returns it; the JSON copy below
					// holds the same number.
					Console.WriteLine($"Passing received [UTC:{passing.UTCTimeAsDateTime}, Time:{passing.TimeOfDayAsDateTime}, Strength:{passing.GetStrength()} dBm]");
                    if (_json)
                    {
                        // Only these five fields go into the per-passing JSON, not the whole SDK
                        // object.
                        TracksidePassing tracksidePassing = new TracksidePassing()
                        {
                            Strength = passing.GetStrength(),
                            LoopID = passing.LoopID,
                            TransponderID = passing.TransponderID,
                            UTCTime = passing.UTCTime,
                            Hits = passing.Hits
                        };
                        Console.WriteLine("Passing: " + JsonConvert.SerializeObject(tracksidePassing));
                    }
                }
			}
			else
			{
				Console.WriteLine("NotifyPassing [" + nType + "]");
			}
            // The raw SDK list is serialized as well, so with _json on each passing appears twice
            // in JSON: once trimmed, once in full.
            if (_json)
            {
                Console.WriteLine("Passing List: " + JsonConvert.SerializeObject(passingList));
            }
        }

		private void NotifyPassingTrigger(MDP_NOTIFY_TYPE nType, List<PassingTrigger> passingTriggerList, EventData subject)
		{
            // Passing triggers are printed as text only; this callback has no JSON output.
            if (nType != MDP_NOTIFY_TYPE.MDP_NOTIFY_CURRENT_COMPLETE)
			{
				foreach (PassingTrigger passingTrigger in passingTriggerList)
				{
					Console.WriteLine($"Passing-trigger received [Type: {passingTrigger.GetType()} UTC:{passingTrigger.UTCTimeAsDateTime}, Time:{passingTrigger.TimeOfDayAsDateTime}]");
				}
			}
			else
			{
				Console.WriteLine("NotifyPassingTrigger [" + nType + "]");
			}
		}

		/// <summary>
		/// Receives one trigger per call rather than a list; its JSON is the SDK object itself.
		/// </summary>
		public void NotifyLoopTrigger(MDP_NOTIFY_TYPE nType, LoopTrigger loopTrigger, EventData subject)
		{
			if (nType != MDP_NOTIFY_TYPE.MDP_NOTIFY_CURRENT_COMPLETE)
			{
				Console.WriteLine($"Loop-trigger received [UTC:{loopTrigger.UTCTimeAsDateTime}, Time:{loopTrigger.TimeOfDayAsDateTime}, Strength:{loopTrigger.GetStrength()} dBm]");
			}
			else
			{
				Console.WriteLine("NotifyLoopTrigger [" + nType + "]");
			}
            if (_json)
            {
                Console.WriteLine("Loop Trigger: " + JsonConvert.SerializeObject(loopTrigger));
            }
        }

		public void Run(string[] args)
		{
			// Main calls Run only with four arguments, so this branch always runs; the fourth
			// argument, the key, is not used here.
			if (args.Length > 2)
			{
				_hostname = args[0];
				_username = args[1];
				_password = args[2];
			}
			using (SDK sdk = SDK.CreateSDK("X2 Server"))
			{
				sdk.NotifyApplianceHandlers += NotifyAppliance;
				Console.WriteLine("Version: " + VERSION);
				_mta = sdk.CreateMTA();
				// All handlers are attached and subscriptions made before Connect, so they are in
				// place when the connection opens.
				_mta.NotifyConnectHandlers += NotifyConnection;
				_mta.NotifyConnectionStateHandlers += NotifyConnectionState;
				_mta.SubscribeToObjectData(MTAOBJECTDATA.MTA_LOOPDATA);
				_mta.LoopContainer.NotifyHandlers += NotifyLoop;
				EventData eventData = _mta.CreateEventDataLive();
				eventData.SubscribeToEventData(MTAEVENTDATA.MTA_LOOPTRIGGER);
				eventData.LoopTriggerContainer.NotifyHandlers += NotifyLoopTrigger;
				eventData.SubscribeToEventData(MTAEVENTDATA.MTA_LOOPSTATUS);
				eventData.LoopStatusContainer.NotifyHandlers += NotifyLoopStatus;
				eventData.PassingContainer.NotifyHandlers += NotifyPassing;
				eventData.PassingTriggerContainer.NotifyHandlers += NotifyPassingTrigger;
				eventData.SubscribeToEventData(MTAEVENTDATA.MTA_PASSING);
				eventData.SubscribeToEventData(MTAEVENTDATA.MTA_TRANSPONDER);
				Console.WriteLine("Trying to connect to \"" + _hostname + "\" with username \"" + _username + "\".");
				_mta.Connect(_hostname, _username, _password);
				bool running = true;
				// Start of the resend window: 2880 minutes is 48 hours before the MTA's current
				// UTC time, so a resend before any clear covers the last two days.
				DateTime resendStart = _mta.GetUTCTimeAsDateTime() - TimeSpan.FromMinutes(2880.0);
				// Pumps the SDK message queue in the background so the main thread can block on
				// ReadLine; each call waits up to 100 ms, so the loop sees running go false soon
				// after quit.
				Thread thread = new Thread((ThreadStart)delegate
				{
					while (running)
					{
						sdk.ProcessMessageQueue(isBlocking: true, TimeSpan.FromMilliseconds(100.0));
					}
				});
				thread.Start();
				while (running)
				{
					string command;
					// Commands are matched exactly and case-sensitively; any other text is only
					// echoed back.
					do
					{
						command = Console.ReadLine();
						Console.WriteLine("Connection State Message: Received command '{0}'", command);
						if (command == "quit")
						{
							Console.WriteLine("Connection State Message: Initiating 'quit' command");
							running = false;
						}
						if (command == "loops")
						{
							Console.WriteLine("Connection State Message: Initiating 'loops' command");
							PrintLoops(_mta);
						}
						if (command == "clear")
						{
							Console.WriteLine("Connection State Message: Clearing passings (Setting passing 'beginning of time' to 'now')");
							// Moves the resend window's start to now, so a later resend covers
							// only passings after this point.
							resendStart = _mta.GetUTCTimeAsDateTime();
						}
						if (command == "resend")
						{
							Console.WriteLine("Connection State Message: Initiating 'resend' command");
							// Each resend creates a new resend stream from the stored start to now
							// and attaches NotifyPassing, so replayed passings print through the
							// same path as live ones; repeating the command creates another
							// stream.
							EventData resendEventData = _mta.CreateEventDataResend(resendStart, _mta.GetUTCTimeAsDateTime());
							resendEventData.PassingContainer.NotifyHandlers += NotifyPassing;
							resendEventData.SubscribeToEventData(MTAEVENTDATA.MTA_PASSING, uint.MaxValue);
						}
					}
					while (command != null && running);
				}
				// Stops the pump thread before the using block disposes the SDK.
				thread.Abort();
			}
			Console.WriteLine("Exiting...");
		}

		private static void Main(string[] args)
		{
			// Exactly four arguments are required: hostname, username, password and finally the
			// key; any other count or key exits with code 0.
			if(args.Length != 4 || args[3] != _key)
            {
				Console.WriteLine("Key Error. Exiting...");
				Environment.Exit(0);
            }

			new LoopExample().Run(args);
		}
	}
}
