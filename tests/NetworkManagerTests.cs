/*
 * Tests the networking plug-in's NetworkManager against a real loopback TCP listener that serves
 * as its online probe target. The endpoint fields are static and shared, so each test sets them
 * before it builds a manager. Stopping the listener makes the probe fail, which moves the manager
 * to Reconnecting.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Plugin.Networking;
using Xunit;

namespace Tests
{
	public class NetworkManagerTests
	{
		/// <summary>
		/// Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
		/// </summary>
		private static TcpListener PointProbeAtListener()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			NetworkManager.OnlineTestEndpoint = "127.0.0.1";
			NetworkManager.OnlineTestEndpointPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			return listener;
		}

		[Fact]
		public void CheckConnectionFollowsTheProbe()
		{
			var listener = PointProbeAtListener();
			var manager = new NetworkManager();
			Assert.Equal(NetworkStatusType.Connected, manager.NetworkStatus);
			Assert.True(manager.IsNetworkAvailable);

			listener.Stop();
			manager.CheckConnection();
			// A failed check gives Reconnecting, which still counts as IsOnline but not as
			// IsNetworkAvailable.
			Assert.Equal(NetworkStatusType.Reconnecting, manager.NetworkStatus);
			Assert.True(manager.IsOnline);
			Assert.False(manager.IsNetworkAvailable);
		}

		[Fact]
		public void StatusChangeTellsListenersOnce()
		{
			PointProbeAtListener().Stop();
			var manager = new NetworkManager();
			var statuses = new List<NetworkStatusType>();
			var properties = new List<string>();
			manager.NetworkStatusChanged += (sender, e) => statuses.Add(e.Status);
			manager.PropertyChanged += (sender, e) => properties.Add(e.PropertyName);

			manager.NetworkStatus = NetworkStatusType.Offline;
			// Setting the same status twice raises the events only once, and the property names
			// arrive in the order asserted here.
			manager.NetworkStatus = NetworkStatusType.Offline;

			Assert.Equal(new[] { NetworkStatusType.Offline }, statuses);
			Assert.Equal(new[] { "IsOnline", "IsOffline", "NetworkStatus", "IsNetworkAvailable" }, properties);
			Assert.True(manager.IsOffline);
			Assert.False(manager.IsOnline);
		}

		[Fact]
		public void PeriodicTasksRetriesReconnectingAfterFiveSeconds()
		{
			PointProbeAtListener().Stop();
			var manager = new NetworkManager();
			// The listener is reopened on the stopped port after the manager is built. The first
			// PeriodicTasks call does not probe again, but the call after five seconds does.
			var listener = new TcpListener(IPAddress.Loopback, NetworkManager.OnlineTestEndpointPort);
			listener.Start();

			manager.PeriodicTasks();
			Assert.Equal(NetworkStatusType.Reconnecting, manager.NetworkStatus);

			Thread.Sleep(5000);
			manager.PeriodicTasks();
			Assert.Equal(NetworkStatusType.Connected, manager.NetworkStatus);
			listener.Stop();
		}
	}
}
