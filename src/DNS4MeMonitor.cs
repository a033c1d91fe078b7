/*
 * Runs a low-priority background loop that, every ten seconds, reports a changed public IP address
 * to a zone update service and keeps the local hosts file in step with a downloaded hosts list
 * plus a local extras file. The constructor resolves both file paths and starts the worker at
 * once, and the static Stop asks the shared worker to end after its current pass. The hosts file
 * carries its own state: two header lines written by createNewHostsFile hold the downloaded
 * version and the extras file's timestamp, and getVersionData reads them back on the next pass to
 * decide whether a rewrite is needed. Most network and file errors are logged and retried on the
 * next pass rather than ending the loop.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace HTTPProxy
{
	public class DNS4MeMonitor
	{
		/// <summary>
		/// Static, so each new monitor replaces the worker that Stop acts on.
		/// </summary>
		private static BackgroundWorker worker;
		private String hostsFilePath;
		private String extrasFilePath;
		/// <summary>
		/// The three service addresses are read from application settings once, when the monitor is
		/// built.
		/// </summary>
		private String zoneUpdateApi = ConfigurationManager.AppSettings["ZoneUpdateApi"];
		private String getHostsFileVersionApi = ConfigurationManager.AppSettings["GetHostsFileVersionApi"];
		private String getHostsFileApi = ConfigurationManager.AppSettings["GetHostsFileApi"];
		/// <summary>
		/// Prefixes of the first two hosts-file lines; createNewHostsFile writes them and
		/// getVersionData parses them, so both must keep the same text.
		/// </summary>
		private String hostsVersionId = "# hosts version ";
		private String extrasVersionId = "# extras version ";
		/// <summary>
		/// Null until the first zone update succeeds, so the first address found always triggers an
		/// update.
		/// </summary>
		private String currentPublicAddress;
		/// <summary>
		/// False until a hosts file has been written, which forces a rewrite on the first pass even
		/// when the stored versions match.
		/// </summary>
		private Boolean hostsHasBeenChecked;
		private Logger logger;

		public DNS4MeMonitor()
		{
			if( Program.LogPath != null)
			{
				// Without a log path the logger stays null and is still handed to Program.Log.
				logger = Logger.Instance( Logger.DNSMonitorName);
			}

			Console.WriteLine( Program.TimeText + " DNS Monitor: Starting on " + DateTime.Now.ToShortDateString());
			Program.Log( logger, "The DNS Monitor starting on " + DateTime.Now.ToShortDateString());

			hostsFilePath = Environment.GetFolderPath( Environment.SpecialFolder.System) + @"\drivers\etc\hosts";
			Console.WriteLine( Program.TimeText + " DNS Monitor: Hosts file path is " + hostsFilePath);
			Program.Log( logger, "The hosts file path is " + hostsFilePath);

			// The extras file sits next to the hosts file; its last write time serves as its
			// version.
			extrasFilePath = Environment.GetFolderPath( Environment.SpecialFolder.System) + @"\drivers\etc\hosts_extras";

			worker = new BackgroundWorker();
			worker.DoWork += new DoWorkEventHandler(workerDoWork);
			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerRunWorkerCompleted);
			// Cancellation support is what lets Stop call CancelAsync; the work begins as soon as
			// the constructor runs.
			worker.WorkerSupportsCancellation = true;
			worker.RunWorkerAsync();
		}

		public static void Stop()
		{
			// CancelAsync only sets a flag; the loop sees it after finishing its current pass, so
			// stopping can take ten seconds plus the time of the network calls.
			if (worker.IsBusy)
			{
				worker.CancelAsync();
			}
		}

		private void workerRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				// A failure inside the loop is rethrown from the completion handler, with the
				// original as the inner exception.
				throw new InvalidOperationException("The DNS4Me Monitor background worker failed - see inner exception", e.Error);
			}
			Console.WriteLine( Program.TimeText + " DNS Monitor: Stopped");
			Program.Log( logger, "The DNS4Me Monitor stopped");
		}

		private void workerDoWork(Object sender, DoWorkEventArgs e)
		{
			BackgroundWorker w = sender as BackgroundWorker;
			if (w == null)
			{
				throw new ArgumentException("The DNS4Me Monitor worker thread has been started with an incorrect sender");
			}
			Thread.CurrentThread.Name = "DNS4Me Monitor Worker Thread";
			Thread.CurrentThread.Priority = ThreadPriority.Lowest;

			do
			{
				// Sleeps before each pass, so the first check runs ten seconds after start; the
				// zone is updated before the hosts file in every pass.
				Thread.Sleep(10000);
				updateZone();
				updateHostsFile();
			}
			while (!w.CancellationPending);
			// The work only ends through a cancellation request, so it is always marked as
			// cancelled.
			e.Cancel = true;
		}

		/// <summary>
		/// Returns false only when the update request fails; an unchanged address or a failed
		/// lookup returns true. currentPublicAddress is set only after the update call succeeds, so
		/// a failed update is tried again on the next pass.
		/// </summary>
		private Boolean updateZone()
		{
			String publicAddress = getPublicIPAddress();
			if( publicAddress == null)
			{
				return true;			// Couldn't get a new address for some reason (ignore errors in this module) - hopefully next time
			}
			if (publicAddress != currentPublicAddress)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Updating zone IP address to " + publicAddress);
				Program.Log( logger, "DNS4Me Monitor updating zone IP address to " + publicAddress);

				TimeoutWebClient client = null;
				try
				{
					// 20 second timeout; the response body is downloaded and not used.
					client = new TimeoutWebClient( 20000);
					client.DownloadData(new Uri(zoneUpdateApi));
					currentPublicAddress = publicAddress;
					return true;
				}
				catch(Exception e)
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to update zone - " + e.Message);
					Program.Log( logger, "DNS4Me Monitor web client failed to update zone - " + e.Message);
					return false;
				}
				finally
				{
					if( client != null)
					{
						client.Dispose();
					}
				}
			}
			return true;
		}

		/// <summary>
		/// WebClient has no timeout setting of its own, so this subclass applies one, in
		/// milliseconds, to every request it creates; the parameterless form uses 10 seconds.
		/// </summary>
		internal class TimeoutWebClient : WebClient
		{
			internal TimeoutWebClient()
			{
				Timeout = 10000;
			}

			internal TimeoutWebClient( Int32 timeout)
			{
				Timeout = timeout;
			}

			internal Int32 Timeout { get; private set; }

			protected override WebRequest GetWebRequest( Uri address)
			{
				WebRequest request = base.GetWebRequest(address);
				request.Timeout = Timeout;
				return request;
			}
		}

		private String getPublicIPAddress()
		{
			WebResponse response = null;
			try
			{
				WebRequest request = WebRequest.Create(ConfigurationManager.AppSettings["PublicIPAddressApi"]);
				request.Timeout = 30000;
				response = request.GetResponse();

				String pageText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				String leadin = "Current IP Address: ";
				String terminator = "</body>";

				Int32 leadinIndex = pageText.IndexOf( leadin);
				if( leadinIndex == -1)
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: IP check leadin not found");
					Program.Log( logger, "DNS4Me Monitor IP check leadin not found");
					return null;
				}
				// Moves past the lead-in so the terminator search and the substring both start at
				// the address itself.
				leadinIndex += leadin.Length;

				Int32 terminatorIndex = pageText.IndexOf( terminator, leadinIndex);
				if(terminatorIndex == -1)
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: IP check terminator not found");
					Program.Log( logger, "DNS4Me Monitor IP check terminator not found");
					return null;
				}

				return pageText.Substring( leadinIndex, terminatorIndex - leadinIndex);
			}
			catch(Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed get external IP address - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor failed get external IP address - " + e.Message);
				return null;
			}
			finally
			{
				if( response != null)
				{
					response.Close();
				}
			}
		}

		/// <summary>
		/// Rewrites the hosts file on the first pass or when either stored version differs from the
		/// current one. If the version lookup fails, newHostsVersion is null and hasHostsChanged is
		/// false, so a pass with an unchanged extras file does nothing; a changed extras file still
		/// triggers a rewrite, whose hosts version line then has an empty value, and that blank
		/// version makes the next pass report a change.
		/// </summary>
		private void updateHostsFile()
		{
			String hostsFileData = getLocalHostsFile();
			String hostsVersion = null;
			String extrasVersion = null;
			getVersionData( hostsFileData, out hostsVersion, out extrasVersion);
			String newHostsVersion = null;
			Boolean hostsFileHasChanged = hasHostsChanged( hostsVersion, out newHostsVersion);
			String newExtrasVersion = null;
			Boolean extrasFileHasChanged = hasExtrasChanged( extrasVersion, out newExtrasVersion);

			if( hostsHasBeenChecked && !hostsFileHasChanged && !extrasFileHasChanged)
			{
				return;
			}
			if( !hostsHasBeenChecked)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Initial hosts file update");
				Program.Log( logger, "DNS4Me Monitor: Initial hosts file update");
			}
			else
			{
				if( hostsFileHasChanged)
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: Hosts version has changed from " + hostsVersion);
					Program.Log( logger, "DNS4Me Monitor hosts version has changed from " + hostsVersion);
				}
				if( extrasFileHasChanged)
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: Extras version has changed from " + extrasVersion);
					Program.Log( logger, "DNS4Me Monitor extras version has changed from " + extrasVersion);
				}
			}

			String newHostsFile = getHostsFile();
			// An empty or failed download leaves the current file alone and hostsHasBeenChecked
			// unchanged, so the next pass tries again.
			if( String.IsNullOrWhiteSpace( newHostsFile))
			{
				return;
			}
			String newExtrasFile = getExtrasFile();
			createNewHostsFile( newHostsFile, newExtrasFile, newHostsVersion, newExtrasVersion);
			// Set even when the write itself failed, since createNewHostsFile catches and logs its
			// own errors.
			hostsHasBeenChecked = true;
		}

		private String getLocalHostsFile()
		{
			StreamReader reader = null;
			try
			{
				reader = new StreamReader(hostsFilePath);
				return reader.ReadToEnd();
			}
			catch(Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to read local hosts file - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor failed to read local hosts file - " + e.Message);
				return null;
			}
			finally
			{
				if( reader != null)
				{
					reader.Dispose();
				}
			}
		}

		/// <summary>
		/// Takes the versions from the first two lines only when they start with the expected
		/// prefixes; "# hosts version 42" gives a hosts version of "42". If the first line doesn't
		/// match, neither is set, as the extras line is only looked for after it. Null or empty
		/// input throws inside the try and is logged, leaving both null.
		/// </summary>
		private void getVersionData( String inputString, out String hostsVersion, out String extrasVersion)
		{
			StreamReader reader = null;
			hostsVersion = null;
			extrasVersion = null;
			try
			{
				reader = new StreamReader( new MemoryStream( Encoding.UTF8.GetBytes( inputString)));

				String line = reader.ReadLine();
				if( !line.StartsWith( hostsVersionId))
				{
					return;
				}
				hostsVersion = line.Substring( hostsVersionId.Length);
				line = reader.ReadLine();
				if( !line.StartsWith( extrasVersionId))
				{
					return;
				}
				extrasVersion = line.Substring( extrasVersionId.Length);
			}
			catch(Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to parse hosts file data - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor failed to parse hosts file data - " + e.Message);
			}
			finally
			{
				if( reader != null)
				{
					reader.Dispose();
				}
			}
		}

		/// <summary>
		/// Compares the downloaded version text exactly with the stored one; a blank stored version
		/// counts as a change. On a download error it reports no change and sets newVersion to
		/// null.
		/// </summary>
		private Boolean hasHostsChanged( String oldVersion, out String newVersion)
		{
			TimeoutWebClient client = new TimeoutWebClient();
			try
			{
				Byte[] versionData = client.DownloadData(new Uri(getHostsFileVersionApi));
				newVersion = Encoding.UTF8.GetString( versionData);
				return String.IsNullOrWhiteSpace( oldVersion)  ||  newVersion != oldVersion;
			}
			catch (Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to get hosts version - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor web client failed to get version - " + e.Message);
				newVersion = null;
				return false;
			}
			finally
			{
				client.Dispose();
			}
		}

		private Boolean hasExtrasChanged( String oldVersion, out String newVersion)
		{
			FileInfo info = new FileInfo( extrasFilePath);
			// Formatted with the default DateTime format, so any edit that moves the file's
			// timestamp yields a different string and counts as a change.
			newVersion = info.LastWriteTime.ToString();
			return String.IsNullOrWhiteSpace( oldVersion)  || oldVersion != newVersion;
		}

		private String getHostsFile()
		{
			TimeoutWebClient client = new TimeoutWebClient();
			try
			{
				Byte[] hostsFileData = client.DownloadData(new Uri(getHostsFileApi));
				return Encoding.UTF8.GetString( hostsFileData);
			}
			catch(Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to get new hosts file - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor web client failed to get new hosts file - " + e.Message);
				return null;
			}
			finally
			{
				client.Dispose();
			}
		}

		private String getExtrasFile()
		{
			StreamReader reader = null;
			try
			{
				reader = new StreamReader(extrasFilePath);
				return reader.ReadToEnd();
			}
			catch(Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to read extras file - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor failed to read extras file - " + e.Message);
				return null;
			}
			finally
			{
				if( reader != null)
				{
					reader.Dispose();
				}
			}
		}

		/// <summary>
		/// Writes the version lines, a blank line, the downloaded hosts text and, when extras text
		/// was read, a blank line and the extras text. The whole file is replaced, so an entry
		/// added to it by hand survives only if it is in the extras file. Errors are logged, not
		/// thrown.
		/// </summary>
		private void createNewHostsFile( String hostsData, String extrasData, String hostsVersion, String extrasVersion)
		{
			StreamWriter writer = null;
			try
			{
				writer = new StreamWriter(hostsFilePath);
				writer.WriteLine( hostsVersionId + hostsVersion);
				// Without this line getVersionData returns a null extras version, which the next
				// pass reads as changed.
				if( extrasVersion != null)
				{
					writer.WriteLine( extrasVersionId + extrasVersion);
				}
				writer.WriteLine( "");
				writer.Write( hostsData);
				if( extrasData != null)
				{
					writer.WriteLine( "");
					writer.Write( extrasData);
				}
				writer.Close();
				Console.WriteLine( Program.TimeText + " DNS Monitor: Updated the hosts file");
				Program.Log( logger, "DNS4Me Monitor has updated the hosts file");
				Console.WriteLine( Program.TimeText + " DNS Monitor: Hosts version is now " + hostsVersion);
				Program.Log( logger, "DNS4Me Monitor hosts version is now " + hostsVersion);
				if( extrasVersion != null)
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: Extras version is now " + extrasVersion);
					Program.Log( logger, "DNS4Me Monitor extras version is now " + extrasVersion);
				}
				else
				{
					Console.WriteLine( Program.TimeText + " DNS Monitor: No extra data in hosts file");
					Program.Log( logger, "DNS4Me Monitor has added no extra data to hosts file");
				}
			}
			catch(Exception e)
			{
				Console.WriteLine( Program.TimeText + " DNS Monitor: Failed to update hosts file - " + e.Message);
				Program.Log( logger, "DNS4Me Monitor has failed to update hosts file - " + e.Message);
			}
			finally
			{
				if( writer != null)
				{
					writer.Dispose();
				}
			}
		}
	}
}
