// A stand-in for the DNS4Me service and the check-ip page, which cannot be reached here.
// It serves, on 127.0.0.1, the zone update, hosts version and hosts list addresses that DNS4MeMonitor calls,
// and a check-ip page that shows the caller's address.
// Usage: dotnet run --project stubs/DNS4MeStub -- <port> <hosts data file>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;

namespace DNS4MeStub
{
	public static class Program
	{
		private const String zoneUpdatePath = "/user/update_zone_api/";
		private const String hostsVersionPath = "/api/v2/get_hosts_file_version/";
		private const String hostsPath = "/api/v2/get_hosts/hosts/";

		// The address that each zone key has been set to
		public static ConcurrentDictionary<String, String> Zones = new ConcurrentDictionary<String, String>();

		public static void Main( String[] args)
		{
			Int32 port = Int32.Parse( args[0]);
			String hostsDataPath = Path.GetFullPath( args[1]);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add( "http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine( "DNS4Me stub: serving http://127.0.0.1:" + port + "/ with the hosts list in " + hostsDataPath);
			while( true)
			{
				serve( listener.GetContext(), hostsDataPath);
			}
		}

		private static void serve( HttpListenerContext context, String hostsDataPath)
		{
			String path = context.Request.Url.AbsolutePath;
			String caller = context.Request.RemoteEndPoint.Address.ToString();
			Int32 status = 200;
			String text;
			if( path.StartsWith( zoneUpdatePath))
			{
				String key = path.Substring( zoneUpdatePath.Length);
				Zones[key] = caller;
				text = "Zone " + key + " address set to " + caller;
			}
			else if( path.StartsWith( hostsVersionPath))
			{
				text = File.GetLastWriteTimeUtc( hostsDataPath).ToString( "o");
			}
			else if( path.StartsWith( hostsPath))
			{
				text = File.ReadAllText( hostsDataPath);
			}
			else if( path == "/")
			{
				text = "<html><head><title>Current IP Check</title></head><body>Current IP Address: " + caller + "</body></html>";
			}
			else
			{
				status = 404;
				text = "Not found";
			}
			Console.WriteLine( DateTime.Now.ToString( "HH:mm:ss.fff") + " DNS4Me stub: " + caller + " " + context.Request.HttpMethod + " " + path + " -> " + status
				+ (path.StartsWith( zoneUpdatePath) ? " (" + text + ")" : ""));

			Byte[] body = Encoding.UTF8.GetBytes( text);
			context.Response.StatusCode = status;
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write( body, 0, body.Length);
			context.Response.Close();
		}
	}
}
