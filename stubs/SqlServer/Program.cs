// Stands in for Microsoft SQL Server: listens on 127.0.0.1 (port from appsettings.json) and serves each
// TDS connection with a Session that hands its statements to PostgreSQL (connection from the same file).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static void Main(string[] args)
		{
			var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))).RootElement;
			int port = settings.GetProperty("Port").GetInt32();
			string pg = settings.GetProperty("PostgreSql").GetString();
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
			for (;;)
			{
				var client = listener.AcceptTcpClient();
				client.NoDelay = true;
				new Thread(() => new Session(client, pg).Run()) { IsBackground = true }.Start();
			}
		}
	}
}
