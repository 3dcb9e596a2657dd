// Stand-in for Plugin.Connectivity (Xam.Plugin.Connectivity), which is not served here: the device's
// network state is this machine's, and a real change of it raises ConnectivityChanged on the main
// thread, as the device's broadcast does.
using System;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);
}

namespace Plugin.Connectivity
{
    public class CrossConnectivity
    {
        public static CrossConnectivity Current { get; } = new CrossConnectivity();

        private bool _Last;

        public event ConnectivityChangedEventHandler ConnectivityChanged;

        private CrossConnectivity()
        {
            _Last = IsConnected;
            NetworkChange.NetworkAddressChanged += (sender, e) =>
            {
                bool now = IsConnected;
                if (now == _Last) return;
                _Last = now;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = now }));
            };
        }

        public bool IsConnected => NetworkInterface.GetIsNetworkAvailable();
    }
}
