/*
 * Sends GN protocol packets to a USB HID device through the top-level collection on vendor usage
 * page 0xFF00, and hands the packets it reads back either to a waiting sender or to event
 * subscribers. Each send serializes the packet into one output value array while holding a named
 * mutex, so all senders that open that name take turns. Input reports arrive in OnInputReceived,
 * which rebuilds packets that span several reports. When a response's sequence number matches the
 * one the sender stored, it wakes that sender through an AutoResetEvent. NACK responses reach the
 * sender as GnpNackException, and after a device-removed notification every send throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;

using GnProtocol;
using UsbHidDeviceInterface;

namespace GnProtocolOverUsbHid
{
    public class GnProtocolOverUsbHid : IGnProtocol, IDisposable
    {
        const int USAGE_PAGE_GN = 0xFF00;
        const int USAGE_GN_DATA = 0x01;
        /// <summary>
        /// Besides identifying NACK packets, this value is the exclusive upper bound for the random
        /// starting sequence number.
        /// </summary>
        private const int GNP_NACK_COMMAND = 0xFE;
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace on Windows, so instances
        /// in every process and session share one lock.
        /// </summary>
        private const string GN_PROTOCOL_SYNC_MUTEX_NAME = @"Global\Fenlario_GNProtocolSyncMutex";

        public event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;
        /// <summary>
        /// Exposed in whole seconds over a millisecond field, so reading truncates: 5 stores 5000,
        /// while a stored 2500 reads back as 2.
        /// </summary>
        public int ResponseTimeout
        {
            get
            {
                return responseTimeoutInMillisecs / 1000;
            }
            set
            {
                responseTimeoutInMillisecs = value * 1000;
            }
        }

        private readonly Mutex gnProtocolSyncMutex;
        private readonly ITopLevelCollection gnpTopLevelCollection;
        private readonly AutoResetEvent responseReceivedEvent;
        private int responseTimeoutInMillisecs;
        /// <summary>
        /// Set from the device's removal callback; both send methods and the input handler check it
        /// first.
        /// </summary>
        private bool deviceRemoved;
        /// <summary>
        /// True while a packet whose Length exceeds the first report is being assembled across
        /// later input reports.
        /// </summary>
        private bool waitingForMorePacketData;
        /// <summary>
        /// Count of payload bytes already copied into responsePacket.Data, which is also the offset
        /// for the next copy.
        /// </summary>
        private int dataBytesReceived;
        private byte sequenceNumber;
        /// <summary>
        /// Sequence number of the request currently awaiting a reply; the input handler compares
        /// incoming responses against it.
        /// </summary>
        private byte sequenceNumberForReply;
        private object sequenceNumberLock;
        private GnpPacket responsePacket;
        // Kept apart from responsePacket, which the next input report replaces before the sender reads it.
        private GnpPacket matchedResponsePacket;
        private IUsbHidDevice device;

        public GnProtocolOverUsbHid(IUsbHidDevice device)
        {
            // Without GN support the object is left with null fields: sends then throw
            // InvalidOperationException, and Dispose skips everything.
            if (!device.HasGnProtocolSupport)
            {
                return;
            }

            this.device = device;
            sequenceNumberLock = new object();
            ResponseTimeout = 5;
            gnProtocolSyncMutex = new Mutex(false, GN_PROTOCOL_SYNC_MUTEX_NAME);
            responseReceivedEvent = new AutoResetEvent(false);

            var random = new Random();
            // Random.Next excludes its upper bound, so the start is 0 to 0xFD; GetSequenceNumber
            // increments before first use.
            sequenceNumber = (byte)random.Next(0x00, GNP_NACK_COMMAND);

            // Only the first collection whose main usage page is 0xFF00 is used; if none exists,
            // nothing is subscribed and sends throw.
            gnpTopLevelCollection = device.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == USAGE_PAGE_GN);
            if (gnpTopLevelCollection != null)
            {
                gnpTopLevelCollection.ValueArrayInputReceived += OnInputReceived;
                device.DeviceRemoved += OnDeviceRemoved;
                if (!gnpTopLevelCollection.IsOpen)
                {
                    gnpTopLevelCollection.Open();
                }
            }
        }

        public void SendGnProtocolPacket(GnpPacket packet)
        {
            if (deviceRemoved)
            {
                throw new DeviceRemovedException();
            }
            if (gnpTopLevelCollection == null)
            {
                throw new InvalidOperationException("Device has no GN Protocol support");
            }
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // Zero means "assign one"; a caller-supplied nonzero number is sent unchanged.
            if (packet.SequenceNumber == 0)
            {
                packet.SequenceNumber = GetSequenceNumber();
            }

            try
            {
                try
                {
                    gnProtocolSyncMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // if a lock on the mutex has been abandoned because the owning thread died, we also want to continue
                }
                // Clearing this discards any partly assembled incoming packet, so the next input
                // report is parsed as a fresh header.
                waitingForMorePacketData = false;
                gnpTopLevelCollection.SetHidValueArrayOutput(USAGE_PAGE_GN, USAGE_GN_DATA, GnpPacketSerializer.Serialize(packet));
            }
            finally
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }
        }

        public GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet)
        {
            return SendGnProtocolPacketAndWaitForResponse(packet, responseTimeoutInMillisecs);
        }

        public GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet, int responseTimeoutMs)
        {
            if (deviceRemoved)
            {
                throw new DeviceRemovedException();
            }
            if (gnpTopLevelCollection == null)
            {
                throw new InvalidOperationException("Device has no GN Protocol support");
            }
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.SequenceNumber == 0)
            {
                packet.SequenceNumber = GetSequenceNumber();
            }
            try
            {
                try
                {
                    gnProtocolSyncMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // if a lock on the mutex has been abandoned because the owning thread died, we also want to continue
                }
                waitingForMorePacketData = false;
                // Stored inside the mutex before sending, so a reply cannot arrive before the
                // input handler knows which sequence number to match.
                sequenceNumberForReply = packet.SequenceNumber;
                // Clears any Set left over from an earlier response that arrived after its sender
                // timed out, so that stale signal cannot satisfy this wait.
                responseReceivedEvent.Reset();
                gnpTopLevelCollection.SetHidValueArrayOutput(USAGE_PAGE_GN, USAGE_GN_DATA, GnpPacketSerializer.Serialize(packet));
                // On a match, a NACK is thrown from inside the try, so the finally still releases
                // the mutex before the exception leaves.
                if (responseReceivedEvent.WaitOne(responseTimeoutMs))
                {
                    ConvertNackResponseToException(matchedResponsePacket);
                    return matchedResponsePacket;
                }
            }
            finally
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }
            
            // Reached only when the wait expires; the mutex has already been released by the
            // finally above.
            throw new TimeoutException();
        }

        private void ConvertNackResponseToException(GnpPacket packet)
        {
            // Non-NACK packets, and NACKs with no data byte, return normally and are handed back
            // to the caller as the response.
            if (packet == null || packet.Command != GNP_NACK_COMMAND || packet.Data == null || packet.Data.Length == 0)
            {
                return;
            }

            GnpNackException exception = null;

            // The first data byte selects the message; values outside the listed cases fall to the
            // default branch, so every NACK that gets this far throws.
            NackSubcommand nackValue = (NackSubcommand)packet.Data[0];
            switch (nackValue)
            {
                case NackSubcommand.NoErrorCode:
                    exception = new GnpNackException("No error code", nackValue);
                    break;
                case NackSubcommand.BadState:
                    exception = new GnpNackException("Bad state", nackValue);
                    break;
                case NackSubcommand.TransmitFailed:
                    exception = new GnpNackException("Transmit failed", nackValue);
                    break;
                case NackSubcommand.IllegalAddress:
                    exception = new GnpNackException("Illegal address", nackValue);
                    break;
                case NackSubcommand.UnknownSubcommand:
                    exception = new GnpNackException("Unknown subcommand", nackValue);
                    break;
                case NackSubcommand.UnknownCommand:
                    exception = new GnpNackException("Unknown command", nackValue);
                    break;
                case NackSubcommand.FileNotFound:
                    exception = new GnpNackException("File not found", nackValue);
                    break;
                case NackSubcommand.InternalError:
                    exception = new GnpNackException("Internal error", nackValue);
                    break;
                case NackSubcommand.ReplyError:
                    exception = new GnpNackException("Reply error", nackValue);
                    break;
                case NackSubcommand.IllegalParameter:
                    exception = new GnpNackException("Illegal parameter", nackValue);
                    break;
                case NackSubcommand.OutOfSequence:
                    exception = new GnpNackException("Out of sequence", nackValue);
                    break;
                case NackSubcommand.NoSpace:
                    exception = new GnpNackException("No space", nackValue);
                    break;
                case NackSubcommand.AccessDenied:
                    exception = new GnpNackException("Access denied", nackValue);
                    break;
                case NackSubcommand.NoMoreData:
                    exception = new GnpNackException("No more data", nackValue);
                    break;
                default:
                    exception = new GnpNackException("Unknown NACK subcommand", nackValue);
                    break;
            }
            if (exception != null)
            {
                throw exception;
            }
        }

        private void OnInputReceived(object sender, HidValueArrayInputEventArgs args)
        {
            if (deviceRemoved)
            {
                return;
            }
            // Reports from other collections or usages on the same device are ignored.
            if (args.MainUsagePage != USAGE_PAGE_GN || 
                args.UsageInfo.UsagePage != USAGE_PAGE_GN || 
                args.UsageInfo.Usage != USAGE_GN_DATA)
            {
                return;
            }
            try
            {
                if (waitingForMorePacketData)
                {
                    // The copy is capped at the space left in Data, so an oversized trailing
                    // report cannot overrun the buffer.
                    int bytesToCopy = Math.Min(responsePacket.Data.Length - dataBytesReceived, args.Value.Length);
                    Array.Copy(args.Value, 0, responsePacket.Data, dataBytesReceived, bytesToCopy);
                    dataBytesReceived += bytesToCopy;
                    // Example: Length 150 with 64-byte reports; after the first report
                    // dataBytesReceived is 64 minus the header length, and each later report adds
                    // up to 64 until the header plus the received bytes reach 150.
                    waitingForMorePacketData = responsePacket.Length > dataBytesReceived + GnpPacket.PacketHeaderLength;
                    if (waitingForMorePacketData)
                    {
                        return;
                    }
                }
                else
                {
                    // A null result means the report could not be parsed as a packet, and it is
                    // dropped.
                    responsePacket = GnpPacketSerializer.Deserialize(args.Value);
                    if (responsePacket == null)
                    {
                        return;
                    }

                    // Length counts header plus payload, so it is compared against the whole
                    // report length here.
                    waitingForMorePacketData = responsePacket.Length > args.Value.Length;

                    if (waitingForMorePacketData)
                    {
                        // Only the bytes after the header count as payload received so far.
                        dataBytesReceived = args.Value.Length - GnpPacket.PacketHeaderLength;
                        return;
                    }
                }

                // Only a Response carrying the awaited sequence number wakes the sender; responses
                // with any other number are dropped.
                if (responsePacket.Type == GnpPacket.PacketType.Response && responsePacket.SequenceNumber == sequenceNumberForReply)
                {
                    matchedResponsePacket = responsePacket;
                    responseReceivedEvent.Set();
                }
                else if (responsePacket.Type == GnpPacket.PacketType.Event && GnProtocolEventPacketReceived != null)
                {
                    GnProtocolEventPacketReceived(this, new GnProtocolPacketInputEventArgs { Packet = responsePacket });
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those from event subscribers, are traced and swallowed so
                // that none propagates back into the HID input callback.
                Trace.WriteLine("GnProtocolOverUsbHid.OnInputReceived exception: " + ex.Message);
            }
        }

        private void OnDeviceRemoved(object sender, EventArgs eventArgs)
        {
            deviceRemoved = true;
            // Dropping the device reference also makes Dispose skip unsubscribing from
            // DeviceRemoved.
            device = null;
        }

        private byte GetSequenceNumber()
        {
            byte sequence;
            lock (sequenceNumberLock)
            {
                sequenceNumber++;
                // Wrap example: 255 increments to 0, which is then replaced by 1.
                if (sequenceNumber == 0) // sequence number zero is reserved for events
                {
                    sequenceNumber = 1;
                }
                sequence = sequenceNumber;
            }
            return sequence;
        }
        
        public void Dispose()
        {
            if (gnpTopLevelCollection != null)
            {
                gnpTopLevelCollection.ValueArrayInputReceived -= OnInputReceived;
                gnpTopLevelCollection.Close();

                // After removal, device is null, so this unsubscribe is possible only while the
                // device is still present.
                if (!deviceRemoved && device != null)
                {
                    device.DeviceRemoved -= OnDeviceRemoved;
                }
            }

            if (gnProtocolSyncMutex != null)
            {
                // Close and Dispose release the same handle; the mutex is only a local handle to
                // the named object, which stays alive while other processes hold it.
                gnProtocolSyncMutex.Close();
                gnProtocolSyncMutex.Dispose();
            }

            if (responseReceivedEvent != null)
            {
                responseReceivedEvent.Dispose();
            }
        }
    }
}
