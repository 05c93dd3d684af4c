/*
 * Wraps a Room with its UTC creation time, a settable cache size and a list of cached event
 * payloads as byte arrays. Nothing here updates CacheSize or CachedEvents.
 */
using System;
using System.Collections.Generic;
using ZalriTra.Data;

namespace ZalriTra.Server
{
    public class ServerRoom
    {
        public Room myRoom { get; }
        public DateTime CreationTime { get; }
        public long CacheSize { get; set; }

        public List<byte[]> CachedEvents { get; } = new List<byte[]>();

        public ServerRoom(Room aRoom)
        {
            myRoom = aRoom;
            CreationTime = DateTime.UtcNow;
        }
    }
}
