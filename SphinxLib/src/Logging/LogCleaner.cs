using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace SphinxLib.Logging
{
    public class LogCleaner
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Clean()
        {
            try
            {
                DirectoryInfo d = new DirectoryInfo(Helper.GetLogsFolderPath(false));
                foreach (var file in d.GetFiles().Where(f => f.CreationTime < DateTime.Today.AddDays(-7)).Where(f => f.Extension.Equals(".log") || f.Extension.Equals(".zip" )).ToList())
                {
                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception)
                    {
                        Log.Info("Couldn't delete log file " + file.Name);
                    }
                }
            }
            catch (Exception)
            {
                Log.Info("Couldn't delete log files");
            }
        }
    }
}
