/*
 * Finds other running processes that share the current process's name, through the OpenNETCF
 * process API, so they can be reported or killed.
 */
using OpenNETCF.Diagnostics;

namespace CalriNo.CommonLib.Extension
{
    public class ProcessEx
    {
        public ProcessEx()
        {
        }

        public static bool IsRunning()
        {
            bool retVal = true;

            Process currentProc = Process.GetCurrentProcess();

            Process[] processArr = Process.GetProcessesByName(currentProc.ProcessName);

            // The name lookup includes this process, so exactly one match means no other instance
            // is running.
            retVal = (processArr.Length == 1) ? false : true;

            return retVal;
        }

        public static void TerminateProcesses()
        {
            Process currentProc = Process.GetCurrentProcess();

            Process[] processArr = Process.GetProcessesByName(currentProc.ProcessName);

            foreach (Process p in processArr)
            {
                // Comparing by Id skips this process, so it never kills itself.
                if (p.Id != currentProc.Id)
                {
                    p.Kill();
                }
            }
        }
    }
}
