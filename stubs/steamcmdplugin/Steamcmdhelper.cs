// Stand-in for AMP's SteamCMD plugin: installs an app by running the steamcmd script beside this assembly
// and reports its lines and its end through the plugin's events.
using ModuleShared;
using System;
using System.Diagnostics;
using System.IO;

namespace steamcmdplugin
{
	public class Steamcmdhelper
	{
		public class AppInfo
		{
			public int ID;
		}

		public class ConsoleOutputEventArgs : EventArgs
		{
			public string Data;
		}

		public class UpdateProgressChangedEventArgs : EventArgs
		{
			public bool Finished;

			public bool Error;
		}

		public AppInfo CurrentApp { get; set; }

		public string WorkingDirectory { get; set; }

		public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;

		public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

		public AppInfo GetAppInfo(int id)
		{
			return new AppInfo { ID = id };
		}

		public RunningTask UpdateAndInstallApplication(string appName, string branch, object options)
		{
			string id = CurrentApp.ID.ToString();
			var startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "steamcmd"))
			{
				ArgumentList = { "+force_install_dir", Path.Combine(WorkingDirectory, id), "+app_update", id, "+quit" },
				RedirectStandardOutput = true,
				UseShellExecute = false,
			};

			using (Process steamcmd = Process.Start(startInfo))
			{
				string line;

				while ((line = steamcmd.StandardOutput.ReadLine()) != null)
					SteamCMDConsoleOutput.InvokeSafe(this, new ConsoleOutputEventArgs { Data = line });

				steamcmd.WaitForExit();
				bool finished = steamcmd.ExitCode == 0;
				UpdateProgressChange.InvokeSafe(this, new UpdateProgressChangedEventArgs { Finished = finished, Error = !finished });
				return finished ? RunningTask.Success : RunningTask.Failure;
			}
		}
	}
}
