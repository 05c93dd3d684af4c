using System;
using System.IO;

namespace Tests.SphinxLib
{
    /// <summary>
    /// The game's data folder under the tests' own user profile (HOME, set by test.runsettings).
    /// </summary>
    public static class DataFolder
    {
        public static string Path(params string[] aParts)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!home.StartsWith("/tmp/"))
            {
                throw new InvalidOperationException("The tests run with HOME under /tmp, not " + home);
            }

            var folder = System.IO.Path.Combine(home, "AppData", "LocalLow", "Valdemex", "Sphinx");
            return System.IO.Path.Combine(folder, System.IO.Path.Combine(aParts));
        }

        /// <summary>
        /// Empties the data folder and writes the given files, each dated the given days back.
        /// </summary>
        public static void Fill(params (string Name, int DaysOld)[] aFiles)
        {
            if (Directory.Exists(Path()))
            {
                Directory.Delete(Path(), true);
            }

            foreach (var (name, daysOld) in aFiles)
            {
                var file = Path(name);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllText(file, name);
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-daysOld));
            }
        }
    }
}
