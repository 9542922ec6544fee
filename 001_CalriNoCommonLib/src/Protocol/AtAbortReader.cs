/*
 * Decodes an abort notice from a byte buffer into its reason code.
 */
namespace CalriNo.CommonLib.Protocol
{
    public class AtAbortReader
    {
        public static readonly int ID = 1111;

        #region Constructor
        public AtAbortReader()
        {
        }

        public AtAbortReader(byte[] pbyteData)
        { 
            // Skips the first four bytes and reads the reason as the Int32 at offset 4, in machine
            // byte order, so the buffer needs at least eight bytes.
            int iCurr=4;
            Reason = (AbortReason) System.BitConverter.ToInt32(pbyteData, iCurr);
            iCurr += 4;
        }
        #endregion

        #region Public Property
        public AbortReason Reason
        {
            get
            {
                return m_enumReason;
            }
            set
            {
                m_enumReason = value;
            }
        }
        #endregion

        #region Private Variables
        private AbortReason m_enumReason        = AbortReason.Job;
        #endregion
    }
}
