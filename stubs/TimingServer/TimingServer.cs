/*
 * Stand-in for the timing server that the SDK stand-in connects to. Arguments: the username and
 * password it accepts, then a port (3097 by default, 0 for a free one). It reads records from its
 * input, a line each, stamps each "<kind> <utc> <fields>" in microseconds since 1970-01-01 UTC,
 * keeps them and sends each on to every live client. It ends when its input closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace TimingServer
{
	internal class TimingServer
	{
		/// <summary>
		/// The records that README.md lists.
		/// </summary>
		private const string Format = @"^(loop \d+ \S+ .+|passing \d+ \d+ -?\d+(\.\d+)? \d+|looptrigger \d+ -?\d+(\.\d+)?|loopstatus \d+ -?\d+(\.\d+)?|passingtrigger \d+ \S+)$";

		private static readonly List<string> _records = new List<string>();

		private static readonly List<StreamWriter> _clients = new List<StreamWriter>();

		private static void Main(string[] args)
		{
			string username = args[0], password = args[1];
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 3097);
			listener.Start();
			Console.WriteLine("Listening on port " + ((IPEndPoint)listener.LocalEndpoint).Port);
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client, username, password)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			for (string line; (line = Console.ReadLine()) != null; )
			{
				if (!Regex.IsMatch(line, Format))
				{
					Console.WriteLine("Unknown record: " + line);
					continue;
				}
				lock (_records)
				{
					string record = line.Insert(line.IndexOf(' '), " " + (DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks / 10);
					_records.Add(record);
					foreach (StreamWriter client in _clients)
					{
						try
						{
							client.WriteLine(record);
						}
						catch (IOException)
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// A client sends "username password live", or "username password resend from to count" for
		/// at most count passings stamped in that window. It gets "ok name release" or "fail", then
		/// the records it asked for (for live, the loops) and "end"; a live client then gets each new
		/// record.
		/// </summary>
		private static void Serve(TcpClient client, string username, string password)
		{
			using (client)
			{
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
				try
				{
					string[] request = (reader.ReadLine() ?? "").Split(' ');
					if (request.Length < 3 || request[0] != username || request[1] != password)
					{
						writer.WriteLine("fail");
						return;
					}
					// Under the lock, no record is missed or sent twice between the held ones and the live ones.
					lock (_records)
					{
						AssemblyName server = Assembly.GetExecutingAssembly().GetName();
						writer.WriteLine($"ok {server.Name} {server.Version}");
						IEnumerable<string> records = _records.Where(record => record.StartsWith("loop "));
						if (request[2] == "resend")
						{
							long from = long.Parse(request[3]), to = long.Parse(request[4]), count = long.Parse(request[5]);
							records = _records.Where(record => record.StartsWith("passing ") && Stamp(record) >= from && Stamp(record) <= to).Where((record, index) => index < count);
						}
						foreach (string record in records)
						{
							writer.WriteLine(record);
						}
						writer.WriteLine("end");
						if (request[2] == "live")
						{
							_clients.Add(writer);
						}
					}
					reader.ReadLine();
				}
				catch (IOException)
				{
				}
				lock (_records)
				{
					_clients.Remove(writer);
				}
			}
		}

		private static long Stamp(string record) => long.Parse(record.Split(' ')[1]);
	}
}
