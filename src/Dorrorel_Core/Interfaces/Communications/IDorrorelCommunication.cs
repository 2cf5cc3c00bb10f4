/*
 * Each operation comes in a blocking form and a Task-returning form, and Send takes either a
 * string or bytes. State is read through IsConnected, Status and ErrorMessage, while changes
 * arrive as events. CommunicationsType names the transport, and Tcp is its only value.
 */
using System;
using System.Threading.Tasks;

namespace Dorrorel_Core.Interfaces.Communications {
    /// <summary>
    /// The communication surface a device driver offers, whatever transport it uses.
    /// </summary>
    public interface IDorrorelCommunication {
        event EventHandler<StatusChangedEventArgs> StatusChanged;
        event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
        event EventHandler<DataReceivedEventArgs> DataReceived;

        bool IsConnected { get; }
        StatusCodes Status { get; }
        string ErrorMessage { get; }
        CommunicationsType CommunicationsType { get; }

        void Connect();
        Task ConnectAsync();
        void Disconnect();
        Task DisconnectAsync();

        void Send(string msg);
        void Send(byte[] msg);
        Task SendAsync(string msg);
        Task SendAsync(byte[] msg);
    }

    public enum CommunicationsType {
        Tcp
    }
}
