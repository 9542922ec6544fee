/*
 * Caches one target's endpoint, its fixed-data type codes, storage names, texts and changed flags,
 * and one parameter list per fixed-data kind. ToString returns TargetName so the target can be
 * shown in lists.
 */
using System.Collections;
using System.Collections.Generic;

namespace LecConfigEditor
{
    //  This is where I save (cache) each specific target's FixData, and Parameter List.
    public class TargetData
    {
        public string TargetName;
        public string strECAddress;
        public int iECPortNumber;
        /// <summary>
        /// These arrays have no size here; whatever code fills them sets their lengths.
        /// </summary>
        public ECSession.eFixDataType[] FixDataType;
        public bool[] bFixDataChanged;
        public string[] StorageNames;
        public string[] strFixDatas;

        public ArrayList m_oAdminList;
        public ArrayList m_oUserList;
        public ArrayList m_oControlList;
        public ArrayList m_oLensList;
        public ArrayList m_oLaserList;
        public ArrayList m_oCorrectionList;
        public ArrayList m_oCorrection2List;
        public ArrayList m_oPerformanceList;

        public override string ToString()
        {
            return TargetName;
        }
    }
}
