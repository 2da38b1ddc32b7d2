using System;

namespace GnProtocol
{
    /// <summary>
    /// One GN Protocol packet: a header of length, type, sequence number and command, then the data.
    /// </summary>
    public class GnpPacket
    {
        public const int PacketHeaderLength = 4;

        public enum PacketType : byte
        {
            Event,
            Request,
            Response
        }

        public PacketType Type { get; set; }
        public byte SequenceNumber { get; set; }
        public byte Command { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// Header plus data bytes, as the packet's first byte declares it.
        /// </summary>
        public int Length
        {
            get
            {
                return PacketHeaderLength + (Data == null ? 0 : Data.Length);
            }
        }
    }

    public static class GnpPacketSerializer
    {
        public static byte[] Serialize(GnpPacket packet)
        {
            var bytes = new byte[packet.Length];
            bytes[0] = (byte)packet.Length;
            bytes[1] = (byte)packet.Type;
            bytes[2] = packet.SequenceNumber;
            bytes[3] = packet.Command;
            if (packet.Data != null)
            {
                Array.Copy(packet.Data, 0, bytes, GnpPacket.PacketHeaderLength, packet.Data.Length);
            }
            return bytes;
        }

        /// <summary>
        /// Returns null when the report holds no packet. Padding past the declared length is dropped;
        /// a packet longer than the report gets Data at its full size, filled as far as the report
        /// goes, so that the following reports can be copied in after it.
        /// </summary>
        public static GnpPacket Deserialize(byte[] report)
        {
            if (report.Length < GnpPacket.PacketHeaderLength || report[0] < GnpPacket.PacketHeaderLength)
            {
                return null;
            }

            var data = new byte[report[0] - GnpPacket.PacketHeaderLength];
            Array.Copy(report, GnpPacket.PacketHeaderLength, data, 0, Math.Min(data.Length, report.Length - GnpPacket.PacketHeaderLength));
            return new GnpPacket
            {
                Type = (GnpPacket.PacketType)report[1],
                SequenceNumber = report[2],
                Command = report[3],
                Data = data
            };
        }
    }
}
