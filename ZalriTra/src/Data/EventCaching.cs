/*
 * Byte-sized options for whether a raised event is cached in its room.
 */
namespace ZalriTra.Data
{
	public enum EventCaching : byte
	{
		DoNotCache = 0x00,

		AddToRoomCacheGlobal = 0x01,
	}
}
