/*
 * xUnit tests that build ModuleMain as the example host does, for Linux. They call the
 * application's Start, Stop, Restart, Kill, Update and WriteLine, then check its state, events,
 * console entries and the files under its base directory. xUnit makes a new instance for each
 * test, so the constructor gives each test its own temporary directory, and Dispose kills the
 * server and deletes that directory. Console entries are told apart by source: SteamCMD for
 * install output, Console for lines the server prints and AMP for the module's own messages.
 * Effects that come later are polled with WaitFor.
 */
using ModuleShared;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TheForestModule.Tests
{
	// Each test drives the module as AMP does, with the stand-ins, in a fresh base directory.
	public class ModuleTests : IDisposable
	{
		/// <summary>
		/// CreateTempSubdirectory adds a random suffix to the prefix, so no two test instances
		/// share a directory.
		/// </summary>
		private readonly string baseDir = Directory.CreateTempSubdirectory("forest").FullName;
		private readonly ModuleMain module;
		private readonly ForestServerApp app;

		public ModuleTests()
		{
			// The base directory is set between Init and PostInit, the same order the example host
			// uses.
			this.app = Load(out this.module);
			this.app.BaseDirectory = this.baseDir;
			this.module.PostInit();
		}

		public void Dispose()
		{
			// The server is killed before its directory is deleted.
			this.app.Kill();
			Directory.Delete(this.baseDir, true);
		}

		private static ForestServerApp Load(out ModuleMain module)
		{
			module = new ModuleMain(new ConsoleLogger(), new JsonConfigSerializer(), SupportedOS.Linux, null, new FeatureManager());
			module.Init(out IApplicationWrapper application, out WebMethodsBase api);
			return (ForestServerApp)application;
		}

		private ForestServerConfig Settings
		{
			// Single throws unless the module exposes exactly one setting store.
			get { return (ForestServerConfig)this.module.SettingStores.Single(); }
		}

		private string[] Entries(string source)
		{
			// A new array on each call, so a WaitFor condition sees lines queued since the last
			// check.
			return this.app.ConsoleEntries.Where((e) => e.Source == source).Select((e) => e.Contents).ToArray();
		}

		private static void WaitFor(Func<bool> condition)
		{
			// SpinUntil gives false after 10000 ms, which fails the test instead of hanging it.
			Assert.True(SpinWait.SpinUntil(condition, 10000));
		}

		[Fact]
		public void StartInstallsThenRunsTheServerWithTheSettingsAsArguments()
		{
			// In the expected line each argument is bracketed, so the quoted name must arrive as
			// one argument with its quotes intact.
			this.Settings.Config.ServerName = "My \"Forest\"";
			// In the expected line, vegan mode becomes a bare -veganmode flag, and the disabled
			// VAC setting adds no argument at all.
			this.Settings.Config.EnableVAC = false;
			this.Settings.Gameplay.VeganMode = true;

			// SteamCMD entries are already there when Start returns, but the server's own line
			// comes later and is waited for.
			Assert.Equal(ActionResult.Success, this.app.Start());
			Assert.Equal(ApplicationState.Ready, this.app.State);
			Assert.NotEmpty(Entries("SteamCMD"));
			WaitFor(() => Entries("Console").Any());
			// The save path is built from the base directory and the app id 556450; every value
			// not set above is the one the loaded settings already held.
			Assert.Equal("The Forest Dedicated Server started with: [-showlogs] [-batchmode] [-configfilepath] [Server.cfg] "
				+ $"[-savefolderpath] [{this.baseDir}/556450/Saves] [-inittype] [New] [-serverip] [0.0.0.0] [-servergameport] [27015] "
				+ "[-serversteamport] [8766] [-serverqueryport] [27016] [-servername] [My \"Forest\"] [-serverplayers] [8] "
				+ "[-serverautosaveinterval] [15] [-slot] [1] [-veganmode] [-difficulty] [Normal]", Entries("Console").Single());
			Assert.True(Directory.Exists(Path.Combine(this.baseDir, "556450", "Saves")));
		}

		[Fact]
		public void StopEndsTheServerNormallyAndClearsTheUsers()
		{
			bool normalStop = false;
			this.app.NormalStop += (s, e) => normalStop = true;
			this.app.Start();
			// A user is added by hand, so the wait below shows that stopping empties the list.
			this.app.Users.Add(new SimpleUser());

			this.app.Stop();

			WaitFor(() => normalStop && this.app.Users.Count == 0);
			Assert.Equal(ApplicationState.Stopped, this.app.State);
		}

		[Fact]
		public void RestartStartsANewServer()
		{
			this.app.Start();
			// Waiting for the first server's line means a count of two afterwards shows that a
			// second server printed its line.
			WaitFor(() => Entries("Console").Length == 1);

			this.app.Restart();

			WaitFor(() => Entries("Console").Length == 2 && this.app.State == ApplicationState.Ready);
		}

		[Fact]
		public void KillEndsTheServer()
		{
			this.app.Start();

			this.app.Kill();

			// Polled, because the state may become Stopped only after the process has ended.
			WaitFor(() => this.app.State == ApplicationState.Stopped);
		}

		[Fact]
		public void ServerEndingByItselfIsAnUnexpectedStop()
		{
			string server = Path.Combine(this.baseDir, "556450", "TheForestDedicatedServer");
			Directory.CreateDirectory(Path.GetDirectoryName(server));
			// A script in the server's place that sleeps one second and exits with code 3; the
			// owner gets read and execute rights, so it can be run.
			File.WriteAllText(server, "#!/bin/sh\nsleep 1\nexit 3\n");
			File.SetUnixFileMode(server, UnixFileMode.UserRead | UnixFileMode.UserExecute);
			bool unexpectedStop = false;
			this.app.UnexpectedStop += (s, e) => unexpectedStop = true;

			this.app.Start();

			// The server ends without Stop or Kill, which raises UnexpectedStop and leaves the
			// state Stopped.
			WaitFor(() => unexpectedStop);
			Assert.Equal(ApplicationState.Stopped, this.app.State);
		}

		[Fact]
		public void UpdateInstallsTheServerThroughSteamCMD()
		{
			// Update installs without starting the server, so the state stays Stopped.
			Assert.Equal(RunningTask.Success, this.app.Update());

			Assert.Equal(ApplicationState.Stopped, this.app.State);
			Assert.True(File.Exists(Path.Combine(this.baseDir, "556450", "TheForestDedicatedServer")));
			Assert.Contains("Success! App '556450' fully installed.", Entries("SteamCMD"));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void UpdateUnpacksOxideOverTheServerOnlyWhenAsked(bool installOxide)
		{
			// The zip holds one entry named like the server file with the text Oxide, so unpacking
			// it over the install replaces the server file.
			var zip = new MemoryStream();
			// leaveOpen is true, so the MemoryStream is still readable after the archive is
			// disposed and its directory written.
			using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			using (var entry = new StreamWriter(archive.CreateEntry("TheForestDedicatedServer").Open()))
				entry.Write("Oxide");
			// Binding port 0 makes the OS pick a free loopback port, which is then released for
			// HttpListener.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			using var listener = new HttpListener { Prefixes = { address } };
			listener.Start();
			// Answers only the first request, with the zip, whatever path it asks for.
			listener.GetContextAsync().ContinueWith((t) => t.Result.Response.Close(zip.ToArray(), false));
			this.Settings.Config.InstallOxide = installOxide;
			this.Settings.Config.OxideURL = address + "oxide.zip";

			this.app.Update();

			// With Oxide asked for, the server file holds Oxide; without, it keeps what SteamCMD
			// installed.
			Assert.Equal(installOxide, File.ReadAllText(Path.Combine(this.baseDir, "556450", "TheForestDedicatedServer")) == "Oxide");
		}

		[Fact]
		public void WriteLineTellsTheConsoleIsNotWritable()
		{
			// The reply is queued as an AMP entry; nothing reaches a server.
			this.app.WriteLine("say hello");

			Assert.Equal(new[] { "This application does not have a writable console." }, Entries("AMP"));
		}

		[Fact]
		public void StartFailsWhenTheInstallFails()
		{
			// A file sits where the install folder should be, so the install cannot create it
			// there; Start then reports Failure and the state becomes Failed.
			File.WriteAllText(Path.Combine(this.baseDir, "556450"), "");

			Assert.Equal(ActionResult.Failure, this.app.Start());
			Assert.Equal(ApplicationState.Failed, this.app.State);
		}

		[Fact]
		public void SettingsComeFromTheHostsFileAndSetMaxUsers()
		{
			string cwd = Directory.GetCurrentDirectory();
			// The settings file is expected in the current directory, so the test moves into its
			// temporary directory; finally puts back the old one, since the whole process shares
			// it.
			Directory.SetCurrentDirectory(this.baseDir);

			try
			{
				// The difficulty is given by name, which JsonStringEnumConverter maps to the enum;
				// ServerPlayers 4 must come back as MaxUsers.
				File.WriteAllText("ForestServerConfig.json", "{\"Config\":{\"ServerPlayers\":4},\"Gameplay\":{\"GameDifficulty\":\"Hard\"}}");
				ForestServerApp loaded = Load(out ModuleMain loadedModule);

				Assert.Equal(ForestServerConfig.Difficulty.Hard, ((ForestServerConfig)loadedModule.SettingStores.Single()).Gameplay.GameDifficulty);
				Assert.Equal(ApplicationState.Stopped, loaded.State);
				Assert.Equal(4, loaded.MaxUsers);
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
		}
	}
}
