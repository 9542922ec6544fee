/*
 * Holds one named byte stream for the FPGA and sends it to the hardware layer when run. Name and
 * CommandList must be set first, since a null list makes ExecuteObject return Abort without
 * touching the hardware.
 */
using System.Collections;
using AttributeDefnTable = System.Collections.Hashtable;
using ObjectDefnTable = System.Collections.Hashtable;

using CalriNo.LECHardwareAbstraction;

namespace CalriNo.CTIJobManager
{
	//___________________________________________________________________________________________________
	/// <summary>
	/// CTI object.
	/// </summary>
	//===================================================================================================
	public class CTIObject
	{

        string jobName = "";
        /// <summary>
        /// Stays null until CommandList is assigned, and that null is the only case checked before
        /// sending.
        /// </summary>
        byte[] fpgaFinalInstructionList = null;

        #region Public properties...
        public string Name
        {
            set { jobName = value; }
            get { return jobName; }
        }
        public byte[] CommandList
        {
            set { fpgaFinalInstructionList = value; }
            get { return fpgaFinalInstructionList; }
        }
        #endregion

        public CTIObject()
        {
        }
        
        /// <summary>
        /// Only two outcomes are possible here: any send failure becomes Abort.
        /// </summary>
        public ObjectRunStatus ExecuteObject()
        {
            if (SendListToFPGA() == false)
                return ObjectRunStatus.Abort;

            return ObjectRunStatus.Success;
        }

        bool SendListToFPGA()
        {
            if (fpgaFinalInstructionList != null)
            {
                // The send result is passed through unchanged, so hardware refusal also yields
                // Abort.
                return LECHAL.Instance.SendFPGAStreamData(fpgaFinalInstructionList);
            }

            return false;
        }
	}
}
