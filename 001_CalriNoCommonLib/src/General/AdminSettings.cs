using System;
using System.IO;
using CalriNo.CommonLib.Protocol;
using System.Threading;
using System.Runtime.CompilerServices;

namespace CalriNo.CommonLib.General
{
    /// <summary>
    /// Static cache of the admin configuration file. The whole file is held as one XML string, and
    /// each section object is parsed from it on first access and kept until the cache is cleared.
    /// </summary>
    public class AdminSettings
    {
        private static string m_strFixedPath = "";

        private static readonly string m_strFixedDefaultPath = "\\LEC\\Config";

        /// <summary>
        /// Starts signalled. Every read or update of the admin file waits on it, which lets one
        /// access through and closes it for the duration of that access, and sets it again
        /// afterwards.
        /// </summary>
        private static System.Threading.AutoResetEvent FileAvailableEvent = new AutoResetEvent(true);


        private static string DefaultFilename
        {
            get { return m_strFilename; }
            set { m_strFilename = value; }
        }
        private static string WinCEFilename
        {
            get { return m_strWinCEFilename; }
            set { m_strWinCEFilename = value; }
        }
        private static string BackupFilename
        {
            get { return m_strBackupFilename; }
            set { m_strBackupFilename = value; }
        }

        /// <summary>
        /// The file location and name for getting the file
        /// </summary>
        public static string PathFilename
        {
            // m_strFixedPath stays empty until BuildFilePath has run through a section getter, so
            // before that this is the bare file name.
            get { return Path.Combine(m_strFixedPath, DefaultFilename); }
        }

