/*
 * Abstract base for protocol data classes: each subclass supplies a default file name, type and
 * version, while ServerName and MACAddressString start empty and can be set only by subclasses
 * through the protected fields.
 */
using System;

namespace CalriNo.CommonLib.Protocol
{
    public abstract class BaseConfig
    {
        /// <summary>
        /// Static and writable, so one value is shared by all instances and any change is seen
        /// everywhere.
        /// </summary>
        public static int iIPLength = 8;

        protected string m_strServerName = "";
        public string ServerName
        {
            get { return m_strServerName; }
        }
        protected string macAddress = "";
        public string MACAddressString
        {
            get { return macAddress; }
        }

        public abstract string DefaultFileName
        {
            get;
        }

        // ConfigData / ActionData
        public abstract string Type
        {
            get;
        }

        // 1.0
        public abstract string Version
        {
            get;
        }
    }
}
