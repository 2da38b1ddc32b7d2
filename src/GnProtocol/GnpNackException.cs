using System;

namespace GnProtocol
{
    /// <summary>
    /// The reason a device gives, in the first data byte of a NACK reply.
    /// </summary>
    public enum NackSubcommand : byte
    {
        NoErrorCode,
        BadState,
        TransmitFailed,
        IllegalAddress,
        UnknownSubcommand,
        UnknownCommand,
        FileNotFound,
        InternalError,
        ReplyError,
        IllegalParameter,
        OutOfSequence,
        NoSpace,
        AccessDenied,
        NoMoreData
    }

    /// <summary>
    /// Thrown when the device answers a request with a NACK.
    /// </summary>
    public class GnpNackException : Exception
    {
        public GnpNackException(string message, NackSubcommand subcommand)
            : base(message)
        {
            Subcommand = subcommand;
        }

        public NackSubcommand Subcommand { get; }
    }
}
