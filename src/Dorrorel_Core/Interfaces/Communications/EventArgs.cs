/*
 * Event payloads for a communication object: the new status, the new connected state, and the
 * received bytes, which the constructor stores as passed.
 */
using System;

namespace Dorrorel_Core.Interfaces.Communications {
    public class StatusChangedEventArgs : EventArgs {
        public StatusCodes Status { get; set; }
    }

    public class ConnectionChangedEventArgs : EventArgs {
        public bool IsConnected { get; set; }
    }

    public class DataReceivedEventArgs : EventArgs {
        public DataReceivedEventArgs(byte[] byteArray) {
            ByteArray = byteArray;
        }

        public byte[] ByteArray { get; }
    }
}
