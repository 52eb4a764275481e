// Stand-in for the attributes of AMP's SDK (ModuleShared). Only the web setting's tag is read here.
using System;

namespace ModuleShared
{
	public class AMPDependencyAttribute : Attribute
	{
		public AMPDependencyAttribute(string plugin)
		{
		}
	}

	public class ScheduleableEventAttribute : Attribute
	{
		public ScheduleableEventAttribute(string description)
		{
		}
	}

	public class ScheduleableTaskAttribute : Attribute
	{
		public ScheduleableTaskAttribute(string description)
		{
		}
	}

	public class WriteAsStringAttribute : Attribute
	{
	}

	public class WebSettingAttribute : Attribute
	{
		public string Tag { get; private set; }

		public WebSettingAttribute(string name, string description, bool hidden, string tag = null, params object[] details)
		{
			this.Tag = tag;
		}
	}

	public class StringSelectionSourceAttribute : Attribute
	{
		public StringSelectionSourceAttribute(Type source, string member)
		{
		}
	}

	public class ProvisionSettingAttribute : Attribute
	{
		public ProvisionSettingAttribute(string name, string type, object defaultValue, params object[] details)
		{
		}
	}

	public class RelatedSettingAttribute : Attribute
	{
		public RelatedSettingAttribute(string setting)
		{
		}
	}

	public class StoreEncryptedAttribute : Attribute
	{
		public StoreEncryptedAttribute(bool encrypted)
		{
		}
	}
}
