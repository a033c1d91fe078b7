/*
 * Hands out one logger per name and appends timestamped lines to that name's .log file, dropping
 * them while no log folder is configured. The static lock guards the shared name table, and each
 * logger's own lock orders its appends to its file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HTTPProxy
{
	public class Logger
	{
		public const String DNSMonitorName = "DNS4MeMonitor";
		public const String ProxyName = "HTTPProxy";
		private static Dictionary<String, Logger> loggers = new Dictionary<String, Logger>();
		private String name;
		private Object writeLock = new Object();

		private Logger( String name)
		{
			this.name = name;
		}

		// The one logger of that name
		public static Logger Instance( String name)
		{
			lock( loggers)
			{
				Logger logger;
				// The first call for a name creates its logger, and later calls return that same
				// object.
				if( !loggers.TryGetValue( name, out logger))
				{
					logger = new Logger( name);
					loggers.Add( name, logger);
				}
				return logger;
			}
		}

		// Writes one line, stamped with date and time, to <name>.log in the folder Program.LogPath
		public void Write( String message)
		{
			String logPath = Program.LogPath;
			if( logPath == null)
			{
				return;
			}
			// Keeps concurrent appends to the file from interleaving.
			lock( writeLock)
			{
				File.AppendAllText( Path.Combine( logPath, name + ".log"), DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
			}
		}
	}
}
