using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;

namespace SphinxLib.FileReader
{
    public class TrackingReader : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _path =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData",  "LocalLow", "Valdemex", "Sphinx", "Tracks");
        private readonly string _clientName;

        private readonly FileSystemWatcher _fileSystemWatcher;

        public event Action<TrackingData> OnUpdated;

        public TrackingReader(string clientName)
        {
            _clientName = clientName;
            try
            {
                Directory.CreateDirectory(_path);
                CleanupFolder();
                _fileSystemWatcher = new FileSystemWatcher(_path)
                {
                    NotifyFilter = NotifyFilters.Size,
                    Filter = "*.txt"
                };
                _fileSystemWatcher.Changed += OnChanged;
                _fileSystemWatcher.Created += OnChanged;
                _fileSystemWatcher.Error += OnError;

                _fileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.Error("Couldn't create watcher", e);
            }
        }

        ~TrackingReader() { _fileSystemWatcher?.Dispose(); }

        public void TrackingProcessingConfirmed(string roomId, long trackWriteTime, string clientName)
        {
            var file = Path.Combine(_path, roomId + ".txt");
            var fi = new FileInfo(file);
            try
            {
                    if (_clientName == clientName && fi.Exists)
                    {
                        // Check if file was modified until client writes it for processing
                        // Skip file if it was modified
                        if (fi.LastWriteTime.Ticks == trackWriteTime)
                        { 
                            File.Delete(file);
                        }
                    }
            }
            catch (Exception e)
            {
                Log.Error($"Could not delete tracking file {file}: {e.Message}");
            }
        }

        public void SendAllTracksAvailable()
        {
            var d = new DirectoryInfo(_path);
            FileInfo[] files = d.EnumerateFiles("*.txt").ToArray();
            foreach (var file in files)
            {
                SendFile(file.FullName);
            }
        }

        public class TrackingData
        {
            public string RoomName { get; set; }
            public string ClientName { get; set; }
            public long FileInfoLastWriteTime { get; set; }
            public string Tracks { get; set; }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            Log.Warn($"File: error in filewatcher: {e.GetException()}");
        }

        private void OnChanged(object sender, FileSystemEventArgs args)
        {
            SendFile(args.FullPath);
        }

        private void SendFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            Thread.Sleep(1000);
            string roomId = System.IO.Path.GetFileNameWithoutExtension(path);
            SendData(path, roomId);
        }

        // removing tracking files which are older than two days
        private void CleanupFolder()
        {
            var d = new DirectoryInfo(_path);
            FileInfo[] artifacts = d.EnumerateFiles("*.txt.swp").ToArray();
            foreach (var file in artifacts)
            {
                if (!(file.LastWriteTime >= DateTime.Now.AddDays(-2)))
                {
                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Cleanup: Could not delete tracking file {file.Name}: {e.Message}");
                    }
                }
            }
        }
        private void SendData(string fullPath, string roomName)
        {
            try
            {
                FileInfo fi = new FileInfo(fullPath);
                if (!fi.Exists)
                {
                    return;
                }
                string tracksString = File.ReadAllText(fullPath);
                var trackingInformation = new TrackingData
                {
                    RoomName = roomName,
                    ClientName = _clientName,
                    FileInfoLastWriteTime = fi.LastWriteTime.Ticks,
                    Tracks = tracksString
                };

                OnUpdated?.Invoke(trackingInformation);
            }
            catch (Exception e)
            {
                Log.Warn("Couldn't send tracking data", e);
            }
        }

        public void Dispose()
        {
            _fileSystemWatcher?.Dispose();
        }
    }
}
