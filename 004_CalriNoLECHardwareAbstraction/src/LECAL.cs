/*
 * Converts between byte arrays and three record types: an exception report, a three-integer
 * message and a register dump. Each byte-array constructor reads 32-bit integers one after another
 * with BitConverter, so byte order is the machine's. Reading stops once the offset reaches the end
 * of the array, and fields not reached keep their defaults. MecMessage and MecRegisters also
 * serialize back to bytes with ToBytes. The parameterless constructors assign nothing, so array
 * properties stay null until set.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using OpenNETCF.Net;
using OpenNETCF.Net.NetworkInformation;

using CalriNo.LECHardwareAbstraction.Utilities;
using CalriNo.LECHardwareAbstraction.Interface;
using CalriNo.LECHardwareAbstraction.SerialPortInterface;

namespace CalriNo.LECHardwareAbstraction
{
    //---------------------------------------------------------------
    public class MecExceptionMessage
    {
        /// <summary>
        /// Byte length declared for this record; the constructor does not check it and reads only
        /// as many fields as the array holds.
        /// </summary>
        public const int Size = 64;
        int m_iExceptionCode;
        uint m_uiLastOpcode;
        int m_iFIFOCount;
        int m_iFIFOLastData;
        int m_iFIFOCSReg;
        int[] m_iFIFOContents;
        int m_iFIFOContentsSize;

        public MecExceptionMessage()
        {
        }
        /// <summary>
        /// Parses consecutive 32-bit integers: ExceptionCode at offset 0, LastOpcode at 4,
        /// FIFOCount at 8, FIFOLastData at 12, FIFOContentsSize at 16, then up to ten FIFO words
        /// from offset 20. FIFOCSReg is not read and stays 0. A null array throws on the first
        /// Length check.
        /// </summary>
        public MecExceptionMessage(byte[] pbyteRecord)
        {
            // Every field starts at zero so a short record leaves the unread ones zeroed; an
            // 8-byte record, for example, sets only ExceptionCode and LastOpcode.
            m_iExceptionCode = 0;
            m_uiLastOpcode = 0;
            m_iFIFOCount = 0;
            m_iFIFOLastData = 0;
            m_iFIFOCSReg = 0;
            m_iFIFOContents = new int[10];
            m_iFIFOContentsSize = 0;

            for (int index = 0; index < 10; index++)
            {
                m_iFIFOContents[index] = 0;
            }

            // Each check tests only the start offset, so a field is read when at least one byte
            // remains; BitConverter throws ArgumentException if fewer than four bytes are left, as
            // happens when a length is not a multiple of four.
            int iCount = 0;
            if (iCount < pbyteRecord.Length)
            {
                m_iExceptionCode = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            if (iCount < pbyteRecord.Length)
            {
                m_uiLastOpcode = BitConverter.ToUInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            if (iCount < pbyteRecord.Length)
            {
                m_iFIFOCount = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            if (iCount < pbyteRecord.Length)
            {
                m_iFIFOLastData = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            if (iCount < pbyteRecord.Length)
            {
                m_iFIFOContentsSize = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            // The word count is bounded by the ten array slots and the record end, not by
            // FIFOContentsSize; a 60-byte record fills all ten, and a 28-byte record fills two
            // (offsets 20 and 24).
            for (int index = 0; (index < 10) && (iCount < pbyteRecord.Length); iCount += 4, index++)
            {
                m_iFIFOContents[index] = BitConverter.ToInt32(pbyteRecord, iCount);
            }
        }

        public int ExceptionCode
        {
            get { return m_iExceptionCode; }
            set { m_iExceptionCode = value; }
        }

        public uint LastOpcode
        {
            get { return m_uiLastOpcode; }
            set { m_uiLastOpcode = value; }
        }

        public int FIFOCount
        {
            get { return m_iFIFOCount; }
            set { m_iFIFOCount = value; }
        }

        public int FIFOLastData
        {
            get { return m_iFIFOLastData; }
            set { m_iFIFOLastData = value; }
        }

        public int FIFOCSReg
        {
            get { return m_iFIFOCSReg; }
            set { m_iFIFOCSReg = value; }
        }

        /// <summary>
        /// Returns the stored array itself, so changes made through it show up in this message.
        /// </summary>
        public int[] FIFOContents
        {
            get { return m_iFIFOContents; }
            set { m_iFIFOContents = value;}
        }

        public int FIFOContentsSize
        {
            get { return m_iFIFOContentsSize; }
            set { m_iFIFOContentsSize = value;}
        }
    }

    //---------------------------------------------------------------
    //---------------------------------------------------------------
    public class MecMessage
    {
        /// <summary>
        /// Three 4-byte integers: ID, operand and timeout.
        /// </summary>
        public const int Size = 12;
        int m_iMessageID;
        int m_iMessageOperand;
        int m_iTimeout;

        public int MessageID
        {
            get { return m_iMessageID; }
            set { m_iMessageID = value; }
        }

        public int MessageOperand
        {
            get { return m_iMessageOperand; }
            set { m_iMessageOperand = value; }
        }

        public int Timeout
        {
            get { return m_iTimeout; }
            set { m_iTimeout = value; }
        }

        public MecMessage()
        {
        }
        public MecMessage(byte[] pbyteRecord)
        {
            // MessageID defaults to -1, so an empty record yields ID -1 with zero operand and
            // timeout.
            m_iMessageID = -1;
            m_iMessageOperand = 0;
            m_iTimeout = 0;

            int iCount = 0;
            if (iCount < pbyteRecord.Length)
            {
                m_iMessageID = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            if (iCount < pbyteRecord.Length)
            {
                m_iMessageOperand = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }

            if (iCount < pbyteRecord.Length)
            {
                m_iTimeout = BitConverter.ToInt32(pbyteRecord, iCount);
                iCount += 4;
            }
        }

        /// <summary>
        /// Writes MessageID, MessageOperand and Timeout as 4 bytes each in machine byte order, 12
        /// bytes in all, in the same order the byte-array constructor reads them back.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytesMessageID = BitConverter.GetBytes(MessageID);
            byte[] bytesMessageOperand = BitConverter.GetBytes(MessageOperand);
            byte[] bytesTimeout = BitConverter.GetBytes(Timeout);

            byte[] bytesMessage = new byte[bytesMessageID.Length + bytesMessageOperand.Length + bytesTimeout.Length];

            int iCount = 0;
            Array.Copy(bytesMessageID, 0, bytesMessage, iCount, bytesMessageID.Length);
            iCount += bytesMessageID.Length;
            Array.Copy(bytesMessageOperand, 0, bytesMessage, iCount, bytesMessageOperand.Length);
            iCount += bytesMessageOperand.Length;
            Array.Copy(bytesTimeout, 0, bytesMessage, iCount, bytesTimeout.Length);
            iCount += bytesTimeout.Length;

            return bytesMessage;
        }
    }

    //---------------------------------------------------------------
    //---------------------------------------------------------------
    public class MecRegisters
    {
        /// <summary>
        /// 4 bytes of MessageID, 4 of FIFOContentsSize and 42 words of 4 bytes: 8 + 168 = 176, the
        /// length ToBytes produces for a 42-entry array.
        /// </summary>
        public const int Size = 176;
        int m_iMessageID;
        int m_iFIFOContentsSize;
        int[] m_iFIFOContents;

        public int MessageID
        {
            get { return m_iMessageID; }
            set { m_iMessageID = value; }
        }

        public int FIFOContentsSize
        {
            get { return m_iFIFOContentsSize; }
            set { m_iFIFOContentsSize = value; }
        }
        public int[] FIFOContents
        {
            get { return m_iFIFOContents; }
            set { m_iFIFOContents = value; }
        }

        public MecRegisters()
        {
        }

        /// <summary>
        /// Sets MessageID to 3 and FIFOContentsSize to 42 whatever the record holds, and reads the
        /// whole record from offset 0 as FIFO words.
        /// </summary>
        public MecRegisters(byte[] pbyteRecord)
        {
            m_iMessageID = 3;
            m_iFIFOContentsSize = 42;
            m_iFIFOContents = new int[42];

            for (int index = 0; index < 42; index++)
            {
                m_iFIFOContents[index] = 0;
            }

            // Stops at 42 words or the record end, whichever comes first; a 40-byte record sets
            // ten words and the other 32 stay 0.
            for (int iCount = 0, index = 0; (index < 42) && (iCount < pbyteRecord.Length); iCount += 4, index++)
            {
                m_iFIFOContents[index] = BitConverter.ToInt32(pbyteRecord, iCount);
            }
        }

        /// <summary>
        /// Serializes MessageID and FIFOContentsSize, then every FIFOContents entry, sized by the
        /// array's actual length rather than FIFOContentsSize; throws if FIFOContents is null.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytesMessageID = BitConverter.GetBytes(MessageID);
            byte[] bytesFIFOContentsSize = BitConverter.GetBytes(FIFOContentsSize);

            // Each integer is packed at index * 4, so entry 5 occupies bytes 20 to 23 of this
            // block.
            byte[] bytesFIFOContents = new byte[FIFOContents.Length * 4];
            for (int index = 0; index < FIFOContents.Length; index++)
            {
                byte[] buff = BitConverter.GetBytes(FIFOContents[index]);
                Array.Copy(buff, 0, bytesFIFOContents, index * 4, 4);
            }

            byte[] bytes = new byte[bytesMessageID.Length + bytesMessageID.Length + bytesFIFOContents.Length];

            int iCount = 0;
            Array.Copy(bytesMessageID, 0, bytes, iCount, bytesMessageID.Length);
            iCount += bytesMessageID.Length;
            Array.Copy(bytesFIFOContentsSize, 0, bytes, iCount, bytesFIFOContentsSize.Length);
            iCount += bytesFIFOContentsSize.Length;
            // The FIFO block starts at offset 8, right after the two header integers.
            Array.Copy(bytesFIFOContents, 0, bytes, iCount, bytesFIFOContents.Length);
            iCount += bytesFIFOContents.Length;

            return bytes;
        }
    }
}
