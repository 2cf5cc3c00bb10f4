/*
 * Network settings for a remote device: IP address or hostname, each empty by default, plus port.
 */
namespace Dorrorel_Core.Interfaces.Communications {
    public class DorrorelRemoteDeviceConfiguration {
        public class NetworkConfiguration {
            public string IpAddress { get; set; } = "";
            public string Hostname { get; set; } = "";
            public ushort Port { get; set; }
        }
    }
}
