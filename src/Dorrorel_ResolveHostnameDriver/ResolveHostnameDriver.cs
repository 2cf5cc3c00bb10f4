using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Dorrorel_ResolveHostnameDriver {
    public enum StatusCodes {
        ResolvingHostName,
        ResolveError,
        ResolveComplete
    }

    public class StatusEventArgs : EventArgs {
        public StatusCodes Status { get; set; }
        public string ErrorMessage { get; set; } = "";
    }

    /// <summary>
    /// Looks a hostname up with the system resolver and reports its progress through StatusChanged.
    /// </summary>
    public class ResolveHostnameDriver {
        public event EventHandler<StatusEventArgs> StatusChanged;

        /// <summary>
        /// Returns the first IPv4 address of the name, or null when the lookup fails or yields no
        /// IPv4 address.
        /// </summary>
        public async Task<IPAddress> ResolveHostname(string hostName) {
            RaiseStatus(StatusCodes.ResolvingHostName);
            try {
                var address = (await Dns.GetHostAddressesAsync(hostName))
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null) {
                    RaiseStatus(StatusCodes.ResolveError, $"No IPv4 address found for [{hostName}]");
                    return null;
                }

                RaiseStatus(StatusCodes.ResolveComplete);
                return address;
            }
            catch (Exception e) {
                RaiseStatus(StatusCodes.ResolveError, e.Message);
                return null;
            }
        }

        private void RaiseStatus(StatusCodes status, string errorMessage = "") {
            StatusChanged?.Invoke(this, new StatusEventArgs {Status = status, ErrorMessage = errorMessage});
        }
    }
}
