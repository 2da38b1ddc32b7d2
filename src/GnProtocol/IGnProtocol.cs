using System;

namespace GnProtocol
{
    /// <summary>
    /// Request/reply exchange of GN Protocol packets with a device.
    /// </summary>
    public interface IGnProtocol
    {
        /// <summary>
        /// Raised for each Event packet the device sends.
        /// </summary>
        event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        /// <summary>
        /// How long a request waits for its reply, in seconds.
        /// </summary>
        int ResponseTimeout { get; set; }

        void SendGnProtocolPacket(GnpPacket packet);

        GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet);

        GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet, int responseTimeoutMs);
    }

    public class GnProtocolPacketInputEventArgs : EventArgs
    {
        public GnpPacket Packet { get; set; }
    }
}
