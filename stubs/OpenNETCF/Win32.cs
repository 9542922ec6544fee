// Stand-in for OpenNETCF.Win32 (the Windows CE registry): the members the project calls, handed on
// to Microsoft.Win32.Registry, which Mono keeps in files under MONO_REGISTRY_PATH.
namespace OpenNETCF.Win32
{
    public static class Registry
    {
        public static RegistryKey LocalMachine
        {
            get { return new RegistryKey(Microsoft.Win32.Registry.LocalMachine); }
        }
    }

    public class RegistryKey : System.IDisposable
    {
        private readonly Microsoft.Win32.RegistryKey m_oKey;

        internal RegistryKey(Microsoft.Win32.RegistryKey key)
        {
            m_oKey = key;
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            Microsoft.Win32.RegistryKey key = m_oKey.CreateSubKey(subkey);
            return key == null ? null : new RegistryKey(key);
        }

        public RegistryKey OpenSubKey(string name)
        {
            Microsoft.Win32.RegistryKey key = m_oKey.OpenSubKey(name);
            return key == null ? null : new RegistryKey(key);
        }

        public object GetValue(string name)
        {
            return m_oKey.GetValue(name);
        }

        public void SetValue(string name, object value)
        {
            m_oKey.SetValue(name, value);
        }

        public void Close()
        {
            m_oKey.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
