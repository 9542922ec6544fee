using System;
using System.IO;
using System.Collections;

using CalriNo.LECHardwareAbstraction;

namespace CalriNo.CTIJobManager
{
    public enum JobStatus
    {
        Success = 0,
        LoadFail = 100,
        NoObjects = 101,
        NoProperties = 102,
        WriteFail = 103,
        FileFormat = 104,
        FileException = 105,
        UnknownObject = 106,
        UnknownType = 107,
        NotSupported = 108,
        OutOfMemory = 109
    }

    public enum ObjectRunStatus
    {
        Success = 0,
        NoJob = 1,
        NoObject = 2,
        ObjectException = 3,
        Abort = 4,
        FileFormat = 5,
        NoFontResource = 6,
        NoOverride = 7,
        OutOfMemory = 8
    }

    //___________________________________________________________________________________________________
    /// <summary>
    /// Summary description for LECJobManager.
    /// This is a singleton, and the constructor is private
    /// To get the object, used LECJobManager.Instance property
    /// </summary>
    //===================================================================================================
    public class LECJobManager
    {
        /// <summary>
        /// Steup some singleton stuff
        /// </summary>
        private static readonly LECJobManager instanceLECJobManager;

        /// <summary>
        /// The static constructor builds the single instance once, before Instance is first read.
        /// </summary>
        static LECJobManager()
        {
            instanceLECJobManager = new LECJobManager();
        }

        // Start of the actual class definitions
        ArrayList jobList = null;

        /// <summary>
        /// Constructor 
        /// </summary>
        private LECJobManager()
        {
            jobList = new ArrayList();
        }

        /// <summary>
        /// Instance member variable
        /// </summary>
        public static LECJobManager Instance
        {
            get
            {
                return instanceLECJobManager;
            }
        }

        /// <summary>
        /// Version property
        /// </summary>
        public string Version
        {
            get
            {
                return "1.1.0";
            }
        }

        /// <summary>
        /// Count property
        /// </summary>
        public int Count
        {
            get
            {
                return jobList.Count;
            }
        }


        #region List functions...
        /// <summary>
        /// Clears the job list
        /// </summary>
        public void ClearJobList()
        {
            jobList.Clear();
            // Collecting right after clearing frees the file buffers held by the cleared jobs,
            // which can be large.
            GC.Collect();
            GC.WaitForPendingFinalizers();	// just to make sure.
        }

        /// <param name="index"></param>
        public void RemoveJobAt(int index)
        {
			jobList.RemoveAt(index);
        }

        /// <param name="index"></param>
        /// <param name="count"></param>
        public void Reverse(int index, int count)
        {
            jobList.Reverse(index, count);
        }

        public void Reverse()
        {
            jobList.Reverse();
        }

        /// <param name="jobName"></param>
        public int IndexOf(string jobName)
        {
            CTIObject cti;
            int index;
            for (index = 0; index < jobList.Count; index++)
            {
                cti = (CTIObject)jobList[index];
                if (cti.Name == jobName)
                    return index;
            }
            return -1;
        }
        #endregion


        #region Job/Object querying functions...
        /// <param name="jobIndex"></param>
        /// <returns></returns>
        public int GetObjectCount(int jobIndex)
        {
            // Each job holds exactly one object, so any valid index reports 1 and an out-of-range
            // index reports 0.
            if (jobIndex < 0 || jobIndex > jobList.Count - 1)
                return 0;
            return 1;
        }

        /// <param name="jobIndex"></param>
        /// <param name="objIndex"></param>
        /// <returns></returns>
        public string GetObjectName(int jobIndex, int objIndex)
        {
            if (jobIndex < 0 || jobIndex > jobList.Count - 1)
                return "";
            // The object name is the job name; objIndex is ignored because a job has only one
            // object.
            CTIObject cti = (CTIObject)jobList[jobIndex];
            return cti.Name;
        }

        #endregion

        //Factory function to build a new CTIJob object
        /// <param name="fileName"></param>
        /// <returns></returns>
        public int LoadFromFile(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            // The extension match ignores case, so ".DAT" is rejected as well.
            if (String.Compare(extension, ".dat", true) == 0)		// dat not supported
                return (int)JobStatus.NotSupported;

            // A missing or unreadable file throws here instead of returning a JobStatus code.
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            // The cast limits a file to int.MaxValue bytes; a zero-length file gives an empty
            // array, not null, and still loads as a job.
            byte[] file = br.ReadBytes((int)fs.Length);
            br.Close();
            fs.Close();
            if (file == null)
                return (int)JobStatus.NoObjects;

			// Loading replaces the whole list, so after a load Count is 1 and the new job is at
			// index 0.
			jobList.Clear();
            CTIObject cti = new CTIObject();
            // The job is named by file name with extension but no directory, so IndexOf must be
            // given that form.
            cti.Name = Path.GetFileName(fileName);
            cti.CommandList = file;
            jobList.Add(cti);

            return (int)JobStatus.Success;
        }

        #region Run functions
        /// <summary>
        /// Run a single object by an absolute index
        /// This function call blocks
        /// </summary>
        /// <param name="jobIndex"></param>
        /// <param name="objectIndex"></param>
        /// <returns></returns>
        public int ExecuteObject(int jobIndex, int objectIndex)
        {
            // check params
            if (jobIndex < 0 || jobIndex > jobList.Count - 1)
                 return (int)ObjectRunStatus.NoJob;

            CTIObject obj = (CTIObject)jobList[jobIndex];
            // objectIndex is not checked, since each job runs its single object.
            return (int)obj.ExecuteObject();
        }
        #endregion


        #region Aligner info functions
        /// <summary>
        /// Alignment is not modelled: every object is in group 0 and runs once.
        /// </summary>
        public int GetAlignGroupMembership(int jobIndex, int objectIndex)
        {
            return 0;
		}

        public int GetAlignRepeatCount(int jobIndex, int objectIndex)
        {
            return 1;
        }

        public void DoStepRepeat(int alignRepeats, int jobIndex, int objectIndex)
        { }
        #endregion

        #region Font cache mgmt

        public void CacheFonts()
        { }

        public void ReleaseFontCache()
        { }

        #endregion
	}
}
