/*
 * Converts the adjustment parameters between an object and a flat byte message. The byte
 * constructor unpacks a received buffer into the properties. ToBytes packs the properties back in
 * the same field order, behind the 4-byte command ID 1113. Both directions use BitConverter, so
 * values are in the machine's native byte order, and the 24-byte layout is ID, XOffset, YOffset,
 * XGain, YGain, MarkPeriod, MarkStep, Mode. Both directions depend on this one order, so a field
 * that is added or moved must be changed in both places, or round trips will misread the data.
 */
using System;

namespace CalriNo.CommonLib.Protocol
{
    /// <summary>
    /// $Class:AtAdjust$
    /// $Description:GP00D-Hardとの主要なパラメータ（AA001〜007）を
    /// 送受信するため構造体を定義するクラス。以下に送受信パラメータを記載する。$
    /// 
    /// $<送受信パラメータ＞$
    /// ・AA001　　：　直線ずれ：X座標
    /// ・AA002　　：　直線ずれ：Y座標
    /// ・AA003　　：　X方向ゲイン（小数）
    /// ・AA004　　：　Y方向ゲイン（小数）
    /// ・AA005　　：　直線長：X座標
    /// ・AA006　　：　直線長：Y座標
    /// ・AA007　　：　外形連続運転
    /// </summary>
    public class AtAdjust
    {
        /// <summary>$C:CommandID（読み取り専用）$</summary>
        public static readonly int ID = 1113; // GP00D-Hardからとってきた値
        /// <summary>$P:x軸のオフセット値（直線ずれ：X座標）$</summary>
        private short m_sXOffset = 0;
        /// <summary>$P:y軸のオフセット値（直線ずれ：Y座標）$</summary>
        private short m_sYOffset = 0;
        /// <summary>$P:x軸のゲイン（X方向ゲイン[小数]）$</summary>
        private float m_fXGain = 1.0f;
        /// <summary>$P:y軸のゲイン（Y方向ゲイン[小数]）$</summary>
        private float m_fYGain = 1.0f;
        /// <summary>$P:X方向マーキング回数（直線長：X座標）$</summary>
        private short m_sMarkPeriod = 0;
        /// <summary>$P:Y方向マーキング回数（直線長：Y座標）$</summary>
        private short m_sMarkStep = 0;
        /// <summary>$P:運転モード（外形連続運転）$</summary>
        private AdjustType m_enumMode = AdjustType.Normal;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AtAdjust()
        {
        }

        /// <summary>
        /// $Method:AtAdjust(byte[])
        /// コンストラクタ$
        /// $Description:引数で受け渡されたデータをメンバ変数へ分配する。$
        /// </summary>
        /// <param name="pbyteData">$C:データのバイト配列$</param>
        public AtAdjust(byte[] pbyteData)
        {
            // The ID in bytes 0 to 3 is skipped without being compared to ID, so a buffer for
            // another command is parsed the same way. A null buffer, or one shorter than 24 bytes,
            // makes BitConverter throw, and the constructor fails.
            int index = 4; // 17.2.8 最初の4byteはコマンドIDなので無視

            // XOffset and YOffset are signed 16-bit values at offsets 4 and 6.
            XOffset = BitConverter.ToInt16(pbyteData, index);
            index += 2;

            YOffset = BitConverter.ToInt16(pbyteData, index);
            index += 2;

            // The gains are 4-byte single-precision floats at offsets 8 and 12.
            XGain = BitConverter.ToSingle(pbyteData, index);
            index += 4;

            YGain = BitConverter.ToSingle(pbyteData, index);
            index += 4;

            // MarkPeriod sits at offset 16 and MarkStep at offset 18, both 16-bit.
            MarkPeriod = BitConverter.ToInt16(pbyteData, index);
            index += 2;

            MarkStep = BitConverter.ToInt16(pbyteData, index);
            index += 2;

            // The 4-byte int at offset 20 is cast straight to AdjustType with no range check, so a
            // value that the enum does not define is kept as is.
            Mode = (AdjustType)BitConverter.ToInt32(pbyteData, index);
            index += 4;
        }

        /// <summary>
        /// $Property:XOffset$
        /// $Description:x軸のオフセット値$
        /// </summary>
        public short XOffset
        {
            get { return m_sXOffset; }
            set { m_sXOffset = value; }
        }

