// Stand-in for the module and application types of AMP's SDK (ModuleShared), with the members this module uses.
using System;
using System.Collections.Generic;

namespace ModuleShared
{
	public enum SupportedOS
	{
		Windows,
		Linux,
	}

	public enum ApplicationState
	{
		Stopped,
		PreStart,
		Ready,
		Restarting,
		Stopping,
		Installing,
		Failed,
	}

	public enum ActionResult
	{
		Success,
		Failure,
	}

	// Every task here has ended by the time it is handed back, so it only tells how.
	public enum RunningTask
	{
		Success,
		Failure,
	}

	public interface ILogger
	{
		void Info(string message);

		void Warning(string message);

		void ConsoleOutput(string message);
	}

	public interface IRunningTasksManager
	{
	}

	public interface IConfigSerializer
	{
		T Load<T>(string directory, bool createIfMissing) where T : new();
	}

	public interface IFeatureManager
	{
		T RequestFeature<T>() where T : new();
	}

	public interface IApplicationWrapper
	{
		ApplicationState State { get; }

		string BaseDirectory { get; set; }

		ActionResult Start();

		void Stop();

		void Restart();

		void Kill();

		RunningTask Update();
	}

	public interface IHasReadableConsole
	{
		IEnumerable<ConsoleEntry> ConsoleEntries { get; }
	}

	public interface IHasWriteableConsole
	{
		void WriteLine(string message);
	}

	public interface IHasSimpleUserList
	{
		List<SimpleUser> Users { get; }

		int MaxUsers { get; }
	}

	public class SimpleUser
	{
	}

	public class UserEventArgs : EventArgs
	{
	}

	public class WebMethodsBase
	{
	}

	public abstract class AppModule
	{
		public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);

		public virtual void PostInit()
		{
		}

		public abstract IEnumerable<SettingStore> SettingStores { get; }
	}

	public static class Utilities
	{
		public static IEnumerable<T> EnumerableFrom<T>(params T[] items)
		{
			return items;
		}

		public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
		{
			handler?.Invoke(sender, args);
		}
	}
}
