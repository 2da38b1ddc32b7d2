// Runs the library on the stand-in device of stubs/, with this program playing the device's part.
using System;
using System.Linq;
using System.Text;
using GnProtocol;
using UsbHidDeviceInterface;
using UsbHidDeviceInterface.StandIn;

// Main usage page given to the collection; the library attaches only to a collection with this
// page, and writes and receives packets on usage page 0xFF00, usage 0x01.
const int UsagePageGn = 0xFF00;
const int UsageGnData = 0x01;
// SendToHost cuts every serialized packet into reports of this many bytes and zero-pads the last
// one.
const int InputReportLength = 64;

var collection = new StandInTopLevelCollection(UsagePageGn);
var device = new StandInUsbHidDevice { HasGnProtocolSupport = true, TopLevelCollections = new[] { collection } };

// The device answers command 0x01 with the request's data reversed, command 0x02 with it repeated
// 20 times, and any other command with a NACK.
collection.OutputWritten = (usagePage, usage, report) =>
{
    // The reply copies the request's sequence number, because the library accepts only a Response
    // carrying that number as the answer to its request.
    var request = GnpPacketSerializer.Deserialize(report);
    var reply = new GnpPacket { Type = GnpPacket.PacketType.Response, SequenceNumber = request.SequenceNumber, Command = request.Command };
    switch (request.Command)
    {
        case 0x01:
            // For example, "hello" comes back as "olleh".
            reply.Data = request.Data.Reverse().ToArray();
            break;
        case 0x02:
            // The five bytes of "long " repeated 20 times give 100 data bytes, a 104-byte packet.
            reply.Data = Enumerable.Repeat(request.Data, 20).SelectMany(data => data).ToArray();
            break;
        default:
            // Command 0xFE with a NackSubcommand as its first data byte is what makes the library
            // throw GnpNackException.
            reply.Command = 0xFE;
            reply.Data = new[] { (byte)NackSubcommand.UnknownCommand };
            break;
    }
    // The reply is delivered inside the write callback, before SetHidValueArrayOutput returns to
    // the library.
    SendToHost(reply);
};

// Constructing it opens the collection.
var gnp = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(device);
gnp.GnProtocolEventPacketReceived += (sender, e) =>
    Console.WriteLine($"Event 0x{e.Packet.Command:X2} from the device: {Encoding.ASCII.GetString(e.Packet.Data)}");

// Request leaves SequenceNumber at 0; the library numbers the request before writing it.
var reply = gnp.SendGnProtocolPacketAndWaitForResponse(Request(0x01, "hello"));
Console.WriteLine($"Reply to request {reply.SequenceNumber}: {Encoding.ASCII.GetString(reply.Data)}");

reply = gnp.SendGnProtocolPacketAndWaitForResponse(Request(0x02, "long "));
// The 104-byte reply needs (104 + 63) / 64 = 2 input reports, which the library joins into one
// packet.
Console.WriteLine($"Reply of {reply.Length} bytes, over {(reply.Length + InputReportLength - 1) / InputReportLength} input reports: {Encoding.ASCII.GetString(reply.Data)}");

try
{
    // Command 0x7F reaches the default case, so this throws with Subcommand UnknownCommand.
    gnp.SendGnProtocolPacketAndWaitForResponse(Request(0x7F, ""));
}
catch (GnpNackException ex)
{
    Console.WriteLine($"NACK: {ex.Subcommand} ({ex.Message})");
}

// An unrequested Event packet goes to GnProtocolEventPacketReceived; its 18 bytes fit in one
// report.
SendToHost(new GnpPacket { Type = GnpPacket.PacketType.Event, Command = 0x30, Data = Encoding.ASCII.GetBytes("button pressed") });

// With no handler, writes go nowhere and no reply comes, so the wait below ends with
// TimeoutException after 500 ms.
collection.OutputWritten = null;
try
{
    gnp.SendGnProtocolPacketAndWaitForResponse(Request(0x01, "anyone there?"), 500);
}
catch (TimeoutException)
{
    Console.WriteLine("Request left unanswered: TimeoutException");
}

// Raises DeviceRemoved, after which sends throw DeviceRemovedException.
device.Remove();
try
{
    gnp.SendGnProtocolPacket(Request(0x01, "gone"));
}
catch (DeviceRemovedException ex)
{
    Console.WriteLine($"After removal: DeviceRemovedException ({ex.Message})");
}

gnp.Dispose();
// Dispose closes the collection, so this prints False.
Console.WriteLine($"Disposed; collection open: {collection.IsOpen}");

GnpPacket Request(byte command, string data)
{
    return new GnpPacket { Type = GnpPacket.PacketType.Request, Command = command, Data = Encoding.ASCII.GetBytes(data) };
}

void SendToHost(GnpPacket packet)
{
    collection.ReceiveInput(UsagePageGn, UsageGnData, GnpPacketSerializer.Serialize(packet), InputReportLength);
}
