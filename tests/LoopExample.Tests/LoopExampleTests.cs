/*
 * Runs the built program as a person would, against a timing server stand-in of each test's own:
 * types into both, keeping their input open, and reads what they print.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Xunit.Sdk;

namespace LoopExample.Tests
{
	/// <summary>
	/// Runs LoopExample.exe and TimingServer.exe under mono and checks what they print. Each
	/// `Running` wraps one process and feeds its output lines into a blocking queue. `Until` takes
	/// lines from that queue in order, and `Dispose` types quit and closes the process's input.
	/// `Server()` must run before `Program()` in a test, because `Program()` dials the port that
	/// `Server()` reads back from the server's first line.
	/// </summary>
	public class LoopExampleTests
	{
		private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// The key that Main compares the fourth argument with, as LoopExample.cs holds it.
		/// </summary>
		private const string Key = "break";

		/// <summary>
		/// 0 until the first server of a test takes a free port.
		/// </summary>
		private int _port;

		private class Running : IDisposable
		{
			private readonly Process _process;

			private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

			public Running(string program, params string[] args)
			{
				_process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, program)}\" {string.Join(" ", args)}") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
				// A null `Data` marks the end of output, so `CompleteAdding` lets `Rest` finish
				// and lets `TryTake` return false at once instead of waiting out the 30 s.
				_process.OutputDataReceived += (sender, e) => { if (e.Data == null) _lines.CompleteAdding(); else _lines.Add(e.Data); };
				_process.BeginOutputReadLine();
			}

			public void Type(string line) => _process.StandardInput.WriteLine(line);

			/// <summary>
			/// Reads the lines up to one that matches each pattern in turn; each must come within 30 s.
			/// </summary>
			public List<string> Until(params string[] patterns)
			{
				List<string> lines = new List<string>();
				foreach (string pattern in patterns)
				{
					do
					{
						// Once the process has ended and its lines are used up, this fails at
						// once, so a program that exits early is reported with every line it
						// printed.
						if (!_lines.TryTake(out string line, 30000))
						{
							throw new XunitException($"Nothing matched {pattern} in:\n{string.Join("\n", lines)}");
						}
						lines.Add(line);
					}
					while (!Regex.IsMatch(lines.Last(), pattern));
				}
				return lines;
			}

			/// <summary>
			/// Waits for the process to end; returns the lines not read yet.
			/// </summary>
			public string[] Rest()
			{
				Assert.True(_process.WaitForExit(30000));
				// `GetConsumingEnumerable` blocks until the output stream closes, so lines still
				// arriving after the exit are included.
				return _lines.GetConsumingEnumerable().ToArray();
			}

			/// <summary>
			/// quit ends the program; the closed input ends the server.
			/// </summary>
			public void Dispose()
			{
				// When this wraps the server, "quit" is only an unknown record to it. Closing its
				// input is what ends it, and `Kill` follows if it outlives 10 s.
				if (!_process.HasExited)
				{
					Type("quit");
					_process.StandardInput.Close();
					if (!_process.WaitForExit(10000))
					{
						_process.Kill();
					}
				}
			}
		}

		private Running Server()
		{
			Running server = new Running("TimingServer.exe", "admin", "secret", _port.ToString());
			// The first server gets port 0 and takes a free one. Its "Listening on port N" line
			// sets `_port`, so a later `Server()` in the same test binds that same port and
			// `Program()` dials it.
			_port = int.Parse(server.Until("^Listening on port ").Last().Split(' ').Last());
			return server;
		}

		private Running Program(string password = "secret") => new Running("LoopExample.exe", "localhost:" + _port, "admin", password, Key);

		/// <summary>
		/// Pulls each `TransponderID` out of the printed "Passing: " JSON lines, in the order they
		/// came.
		/// </summary>
		private static string[] Transponders(List<string> lines) => lines.Where(line => line.StartsWith("Passing: ")).Select(line => Regex.Match(line, @"""TransponderID"":(\d+)").Groups[1].Value).ToArray();

		[Fact]
		public void WrongKeyOrArgumentCountExits()
		{
			// One case has a wrong fourth argument and the other has none. Each must print exactly
			// one line and exit.
			foreach (string[] args in new[] { new[] { "localhost", "admin", "secret", Key + "x" }, new[] { "localhost", "admin", "secret" } })
			{
				using (Running program = new Running("LoopExample.exe", args))
				{
					Assert.Equal(new[] { "Key Error. Exiting..." }, program.Rest());
				}
			}
		}

		[Fact]
		public void ConnectsEchoesAndQuits()
		{
			using (Running server = Server())
			using (Running program = Program())
			{
				program.Until("^Version: 0.9.4$", "Trying to connect to the server$", "trying to authenticate the user$", "The client receives streaming data$", "^Connection Status: Stream is connected$");
				program.Type("hello");
				program.Until("Received command 'hello'");
				program.Type("quit");
				Assert.Equal("Exiting...", program.Rest().Last());
			}
		}

		[Fact]
		public void WrongPasswordFailsToAuthenticate()
		{
			using (Running server = Server())
			using (Running program = Program("wrong"))
			{
				program.Until("trying to authenticate the user$", "Failed to authenticate the user$");
			}
		}

		[Fact]
		public void NoServerFailsAndTriesAgain()
		{
			// Leaves `_port` holding a port that was free a moment ago and now has no listener.
			Server().Dispose();
			using (Running program = Program())
			{
				program.Until("The connection failed to establish", "Trying to reconnect to the server$", "The connection failed to establish");
			}
		}

		[Fact]
		public void LostConnectionReconnectsOnceTheServerIsBack()
		{
			using (Running server = Server())
			using (Running program = Program())
			{
				program.Until("Stream is connected$");
				// Closing the server's input ends it, which drops the program's connection.
				server.Dispose();
				program.Until("The client stopped receiving streaming data$", "Stream is disconnected$", "Trying to reconnect to the server$");
				// The new server rebinds the same port, so the program's retry loop finds it.
				using (Server())
				{
					program.Until("Stream is connected$");
				}
			}
		}

		[Fact]
		public void LoopsArriveAndTheLoopsCommandPrintsThem()
		{
			using (Running server = Server())
			{
				// These loops are held before the program connects, so they come in the login
				// reply. Loop 3 comes live.
				server.Type("loop 1 Start Start line");
				server.Type("loop 2 Finish Finish line");
				using (Running program = Program())
				{
					program.Until(@"^NotifyLoop \[MDP_NOTIFY_NEW] Loop info \[1, Start, Start line]$", @"^NotifyLoop \[MDP_NOTIFY_NEW] Loop info \[2, Finish, Finish line]$", @"^NotifyLoop \[MDP_NOTIFY_CURRENT_COMPLETE]$", @"^Loop List: \[\{""ID"":1,""Name"":""Start"",""Description"":""Start line""},\{""ID"":2,");
					server.Type("loop 3 Split Split one");
					program.Until(@"^NotifyLoop \[MDP_NOTIFY_NEW] Loop info \[3, Split, Split one]$");
					program.Type("loops");
					// Reads through the "printLoops" line and the 72-dash line after it, keeping
					// only the "Loop info" lines between.
					Assert.Equal(new[] { "Loop info [1, Start, Start line]", "Loop info [2, Finish, Finish line]", "Loop info [3, Split, Split one]" }, program.Until("printLoops", "^-{72}$").Where(line => line.StartsWith("Loop info")));
				}
			}
		}

		/// <summary>
		/// Each case types one record into the server and expects its patterns in the program's
		/// output, in that order.
		/// </summary>
		[Theory]
		[InlineData("passing 1 1234 -50.5 7", @"^Passing received \[UTC:.*, Strength:-50.5 dBm]$", @"^Passing: \{""Strength"":-50.5,""LoopID"":1,""TransponderID"":1234,""UTCTime"":\d+,""Hits"":7}$", @"^Passing List: \[\{""TransponderID"":1234,""Hits"":7,")]
		[InlineData("looptrigger 2 -40", @"^Loop-trigger received \[UTC:.*, Strength:-40 dBm]$", @"^Loop Trigger: \{.*""LoopID"":2")]
		[InlineData("loopstatus 2 3.5", @"^LoopStatus: \{""LoopID"":2,""NoiseTranx"":3.5}$")]
		[InlineData("passingtrigger 1 start", @"^Passing-trigger received \[Type: start UTC:")]
		public void LiveRecordsPrint(string record, params string[] printed)
		{
			using (Running server = Server())
			using (Running program = Program())
			{
				program.Until("Stream is connected$");
				server.Type(record);
				program.Until(printed);
			}
		}

		[Fact]
		public void ApplianceIsReportedOnConnecting()
		{
			using (Running server = Server())
			using (Running program = Program())
			{
				program.Until(@"^\[MDP_NOTIFY_NEW]: name='TimingServer', release='\d+(\.\d+)+'$", @"^Appliance found: \{""Name"":""TimingServer"",""ReleaseName"":");
			}
		}

		[Fact]
		public void ResendReplaysThePassingsSinceTheLastClear()
		{
			using (Running server = Server())
			using (Running program = Program())
			{
				program.Until("Stream is connected$");
				server.Type("passing 1 101 -50 1");
				server.Type("passing 1 102 -50 1");
				// Waiting for 102 to print ensures the server holds both passings before the
				// resend asks for them.
				program.Until("^Passing: .*\"TransponderID\":102,");
				program.Type("resend");
				// The "Passing: " lines up to `CURRENT_COMPLETE` must be exactly 101 then 102.
				Assert.Equal(new[] { "101", "102" }, Transponders(program.Until(@"^NotifyPassing \[MDP_NOTIFY_CURRENT_COMPLETE]$")));
				program.Type("clear");
				program.Until("Clearing passings");
				server.Type("passing 1 103 -50 1");
				program.Until("^Passing: .*\"TransponderID\":103,");
				program.Type("resend");
				// After "clear", only the passing sent since then comes back.
				Assert.Equal(new[] { "103" }, Transponders(program.Until(@"^NotifyPassing \[MDP_NOTIFY_CURRENT_COMPLETE]$")));
			}
		}
	}
}
