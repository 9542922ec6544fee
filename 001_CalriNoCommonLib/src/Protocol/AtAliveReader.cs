/*
 * Holds the alive-monitoring settings: whether monitoring runs, and how many times a read is
 * retried. It fills them from a received message laid out as the 4-byte command ID 1112, a 1-byte
 * flag and a 4-byte unsigned count, all in native byte order.
 */
using System;

namespace CalriNo.CommonLib.Protocol
{
    /// <summary>
    /// $Class:AtAliveReader$
    /// $Description:マーカーの死活監視の情報を格納するクラス$
    /// </summary>
    public class AtAliveReader
    {
        /// <summary>$C:CommandID（読み取り専用）$</summary>
        public static readonly int ID = 1112; // GP00D-Hardからとってきた値
        /// <summary>$P:死活監視の実施状態フラグ$</summary>
        private bool m_bEnable = false;
        /// <summary>$P:死活監視読み込みの再試行回数$</summary>
        private uint m_uiRetryTime = 5;

        /// <summary>
        /// $Method:AtAliveReader()$
        /// $Description:コンストラクタ$
        /// </summary>
        public AtAliveReader()
        {
        }

        /// <summary>
        /// $Method:AtAliveReader(byte[])$
        /// $Description:コンストラクタ$
        /// </summary>
        /// <param name="pbyteData">$A:データのバイト配列$</param>
        public AtAliveReader(byte[] pbyteData)
        {
            // The ID is skipped without being checked, and the buffer needs at least 9 bytes, or
            // BitConverter throws.
            int index = 4; // 17.2.8 最初の4byteはコマンドIDなので無視

            // Any nonzero byte reads as true, and only 0 gives false.
            Enable = BitConverter.ToBoolean(pbyteData, index);
            index++;

            // The count starts at offset 5, right after the single flag byte, and replaces the
            // default of 5.
            RetryTime = BitConverter.ToUInt32(pbyteData, index);
            index += 4;
        }
       
        /// <summary>
        /// $Property:Enable$
        /// $Description:死活監視の実施状態フラグ$
        /// </summary>
        public bool Enable
        {
            get { return m_bEnable; }
            set { m_bEnable = value; }
        }

        /// <summary>
        /// $Property:RetryTime$
        /// $Description:死活監視読み込みの再試行回数$
        /// </summary>
        public uint RetryTime
        {
            get { return m_uiRetryTime; }
            set { m_uiRetryTime = value; }
        }
    }
}
