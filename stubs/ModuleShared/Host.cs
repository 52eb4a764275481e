// Stand-ins for the pieces that AMP itself hands a module: a logger writing to standard output,
// a config serializer filling the settings from <type name>.json, and a feature manager.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModuleShared
{
	public class ConsoleLogger : ILogger
	{
		public void Info(string message)
		{
			Console.WriteLine($"[Info] {message}");
		}

		public void Warning(string message)
		{
			Console.WriteLine($"[Warning] {message}");
		}

		public void ConsoleOutput(string message)
		{
			Console.WriteLine($"[Console] {message}");
		}
	}

	public class JsonConfigSerializer : IConfigSerializer
	{
		public T Load<T>(string directory, bool createIfMissing) where T : new()
		{
			string file = Path.Combine(directory, typeof(T).Name + ".json");

			if (!File.Exists(file))
				return new T();

			var options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
			return JsonSerializer.Deserialize<T>(File.ReadAllText(file), options);
		}
	}

	public class FeatureManager : IFeatureManager
	{
		public T RequestFeature<T>() where T : new()
		{
			return new T();
		}
	}
}
