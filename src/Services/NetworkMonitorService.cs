/*
 * Forwards the system's network availability changes to one of two handlers, chosen by
 * IsAvailable, with this service as sender. The static subscription is never removed, and a null
 * handler throws once its state occurs.
 */
using System;
using System.Net.NetworkInformation;

namespace SEA.App.Services
{
    public class NetworkMonitorService
    {
        public NetworkMonitorService(EventHandler connected, EventHandler disconnected)
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => (e.IsAvailable ? connected : disconnected)(this, EventArgs.Empty);
        }
    }
}
