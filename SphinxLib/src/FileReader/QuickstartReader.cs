using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace SphinxLib.FileReader
{
    public class QuickstartReader : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly FileSystemWatcher _fileSystemWatcher;
        private readonly string _basePath = Helper.GetQuickstartFolderPath();
        private readonly string _filePattern = "*" + Helper.QuickstartSavefileExtension;
        
        public event Action<string[]> OnUpdate;

        public QuickstartReader()
        {
            try
            {
                Directory.CreateDirectory(_basePath);
                _fileSystemWatcher = new FileSystemWatcher(_basePath)
                {
                    Filter = _filePattern, 
                    IncludeSubdirectories = true
                };

                _fileSystemWatcher.Created += OnChanged;
                _fileSystemWatcher.Deleted += OnChanged;
                _fileSystemWatcher.Error += OnError;

                _fileSystemWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.Error("Couldn't create watcher", e);
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            Log.Warn($"File: error in image filewatcher: {e.GetException()}");
        }

        private void OnChanged(object sender, FileSystemEventArgs args)
        {
            
            OnUpdate?.Invoke(GetQuickStarts());
        }

        public void DeleteQuickstartInformation()
        {
            var files = Directory.EnumerateFiles(Helper.GetQuickstartFolderPath(), _filePattern);
            foreach (var file in files)
            {
                File.Delete(file);
            }
            
        }
        
        private void ProcessFiles()
        {
            string[] files = Directory.EnumerateFiles(Helper.GetQuickstartFolderPath(), _filePattern)
                .Select(Path.GetFileName)
                .Select(s => s.Replace(Helper.QuickstartSavefileExtension, "")).ToArray();
        }
        
        public string[] GetQuickStarts()
        {
            return Directory.EnumerateFiles(Helper.GetQuickstartFolderPath(), _filePattern)
                .Select(Path.GetFileName)
                .Select(s => s.Replace(Helper.QuickstartSavefileExtension, "")).ToArray();
        }

        public void Dispose()
        {
            _fileSystemWatcher?.Dispose();
        }
    }
}
