/*
 * Builds the device's storage folder paths. A flash folder name is read from the registry and a
 * fixed USB folder name is used; each is placed before a fixed LEC folder. The Config, Jobs and
 * Fonts paths are joined beneath those roots. Both folder names are cached in static fields once
 * they are non-empty.
 */
using System;
using System.IO;

namespace CalriNo.CommonLib.General
{
    public class CommonSvrUtil
    {
        private static string m_strFlashPath = null;
        private static string m_strUSBPath = null;
        public CommonSvrUtil()
        {
        }

        public static string FullFlashPath
        {
            get
            {
                string fixedFolder = "\\LEC";
                string flashStorage = PermFlashStoragePath;
                // With a FolderName of Flash this yields \Flash\LEC, while an empty or unreadable
                // name yields just \LEC.
                if (flashStorage.Length > 0)
                {
                    return @"\" + flashStorage + fixedFolder;
                }
                else
                {
                    return fixedFolder;
                }

            }
        }

        public static string FullUSBPath
        {
            get
            {
                string fixedFolder = "\\LEC";
                string USBStorage = PermUSBStoragePath;
                if (USBStorage.Length > 0)
                {
                    return @"\" + USBStorage + fixedFolder;
                }
                else
                {
                    return fixedFolder;
                }

            }
        }

        public static string FullConfigPath
        {
            get
            {
                // Joins a subfolder onto the flash root, e.g. \Flash\LEC becomes
                // \Flash\LEC\Config.
                return Path.Combine(FullFlashPath, "Config");
            }
        }

        public static string FullFlashJobsPath
        {
            get
            {
                return Path.Combine(FullFlashPath, "Jobs");
            }
        }

        public static string FullUSBJobsPath
        {
            get
            {
                return Path.Combine(FullUSBPath , "Jobs");
            }
        }

        public static string FullFontsPath
        {
            get
            {
                return Path.Combine(FullFlashPath, "Fonts");
            }
        }

        //These are only folder names, not the full path

        public static string PermFlashStoragePath
        {
            get
            {
                try
                {
                    // Only a null or empty cached value triggers a registry read, so an empty
                    // result is looked up again on the next call.
                    if (m_strFlashPath == null || m_strFlashPath.Length == 0)
                    {
                        CalriNo.CommonLib.Extension.RegistryKeyReader objReadKey = new CalriNo.CommonLib.Extension.RegistryKeyReader();
                        m_strFlashPath = objReadKey.GetStringValue(
                            OpenNETCF.Win32.Registry.LocalMachine,
                            "Drivers\\BuiltIn\\FlshDrv", "FolderName");

                    }

                    // A null from the reader is returned as an empty string, so callers can test
                    // Length without a null check.
                    return (m_strFlashPath == null ? "" : m_strFlashPath);
                }
                catch (Exception e)
                {
                    // On any exception the failure is logged and an empty name is returned, which
                    // makes the full paths fall back to \LEC.
                    Logging.Instance.Log(LogLevel.Error, "Exception thrown in CommonSvrUtils::PermFlashStorage");
                    Logging.Instance.Log(LogLevel.Error, e.ToString());
                    return "";
                }

            }
        }

        public static string PermUSBStoragePath
        {
            get
            {
                try
                {
                    // No registry lookup happens here: the name is fixed, so FullUSBPath is always
                    // \USBFlash\LEC.
                    if (m_strUSBPath == null || m_strUSBPath.Length == 0)
                    {
                        m_strUSBPath = "USBFlash";

                    }

                    return (m_strUSBPath == null ? "" : m_strUSBPath);
                }
                catch (Exception e)
                {
                    Logging.Instance.Log(LogLevel.Error, "Exception thrown in PermUSBStoragePath::PermFlashStorage");
                    Logging.Instance.Log(LogLevel.Error, e.ToString());
                    return "";
                }

            }
        }
    }
}
