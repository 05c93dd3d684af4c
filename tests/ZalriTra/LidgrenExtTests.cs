/*
 * Checks that the NetBuffer object writer and ReadObject round-trip primitives, strings, null,
 * arrays, nested arrays, hashtables and object arrays, and that other types go through the static
 * LidgrenExt.CustomDataReader hook. Every check goes through RoundTrip, which also proves the
 * reader used exactly the bytes the writer produced. The custom reader test swaps that shared
 * static and clears it in finally.
 */
using System;
using System.Collections;
using Lidgren.Network;
using Xunit;
using ZalriTra;
using ZalriTra.Data;

namespace Tests.ZalriTra
{
    public class LidgrenExtTests
    {
        private static object RoundTrip(object aValue)
        {
            var buffer = new NetBuffer();
            buffer.Write(aValue);
            // The trailing "end" is a sentinel: if ReadObject consumed too few or too many bytes,
            // the next ReadString would not return it.
            buffer.Write("end");
            // Writing leaves Position at the end, so the buffer must be rewound before reading.
            buffer.Position = 0;
            var result = buffer.ReadObject();
            Assert.Equal("end", buffer.ReadString());
            return result;
        }

        [Fact]
        public void ValuesComeBackAsWritten()
        {
            foreach (var value in new object[] { (byte)1, (sbyte)-1, 2u, -3, 4ul, -5L, "text", true, 1.5f, 2.5, null,
                         new[] { 1, 2 }, new[] { "a", "b" }, new ulong[0], new double[] { 1.5 } })
            {
                Assert.Equal(value, RoundTrip(value));
            }

            // Enums come back as their underlying int, so the expected value is the cast rather
            // than the enum.
            Assert.Equal((int)DayOfWeek.Friday, RoundTrip(DayOfWeek.Friday));
            var table = (Hashtable)RoundTrip(new Hashtable { ["k"] = new Hashtable { [1] = "v" } });
            Assert.Equal("v", ((Hashtable)table["k"])[1]);
            var objects = (object[])RoundTrip(new object[] { 1, "two", null });
            Assert.Equal(new object[] { 1, "two", null }, objects);
            var nested = (object[])RoundTrip(new[] { new[] { 1 }, new[] { 2, 3 } });
            Assert.Equal(new[] { 2, 3 }, nested[1]);
            // With no CustomDataReader set, an unsupported type such as Version throws a plain
            // Exception.
            Assert.Throws<Exception>(() => RoundTrip(new Version(1, 0)));
        }

        private sealed class VersionReader : ICustomDataReader
        {
            public void Write(NetBuffer aNetBuffer, object aData) => aNetBuffer.Write(aData.ToString());
            public object Read(NetBuffer aNetBuffer) => new Version(aNetBuffer.ReadString());
        }

        private sealed class NoReader : ICustomDataReader
        {
            public void Write(NetBuffer aNetBuffer, object aData) => throw new NotSupportedException();
            public object Read(NetBuffer aNetBuffer) => null;
        }

        [Fact]
        public void CustomDataGoesThroughTheReaderOrStaysBytes()
        {
            try
            {
                LidgrenExt.CustomDataReader = new VersionReader();
                Assert.Equal(new Version(1, 2), RoundTrip(new Version(1, 2)));
                Assert.Equal(new[] { new Version(3, 4) }, RoundTrip(new[] { new Version(3, 4) }));
                // A null element in a Version array must come back as null next to the reader's
                // value.
                Assert.Equal(new[] { null, new Version(3, 4) }, RoundTrip(new[] { null, new Version(3, 4) }));

                var buffer = new NetBuffer();
                buffer.Write(new Version(5, 6));
                // The reader is swapped after writing, so the read meets a reader whose Read
                // returns null, and ReadObject yields something other than a Version instead of
                // failing.
                LidgrenExt.CustomDataReader = new NoReader();
                buffer.Position = 0;
                var unknown = buffer.ReadObject();
                Assert.IsNotType<Version>(unknown);

                LidgrenExt.CustomDataReader = new VersionReader();
                // Writing that fallback value again with VersionReader restored gives back the
                // original Version, so the fallback keeps the data intact.
                Assert.Equal(new Version(5, 6), RoundTrip(unknown));
            }
            finally
            {
                // CustomDataReader is static, so clearing it keeps this test's reader from
                // reaching other tests.
                LidgrenExt.CustomDataReader = null;
            }
        }
    }
}
