/*
 * Checks the DNS4Me monitor end to end against the DNS4MeStub program, run on a free loopback port
 * with the four API settings pointed at it. The test waits for the monitor to write the hosts
 * file. It then checks that the first line holds the version the stub serves, the second an extras
 * version, and that both the stub's list and the extras entry are present. It also checks that the
 * zone key was set to the caller's loopback address. Stop runs in finally.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HTTPProxy.Tests
{
	public class DNS4MeMonitorTests
	{
		[Fact]
		public async Task MonitorSetsZoneAndWritesHostsFileFromDNS4MeAndExtras()
		{
			// The stub serves this file's text as the hosts list and its last-write time as the
			// version.
			String dataPath = Path.Combine( Directory.CreateTempSubdirectory().FullName, "hosts.txt");
			File.WriteAllText( dataPath, "198.51.100.10 www.example.com\n198.51.100.20 video.example.net\n");
			String stub = "http://127.0.0.1:" + ProxyTests.FreePort() + "/";
			_ = Task.Run( () => DNS4MeStub.Program.Main( new String[] { new Uri( stub).Port.ToString(), dataPath }));
			ConfigurationManager.AppSettings["ZoneUpdateApi"] = stub + "user/update_zone_api/test-zone-key";
			ConfigurationManager.AppSettings["GetHostsFileVersionApi"] = stub + "api/v2/get_hosts_file_version/test-hosts-key";
			ConfigurationManager.AppSettings["GetHostsFileApi"] = stub + "api/v2/get_hosts/hosts/test-hosts-key";
			ConfigurationManager.AppSettings["PublicIPAddressApi"] = stub;
			String hostsPath = @"\drivers\etc\hosts";
			// Deleted first so that the poll only sees a hosts file written by this monitor.
			File.Delete( hostsPath);
			File.WriteAllText( @"\drivers\etc\hosts_extras", "10.0.0.5 printer.lan\n");

			// Created off the test's synchronisation context, as Program.Main creates it
			await Task.Run( () => new DNS4MeMonitor());
			try
			{
				String hosts = "";
				// Polls at most 60 times, 500 ms apart (about 30 s), and stops early once the
				// extras line shows up; on timeout the asserts below fail on an empty or partial
				// file.
				for( Int32 i = 0; i < 60  &&  !hosts.Contains( "printer.lan"); i++)
				{
					Thread.Sleep( 500);
					hosts = File.Exists( hostsPath) ? File.ReadAllText( hostsPath) : "";
				}

				// Asked again here; it matches the monitor's copy because the data file is not
				// rewritten.
				String version = await new HttpClient().GetStringAsync( stub + "api/v2/get_hosts_file_version/test-hosts-key");
				String[] lines = hosts.Split( '\n');
				Assert.Equal( "# hosts version " + version, lines[0].TrimEnd( '\r'));
				Assert.StartsWith( "# extras version ", lines[1]);
				Assert.Contains( "198.51.100.10 www.example.com\n198.51.100.20 video.example.net\n", hosts);
				Assert.Contains( "10.0.0.5 printer.lan", hosts);
				// The stub stores the caller's address for each zone key, and the monitor calls it
				// over loopback.
				Assert.Equal( "127.0.0.1", DNS4MeStub.Program.Zones["test-zone-key"]);
			}
			finally
			{
				DNS4MeMonitor.Stop();
			}
		}
	}
}