        /// <summary>
        /// $Property:YOffset$
        /// $Description:y軸のオフセット値$
        /// </summary>
        public short YOffset
        {
            get { return m_sYOffset; }
            set { m_sYOffset = value; }
        }

        /// <summary>
        /// $Property:XGain$
        /// $Description:x軸のゲイン（X方向ゲイン[小数]）$
        /// </summary>
        public float XGain
        {
            get { return m_fXGain; }
            set { m_fXGain = value; }
        }

        /// <summary>
        /// $Property:YGain$
        /// $Description:y軸のゲイン（Y方向ゲイン[小数]）$
        /// </summary>
        public float YGain
        {
            get { return m_fYGain; }
            set { m_fYGain = value; }
        }

        /// <summary>
        /// $Property:MarkPeriod$
        /// $Description:X方向マーキング回数（直線長：X座標）$
        /// </summary>
        public short MarkPeriod
        {
            get { return m_sMarkPeriod; }
            set { m_sMarkPeriod = value; }
        }
      
        /// <summary>
        /// $Property:MarkStep$
        /// $Description:Y方向マーキング回数（直線長：Y座標）$
        /// </summary>
        public short MarkStep
        {
            get { return m_sMarkStep; }
            set { m_sMarkStep = value; }
        }

        /// <summary>
        /// $Property:Mode$
        /// $Description:運転モード（外形連続運転）   $
        /// </summary>
        public AdjustType Mode
        {
            get { return m_enumMode; }
            set { m_enumMode = value; }
        }

        /// <summary>
        /// $Method:ToBytes()$
        /// $Description: メンバ変数をバイト配列にして返す。$
        /// </summary>
        /// <returns>$R:バイト配列$</returns>
        public byte[] ToBytes()
        {
            byte[] abyteXOffset = BitConverter.GetBytes(this.XOffset);
            byte[] abyteYOffset = BitConverter.GetBytes(this.YOffset);
            byte[] abyteXGain = BitConverter.GetBytes(this.XGain);
            byte[] abyteYGain = BitConverter.GetBytes(this.YGain);
            byte[] abyteMarkPeriod = BitConverter.GetBytes(this.MarkPeriod);
            byte[] abyteMarkStep = BitConverter.GetBytes(this.MarkStep);
            // Mode is written as an int so that it takes 4 bytes, matching the ToInt32 read in the
            // byte constructor.
            byte[] abyteMode = BitConverter.GetBytes((int)this.Mode);

            // 17.2.8へ対応 IDで始まるようにする
            int iLength = 4 + abyteXOffset.Length + abyteYOffset.Length + abyteXGain.Length + abyteYGain.Length
                          + abyteMarkPeriod.Length + abyteMarkStep.Length + abyteMode.Length;
            // With these field types the length is 4+2+2+4+4+2+2+4 = 24 bytes, the same size that
            // the byte constructor reads.
            byte[] abyteData = new byte[iLength];

            int index = 0;

            // ID
            Array.Copy(BitConverter.GetBytes(AtAdjust.ID), 0, abyteData, index, 4);
            // The ID always fills the first 4 bytes, which is the part the byte constructor skips.
            index += 4;

            // Xoffset
            Array.Copy(abyteXOffset, 0, abyteData, index, abyteXOffset.Length);
            // index moves forward by each field's length so the next copy lands right after it:
            // XOffset fills bytes 4 to 5, so YOffset starts at 6.
            index += abyteXOffset.Length;

            // Yoffset
            Array.Copy(abyteYOffset, 0, abyteData, index, abyteYOffset.Length);
            index += abyteYOffset.Length;

            // XGain
            Array.Copy(abyteXGain, 0, abyteData, index, abyteXGain.Length);
            index += abyteXGain.Length;

            // YGain
            Array.Copy(abyteYGain, 0, abyteData, index, abyteYGain.Length);
            index += abyteYGain.Length;

            // MarkPeriod
            Array.Copy(abyteMarkPeriod, 0, abyteData, index, abyteMarkPeriod.Length);
            index += abyteMarkPeriod.Length;

            // MarkStep
            Array.Copy(abyteMarkStep, 0, abyteData, index, abyteMarkStep.Length);
            index += abyteMarkStep.Length;

            // Mode
            Array.Copy(abyteMode, 0, abyteData, index, abyteMode.Length);
            index += abyteMode.Length;

            // Passing this array to AtAdjust(byte[]) gives an object with the same values,
            // provided both run with the same byte order.
            return abyteData;
        }
    }
}
