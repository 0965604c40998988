/*
 * Tracks whether the machine can reach the internet and publishes the result as a
 * NetworkStatusType. CheckConnection runs at construction, on each operating-system
 * network-availability change, and from PeriodicTasks while the status is Reconnecting. It first
 * asks whether any adapter is up, then tries a timed TCP connect to a fixed host and port. The
 * NetworkStatus setter is where property-change notifications and the NetworkStatusChanged event
 * are raised, and the instance subscribes to that event itself for logging.
 */
using Curse.Common.Base;
using System;
using System.Net.NetworkInformation;
using Amazon.Fuel.Common.Logging;
using System.Net.Sockets;
using System.Threading;

namespace Plugin.Networking
{
	public enum NetworkStatusType
	{
		Connected,
		Reconnecting,
		Disconnected,
		Offline
	}

	public class NetworkManager : BaseSingleton<NetworkManager>
	{
		public static string OnlineTestEndpoint = "www.amazon.com";
		public static int OnlineTestEndpointPort = 80;
		private const int OnlineTestTimeOutInSec = 12;
		
		public const int FakeUserID = 0;
		public bool IsNetworkAvailable
		{
			get { return NetworkStatus == NetworkStatusType.Connected; }
		}

		public EventHandler<NetworkStatusChangedEventArgs> NetworkStatusChanged;
		
		private DateTime _lastConnectionCheck = DateTime.UtcNow;

		public NetworkManager()
		{
			// This runs before the logging handler is attached, so a status set here is not
			// logged; a Connected result raises nothing, because Connected is the field's default
			// value.
			CheckConnection();
			NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
			NetworkStatusChanged += OnNetworkStatusChanged;
		}

		private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			CheckConnection();
		}

		public void CheckConnection()
		{
			bool connected = NetworkInterface.GetIsNetworkAvailable();
			FuelLog.Debug("Checking connection...");
			if (connected)
			{
				bool online = TestConnection();
				if (! online)
				{
					FuelLog.Info("Network connected, but internet not available. Waiting for connection");
					// The adapter is up but the TCP probe failed; PeriodicTasks retries only from
					// this state.
					NetworkStatus = NetworkStatusType.Reconnecting;
				}
				else
				{
					NetworkStatus = NetworkStatusType.Connected;
				}
			}
			else if (!IsOffline)
			{
				// An Offline status is kept when the adapter goes away, instead of being replaced
				// by Disconnected.
				NetworkStatus = NetworkStatusType.Disconnected;
			}
		}
		
		private static bool TestConnection()
		{
			try
			{
				using ( var client = new TcpClient() )
				{
					var result = client.BeginConnect(OnlineTestEndpoint, OnlineTestEndpointPort, null, null);
					WaitHandle waitHandle = result.AsyncWaitHandle;
					try
					{
						// This waits at most 12 seconds, and the caller blocks meanwhile; the
						// thrown timeout lands in the catch and yields false.
						if ( ! result.AsyncWaitHandle.WaitOne( TimeSpan.FromSeconds(OnlineTestTimeOutInSec)  , false ) )
						{
							client.Close();
							throw new TimeoutException();
						}
				
						// EndConnect throws if the connection was refused or failed, which also
						// returns false.
						client.EndConnect( result );
						return true;
					}
					finally
					{
						waitHandle.Close();
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		private NetworkStatusType _networkStatus;
		public NetworkStatusType NetworkStatus
		{
			get { return _networkStatus; }
			set
			{
				// Setting the same value returns early, so repeated checks with an unchanged
				// result raise no notifications.
				if (value == this.NetworkStatus)
				{
					return;
				}
				
				_networkStatus = value;

				// All four properties are computed from _networkStatus, so each is notified on
				// every change.
				OnPropertyChanged("IsOnline");
				OnPropertyChanged("IsOffline");
				OnPropertyChanged("NetworkStatus");
				OnPropertyChanged("IsNetworkAvailable");
				if (NetworkStatusChanged != null)
				{
					NetworkStatusChanged(this, new NetworkStatusChangedEventArgs(_networkStatus));
				}
			}
		}

		private void OnNetworkStatusChanged(object sender, NetworkStatusChangedEventArgs e)
		{
			FuelLog.Info("Network status changed: " + e.Status);
		}

		private const int ConnectRetryInterval = 5000;
		
		public void PeriodicTasks()
		{
			var now = DateTime.UtcNow;
			// With calls every second, a check runs at most every 5 seconds; the timestamp resets
			// even when the status is not Reconnecting.
			if ( (now.Subtract(_lastConnectionCheck).TotalMilliseconds >= ConnectRetryInterval))
			{
				_lastConnectionCheck = DateTime.UtcNow;
				if (NetworkStatus == NetworkStatusType.Reconnecting)
				{
					CheckConnection();
				}
			}
    	}

		public bool IsOnline
		{
			// Reconnecting counts as online here, while IsNetworkAvailable is true only for
			// Connected.
			get { return NetworkStatus != NetworkStatusType.Offline && NetworkStatus != NetworkStatusType.Disconnected; }
		}

		public bool IsOffline
		{
			get { return NetworkStatus == NetworkStatusType.Offline; }
		}
	}
}
