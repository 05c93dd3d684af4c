/*
 * Opens a connection to a network share through the mpr.dll networking API when constructed and
 * cancels it when disposed, so a using block bounds how long the connection lasts. The constructor
 * throws a Win32Exception carrying the API's error code when connecting fails, so no instance
 * exists without an established connection.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace SphinxLib.Network
{
    /// <summary>
    /// Connects a network share for as long as the object lives.
    /// </summary>
    public class NasConnection : IDisposable
    {
        private readonly string _networkName;

        public NasConnection(string networkName, NetworkCredential credentials)
        {
            _networkName = networkName;

            var netResource = new NetResource
            {
                Type = ResourceTypeDisk,
                RemoteName = networkName
            };

            // Null credentials pass null for both password and user name; flags are 0.
            var result = WNetAddConnection2(netResource, credentials?.Password, credentials?.UserName, 0);
            if (result != 0)
            {
                throw new Win32Exception(result, "Error connecting to remote share " + networkName);
            }
        }

        public void Dispose()
        {
            // force is true, so the connection is cancelled even while files on it are open; the
            // result code is ignored.
            WNetCancelConnection2(_networkName, 0, true);
        }

        private const int ResourceTypeDisk = 1;

        /// <summary>
        /// Sequential layout with Unicode strings, so the field order here must match the native
        /// structure passed to WNetAddConnection2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
