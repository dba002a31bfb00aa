/*
 * Keeps one shared logger, created lazily by getReference; a message is passed on only when its
 * level is at most LogLevel.
 */
using System;
using System.Diagnostics;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Logging class.
	/// </summary>
	/// <exclude />
	internal class LogObj
	{
		private EventLog l=null;
		private static LogObj reference=null;
		private int logLevel=0;
		private string source="TCAProxy";

		private LogObj() {}

		public static LogObj getReference()
		{
			if(reference==null) {
				reference = new LogObj();
			}
			return reference;
		}
		public void log(String s) {log(1,s);}
		
		public void log(int level, string s)
		{
			// With the default level 0, the one-argument log, which uses level 1, passes nothing
			// on until LogLevel is raised.
			if(level <= logLevel) {
				WriteLog(s);
			}
		}

		public int LogLevel {
			get { return logLevel;}
			set { logLevel=value;}
		}

		private void WriteLog(string s) {
		}
	}
}
