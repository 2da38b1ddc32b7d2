/*
 * Tests GnProtocolOverUsbHid against StandInUsbHidDevice, with each test acting as the device.
 * xUnit builds a fresh instance for every test, so each gets its own collection, device and
 * library. The OutputWritten hook parses every written request into written, passes it to answer,
 * and delivers any reply at once in 64-byte reports. Raised events collect in events. Tests change
 * answer, or call Deliver directly, to shape what the device sends back, and Dispose releases the
 * library after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GnProtocol;
using UsbHidDeviceInterface;
using UsbHidDeviceInterface.StandIn;
using Xunit;

namespace GnProtocolOverUsbHidTests
{
    /// <summary>
    /// One test a job of the library, on the stand-in device, with the test playing the device.
    /// </summary>
    public class GnProtocolOverUsbHidTests : IDisposable
    {
        private const int UsagePageGn = 0xFF00;
        private readonly StandInTopLevelCollection collection = new StandInTopLevelCollection(UsagePageGn);
        private readonly StandInUsbHidDevice device;
        private readonly GnProtocolOverUsbHid.GnProtocolOverUsbHid gnp;
        private readonly List<GnpPacket> written = new List<GnpPacket>();
        private readonly List<GnpPacket> events = new List<GnpPacket>();
        /// <summary>
        /// By default, requests go unanswered until a test sets its own answer.
        /// </summary>
        private Func<GnpPacket, GnpPacket> answer = request => null;

        public GnProtocolOverUsbHidTests()
        {
            collection.OutputWritten = (usagePage, usage, report) =>
            {
                // Every write must go to the GN usage page with usage 0x01.
                Assert.Equal((UsagePageGn, 0x01), (usagePage, usage));
                var request = GnpPacketSerializer.Deserialize(report);
                written.Add(request);
                var reply = answer(request);
                if (reply != null)
                {
                    // The reply is delivered inside the write, before SetHidValueArrayOutput
                    // returns to the library.
                    Deliver(reply, 64);
                }
            };
            device = new StandInUsbHidDevice { HasGnProtocolSupport = true, TopLevelCollections = new[] { collection } };
            gnp = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(device);
            gnp.GnProtocolEventPacketReceived += (sender, e) => events.Add(e.Packet);
        }

        public void Dispose()
        {
            gnp.Dispose();
        }

        [Fact]
        public void AttachOpensTheFirstGnCollectionOnly()
        {
            // A collection on page 0x000C comes first and two GN collections follow; only the
            // first GN one may be opened.
            var other = new StandInTopLevelCollection(0x000C);
            var first = new StandInTopLevelCollection(UsagePageGn);
            var second = new StandInTopLevelCollection(UsagePageGn);
            var attached = new StandInUsbHidDevice { HasGnProtocolSupport = true, TopLevelCollections = new[] { other, first, second } };

            using (new GnProtocolOverUsbHid.GnProtocolOverUsbHid(attached))
            {
                Assert.Equal((false, true, false), (other.IsOpen, first.IsOpen, second.IsOpen));
            }
        }

        /// <summary>
        /// Two ways to lack support: the flag is false, or no collection has the GN page.
        /// Construction still succeeds, but every send throws InvalidOperationException.
        /// </summary>
        [Theory]
        [InlineData(false, UsagePageGn)]
        [InlineData(true, 0x000C)]
        public void DeviceWithoutGnProtocolMakesEverySendThrow(bool hasGnProtocolSupport, int usagePage)
        {
            var unsupported = new StandInUsbHidDevice { HasGnProtocolSupport = hasGnProtocolSupport, TopLevelCollections = new[] { new StandInTopLevelCollection(usagePage) } };

            using (var protocol = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(unsupported))
            {
                Assert.Throws<InvalidOperationException>(() => protocol.SendGnProtocolPacket(Request()));
                Assert.Throws<InvalidOperationException>(() => protocol.SendGnProtocolPacketAndWaitForResponse(Request()));
            }
        }

        [Fact]
        public void SendWritesThePacketNumberedFrom1To255AcrossTheWrap()
        {
            // Three hundred sends go past 255, so the counter wraps at least once.
            for (int i = 0; i < 300; i++)
            {
                gnp.SendGnProtocolPacket(Request());
            }

            Assert.All(written, packet => Assert.Equal((GnpPacket.PacketType.Request, (byte)0x10, "1,2"), (packet.Type, packet.Command, string.Join(",", packet.Data))));
            // Together with the count of 255 distinct values, this shows that exactly the numbers
            // 1 to 255 are used and 0 is skipped on the wrap.
            Assert.DoesNotContain(written, packet => packet.SequenceNumber == 0);
            Assert.Equal(255, written.Select(packet => packet.SequenceNumber).Distinct().Count());
        }

        [Fact]
        public void RequestIsAnsweredOnlyByAResponseWithItsSequenceNumber()
        {
            // One hundred data bytes make a 104-byte reply, sent as two 64-byte reports, so the
            // reply must be reassembled.
            var data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            answer = request => Response(request.SequenceNumber, request.Command, data);

            var reply = gnp.SendGnProtocolPacketAndWaitForResponse(Request());

            Assert.Equal(written[0].SequenceNumber, reply.SequenceNumber);
            Assert.Equal(data, reply.Data);

            // A reply whose sequence number is one too high is ignored, so the wait times out
            // after 200 ms.
            answer = request => Response((byte)(request.SequenceNumber + 1), request.Command, data);
            Assert.Throws<TimeoutException>(() => gnp.SendGnProtocolPacketAndWaitForResponse(Request(), 200));
        }

        [Fact]
        public void NackIsThrownWithItsReasonUnlessItHasNoData()
        {
            answer = request => Response(request.SequenceNumber, 0xFE, new[] { (byte)NackSubcommand.AccessDenied });
            var exception = Assert.Throws<GnpNackException>(() => gnp.SendGnProtocolPacketAndWaitForResponse(Request()));
            Assert.Equal(NackSubcommand.AccessDenied, exception.Subcommand);

            // With null Data, Serialize writes only the header and Deserialize gives empty Data;
            // with no reason byte, the NACK is returned as an ordinary reply.
            answer = request => Response(request.SequenceNumber, 0xFE, null);
            Assert.Equal(0xFE, gnp.SendGnProtocolPacketAndWaitForResponse(Request()).Command);
        }

        [Fact]
        public void EventOverSeveralReportsIsRaisedOnceWithItsData()
        {
            // Forty data bytes make a 44-byte packet, sent as three 16-byte reports, the last
            // padded with 4 zeros.
            var data = Enumerable.Range(0, 40).Select(i => (byte)(i + 1)).ToArray();

            Deliver(new GnpPacket { Type = GnpPacket.PacketType.Event, Command = 0x30, Data = data }, 16);

            Assert.Equal(data, Assert.Single(events).Data);
        }

        [Fact]
        public void AfterRemovalSendsThrowAndInputIsIgnored()
        {
            device.Remove();

            Assert.Throws<DeviceRemovedException>(() => gnp.SendGnProtocolPacket(Request()));
            Assert.Throws<DeviceRemovedException>(() => gnp.SendGnProtocolPacketAndWaitForResponse(Request()));
            // A header-only Event after removal must not reach events.
            Deliver(new GnpPacket { Type = GnpPacket.PacketType.Event, Command = 0x30 }, 64);
            Assert.Empty(events);
        }

        [Fact]
        public void DisposeClosesTheCollectionAndStopsInput()
        {
            // The fixture's Dispose runs again after this test, so a second Dispose must not
            // throw.
            gnp.Dispose();

            Assert.False(collection.IsOpen);
            Deliver(new GnpPacket { Type = GnpPacket.PacketType.Event, Command = 0x30 }, 64);
            Assert.Empty(events);
        }

        /// <summary>
        /// Command 0x10 with data 1, 2, as the assertion in the numbering test expects.
        /// </summary>
        private static GnpPacket Request()
        {
            return new GnpPacket { Type = GnpPacket.PacketType.Request, Command = 0x10, Data = new byte[] { 1, 2 } };
        }

        private static GnpPacket Response(byte sequenceNumber, byte command, byte[] data)
        {
            return new GnpPacket { Type = GnpPacket.PacketType.Response, SequenceNumber = sequenceNumber, Command = command, Data = data };
        }

        /// <summary>
        /// Serializes the packet and splits it into reports of reportLength bytes on usage 0x01.
        /// </summary>
        private void Deliver(GnpPacket packet, int reportLength)
        {
            collection.ReceiveInput(UsagePageGn, 0x01, GnpPacketSerializer.Serialize(packet), reportLength);
        }
    }
}
