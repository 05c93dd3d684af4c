using System;
using System.Collections;

namespace SphinxLib.Network
{
    public class StartGameMessage
    {
        public string MapName { get; set; }
        public string RoomName { get; set; }
        public string BuildNumber { get; set; }
        public string ExperienceGuid { get; set; }
        public string StartTime { get; set; }
        public string Language { get; set; }
        public bool IsSubtitles { get; set; }
        public string VisualName { get; set; }
        public bool IsEagleVision { get; set; }
        public bool IsStickMovement { get; set; }
        public int PlayTime { get; set; }
        public int Difficulty { get; set; }
        public bool IsSpectator { get; set; }
        public string SpectatorLanguage { get; set; }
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
            return new StartGameMessage
            {
                MapName = (string) customContent[(byte) 2],
                RoomName = (string) customContent[(byte) 3],
                BuildNumber = (string) customContent[(byte) 4],
                ExperienceGuid = (string) customContent[(byte) 15],
                StartTime = (string) customContent[(byte) 16],
                Language = (string) customContent[(byte) 27],
                SpectatorLanguage = (string) customContent[(byte) 38],
                IsSubtitles = Convert.ToBoolean(customContent[(byte) 28]),
                VisualName = (string) customContent[(byte) 29],
                IsEagleVision = Convert.ToBoolean(customContent[(byte) 37]),
                IsStickMovement = Convert.ToBoolean(customContent[(byte) 51]),
                PlayTime = Convert.ToInt32(customContent[(byte) 52]),
                Difficulty = Convert.ToInt32(customContent[(byte) 53]),
                RemoteServerEndpoint = (string) customContent[(byte) 39],
                RemoteServerPort = Convert.ToInt32(customContent[(byte) 40]),
                Quickstart = (string) customContent[(byte) 41],
                TeamName = (string) customContent[(byte) 42],
                EnforceSteamVR = Convert.ToBoolean(customContent[(byte) 43]),
                IsSpectator = Convert.ToBoolean(customContent[(byte) 47]),
                ExeFilename = (string) customContent[(byte) 50],
            };
        }

        /// <summary>
        /// Must use the same byte keys as Create so the table round-trips. Bools and ints are
        /// stored boxed.
        /// </summary>
        public Hashtable BuildHashtable()
        {
            return new Hashtable
            {
                {(byte) 2, MapName},
                {(byte) 3, RoomName},
                {(byte) 4, BuildNumber},
                {(byte) 15, ExperienceGuid},
                {(byte) 16, StartTime},
                {(byte) 27, Language},
                {(byte) 38, SpectatorLanguage},
                {(byte) 28, IsSubtitles},
                {(byte) 29, VisualName},
                {(byte) 37, IsEagleVision},
                {(byte) 51, IsStickMovement},
                {(byte) 52, PlayTime},
                {(byte) 53, Difficulty},
                {(byte) 39, RemoteServerEndpoint},
                {(byte) 40, RemoteServerPort},
                {(byte) 41, Quickstart},
                {(byte) 42, TeamName},
                {(byte) 43, EnforceSteamVR},
                {(byte) 47, IsSpectator},
                {(byte) 50, ExeFilename},
            };
        }
    }
}
