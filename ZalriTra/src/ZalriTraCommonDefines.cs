/*
 * Shared enums: log severity levels, with All set to 5 rather than 4, the byte-sized kinds of
 * event payload, and a single default channel.
 */
namespace ZalriTra
{
    public enum LogLevel
    {
        Off = 0x0,
        Error = 0x1,
        Warning = 0x2,
        Info = 0x3,
        All = 0x5,
    }

    public enum EventType : byte
    {
        StreamingData = 0x00,

        SerializedObject = 0x01,
    }

    public enum ChannelType
    {
        Default = 0,
    }
}
