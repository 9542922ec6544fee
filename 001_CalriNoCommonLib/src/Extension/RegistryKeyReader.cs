using System;
using OpenNETCF.Win32;

namespace CalriNo.CommonLib.Extension
{
	/// <summary>
	/// Reads registry values; records its outcome in strRegError like RegistryKeyWriter.
	/// </summary>
	public class RegistryKeyReader
	{
		protected string strRegError = null;

		public RegistryKeyReader()
		{
		}

		public string RegError
		{
			get { return strRegError; }
		}

		/// <summary>
		/// The value as text, or null when the key or the value is missing.
		/// </summary>
		public string GetStringValue(RegistryKey hiveKey, string strSubKey, string strValue)
		{
			RegistryKey subKey = null;

			try
			{
				subKey = hiveKey.OpenSubKey(strSubKey);
				if (subKey == null)
				{
					strRegError = "Cannot open the specified sub-key";
					return null;
				}
				object value = subKey.GetValue(strValue);
				subKey.Close();
				subKey = null;

				strRegError = value == null ? "Cannot read the specified value" : null;
				return value == null ? null : value.ToString();
			}
			catch (Exception x)
			{
				strRegError = x.Message;
				if (subKey != null)
					subKey.Close();
				return null;
			}
		}
	}
}
