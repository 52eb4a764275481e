// Stand-in for AMP's AppServerBase and AMPProcess (ModuleShared). AMPProcess does the console assistant's part:
// it reads the server's output line by line into the output events and raises Exited when the server ends.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace ModuleShared
{
	public class ConsoleEntry
	{
		public string Source = "Console";

		public string Contents;
	}

	public class AMPProcess : Process
	{
		public bool Win32RequiresConsoleAssistant;

		public bool Win32CAUnityCompatibility;

		public new bool Start()
		{
			if (!this.Win32RequiresConsoleAssistant)
				return base.Start();

			StartInfo.RedirectStandardOutput = true;
			StartInfo.RedirectStandardError = true;
			EnableRaisingEvents = true;
			base.Start();
			BeginOutputReadLine();
			BeginErrorReadLine();
			return true;
		}
	}

	public abstract class AppServerBase
	{
		private readonly ConcurrentQueue<ConsoleEntry> consoleEntries = new ConcurrentQueue<ConsoleEntry>();

		protected AppServerBase(object owner)
		{
		}

		public ApplicationState State { get; protected set; }

		protected AMPProcess ApplicationProcess { get; set; }

		public abstract SupportedOS SupportedOperatingSystems { get; }

		public IEnumerable<ConsoleEntry> ConsoleEntries
		{
			get { return this.consoleEntries; }
		}

		protected void AddConsoleEntry(ConsoleEntry entry)
		{
			this.consoleEntries.Enqueue(entry);
		}

		public void InjectOuput(string source, string data)
		{
			AddConsoleEntry(new ConsoleEntry { Source = source, Contents = data });
		}

		// AMP matches output lines against the handlers a module registers; this module registers none.
		protected bool ProcessOutput(string line)
		{
			return false;
		}
	}
}
