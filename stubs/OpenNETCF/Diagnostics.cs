// Stand-in for OpenNETCF.Diagnostics (Windows CE process helpers): the members the project calls,
// handed on to System.Diagnostics of Mono.
namespace OpenNETCF.Diagnostics
{
    public class Process
    {
        private readonly System.Diagnostics.Process m_oProcess;

        private Process(System.Diagnostics.Process process)
        {
            m_oProcess = process;
        }

        public static Process GetCurrentProcess()
        {
            return new Process(System.Diagnostics.Process.GetCurrentProcess());
        }

        /// <summary>
        /// Under Mono every managed program runs as "mono", so a process counts as the same name
        /// when it runs the same main module (its command line names the same assembly).
        /// </summary>
        public static Process[] GetProcessesByName(string processName)
        {
            var found = new System.Collections.Generic.List<Process>();
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
            {
                if (new Process(p).ProcessName == processName)
                    found.Add(new Process(p));
            }
            return found.ToArray();
        }

        public string ProcessName
        {
            get
            {
                string cmdline = "/proc/" + m_oProcess.Id + "/cmdline";
                try
                {
                    if (System.IO.File.Exists(cmdline))
                    {
                        foreach (string arg in System.IO.File.ReadAllText(cmdline).Split('\0'))
                        {
                            if (arg.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
                                return System.IO.Path.GetFileNameWithoutExtension(arg);
                        }
                    }
                    return m_oProcess.ProcessName;
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
        }

        public int Id
        {
            get { return m_oProcess.Id; }
        }

        public void Kill()
        {
            m_oProcess.Kill();
        }
    }

    public class FileVersionInfo
    {
        private readonly System.Diagnostics.FileVersionInfo m_oInfo;

        private FileVersionInfo(System.Diagnostics.FileVersionInfo info)
        {
            m_oInfo = info;
        }

        /// <summary>
        /// Windows CE gives an assembly's CodeBase as a plain path; Mono gives a file: URI, which is
        /// turned back into the path here.
        /// </summary>
        public static FileVersionInfo GetVersionInfo(string fileName)
        {
            if (fileName.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase))
                fileName = "/" + fileName.Substring(5).TrimStart('/', '\\');
            return new FileVersionInfo(System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName));
        }

        public int ProductMajorPart
        {
            get { return m_oInfo.ProductMajorPart; }
        }

        public int ProductMinorPart
        {
            get { return m_oInfo.ProductMinorPart; }
        }

        public int ProductBuildPart
        {
            get { return m_oInfo.ProductBuildPart; }
        }

        public int ProductPrivatePart
        {
            get { return m_oInfo.ProductPrivatePart; }
        }
    }
}
