/*
 * Encodes values into a Lidgren NetBuffer as a one-byte type tag followed by a payload, and
 * ReadObject decodes them by switching on that tag. Write(object) dispatches on the runtime type.
 * Arrays go through WriteArray (length, element tag, elements), and hashtables go out as a count
 * followed by tagged key/value pairs, both recursing back into Write(object). Any other type is
 * framed between CustomDataStart and CustomDataEnd with a bit-length prefix and handed to the
 * static CustomDataReader. On read, data that reader declines is kept as UnknownCustomData so it
 * can be written out again bit for bit. Writer and reader must call in the same order and agree on
 * the tags.
 */
using Lidgren.Network;
using System;
using System.Collections;

namespace ZalriTra
{
	public static class LidgrenExt
	{
		/// <summary>
		/// Shared by every caller of these methods. Writing a type outside the built-in set throws
		/// while this is null; reading works without it but yields UnknownCustomData for every
		/// custom frame.
		/// </summary>
		public static ICustomDataReader CustomDataReader { private get; set; }

		/// <summary>
		/// Each member's position is its byte value on the wire, so reordering or inserting members
		/// changes the encoding for every peer; new tags can only go after TypeDouble.
		/// </summary>
		enum SerializableType : byte
		{
			TypeByte = 0,
			TypeSByte,
			TypeUInt,
			TypeInt,
			TypeULong,
			TypeLong,
			TypeString,
			TypeBool,
			TypeFloat,
			TypeEnum,
			TypeNull,
			TypeHashtable,
			TypeArray,
			TypeArrayOfObjects,
			TypeCustomDataStart,
			TypeCustomDataEnd,
			TypeArrayOfCustomData,
			TypeNetBuffer,
			TypeDouble
		};

		/// <summary>
		/// Writes the bit length and then the whole backing array as a tagged byte array;
		/// ReadNetBuffer reads both back in that order. The cast to object makes the tagged
		/// extension handle the array instead of NetBuffer's raw byte-array overload.
		/// </summary>
		private static void Write(this NetBuffer aNetBuffer, NetBuffer aData)
		{
			aNetBuffer.Write(aData.LengthBits);
			aNetBuffer.Write((object)aData.Data);
		}

		/// <summary>
		/// Entries go out in the table's enumeration order, each key and value tagged separately,
		/// so any supported value, including nested tables, can appear on either side.
		/// </summary>
		public static void Write(this NetBuffer aNetBuffer, Hashtable aData)
		{
			aNetBuffer.Write(aData.Count);
			foreach (DictionaryEntry item in aData)
			{
				aNetBuffer.Write(item.Key);
				aNetBuffer.Write(item.Value);
			}
		}

