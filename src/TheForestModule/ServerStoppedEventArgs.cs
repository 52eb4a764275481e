/*
 * Event data holding the moment a server stop was seen.
 */
using System;

namespace TheForestModule
{
	public class ServerStoppedEventArgs : EventArgs
	{
		public DateTime Time { get; private set; }

		public ServerStoppedEventArgs(DateTime time)
		{
			this.Time = time;
		}
	}
}
