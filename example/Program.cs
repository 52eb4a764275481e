/*
 * Builds the module for the current operating system with a logger to standard output, a JSON
 * settings loader and a feature manager, then runs Init and PostInit. It then reads standard input
 * line by line, maps the words start, stop, restart, kill, update, status and console to the
 * application's calls, and passes any other line to the server's console.
 */
using ModuleShared;
using System;
using System.IO;
using TheForestModule;

namespace Example
{
	// Does AMP's part: loads the module, then drives it with the commands typed on standard input.
	public static class Program
	{
		public static void Main()
		{
			var module = new ModuleMain(new ConsoleLogger(), new JsonConfigSerializer(),
				OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux, null, new FeatureManager());
			module.Init(out IApplicationWrapper app, out WebMethodsBase api);
			// Resolved against the current directory once, here, so a relative base directory
			// stays fixed if the working directory changes later.
			app.BaseDirectory = Path.GetFullPath(app.BaseDirectory);
			module.PostInit();

			string line;

			// The loop ends only when ReadLine gives null, at the end of input.
			while ((line = Console.ReadLine()) != null)
			{
				switch (line)
				{
					case "start":
						Console.WriteLine(app.Start());
						break;
					case "stop":
						app.Stop();
						break;
					case "restart":
						app.Restart();
						break;
					case "kill":
						app.Kill();
						break;
					case "update":
						Console.WriteLine(app.Update());
						break;
					case "status":
						// Assumes the application also implements the user list, readable console
						// and writable console interfaces; a cast throws InvalidCastException if
						// it does not.
						var users = (IHasSimpleUserList)app;
						Console.WriteLine($"{app.State}, players {users.Users.Count}/{users.MaxUsers}");
						break;
					case "console":
						foreach (ConsoleEntry entry in ((IHasReadableConsole)app).ConsoleEntries)
							Console.WriteLine($"{entry.Source}: {entry.Contents}");
						break;
					// Any other line, an empty one included, goes to the server console as typed.
					default:
						((IHasWriteableConsole)app).WriteLine(line);
						break;
				}
			}
		}
	}
}
