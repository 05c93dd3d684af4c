using System;
using System.Reflection;
using log4net;

namespace SphinxLib.Logging
{
    public class ErrorLogging
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void LogError(string appname, Exception exception)
        {
            Log.Error($"Crash occured: {exception.Message}", exception);
        }
    }
}
