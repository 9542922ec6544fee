/*
 * Writes string, DWORD and binary values into a registry sub-key through the OpenNETCF registry
 * API. Each setter follows the same steps: create or open the sub-key under the given hive key,
 * set the value, then close both keys. Afterwards strRegError holds null on success or an error
 * message on failure.
 */
using System;
using OpenNETCF.Win32;

namespace CalriNo.CommonLib.Extension
{
	public class RegistryKeyWriter : RegistryKeyReader
	{
		public RegistryKeyWriter()
		{
		}

        /// <summary>
        /// The hive key passed in is closed before returning: on success, when the sub-key cannot
        /// be created, and in the catch. The caller must not use it afterwards.
        /// </summary>
        public void SetStringValue(RegistryKey hiveKey, string strSubKey, string strValue, string strData)
        {
            RegistryKey subKey = null;

            try
            {
                subKey = hiveKey.CreateSubKey(strSubKey);
                if (subKey == null)
                {
                    strRegError = "Cannot create/open the specified sub-key";
                    hiveKey.Close();
                    return;
                }
                subKey.SetValue(strValue, strData);
                subKey.Close();
                // Clearing the reference after Close keeps the catch block from closing the
                // sub-key a second time if closing the hive key throws.
                subKey = null;

                hiveKey.Close();
                hiveKey = null;
            }
            catch (Exception x)
            {
                strRegError = x.Message;
                if (subKey != null)
                    subKey.Close();
                if (hiveKey != null)
                    hiveKey.Close();
                return;
            }
            // Reached only on success, since both failure paths return first and leave their
            // message in strRegError.
            strRegError = null;
        }

        /// <summary>
        /// Same steps and key ownership as SetStringValue; only the int handed to SetValue differs.
        /// </summary>
        public void SetDWORDValue(RegistryKey hiveKey, string strSubKey, string strValue, int dwData)
        {
            RegistryKey subKey = null;

            try
            {
                subKey = hiveKey.CreateSubKey(strSubKey);
                if (subKey == null)
                {
                    strRegError = "Cannot create/open the specified sub-key";
                    hiveKey.Close();
                    return;
                }
                subKey.SetValue(strValue, dwData);
                subKey.Close();
                subKey = null;

                hiveKey.Close();
                hiveKey = null;
            }
            catch (Exception x)
            {
                strRegError = x.Message;
                if (subKey != null)
                    subKey.Close();
                if (hiveKey != null)
                    hiveKey.Close();
                return;
            }
            strRegError = null;
        }

        /// <summary>
        /// Same steps and key ownership as SetStringValue, with the byte array passed to SetValue
        /// as the value data.
        /// </summary>
        public void SetBinaryValue(RegistryKey hiveKey, string strSubKey, string strValue, byte[] byteData)
        {
            RegistryKey subKey = null;

            try
            {
                subKey = hiveKey.CreateSubKey(strSubKey);
                if (subKey == null)
                {
                    strRegError = "Cannot create/open the specified sub-key";
                    hiveKey.Close();
                    return;
                }
                subKey.SetValue(strValue, byteData);
                subKey.Close();
                subKey = null;

                hiveKey.Close();
                hiveKey = null;
            }
            catch (Exception x)
            {
                strRegError = x.Message;
                if (subKey != null)
                    subKey.Close();
                if (hiveKey != null)
                    hiveKey.Close();
                return;
            }
            strRegError = null;
        }
    }
}
