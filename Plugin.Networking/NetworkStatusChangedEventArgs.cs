/*
 * An unchangeable event payload carrying the new status from the NetworkManager setter to
 * subscribers.
 */
using System;

namespace Plugin.Networking
{
	public class NetworkStatusChangedEventArgs : EventArgs
	{
		public NetworkStatusChangedEventArgs(NetworkStatusType status)
		{
			_status = status;
		}

		public NetworkStatusType Status
		{
			get { return _status; }
		}

		private readonly NetworkStatusType _status;
	}
}