        public static BroadcastConfigReader BroadcastSettings
        {
            // Each getter and ClearCache run synchronized on the class, so no reload clears the
            // cache while a getter is between its checks and its return.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get 
            {
                // An empty cache string means nothing has been loaded. If the file could not be
                // found it stays empty, so each access repeats the full lookup, including its wait
                // of about a second.
                if (xmlCacheString == "")
                {
                    BuildFilePath();
                    GetDataFromFile();
                }
                // Parsed once per cache load. ClearCache sets it back to null so the next access
                // parses the new text.
                if (m_oBroadcastSettings == null)
                {
                    m_oBroadcastSettings = new BroadcastConfigReader();
                    m_oBroadcastSettings.FromXML(xmlCacheString);
                }
                return m_oBroadcastSettings;
            }
        }
        /// <summary>
        /// Same load-then-parse pattern as BroadcastSettings. Any reload clears every section, not
        /// just this one.
        /// </summary>
        public static SettingsConfigData OtherSettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get 
            {
                if (xmlCacheString == "")
                {
                    BuildFilePath();
                    GetDataFromFile();
                }
                if (m_oOtherSettings == null)
                {
                    m_oOtherSettings = new SettingsConfigData();
                    m_oOtherSettings.FromXML(xmlCacheString);
                }
                return m_oOtherSettings;
            }
        }
        public static DataConfigData DataSettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (xmlCacheString == "")
                {
                    BuildFilePath();
                    GetDataFromFile();
                }
                if (m_oDataSettings == null)
                {
                    m_oDataSettings = new DataConfigData();
                    m_oDataSettings.FromXML(xmlCacheString);
                }
                return m_oDataSettings;
            }
        }
        public static PriorityConfigReader PrioritySettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (xmlCacheString == "")
                {
                    BuildFilePath();
                    GetDataFromFile();
                }
                if (m_oPrioritySettings == null)
                {
                    m_oPrioritySettings = new PriorityConfigReader();
                    m_oPrioritySettings.FromXML(xmlCacheString);
                }
                return m_oPrioritySettings;
            }
        }
        public static EventConfigReader EventSettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (xmlCacheString == "")
                {
                    BuildFilePath();
                    GetDataFromFile();
                }
                if (m_oEventSettings == null)
                {
                    m_oEventSettings = new EventConfigReader();
                    m_oEventSettings.FromXML(xmlCacheString);
                }
                return m_oEventSettings;
            }
        }
        public static AliveConfigReader AliveSettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (xmlCacheString == "")
                {
                    BuildFilePath();
                    GetDataFromFile();
                }
                if (m_oAliveSettings == null)
                {
                    m_oAliveSettings = new AliveConfigReader();
                    m_oAliveSettings.FromXML(xmlCacheString);
                }
                return m_oAliveSettings;
            }
        }

        /// <summary>
        /// Updates admin settings with new settings, does not affect the rest
        /// </summary>
        /// <param name="settingsData"></param>
        public static void UpdateAdminSettings(SettingsConfigData settingsData)
        {
            // The cache is cleared before the file changes so no getter hands out objects parsed
            // from the old text.
            ClearCache();

            FileAvailableEvent.WaitOne();
            FileAvailableEvent.Reset();
            try
            {
                // Only the Data,Settings section is replaced and the rest of the file stays as it is.
                // The path uses m_strFixedPath, so a section getter must have run first to set it.
                XmlUtil.UpdateXML(
                        Path.Combine(m_strFixedPath, DefaultFilename), // AdminConfig.xml
                        "Data,Settings", // data structure to update
                        settingsData.ToXML(1));
            }
            finally
            {
                // Opened again even when the update throws, so later accesses do not wait forever.
                FileAvailableEvent.Set();
            }

            // Reloads the cache from the rewritten file straight away.
            GetDataFromFile();

            FileAvailableEvent.Set();
        }

        /// <summary>
        /// Updates admin DataChannel settings with new settings, does not affect the rest
        /// </summary>
        /// <param name="settingsData"></param>
        public static void UpdateAdminDataChannel(DataConfigData settingsData)
        {
            // Same sequence as UpdateAdminSettings, replacing the Data,DataChannel section.
            ClearCache();
            
            FileAvailableEvent.WaitOne();
            FileAvailableEvent.Reset();
            try
            {
                XmlUtil.UpdateXML(
                        Path.Combine(m_strFixedPath, DefaultFilename), // AdminConfig.xml
                        "Data,DataChannel", // data structure to update
                        settingsData.ToXML(1));
            }
            finally
            {
                FileAvailableEvent.Set();
            }

            GetDataFromFile();

            FileAvailableEvent.Set();
        }

        #region Private functions
        static string xmlCacheString = "";
        static private BroadcastConfigReader m_oBroadcastSettings = null;
        static private SettingsConfigData m_oOtherSettings = null;
        static private DataConfigData m_oDataSettings = null;
        static private PriorityConfigReader m_oPrioritySettings = null;
        static private EventConfigReader m_oEventSettings = null;
        static private AliveConfigReader m_oAliveSettings = null;

        /// <summary>
        /// Function to build the Fixed Path based on OS
        /// </summary>
        private static void BuildFilePath()
        {
            // Example: a flash folder name F gives \F\LEC\Config. With no folder name in the
            // registry the path is \LEC\Config.
            if (CommonSvrUtil.PermFlashStoragePath.Length > 0)
            {
                m_strFixedPath = @"\" + CommonSvrUtil.PermFlashStoragePath + m_strFixedDefaultPath;
            }
            else
            {
                m_strFixedPath = m_strFixedDefaultPath;
            }
        }

        private static void GetDataFromFile()
        {
            // This may restore the main file from a fallback copy, so it must run before the
            // existence check below.
            FindAdminFile();

            // This needs to be here so that if the file isn't found, we make sure the cache is clean
            // but we don't do it before FindAdminFile
            ClearCache();
            
            // Now we can actually open the file and get the info
            if (File.Exists(Path.Combine(m_strFixedPath, DefaultFilename)))
            {
                // Waits on the file gate and holds it closed while the whole file is read into the
                // cache.
                FileAvailableEvent.WaitOne();
                FileAvailableEvent.Reset();
                StreamReader objFile = null;
                try
                {
                    objFile = new StreamReader(Path.Combine(m_strFixedPath, DefaultFilename));
                    xmlCacheString = objFile.ReadToEnd();
                }
                finally
                {
                    // Closed and opened again even when opening or reading the file fails.
                    if (objFile != null)
                        objFile.Close();
                    FileAvailableEvent.Set();
                }
            }
        }

        /// <summary>
        /// Function to find out if the file exists
        /// </summary>
        private static void FindAdminFile()
        {
            try
            {
                string strFileName = Path.Combine(m_strFixedPath, DefaultFilename);

                // Try it 100 times with a 10 ms sleep between attempts
                int count = 100;
                // Polls up to 100 times, 10 ms apart, so a missing or empty file costs about one
                // second before any fallback is tried.
                FileInfo deviceFile;
                do
                {
                    deviceFile = new FileInfo(strFileName);
                    if (deviceFile.Exists && (deviceFile.Length > 0))
                    {
                        // Ok, we can use this file
                        return;
                    }
                    System.Threading.Thread.Sleep(10);
                }
                while (--count > 0);


                // Didn't get a "good" Admin file for a second
                // Let's try the WinCE Config copying the old Admin file

                string strWinCEFileName = Path.Combine(m_strFixedPath, WinCEFilename);
                // The _Read copy takes priority over the backup. It is moved into place: copied
                // over the main file, then deleted, so it is used only once.
                FileInfo winCEDeviceFile = new FileInfo(strWinCEFileName);
                if (winCEDeviceFile.Exists)
                {
                    // This replaces the old admin, and this one is deleted because it's useless
                    // after having a good Admin put down

                    // WinCE shouldn't be writing to that file
                    winCEDeviceFile.CopyTo(strFileName, true);
                    winCEDeviceFile.Delete();
                    return;
                }

                // We still didn't get a good Admin file
                // Let's try the backup
                string strBackupFileName = Path.Combine(m_strFixedPath, BackupFilename);
                // The backup is copied, not moved, so it stays available for later recoveries.
                FileInfo backupFile = new FileInfo(strBackupFileName);
                if (backupFile.Exists)
                {
                    backupFile.CopyTo(strFileName, true);
                    return;
                }

                // With no file available, we will just fail.
                throw new Exception("Exception: AdminConfig_Backup.xml not found");
            }
            catch (Exception x)
            {
                // Every failure, including a failed copy or no file at all, ends here and is only
                // logged. The caller finds out only because the main file is still missing.
                Logging.Instance.Log(LogLevel.Error, "AdminSettings.FindAdminFile()  - Exception =  " + x.Message);
                Logging.Instance.Log(LogLevel.Error, x.ToString());
            }
        }

        /// <summary>
        /// Function to clear the internal cache
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void ClearCache()
        {
            // Resetting the string to empty is what makes the next getter reload from the file.
            xmlCacheString = "";
            m_oBroadcastSettings = null;
            m_oOtherSettings = null;
            m_oDataSettings = null;
            m_oPrioritySettings = null;
            m_oEventSettings = null;
            m_oAliveSettings = null;
        }
        #endregion

        #region Member Variables
        static string m_strFilename = "AdminConfig.xml";
        static string m_strWinCEFilename = "AdminConfig_Read.xml";
        static string m_strBackupFilename = "AdminConfig_Backup.xml";
        #endregion
    }
}