		/// <summary>
		/// Types are matched by exact equality, so a subclass of Hashtable or NetBuffer doesn't hit
		/// those branches and falls through to the custom-data path.
		/// </summary>
		public static void Write(this NetBuffer aNetBuffer, object aData)
		{
			if (aData == null)
			{
				aNetBuffer.Write((byte)SerializableType.TypeNull);
				return;
			}

			var aSerType = aData.GetType();

			if (aSerType == typeof(byte))
			{
				aNetBuffer.Write((byte)SerializableType.TypeByte);
				aNetBuffer.Write((byte)aData);
			}
			else if (aSerType == typeof(sbyte))
			{
				aNetBuffer.Write((byte)SerializableType.TypeSByte);
				aNetBuffer.Write((sbyte)aData);
			}
			else if (aSerType == typeof(uint))
			{
				aNetBuffer.Write((byte)SerializableType.TypeUInt);
				aNetBuffer.Write((uint)aData);
			}
			else if (aSerType == typeof(int))
			{
				aNetBuffer.Write((byte)SerializableType.TypeInt);
				aNetBuffer.Write((int)aData);
			}
			else if (aSerType == typeof(ulong))
			{
				aNetBuffer.Write((byte)SerializableType.TypeULong);
				aNetBuffer.Write((ulong)aData);
			}
			else if (aSerType == typeof(long))
			{
				aNetBuffer.Write((byte)SerializableType.TypeLong);
				aNetBuffer.Write((long)aData);
			}
			else if (aSerType == typeof(string))
			{
				aNetBuffer.Write((byte)SerializableType.TypeString);
				aNetBuffer.Write((string)aData);
			}
			else if (aSerType == typeof(bool))
			{
				aNetBuffer.Write((byte)SerializableType.TypeBool);
				aNetBuffer.Write((bool)aData);
			}
			else if (aSerType == typeof(float))
			{
				aNetBuffer.Write((byte)SerializableType.TypeFloat);
				aNetBuffer.Write((float)aData);
			}
			else if (aSerType == typeof(double))
			{
				aNetBuffer.Write((byte)SerializableType.TypeDouble);
				aNetBuffer.Write((double)aData);
			}
			else if (aSerType == typeof(Hashtable))
			{
				aNetBuffer.Write((byte)SerializableType.TypeHashtable);
				aNetBuffer.Write((Hashtable)aData);
			}
			else if (aSerType == typeof(NetBuffer))
			{
				aNetBuffer.Write((byte)SerializableType.TypeNetBuffer);
				Write(aNetBuffer, (NetBuffer)aData);
			}
			else if (aSerType.IsEnum)
			{
				aNetBuffer.Write((byte)SerializableType.TypeEnum);
				aNetBuffer.Write(Convert.ToInt32(aData));
			}
			else if (aSerType.IsArray)
			{
				aNetBuffer.Write((byte)SerializableType.TypeArray);
				WriteArray(aNetBuffer, (Array)aData);
			}
			else
			{
				// A custom frame is start tag, Int32 payload length in bits, payload, end tag.
				aNetBuffer.Write((byte)SerializableType.TypeCustomDataStart);

				// Re-emits bits that were read earlier without a reader. The byte array is written
				// whole, then LengthBits is cut back to drop the padding: 13 bits stored in 2
				// bytes write 16 bits, and LengthBits is lowered by 3 so the end tag overwrites
				// the padding.
				if (aSerType == typeof(UnknownCustomData))
				{
					UnknownCustomData lUnknownCustomData = (UnknownCustomData)aData;
					aNetBuffer.Write(lUnknownCustomData.LengthInBit);

					int lPre = aNetBuffer.LengthBits;
					aNetBuffer.Write(lUnknownCustomData.Data);
					aNetBuffer.LengthBits = lPre + lUnknownCustomData.LengthInBit;
				}
				else if (CustomDataReader == null)
				{
					throw new Exception(string.Format("Write: Cant serialize unknown type {0}", aSerType));
				}
				else
				{
					// NetBuffer writes at LengthBits, so this reserves a 32-bit slot, lets the
					// custom writer append, then rewinds to fill the slot. Example: slot at bit
					// 40, payload runs from 72 to 172, so the length is 100; LengthBits drops to
					// 40, 100 is written, and LengthBits is restored to 172.
					int dCustomDataLengthBits = aNetBuffer.LengthBits;
					aNetBuffer.Write(0);

					int lPre = aNetBuffer.LengthBits;
					CustomDataReader.Write(aNetBuffer, aData);
					int lLength = aNetBuffer.LengthBits - lPre;
					int lPost = aNetBuffer.LengthBits;
					aNetBuffer.LengthBits = dCustomDataLengthBits;
					aNetBuffer.Write(lLength);
					aNetBuffer.LengthBits = lPost;
				}
				// ReadObject checks for this byte right after the payload to catch a reader that
				// consumed the wrong number of bits.
				aNetBuffer.Write((byte)SerializableType.TypeCustomDataEnd);
			}
		}

