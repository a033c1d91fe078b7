using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HTTPProxy
{
	public static class Program
	{
		// The time of day that starts every console line
		public static String TimeText
		{
			get { return DateTime.Now.ToString( "HH:mm:ss.fff"); }
		}

		// The folder for log files, null when none is set
		public static String LogPath
		{
			get
			{
				String logPath = ConfigurationManager.AppSettings["LogPath"];
				return String.IsNullOrWhiteSpace( logPath) ? null : logPath;
			}
		}

		public static void Log( Logger logger, String message)
		{
			if( logger != null)
			{
				logger.Write( message);
			}
		}

		// The proxy's own log, written only when LogPath is set (Logger.Write checks it)
		public static void Log( String message)
		{
			Log( Logger.Instance( Logger.ProxyName), message);
		}

		public static void Main( String[] args)
		{
			Int32 port = Int32.Parse( ConfigurationManager.AppSettings["Port"]);
			new DNS4MeMonitor();

			TcpListener listener = new TcpListener( IPAddress.Any, port);
			listener.Start();
			Thread acceptThread = new Thread( () => AcceptClients( listener));
			acceptThread.IsBackground = true;
			acceptThread.Start();
			Console.WriteLine( Program.TimeText + " HTTP Proxy: Listening on port " + port + " - press Enter to stop");
			Log( "HTTP Proxy: Listening on port " + port);

			Console.ReadLine();
			DNS4MeMonitor.Stop();
			listener.Stop();
			Console.WriteLine( Program.TimeText + " HTTP Proxy: Stopped");
			Log( "HTTP Proxy: Stopped");
		}

		// Hands every accepted client on to a connection of its own, until the listener stops
		public static void AcceptClients( TcpListener listener)
		{
			Int32 clientNumber = 0;
			while( true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch( Exception)
				{
					return;
				}
				clientNumber++;
				new HTTPProxyConnection().Start( new ClientSpec( clientNumber, client));
			}
		}
	}
}
