using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using log4net;

namespace SphinxLib.Logging
{
    public class LogCollector
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int DaysToCollect = 6;

        public static byte[] Collect()
        {
            var fileList = new List<FileInfo>();
            AddLogFileList(Helper.GetLogsFolderPath(false), fileList);

            AddDxDiagInfo(Helper.GetLogsFolderPath(false), fileList);
            AddLogFileList(Helper.GetServerLogsFolderPath(), fileList);
            AddCrashFileList(Helper.GetCrashesFolderPath(false), fileList);
            return CollectFilelist(fileList);
        }

        public static byte[] Collect(string specialFilePath)
        {
            var fileList = new List<FileInfo>();
            AddDxDiagInfo(Helper.GetLogsFolderPath(false), fileList);
            AddLogFileList(Helper.GetLogsFolderPath(false), fileList);
            AddLogFileList(Helper.GetServerLogsFolderPath(), fileList);
            AddCrashFileList(Helper.GetCrashesFolderPath(false), fileList);
            AddSpecialFileList(specialFilePath, fileList);
            AddScreenshotFileList(Helper.GetLogsFolderPath(false), fileList);
            return CollectFilelist(fileList);
        }

        private static byte[] CollectFilelist(List<FileInfo> fileList)
        {
            const int copyBlockSize = 32768;
            const int maxSize = 1024 * 1024 * 2;
            var outArray = new byte[copyBlockSize];
            using (var outputStream = new MemoryStream())
            {
                using (var archive = new ZipArchive(outputStream, ZipArchiveMode.Create, false))
                {
                    foreach (FileInfo file in fileList)
                    {
                        try
                        {
                            using (var inputStream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (var entryStream = archive.CreateEntry(Path.Combine(Path.GetFileName(file.DirectoryName), file.Name), CompressionLevel.Optimal).Open())
                                {
                                    long entrySize = 0;
                                    long copySizeLimit = Math.Min(maxSize, inputStream.Length);
                                    do
                                    {
                                        int bytesRead = inputStream.Read(outArray, 0, outArray.Length);
                                        if (bytesRead == 0)
                                        {
                                            break;
                                        }

                                        entrySize += bytesRead;
                                        entryStream.Write(outArray, 0, bytesRead);
                                    } while (entrySize < copySizeLimit);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warn($"Couldn't add {file} to archive", e);
                        }
                    }
                }

                return outputStream.ToArray();
            }
        }

        private static void AddSpecialFileList(string path, List<FileInfo> fileList)
        {
            DirectoryInfo d = new DirectoryInfo(path);
            if (!d.Exists)
            {
                return;
            }

            fileList.AddRange(d.GetFiles("*.dat").ToList());
        }

        private static void AddScreenshotFileList(string directory, List<FileInfo> fileList)
        {
            DirectoryInfo d = new DirectoryInfo(directory);
            if (!d.Exists)
            {
                return;
            }

            fileList.AddRange(
                d.GetFiles("screenshot-*.jpg").Where(f => f.CreationTime > DateTime.Today.AddDays(-DaysToCollect)).ToList());
        }

        private static void AddLogFileList(string directory, List<FileInfo> fileList)
        {
            DirectoryInfo d = new DirectoryInfo(directory);
            if (!d.Exists)
            {
                return;
            }

            fileList.AddRange(
                d.GetFiles("*.log").Where(
                    f => f.CreationTime > DateTime.Today.AddDays(-DaysToCollect)).ToList());
        }

        private static void AddCrashFileList(string directory, List<FileInfo> fileList)
        {
            DirectoryInfo d = new DirectoryInfo(directory);
            if (!d.Exists)
            {
                return;
            }

            fileList.AddRange(
                d.EnumerateFiles("*.*", SearchOption.AllDirectories)
                    .Where(f => f.Extension == ".dmp" || f.Extension == ".log")
                    .Where(f => f.CreationTime > DateTime.Today.AddDays(-DaysToCollect))
                    .ToList());
        }


        private static void AddDxDiagInfo(string directory, List<FileInfo> fileList)
        {
            string dxdiagFile = directory + "\\dxdiag.txt";

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.Arguments = "/dontskip /whql:off /t \"" + dxdiagFile + "\"";
            startInfo.FileName = "dxdiag";

            using Process process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            process.Start();
            process.WaitForExit();

            fileList.Add(new FileInfo(dxdiagFile));
        }
    }
}
