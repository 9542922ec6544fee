using System;
using OpenNETCF.Win32;

namespace CalriNo.CommonLib.Extension
{
	/// <summary>
	/// Each setter records its outcome in strRegError: null on success, an error message on
	/// failure.
	/// </summary>
	public class RegistryKeyWriter : RegistryKeyReader
	{
		public RegistryKeyWriter()
		{
		}

        /// <summary>
        /// The hive key passed in is closed on every path, including failure, so the caller must
        /// not use it afterwards.
        /// </summary>
        public void SetStringValue(RegistryKey hiveKey, string strSubKey, string strValue, string strData)
        {
            RegistryKey regKeyCurUser = null;
            RegistryKey localMachine = hiveKey;

            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise.
                regKeyCurUser = localMachine.CreateSubKey(strSubKey);
                if (regKeyCurUser == null)
                {
                    strRegError = "Cannot create/open the specified sub-key";
                    localMachine.Close();
                    return;
                }
                regKeyCurUser.SetValue(strValue, strData);
                regKeyCurUser.Close();
                // Nulled after closing so the catch block does not close these keys a second time.
                regKeyCurUser = null;

                localMachine.Close();
                localMachine = null;
            }
            catch (Exception x)
            {
                strRegError = x.Message;
                // Only keys not yet closed are closed here. The error is kept and nothing is
                // thrown to the caller.
                if (regKeyCurUser != null)
                    regKeyCurUser.Close();
                if (localMachine != null)
                    localMachine.Close();
                return;
            }
            strRegError = null;
        }

        /// <summary>
        /// Same flow as SetStringValue, writing an integer value.
        /// </summary>
        public void SetDWORDValue(RegistryKey hiveKey, string strSubKey, string strValue, int dwData)
        {
            RegistryKey regKeyCurUser = null;
            RegistryKey localMachine = hiveKey;

            try
            {
                regKeyCurUser = localMachine.CreateSubKey(strSubKey);
                if (regKeyCurUser == null)
                {
                    strRegError = "Cannot create/open the specified sub-key";
                    localMachine.Close();
                    return;
                }
                regKeyCurUser.SetValue(strValue, dwData);
                regKeyCurUser.Close();
                regKeyCurUser = null;

                localMachine.Close();
                localMachine = null;
            }
            catch (Exception x)
            {
                strRegError = x.Message;
                if (regKeyCurUser != null)
                    regKeyCurUser.Close();
                if (localMachine != null)
                    localMachine.Close();
                return;
            }
            strRegError = null;
        }

        /// <summary>
        /// Same flow as SetStringValue, writing the byte array as the value data.
        /// </summary>
        public void SetBinaryValue(RegistryKey hiveKey, string strSubKey, string strValue, byte[] nnData)
        {
            RegistryKey regKeyCurUser = null;
            RegistryKey localMachine = hiveKey;

            try
            {
                regKeyCurUser = localMachine.CreateSubKey(strSubKey);
                if (regKeyCurUser == null)
                {
                    strRegError = "Cannot create/open the specified sub-key";
                    localMachine.Close();
                    return;
                }
                regKeyCurUser.SetValue(strValue, nnData);
                regKeyCurUser.Close();
                regKeyCurUser = null;

                localMachine.Close();
                localMachine = null;
            }
            catch (Exception x)
            {
                strRegError = x.Message;
                if (regKeyCurUser != null)
                    regKeyCurUser.Close();
                if (localMachine != null)
                    localMachine.Close();
                return;
            }
            strRegError = null;
        }
    }
}
