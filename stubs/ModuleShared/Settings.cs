// Stand-in for the settings classes of AMP's SDK (ModuleShared).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace ModuleShared
{
	public class SettingSectionStore
	{
	}

	public class SettingStore
	{
		// (tag, value) of each tagged field of each section, in declaration order.
		public IEnumerable<KeyValuePair<string, object>> GetAllTaggedValues(bool omitFalse, bool omitEmpty)
		{
			foreach (FieldInfo section in GetType().GetFields().Where((f) => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType)))
			{
				object store = section.GetValue(this);

				foreach (FieldInfo field in section.FieldType.GetFields())
				{
					string tag = field.GetCustomAttribute<WebSettingAttribute>()?.Tag;
					object value = field.GetValue(store);

					if (String.IsNullOrEmpty(tag) || (omitFalse && false.Equals(value)) || (omitEmpty && String.IsNullOrEmpty(value?.ToString())))
						continue;

					yield return new KeyValuePair<string, object>(tag, value);
				}
			}
		}
	}

	public static class SelectionSources
	{
		public static IEnumerable<string> IPSelectionSource()
		{
			return NetworkInterface.GetAllNetworkInterfaces().SelectMany((n) => n.GetIPProperties().UnicastAddresses).Select((a) => a.Address.ToString());
		}
	}
}
