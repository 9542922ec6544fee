using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CalriNo.Tests
{
    /// <summary>
    /// The controller's flash folder for tests: a fresh copy of the shipped folder
    /// (009_CalriNoLocalManager/Flash) under .run/test-flash, apart from the start's .run/flash,
    /// named by the registry value HKLM\Drivers\BuiltIn\FlshDrv\FolderName that CommonSvrUtil
    /// reads once per process. Call Prepare() before anything reads CommonSvrUtil.
    /// </summary>
    public static class FlashFolder
    {
        private static string s_strPath;

        public static string ConfigPath
        {
            get { Prepare(); return Path.Combine(s_strPath, "LEC", "Config"); }
        }

        public static string JobsPath
        {
            get { Prepare(); return Path.Combine(s_strPath, "LEC", "Jobs"); }
        }

        public static void Prepare()
        {
            lock (typeof(FlashFolder))
            {
                if (s_strPath != null)
                    return;
                string root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "LEC.slnx")))
                    root = Path.GetDirectoryName(root.TrimEnd('/'));
                string path = Path.Combine(root, ".run", "test-flash");
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                string shipped = Path.Combine(root, "009_CalriNoLocalManager", "Flash");
                foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                {
                    string copy = Path.Combine(path, file.Substring(shipped.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Drivers\BuiltIn\FlshDrv"))
                    key.SetValue("FolderName", path.TrimStart('/'));
                s_strPath = path;
            }
        }
    }

    /// <summary>
    /// Tests that drive the one board (LECHAL, LECJobEngine and the controller program) run one at
    /// a time in this collection.
    /// </summary>
    [CollectionDefinition("Board")]
    public class BoardCollection
    {
    }

    public static class Poll
    {
        /// <summary>
        /// Polls until the condition holds; false after the timeout.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
