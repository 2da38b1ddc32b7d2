/*
 * Checks how Deserialize reads a report: a packet padded with zeros, reports too short or
 * zero-filled, and a packet longer than its report.
 */
using System;
using GnProtocol;
using Xunit;

namespace GnProtocolOverUsbHidTests
{
    public class GnpPacketSerializerTests
    {
        [Fact]
        public void PacketReadBackFromPaddedReportKeepsItsFieldsAndDropsPadding()
        {
            var packet = new GnpPacket { Type = GnpPacket.PacketType.Request, SequenceNumber = 7, Command = 0x42, Data = new byte[] { 1, 2, 3 } };
            // Bytes 7 to 63 stay zero as padding.
            var report = new byte[64];
            GnpPacketSerializer.Serialize(packet).CopyTo(report, 0);

            var read = GnpPacketSerializer.Deserialize(report);

            Assert.Equal(GnpPacket.PacketType.Request, read.Type);
            Assert.Equal(7, read.SequenceNumber);
            Assert.Equal(0x42, read.Command);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Data);
            // Length is 4 + 3 = 7, worked out from Data once the padding is dropped.
            Assert.Equal(7, read.Length);
        }

        [Fact]
        public void ReportShorterThanHeaderOrAllZeroGivesNull()
        {
            Assert.Null(GnpPacketSerializer.Deserialize(new byte[GnpPacket.PacketHeaderLength - 1]));
            // The first byte is 0, below the 4-byte header, so no packet is read.
            Assert.Null(GnpPacketSerializer.Deserialize(new byte[64]));
        }

        [Fact]
        public void ReportShorterThanDeclaredPacketGivesFullSizeDataWithFirstPartFilled()
        {
            var packet = new GnpPacket { Type = GnpPacket.PacketType.Response, Command = 1, Data = new byte[] { 1, 2, 3, 4, 5, 6 } };
            // The 10-byte packet is cut to 7 bytes: header and three data bytes. Deserialize
            // allocates 6 data bytes and copies Math.Min(6, 3) = 3.
            var report = GnpPacketSerializer.Serialize(packet)[..7];

            var read = GnpPacketSerializer.Deserialize(report);

            Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0 }, read.Data);
            Assert.Equal(10, read.Length);
        }
    }
}
