/*
 * Converts a game-start message between a typed object and a Hashtable keyed by EventCode values
 * cast to byte. Create reads each entry from a received table, and BuildHashtable writes every
 * property back under the same keys, so a table made by one is read by the other without loss. The
 * class holds no other state, and neither method checks the values it copies.
 */
using System;
using System.Collections;
using static SphinxLib.Network.NetworkCommuncation;

namespace SphinxLib.Network
{
    /// <summary>
    /// Plain property bag. Any property may be left at its default, and the defaults pass through
    /// the table unchanged.
    /// </summary>
    public class StartGameMessage
    {
        public string MapName { get; set; }
        public string RoomName { get; set; }
        public string BuildNumber { get; set; }
        public string ExperienceGuid { get; set; }
        public string StartTime { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Stored under EventCode.Subtitles. EagleVision and StickMovement likewise drop the Is
        /// prefix in their keys.
        /// </summary>
        public bool IsSubtitles { get; set; }
        public string VisualName { get; set; }
        public bool IsEagleVision { get; set; }
        public bool IsStickMovement { get; set; }
        public int PlayTime { get; set; }
        public int Difficulty { get; set; }
        public bool IsSpectator { get; set; }
        public string SpectatorLanguage { get; set; }
        /// <summary>
        /// Endpoint and port travel as separate entries. A missing port key reads back as 0, not as
        /// an error.
        /// </summary>
        public string RemoteServerEndpoint { get; set; }
        public int RemoteServerPort { get; set; }
        public string Quickstart { get; set; }
        public string TeamName { get; set; }
        public bool EnforceSteamVR { get; set; }
        public string ExeFilename { get; set; }

        /// <summary>
        /// Missing keys give null for strings, false for bools and 0 for ints, since Convert maps
        /// null that way. Keys must be boxed bytes: an int key 2 does not match (byte)2. A
        /// non-string value under a string key throws InvalidCastException.
        /// </summary>
        public static StartGameMessage Create(Hashtable customContent)
        {
            // A null table throws NullReferenceException on the first lookup. Convert also accepts
            // values of other types: a string "True" gives true, a boxed long 5 gives PlayTime 5,
            // while a string "yes" under a bool key throws FormatException.
            return new StartGameMessage
            {
                MapName = (string) customContent[(byte) EventCode.MapName],
                RoomName = (string) customContent[(byte) EventCode.RoomName],
                BuildNumber = (string) customContent[(byte) EventCode.BuildNumber],
                ExperienceGuid = (string) customContent[(byte) EventCode.ExperienceGuid],
                StartTime = (string) customContent[(byte) EventCode.StartTime],
                Language = (string) customContent[(byte) EventCode.Language],
                SpectatorLanguage = (string) customContent[(byte) EventCode.SpectatorLanguage],
                IsSubtitles = Convert.ToBoolean(customContent[(byte) EventCode.Subtitles]),
                VisualName = (string) customContent[(byte) EventCode.VisualName],
                IsEagleVision = Convert.ToBoolean(customContent[(byte) EventCode.EagleVision]),
                IsStickMovement = Convert.ToBoolean(customContent[(byte) EventCode.StickMovement]),
                PlayTime = Convert.ToInt32(customContent[(byte) EventCode.PlayTime]),
                Difficulty = Convert.ToInt32(customContent[(byte) EventCode.Difficulty]),
                RemoteServerEndpoint = (string) customContent[(byte) EventCode.RemoteServerEndpoint],
                RemoteServerPort = Convert.ToInt32(customContent[(byte) EventCode.RemoteServerPort]),
                Quickstart = (string) customContent[(byte) EventCode.Quickstart],
                TeamName = (string) customContent[(byte) EventCode.TeamName],
                EnforceSteamVR = Convert.ToBoolean(customContent[(byte) EventCode.EnforceSteamVR]),
                IsSpectator = Convert.ToBoolean(customContent[(byte) EventCode.IsSpectator]),
                ExeFilename = (string) customContent[(byte) EventCode.ExeFilename],
            };
        }

        /// <summary>
        /// Must use the same byte keys as Create so the table round-trips. Bools and ints are
        /// stored boxed.
        /// </summary>
        public Hashtable BuildHashtable()
        {
            // Null strings are stored as entries with a null value rather than left out, and
            // Create reads them back as null. The collection initializer calls Add, so two
            // EventCode members that cast to the same byte would throw ArgumentException here.
            return new Hashtable
            {
                {(byte) EventCode.MapName, MapName},
                {(byte) EventCode.RoomName, RoomName},
                {(byte) EventCode.BuildNumber, BuildNumber},
                {(byte) EventCode.ExperienceGuid, ExperienceGuid},
                {(byte) EventCode.StartTime, StartTime},
                {(byte) EventCode.Language, Language},
                {(byte) EventCode.SpectatorLanguage, SpectatorLanguage},
                {(byte) EventCode.Subtitles, IsSubtitles},
                {(byte) EventCode.VisualName, VisualName},
                {(byte) EventCode.EagleVision, IsEagleVision},
                {(byte) EventCode.StickMovement, IsStickMovement},
                {(byte) EventCode.PlayTime, PlayTime},
                {(byte) EventCode.Difficulty, Difficulty},
                {(byte) EventCode.RemoteServerEndpoint, RemoteServerEndpoint},
                {(byte) EventCode.RemoteServerPort, RemoteServerPort},
                {(byte) EventCode.Quickstart, Quickstart},
                {(byte) EventCode.TeamName, TeamName},
                {(byte) EventCode.EnforceSteamVR, EnforceSteamVR},
                {(byte) EventCode.IsSpectator, IsSpectator},
                {(byte) EventCode.ExeFilename, ExeFilename},
            };
        }
    }
}
