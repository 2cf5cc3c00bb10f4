/*
 * States a connection reports: connecting and disconnecting, retries, breakage, hostname
 * resolution and errors.
 */
namespace Dorrorel_Core.Interfaces.Communications {
    public enum StatusCodes {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        RetryingConnection,
        ConnectionError,
        RemoteConnectionBroken,
        ResolvingHostName,
        ResolveError,
        ResolveComplete,
        Error
    }
}
