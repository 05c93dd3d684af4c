/*
 * Copies traffic counters from a Lidgren peer or connection into plain settable properties, and
 * can add further connections' counters onto an existing snapshot. GetDescription renders the
 * counts as text. Write and Read move the whole snapshot through a NetBuffer in one fixed order:
 * creation ticks, six traffic counters, resent and dropped messages (all 64-bit), then MTU
 * (32-bit). Any field added or reordered must change both methods together.
 */
using Lidgren.Network;
using ZalriTra.Data;
using System;
using System.Text;


namespace ZalriTra.Data
{


    public class NetStatistics
    {
        public DateTime CreationTime { get; set; }
        public long SentPackets { get; set; }
        public long ReceivedPackets { get; set; }
        public long SentMessages { get; set; }
        public long ReceivedMessages { get; set; }
        public long SentBytes { get; set; }
        public long ReceivedBytes { get; set; }

        public long ResentMessages { get; set; }
        public long DroppedMessages { get; set; }

        public int MTU { get; set; }
        public NetStatistics() { }
        /// <summary>
        /// Snapshot from peer-wide statistics: the six traffic counters are copied, DroppedMessages
        /// and MTU are set to zero, and ResentMessages keeps its default of zero.
        /// </summary>
        public NetStatistics(NetPeerStatistics aNetConnection, DateTime aCreationTime)
        {
            CreationTime = aCreationTime;
            SentPackets = aNetConnection.SentPackets;
            ReceivedPackets = aNetConnection.ReceivedPackets;
            SentMessages = aNetConnection.SentMessages;
            ReceivedMessages = aNetConnection.ReceivedMessages;
            SentBytes = aNetConnection.SentBytes;
            ReceivedBytes = aNetConnection.ReceivedBytes;
            DroppedMessages = 0;
            MTU = 0;
        }

        /// <summary>
        /// Snapshot from a single connection: DroppedMessages and the current MTU come from the
        /// connection, while ResentMessages stays zero because nothing here assigns it.
        /// </summary>
        public NetStatistics(NetConnection aNetConnection, DateTime aCreationTime)
        {
            var stats = aNetConnection.Statistics;

            CreationTime = aCreationTime;
            SentPackets = stats.SentPackets;
            ReceivedPackets = stats.ReceivedPackets;
            SentMessages = stats.SentMessages;
            ReceivedMessages = stats.ReceivedMessages;
            SentBytes = stats.SentBytes;
            ReceivedBytes = stats.ReceivedBytes;
            DroppedMessages = stats.DroppedMessages;
            MTU = aNetConnection.CurrentMTU;
        }

        /// <summary>
        /// One line per item: MTU, sent totals, received totals, dropped count; CreationTime and
        /// ResentMessages are not shown.
        /// </summary>
        public string GetDescription()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Current MTU: {MTU}");

            sb.AppendLine($"Sent {SentBytes} bytes in {SentMessages} messages in {SentPackets} packets");
            sb.AppendLine($"Received {ReceivedBytes} bytes in {ReceivedMessages} messages in {ReceivedPackets} packets");
            sb.AppendLine($"Dropped {DroppedMessages} messages (dupes/late/early)");

            return sb.ToString();
        }

        /// <summary>
        /// Adds the other connection's counters onto this snapshot, so SentBytes 100 plus a
        /// connection's 250 becomes 350; MTU, CreationTime and ResentMessages stay unchanged.
        /// </summary>
        public void AddStatistics(NetConnection aRight)
        {
            SentPackets += aRight.Statistics.SentPackets;
            ReceivedPackets += aRight.Statistics.ReceivedPackets;

            SentMessages += aRight.Statistics.SentMessages;
            ReceivedMessages += aRight.Statistics.ReceivedMessages;

            SentBytes += aRight.Statistics.SentBytes;
            ReceivedBytes += aRight.Statistics.ReceivedBytes;

            DroppedMessages += aRight.Statistics.DroppedMessages;
        }

        /// <summary>
        /// Must read in exactly the order Write uses. CreationTime is rebuilt from raw ticks, so
        /// its DateTimeKind is Unspecified whatever it was on the sending side.
        /// </summary>
        public static NetStatistics Read(NetBuffer aNetBuffer)
        {
            return new NetStatistics()
            {
                CreationTime = new DateTime(aNetBuffer.ReadInt64()),
                SentPackets = aNetBuffer.ReadInt64(),
                ReceivedPackets = aNetBuffer.ReadInt64(),
                SentMessages = aNetBuffer.ReadInt64(),
                ReceivedMessages = aNetBuffer.ReadInt64(),
                SentBytes = aNetBuffer.ReadInt64(),
                ReceivedBytes = aNetBuffer.ReadInt64(),
                ResentMessages = aNetBuffer.ReadInt64(),
                DroppedMessages = aNetBuffer.ReadInt64(),
                MTU = aNetBuffer.ReadInt32()
            };
        }

        /// <summary>
        /// Writes 9 longs and 1 int with no length prefix, 76 bytes in total, so the reader has to
        /// know the layout in advance.
        /// </summary>
        public void Write(NetBuffer aNetBuffer)
        {
            aNetBuffer.Write(CreationTime.Ticks);
            aNetBuffer.Write(SentPackets);
            aNetBuffer.Write(ReceivedPackets);
            aNetBuffer.Write(SentMessages);
            aNetBuffer.Write(ReceivedMessages);
            aNetBuffer.Write(SentBytes);
            aNetBuffer.Write(ReceivedBytes);
            aNetBuffer.Write(ResentMessages);
            aNetBuffer.Write(DroppedMessages);
            aNetBuffer.Write(MTU);
        }
    }
}
