/*
 * Wraps The Forest dedicated server process for the host. If the executable is missing, Start
 * installs it through SteamCMD; it then builds a command line from fixed switches plus the tagged
 * settings and launches the process. Stop, Kill and Restart set State before killing the process.
 * The exit handler reads that State to choose between a normal-stop and an unexpected-stop event,
 * and to decide whether to start again. SteamCMD progress events move State to Stopped or Failed,
 * and after a finished update they can unpack the Oxide archive into the server folder. All paths
 * derive from SteamCMDPath and the current app's ID.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace TheForestModule
{
	public class ForestServerApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
	{
		private readonly ModuleMain module;

		/// <summary>
		/// Cleared each time the process exits.
		/// </summary>
		public List<SimpleUser> Users { get; private set; }

		public int MaxUsers
		{
			get { return module.settings.Config.ServerPlayers; }
		}

		public string ApplicationName
		{
			get { return "The Forest Dedicated Server"; }
		}

		public string ModuleName
		{
			get { return "TFDSAdmin"; }
		}

		public override SupportedOS SupportedOperatingSystems
		{
			get
			{
				return SupportedOS.Windows;
			}
		}

		/// <summary>
		/// Reads and writes SteamCMDPath directly, so changing it also moves WorkingDir, ServerFile
		/// and SavesDir.
		/// </summary>
		public string BaseDirectory
		{
			get
			{
				return module.settings.Config.SteamCMDPath;
			}

			set
			{
				module.settings.Config.SteamCMDPath = value;
			}
		}

		public event EventHandler<UserEventArgs> UserJoins;

		public event EventHandler<UserEventArgs> UserLeaves;

		/// <summary>
		/// ServerFile indexes this by module.os, so any OS other than these two throws
		/// KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<SupportedOS, string> ServerAppPath = new Dictionary<SupportedOS, string>(){
			{SupportedOS.Windows, "TheForestDedicatedServer.exe"},
			{SupportedOS.Linux, "TheForestDedicatedServer"},
		};
		private readonly string ConfigFile = "Server.cfg"; 

		public ForestServerApp(ModuleMain module)
			: base(null)
		{
			this.module = module;
			this.Users = new List<SimpleUser>();
		}

		internal void PostInit()
		{
			module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
			module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(556450);
		}

		private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
		{
			// Finished is tested first, so an event with both flags set counts as finished.
			// Progress events with neither flag leave State unchanged.
			if (e.Finished)
			{
				State = ApplicationState.Stopped;
				// State is already Stopped before the Oxide download starts. Any exception from
				// the download or the extraction leaves this handler.
				InstallOxide();
			}
			else if (e.Error)
			{
				State = ApplicationState.Failed;
			}
		}

		[ScheduleableEvent("The Forest Server stops unexpectedly")]
		public event EventHandler<ServerStoppedEventArgs> UnexpectedStop;

		[ScheduleableEvent("The Forest Server stops normally")]
		public event EventHandler<ServerStoppedEventArgs> NormalStop;

		private Steamcmdhelper.AppInfo CurrentApp
		{
			get
			{
				return module.steamcmd.CurrentApp;
			}
		}

		private string WorkingDir
		{
			get
			{
				// The working directory is SteamCMDPath joined with the current app's ID as a
				// folder name; the executable and the Saves folder sit under it.
				return System.IO.Path.Combine(module.settings.Config.SteamCMDPath, CurrentApp.ID.ToString());
			}
		}

		private string ServerFile
		{
			get
			{
				return System.IO.Path.Combine(WorkingDir, ServerAppPath[module.os]);
			}
		}

		private string SavesDir
		{
			get
			{
				return System.IO.Path.Combine(WorkingDir, "Saves");
			}
		}

		public bool IsGameServerInstalled()
		{
			// Counts as installed only when the executable file exists; no other file is checked.
			return System.IO.File.Exists(ServerFile);
		}

		public void Kill()
		{
			// Does nothing once stopped. Otherwise it marks Stopping so that the exit handler
			// reports a normal stop.
			if (State != ApplicationState.Stopped)
			{
				State = ApplicationState.Stopping;
				ApplicationProcess?.Kill();
			}
		}

		public void Restart()
		{
			// Has no state guard. Restarting tells the exit handler to call Start again. If there
			// is no process, nothing exits and State stays Restarting.
			State = ApplicationState.Restarting;
			ApplicationProcess?.Kill();
		}

		public ActionResult Sleep()
		{
			throw new NotSupportedException();
		}

		private void SetupProcess()
		{
			ApplicationProcess = new AMPProcess
			{
				Win32RequiresConsoleAssistant = true,
				Win32CAUnityCompatibility = true,
			};

			// The config file is passed by name only, relative to the process working directory,
			// while the save folder is passed as a full, quoted path.
			var args = new List<string>
			{
				"-showlogs",
				"-batchmode",
				$"-configfilepath \"{ConfigFile}\"",
				$"-savefolderpath {QuoteArgument(SavesDir)}" // This is hardcoded and does NOT relate to save slot
			};

			if (module.settings.Config.EnableVAC)
				args.Add("-enableVAC");

			//--- create save folders
			System.IO.Directory.CreateDirectory(SavesDir);

			// Each tagged setting with a non-blank value becomes a switch. A key that starts with
			// "-" is passed alone; any other key becomes "-key value", for example servername "My
			// Server" gives -servername "My Server". Union drops exact duplicate strings.
			string argstring = String.Join(" ",
				args.Union(
					module.settings.GetAllTaggedValues(true, true)
					.Where((kvp) => !String.IsNullOrWhiteSpace(kvp.Value.ToString()))
					.Select((kvp) => kvp.Key.StartsWith("-") ? kvp.Key : $"-{kvp.Key} {QuoteArgument(kvp.Value.ToString())}"))
				);

			// The process runs in WorkingDir with no window.
			ApplicationProcess.StartInfo = new ProcessStartInfo
			{
				RedirectStandardOutput = false,
				RedirectStandardInput = false,
				RedirectStandardError = false,
				ErrorDialog = false,
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = WorkingDir,
				FileName = ServerFile,
				Arguments = argstring,
			};

			ApplicationProcess.EnableRaisingEvents = false;
			ApplicationProcess.Exited += ApplicationProcess_Exited;
			ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
			ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
		}

		/// <summary>
		/// Quotes a value for a Windows-style command line. Backslashes count as literal unless
		/// they come before a quote, so a run before a quote is doubled plus one more to escape
		/// that quote: a\"b becomes "a\\\"b". An empty value gives "".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			var quoted = new StringBuilder("\"");
			int backslashes = 0;

			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}

				if (c == '"')
					quoted.Append('\\', backslashes * 2 + 1);
				else
					quoted.Append('\\', backslashes);

				backslashes = 0;
				quoted.Append(c);
			}

			// A trailing run is doubled so it does not escape the closing quote: C:\dir\ becomes
			// "C:\dir\\".
			quoted.Append('\\', backslashes * 2);
			quoted.Append('"');
			return quoted.ToString();
		}

		private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			string data = e.Data;

			ConsoleEntry entry = new ConsoleEntry
			{
				Contents = data
			};

			// Lines that ProcessOutput returns true for are left out of both the console and the
			// log. Blank lines are also dropped.
			bool isChatEvent = ProcessOutput(data);

			if (!isChatEvent && !String.IsNullOrWhiteSpace(data))
			{
				AddConsoleEntry(entry);
				module.log.ConsoleOutput(data);
			}
		}

		private void ApplicationProcess_Exited(object sender, EventArgs e)
		{
			Process proc = sender as Process;

			if (proc == null)
				return;

			// Both values must be read before State is overwritten below. Stopping leads to a
			// normal stop with no restart, Restarting leads to a normal stop followed by Start,
			// and any other state, such as Ready, counts as unexpected.
			bool stoppedUnexpectedly = State != ApplicationState.Stopping && State != ApplicationState.Restarting;

			bool restart = State == ApplicationState.Restarting;

			// Set before the events fire, so their handlers and the restart below see Stopped.
			State = ApplicationState.Stopped;

			if (stoppedUnexpectedly)
			{
				module.log.Warning($"The application stopped unexpectedly. Exit code {proc.ExitCode}");
				UnexpectedStop.InvokeSafe(this, new ServerStoppedEventArgs(DateTime.UtcNow));
			}
			else
			{
				module.log.Info("The server stopped successfully");
				NormalStop.InvokeSafe(this, new ServerStoppedEventArgs(DateTime.UtcNow));
			}

			Users.Clear();

			if (restart)
				Start();
		}

		[ScheduleableTask("")]
		public ActionResult Start()
		{
			// The install is attempted only when the executable is missing; an exception from
			// Update marks Failed.
			if (!IsGameServerInstalled())
			{
				try
				{
					Update();
				}
				catch
				{
					State = ApplicationState.Failed;
					return ActionResult.Failure;
				}
			}

			State = ApplicationState.PreStart;

			// Checked again because Update can return without the executable being in place, for
			// example when it only stops a running server.
			if (!IsGameServerInstalled())
			{
				State = ApplicationState.Failed;
				module.log.Warning("The Forest Server is not installed!");
				return ActionResult.Failure;
			}

			SetupProcess();

			ApplicationProcess.Start();
			// Marked Ready as soon as the process starts, without waiting for any server output.
			State = ApplicationState.Ready;

			return ActionResult.Success;
		}

		[ScheduleableTask("")]
		public void Stop()
		{
			State = ApplicationState.Stopping;
			ApplicationProcess.Kill();
		}

		[ScheduleableTask("")]
		public RunningTask Update()
		{
			// While the server is not stopped, this only stops it and reports success, with no
			// install.
			if (State != ApplicationState.Stopped)
			{
				Stop();
				return RunningTask.Success;
			}

			State = ApplicationState.Installing;
			// Stays at Installing until a progress event sets Stopped or Failed.
			return module.steamcmd.UpdateAndInstallApplication(ApplicationName, "", null);
		}

		private void InstallOxide()
		{
			if (!module.settings.Config.InstallOxide)
				return;

			using (var client = new HttpClient())
			using (var oxide = client.GetStreamAsync(module.settings.Config.OxideURL).Result)
			{
				// Extraction overwrites existing files in the server folder.
				ZipFile.ExtractToDirectory(oxide, WorkingDir, true);
			}
		}

		public void WriteLine(string message)
		{
			// The message is ignored; only a notice that the console is not writable is shown.
			InjectOuput("AMP", "This application does not have a writable console.");
		}
	}
}