		/// <summary>
		/// The element tag comes from the array's declared element type, not from the values.
		/// Multi-dimensional arrays are written as a flat run of Length elements and come back
		/// one-dimensional.
		/// </summary>
		private static void WriteArray(NetBuffer aNetBuffer, Array aArray)
		{
			aNetBuffer.Write(aArray.Length);
			Type lElmType = aArray.GetType().GetElementType();

			if (lElmType == typeof(byte))
			{
				aNetBuffer.Write((byte)SerializableType.TypeByte);
				// Primitive elements are written raw with no per-element tag, so the reader relies
				// on the single element tag.
				foreach (byte i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(sbyte))
			{
				aNetBuffer.Write((byte)SerializableType.TypeSByte);
				foreach (sbyte i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(uint))
			{
				aNetBuffer.Write((byte)SerializableType.TypeUInt);
				foreach (uint i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(int))
			{
				aNetBuffer.Write((byte)SerializableType.TypeInt);
				foreach (int i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(ulong))
			{
				aNetBuffer.Write((byte)SerializableType.TypeULong);
				foreach (ulong i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(long))
			{
				aNetBuffer.Write((byte)SerializableType.TypeLong);
				foreach (long i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(string))
			{
				aNetBuffer.Write((byte)SerializableType.TypeString);
				foreach (string i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(bool))
			{
				aNetBuffer.Write((byte)SerializableType.TypeBool);
				foreach (bool i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(float))
			{
				aNetBuffer.Write((byte)SerializableType.TypeFloat);
				foreach (float i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(double))
			{
				aNetBuffer.Write((byte)SerializableType.TypeDouble);
				foreach (double i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType == typeof(object))
			{
				// Each element carries its own tag, so mixed types and nulls survive the round
				// trip.
				aNetBuffer.Write((byte)SerializableType.TypeArrayOfObjects);
				foreach (object i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
			else if (lElmType.IsArray)
			{
				// Inner arrays are written without a leading tag because the element tag already
				// says array; ReadArray rebuilds them as object[] holding the inner arrays.
				aNetBuffer.Write((byte)SerializableType.TypeArray);
				foreach (Array i in aArray)
				{
					WriteArray(aNetBuffer, i);
				}
			}
			else //custom data
			{
				// Every element goes through Write(object) and is framed on its own; ReadArray
				// later rebuilds a typed array from the first non-null element.
				aNetBuffer.Write((byte)SerializableType.TypeArrayOfCustomData);
				foreach (object i in aArray)
				{
					aNetBuffer.Write(i);
				}
			}
		}

		/// <summary>
		/// Reads one tag byte and its payload. Tags that are valid only inside arrays or frames
		/// (ArrayOfObjects, CustomDataEnd, ArrayOfCustomData) reach the default branch and throw,
		/// as do unknown byte values.
		/// </summary>
		public static object ReadObject(this NetBuffer aNetBuffer)
		{
			SerializableType lSerType = (SerializableType)aNetBuffer.ReadByte();

			switch (lSerType)
			{
				case SerializableType.TypeByte:
					return aNetBuffer.ReadByte();
				case SerializableType.TypeSByte:
					return aNetBuffer.ReadSByte();
				case SerializableType.TypeUInt:
					return aNetBuffer.ReadUInt32();
				case SerializableType.TypeInt:
					return aNetBuffer.ReadInt32();
				case SerializableType.TypeULong:
					return aNetBuffer.ReadUInt64();
				case SerializableType.TypeLong:
					return aNetBuffer.ReadInt64();
				case SerializableType.TypeString:
					return aNetBuffer.ReadString();
				case SerializableType.TypeBool:
					return aNetBuffer.ReadBoolean();
				case SerializableType.TypeFloat:
					return aNetBuffer.ReadFloat();
				case SerializableType.TypeDouble:
					return aNetBuffer.ReadDouble();
				case SerializableType.TypeHashtable:
					return aNetBuffer.ReadHashtable();
				case SerializableType.TypeNull:
					return null;
				case SerializableType.TypeArray:
					return ReadArray(aNetBuffer);
				case SerializableType.TypeEnum:
					// Enum values come back as int, so the caller must cast to the enum type.
					return aNetBuffer.ReadInt32();
				case SerializableType.TypeNetBuffer:
					return aNetBuffer.ReadNetBuffer();
				case SerializableType.TypeCustomDataStart:
					int lFieldLengthInBits = aNetBuffer.ReadInt32();
					// Checked before any allocation, so a corrupt length can't exceed the bits
					// actually left in the buffer.
					EnsureAvailableBits(aNetBuffer, lFieldLengthInBits);

					object lReadData = null;
					// Saved so the stream can be rewound when the custom reader declines or isn't
					// set.
					long lPre = aNetBuffer.Position;
					// A null result from the reader means it doesn't recognise the payload, which
					// then falls back to the raw-bits path.
					if (CustomDataReader != null) lReadData = CustomDataReader.Read(aNetBuffer);
					if (lReadData == null)
					{
						aNetBuffer.Position = lPre;

						// BytesToHoldBits rounds up, so 13 bits get a 2-byte array whose last 3
						// bits stay zero.
						byte[] lBufferedData = new byte[NetUtility.BytesToHoldBits(lFieldLengthInBits)];
						aNetBuffer.ReadBits(lBufferedData, 0, lFieldLengthInBits);
						lReadData = new UnknownCustomData(lBufferedData, lFieldLengthInBits);
					}

					// Only the byte after the payload is compared, so a reader that misreads but
					// happens to land before a matching byte isn't detected.
					SerializableType lEndField = (SerializableType)aNetBuffer.ReadByte();
					if (lEndField != SerializableType.TypeCustomDataEnd) throw new Exception(string.Format("CustomDataReader was not able to read data correctly (len: {0})", lFieldLengthInBits));

					return lReadData;
				default:
					throw new Exception(string.Format("Read: Cant serialize type {0}", lSerType));
			}
		}

		/// <summary>
		/// Carries a custom payload that no reader understood, so it can be forwarded unchanged.
		/// Being private and nested, it reaches callers only as an object.
		/// </summary>
		class UnknownCustomData
		{
			public int LengthInBit { get; }
			public byte[] Data { get; }

			public UnknownCustomData(byte[] aData, int aLengthInBit)
			{
				LengthInBit = aLengthInBit;
				Data = aData;
			}
		}

		private static void EnsureAvailableBits(NetBuffer aNetBuffer, int aBits)
		{
			// Rejects negative counts and counts larger than the unread bits; with LengthBits 200
			// and Position 150, at most 50 bits pass.
			if (aBits < 0 || aBits > aNetBuffer.LengthBits - aNetBuffer.Position)
				throw new Exception(string.Format("Read: Invalid length {0} (probably stream is broken)", aBits));
		}

		private static object ReadArray(NetBuffer aNetBuffer)
		{
			int lArrayLength = aNetBuffer.ReadInt32();
			SerializableType lElmType = (SerializableType)aNetBuffer.ReadByte();
			// every element takes at least one bit of the stream
			EnsureAvailableBits(aNetBuffer, lArrayLength);
			switch (lElmType)
			{
				case SerializableType.TypeByte:
					{
						var lReturnArray = new byte[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadByte();
						return lReturnArray;
					}
				case SerializableType.TypeSByte:
					{
						var lReturnArray = new sbyte[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadSByte();
						return lReturnArray;
					}
				case SerializableType.TypeUInt:
					{
						var lReturnArray = new uint[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadUInt32();
						return lReturnArray;
					}
				case SerializableType.TypeInt:
					{
						var lReturnArray = new int[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadInt32();
						return lReturnArray;
					}
				case SerializableType.TypeULong:
					{
						var lReturnArray = new ulong[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadUInt64();
						return lReturnArray;
					}
				case SerializableType.TypeLong:
					{
						var lReturnArray = new long[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadInt64();
						return lReturnArray;
					}
				case SerializableType.TypeString:
					{
						var lReturnArray = new string[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadString();
						return lReturnArray;
					}
				case SerializableType.TypeBool:
					{
						var lReturnArray = new bool[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadBoolean();
						return lReturnArray;
					}
				case SerializableType.TypeFloat:
					{
						var lReturnArray = new float[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadFloat();
						return lReturnArray;
					}
				case SerializableType.TypeDouble:
					{
						var lReturnArray = new double[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadDouble();
						return lReturnArray;
					}
				// Nested arrays come back as object[] of arrays rather than a typed jagged array.
				case SerializableType.TypeArray:
					{
						var lReturnArray = new object[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = ReadArray(aNetBuffer);
						return lReturnArray;
					}
				case SerializableType.TypeArrayOfObjects:
					{
						var lReturnArray = new object[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadObject();
						return lReturnArray;
					}
				case SerializableType.TypeArrayOfCustomData:
					{
						var lReturnArray = new object[lArrayLength];
						for (int i = 0; i < lArrayLength; ++i)
							lReturnArray[i] = aNetBuffer.ReadObject();

						// The element type comes from the first element that isn't null.
						object lFirst = Array.Find(lReturnArray, aElement => aElement != null);
						// An array of only nulls has no type to copy, so it stays object[].
						if (lFirst == null) return lReturnArray;
						// Later elements must match the first element's runtime type; SetValue
						// throws InvalidCastException if one doesn't.
						var lCorrectTypeReturnArray = Array.CreateInstance(lFirst.GetType(), lArrayLength);
						for (int i = 0; i < lArrayLength; ++i)
							lCorrectTypeReturnArray.SetValue(lReturnArray[i], i);
						return lCorrectTypeReturnArray;
					}
				default:
					throw new Exception(string.Format("WriteArray: Cant serialize unknown type {0} (probably stream is broken)", lElmType));
			}
		}

		/// <summary>
		/// Key and value are read in that order because C# evaluates arguments left to right. Add
		/// throws on a duplicate key, and on a key that decodes to null.
		/// </summary>
		public static Hashtable ReadHashtable(this NetBuffer aNetBuffer)
		{
			var lHashtable = new Hashtable();
			int lCount = aNetBuffer.ReadInt32();
			for (int i = 0; i < lCount; ++i)
			{
				lHashtable.Add(aNetBuffer.ReadObject(), aNetBuffer.ReadObject());
			}
			return lHashtable;
		}

		public static void UpdateConnectionTimeout(this NetClient aClient, float aTimeout)
		{
			// The peer keeps this setting open after start, so a running client takes it at once.
			aClient.Configuration.ConnectionTimeout = aTimeout;
		}

		/// <summary>
		/// Mirrors the private Write(NetBuffer): the bit length first, then the tagged byte array.
		/// The cast throws if the object isn't a byte[]. The new buffer starts at Position 0 so it
		/// can be read from the beginning.
		/// </summary>
		private static NetBuffer ReadNetBuffer(this NetBuffer aNetBuffer)
		{
			int lLength = aNetBuffer.ReadInt32();
			var lData = (byte[])aNetBuffer.ReadObject();
			return new NetBuffer() { Data = lData, Position = 0, LengthBits = lLength };
		}
	}
}
