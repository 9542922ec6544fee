/*
 * Builds one opcode-plus-parameters command and turns it into bytes. Every constructor sets Opcode
 * and appends boxed Int16 words to Parameters. A 32-bit value is split into its low word followed
 * by its high word. The string-array and ArrayList constructors choose a conversion for each
 * argument from the opcode and the argument's position. ToBytes writes the opcode word and then
 * each parameter word into a buffer of CommandSize bytes, which comes from OpcodeSize except for
 * the two variable-length opcodes. The static helpers map other opcode numberings and text names
 * onto LECOpcodes and report how many values and bytes each opcode expects.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace CalriNo.CommonLib.Protocol
{
    /// <summary>
    /// Keeps this class out of COM type libraries even when the assembly itself is COM-visible.
    /// </summary>
    [ComVisibleAttribute(false)]
    public class AtCommand
    {
        #region DEFINES
        // constructor assumes there are no parameters to add
        private LECOpcodes m_enumOpcode = LECOpcodes.JumpAbs;

        // list of parameters must be added after construction
        private ArrayList m_lstParameters = new ArrayList();
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Leaves Opcode at its JumpAbs default and Parameters empty, for callers that set both
        /// afterwards.
        /// </summary>
        public AtCommand()
        {
            // no parameters to add
        }

        /// <summary>
        /// Makes a command that carries only an opcode; ToBytes pads it with zeros up to
        /// OpcodeSize.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode)
        {
            Opcode = pusOpcode;
            // no parameters to add
        }

        /// <summary>
        /// Adds one 16-bit word after the opcode.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
        }

        /// <summary>
        /// Adds one 32-bit value as two words, low half first.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, int piParam1)
        {
            Opcode = pusOpcode;
            // long value is encoded in a super-strange way! :)
            short sTemp;
            // Takes the low 16 bits and reinterprets them as signed: 0x12345678 gives 0x5678, and
            // -2 (0xFFFFFFFE) gives 0xFFFE, which reads as -2.
            sTemp = (short)(piParam1 & 0xFFFF);
            Parameters.Add(sTemp);
            // The uint mask promotes the int to long, so the sign-extended value is cut back to
            // bits 16-31 before the shift. 0x12345678 yields 0x1234, and -2 yields 0xFFFF, which
            // reads as -1.
            sTemp = (short)((piParam1 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Adds two 16-bit words in argument order.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
        }

        /// <summary>
        /// Adds one word and then a 32-bit value split into low half then high half, for three
        /// words in all.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, int piParam2)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);

            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam2 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam2 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Adds three 16-bit words in argument order.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, short psParam3)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            Parameters.Add(psParam3);
        }

        /// <summary>
        /// Adds two words, then the 32-bit value as low and high halves, for four words in all.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, int piParam3)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam3 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam3 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Adds two words followed by two 32-bit values, each split low half first, for six words.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, int piParam3, int piParam4)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam3 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam3 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
            // long value is encoded in a super-strange way! :)
            sTemp = (short)(piParam4 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam4 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Adds three words followed by two 32-bit values split low half first. That makes seven
        /// words, so ToBytes needs a CommandSize of at least 2 + 14 = 16 bytes to hold them.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, short psParam3, int piParam4, int piParam5)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            Parameters.Add(psParam3);
            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam4 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam4 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
            // long value is encoded in a super-strange way! :)
            sTemp = (short)(piParam5 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam5 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Adds one word and then two 32-bit values, each as low half then high half, for five
        /// words in all.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, int piParam2, int piParam3)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam2 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam2 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
            // long value is encoded in a super-strange way! :)
            sTemp = (short)(piParam3 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam3 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Uses the same layout as the signed overload: one word, then each uint as low and high
        /// halves.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, uint puiParam2, uint puiParam3)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            // unsigned long value is encoded in a super-strange way! :)
            short sTemp;
            // uint & uint stays uint, so no sign extension happens here; 0xFFFFFFFF becomes two
            // words of 0xFFFF, each read as -1.
            sTemp = (short)(puiParam2 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((puiParam2 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
            // unsigned long value is encoded in a super-strange way! :)
            sTemp = (short)(puiParam3 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((puiParam3 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Adds four 16-bit words in argument order.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, short psParam3, short psParam4)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            Parameters.Add(psParam3);
            Parameters.Add(psParam4);
        }

        /// <summary>
        /// Adds five 16-bit words in argument order.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, short psParam3, short psParam4, short psParam5)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            Parameters.Add(psParam3);
            Parameters.Add(psParam4);
            Parameters.Add(psParam5);
        }

        /// <summary>
        /// Adds three words followed by a 32-bit value as low half then high half.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, short psParam1, short psParam2, short psParam3, int piParam4)
        {
            Opcode = pusOpcode;
            Parameters.Add(psParam1);
            Parameters.Add(psParam2);
            Parameters.Add(psParam3);
            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam4 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam4 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Packs the two bytes into a single word with the first byte high, then appends two 32-bit
        /// values as low and high halves.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, Byte pbParam1, Byte pbParam2, int piParam3, int piParam4)
        {
            Opcode = pusOpcode;
            short sParam;
            // 0x12 and 0x34 give 0x1234. A first byte of 0x80 or more makes the word negative
            // after the cast, but the bit pattern stays the same: 0x80 and 0x34 give 0x8034.
            sParam = (short)(pbParam1 << 8);
            sParam += pbParam2;
            Parameters.Add(sParam);
            // long value is encoded in a super-strange way! :)
            short sTemp;
            sTemp = (short)(piParam3 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam3 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
            // long value is encoded in a super-strange way! :)
            sTemp = (short)(piParam4 & 0xFFFF);
            Parameters.Add(sTemp);
            sTemp = (short)((piParam4 & 0xFFFF0000) >> 16);
            Parameters.Add(sTemp);
        }

        /// <summary>
        /// Parses text arguments for an opcode and picks each argument's encoding from the opcode
        /// and its position. Each argument appends one or two words, except the first two WaitForIO
        /// values, which share one word.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, string[] plstParams)
        {
            Opcode = pusOpcode;
            // bRecyclePairs and bOldParam carry the first half of a WaitForIO byte pair across
            // loop iterations. iCounter is the index of the current string, not the number of
            // words added so far.
            bool bRecyclePairs = false;
            Byte bOldParam = 0;
            Int32 iCounter = 0;

            // add parameters
            foreach (string sParam in plstParams)
            {
                // The flags are recomputed for every string because several depend on iCounter.
                // The if-else chain below tests them in a fixed order, and an argument matching no
                // flag falls through to the final default conversion. SetLaserModeConfig,
                // SetGalvoDACConfig and SetServoConfig take every argument as hex text.
                bool bConvertAsHex = ((pusOpcode == LECOpcodes.SetLaserModeConfig) || (pusOpcode == LECOpcodes.SetGalvoDACConfig) || (pusOpcode == LECOpcodes.SetServoConfig));
                bool bConvertAsFactor = (pusOpcode == LECOpcodes.SetMotfCalFactor);
                // These arguments take 32 bits unsigned: every argument of LaserOn, LongDelay and
                // SetLaserPowerChangeDelay, and only the listed positions of ApplicationEvent,
                // SetLaserPulse, SetLaserStandby and WaitForIO. For example, ApplicationEvent's
                // second argument (iCounter 1) becomes two words.
                bool bConvertAsULong = ((pusOpcode == LECOpcodes.LaserOn) || (pusOpcode == LECOpcodes.LongDelay)
                    || (pusOpcode == LECOpcodes.SetLaserPowerChangeDelay) || (pusOpcode == LECOpcodes.ApplicationEvent && iCounter == 1)
                    || (pusOpcode == LECOpcodes.SetLaserPulse && (iCounter == 1 || iCounter == 2)) || (pusOpcode == LECOpcodes.SetLaserStandby && (iCounter == 1 || iCounter == 2))
                    || (pusOpcode == LECOpcodes.WaitForIO && (iCounter == 2 || iCounter == 3)));
                // These arguments are signed 32-bit values: every WaitForMotfCount argument and
                // the second SetCorrectionTable argument.
                bool bConvertAsLong = ((pusOpcode == LECOpcodes.WaitForMotfCount) ||
                    (pusOpcode == LECOpcodes.SetCorrectionTable && iCounter == 1));
                // These arguments are sent as one word each: all SetLaserOnDelay arguments, the
                // first three of JumpAbs, MarkAbs and MotfResetJump, and the first of
                // ApplicationEvent and SetLaserFPK.
                bool bConvertAsUInt = ((pusOpcode == LECOpcodes.SetLaserOnDelay) ||
                        (pusOpcode == LECOpcodes.JumpAbs && (iCounter == 0 || iCounter == 1 || iCounter == 2))
                        || (pusOpcode == LECOpcodes.MarkAbs && (iCounter == 0 || iCounter == 1 || iCounter == 2))
                        || (pusOpcode == LECOpcodes.ApplicationEvent && iCounter == 0)
                        || (pusOpcode == LECOpcodes.SetLaserFPK && iCounter == 0)
                        || (pusOpcode == LECOpcodes.MotfResetJump && (iCounter == 0 || iCounter == 1 || iCounter == 2)));
                // The first two WaitForIO arguments are bytes that are packed into one shared
                // word.
                bool bConvertWithPairs = (pusOpcode == LECOpcodes.WaitForIO
                        && (iCounter == 0 || iCounter == 1));

                if (bConvertAsHex)
                {
                    // Parses base 16 with up to four hex digits, so "FFFF" becomes -1 rather than
                    // overflowing; longer or non-hex text throws.
                    short sVal = Convert.ToInt16(sParam, 16);
                    Parameters.Add(sVal);
                }
                else if (bConvertWithPairs)
                {
                    // Nothing is added for the first byte of a pair, so if the list ends right
                    // after it, that byte is dropped.
                    if (!bRecyclePairs)
                    {
                        // first value in new pair, cache it
                        bRecyclePairs = true;
                        bOldParam = Convert.ToByte(sParam);
                    }
                    else
                    {
                        // second value in new pair, convert and add it
                        bRecyclePairs = false;
                        // Puts the second byte in the high half and the cached first byte in the
                        // low half, the opposite order to the byte constructor above. "3" then "5"
                        // gives (5 << 8) + 3 = 0x0503. Each value must parse as 0-255, or
                        // Convert.ToByte throws.
                        Int16 sTemp = Convert.ToByte(sParam);
                        sTemp = (short)((sTemp << 8) + bOldParam);
                        Parameters.Add(sTemp);
                    }
                }
                else if (bConvertAsFactor)
                {
                    short sTemp;
                    // Encodes the factor as 16.16 fixed point: "1.5" gives 1.5 * 65536 = 98304 =
                    // 0x00018000, sent as low word 0x8000 and high word 0x0001. The cast truncates
                    // toward zero, and the text is parsed with the current culture's decimal
                    // separator.
                    int temp = (int)(Convert.ToDouble(sParam) * 65536);
                    sTemp = (short)(temp & 0xFFFF);
                    Parameters.Add(sTemp);
                    // The uint mask promotes the int to long, so "-1" (-65536 = 0xFFFF0000) yields
                    // the words 0x0000 and 0xFFFF.
                    sTemp = (short)((temp & 0xFFFF0000) >> 16);
                    Parameters.Add(sTemp);
                }
                else if (bConvertAsLong)
                {
                    // Parses signed decimal text, then sends the low half and the high half as the
                    // int constructors do; "-1" becomes two words of 0xFFFF.
                    Int32 dwTemp = Convert.ToInt32(sParam);
                    short sTemp = (short)(dwTemp & 0xFFFF);
                    Parameters.Add(sTemp);
                    sTemp = (short)((dwTemp & 0xFFFF0000) >> 16);
                    Parameters.Add(sTemp);
                }
                else if (bConvertAsULong)
                {
                    // convert string parameter to unsigned long
                    UInt32 uiTemp = Convert.ToUInt32(sParam);
                    // Accepts values up to 4294967295; negative text throws because it is parsed
                    // as unsigned. "100000" = 0x000186A0 gives 0x86A0 and then 0x0001.
                    short sTemp = (short)(uiTemp & 0xFFFF);
                    Parameters.Add(sTemp);
                    sTemp = (short)((uiTemp & 0xFFFF0000) >> 16);
                    Parameters.Add(sTemp);
                }
                else if (bConvertAsUInt)
                {
                    // convert string parameter to a 16-bit value
                    Int16 sTemp = Convert.ToInt16(sParam);
                    // sTemp was parsed as signed decimal, so this branch accepts -32768 to 32767
                    // and throws OverflowException outside that range.
                    if (pusOpcode == LECOpcodes.SetActiveCorrectionTable)
                    {
                        // backward compatibility! before 4.x, 0 or 1 was no correction, and 2-5 was 1-4
                        // translate incoming parameters to be a 0-based index
                        if (sTemp <= 1)
                            sTemp = 0;
                        else if (sTemp <= 4)
                            sTemp -= 1;
                    }
                    Parameters.Add(sTemp);
                }
                else
                {
                    Int16 sTemp;
                    // "true" and "false" in any letter case become 1 and 0. Anything else must
                    // parse as 0-65535 and is reinterpreted as signed, so "65535" is sent as -1.
                    if (sParam.ToLower() == ("true")) sTemp = 1;
                    else if (sParam.ToLower() == ("false")) sTemp = 0;
                    else sTemp = (Int16)Convert.ToUInt16(sParam);
                    // The remapping turns 0 and 1 into 0, 2 into 1, and 4 into 3.
                    if (pusOpcode == LECOpcodes.SetActiveCorrectionTable)
                    {
                        // backward compatibility! before 4.x, 0 or 1 was no correction, and 2-5 was 1-4
                        // translate incoming parameters to be a 0-based index
                        if (sTemp <= 1)
                            sTemp = 0;
                        else if (sTemp <= 4)
                            sTemp -= 1;
                    }
                    Parameters.Add(sTemp);
                }
                // Advances the source position after every string, including the first half of a
                // pair, so WaitForIO's third argument is seen at iCounter 2.
                ++iCounter;
            }
        }


        /// <summary>
        /// Builds a variable-length point list whose first word is always Count / 2, followed by
        /// each element parsed as a signed 16-bit value. For OutputDrawList each pair becomes x, y
        /// and then a 32-bit distance from the previous point. For other opcodes the values are
        /// appended one word each with no distances.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, ArrayList plstParams)
        {
            Opcode = pusOpcode;
            // prevX and prevY hold the previous point, and x holds the current point's x until its
            // y arrives; all four start at 0.
            Int16 prevX = 0;
            Int16 prevY = 0;
            Int16 x = 0;
            Int16 y = 0;

            // add parameters
            Parameters.Add((Int16)(plstParams.Count / 2));

            // i is the index into plstParams, and odd i marks a y value. Every element must be a
            // string, because foreach casts each one. An odd trailing value is still sent as a
            // word but is not included in Count / 2.
            Int32 i = 0;
            foreach (string sParam in plstParams)
            {
                bool bConvertAsVectorPair = ((pusOpcode == LECOpcodes.OutputDrawList) && ((i + 1) % 2 == 0));
                if (bConvertAsVectorPair)
                {
                    y = Convert.ToInt16(sParam);
                    Parameters.Add(y);

                    Int16 temp = 0;
                    // The first point has no predecessor, so its distance is sent as two zero
                    // words.
                    if (i == 1)
                    {
                        Parameters.Add(temp);
                        Parameters.Add(temp);
                    }
                    else
                    {
                        // Computes the Euclidean distance to the previous point, rounded to the
                        // nearest integer (ties to even under Math.Round's default), and splits it
                        // into low and high words. From (0,0) to (3,4) it is 5, sent as 5 then 0.
                        // Signed 16-bit coordinates can differ by up to 65535 per axis, so the
                        // distance can reach about 92682 and needs the high word.
                        UInt32 dwTemp = Convert.ToUInt32(Math.Round(Math.Sqrt(((Math.Pow((x - prevX), 2)) + (Math.Pow((y - prevY), 2))))));
                        temp = (Int16)(dwTemp & 0xFFFF);
                        Parameters.Add(temp);
                        temp = (Int16)((dwTemp & 0xFFFF0000) >> 16);
                        Parameters.Add(temp);
                    }

                    // The current point becomes the previous one only after its y value, so each
                    // distance joins consecutive pairs.
                    prevX = x;
                    prevY = y;
                }
                else
                {
                    // Even positions, and every position for other opcodes, are sent as plain
                    // words. x is kept for the distance step that follows its y.
                    x = Convert.ToInt16(sParam);
                    Parameters.Add(x);
                }
                ++i;
            }
        }

        /// <summary>
        /// Copies the first numShorts words of a ready-made buffer. A numShorts larger than
        /// listBuffer.Length throws IndexOutOfRangeException, and zero or a negative count adds
        /// nothing.
        /// </summary>
        public AtCommand(LECOpcodes pusOpcode, Int16[] listBuffer, int numShorts)
        {
            Opcode = pusOpcode;
            for (int i = 0; i < numShorts; ++i)
                Parameters.Add(listBuffer[i]);
        }
        #endregion

        #region PUBLIC INTERFACE
        /// <summary>
        /// Setting Opcode after construction changes how CommandSize and ToBytes size the buffer
        /// but leaves Parameters unchanged.
        /// </summary>
        public LECOpcodes Opcode
        {
            get { return m_enumOpcode; }
            set { m_enumOpcode = value; }
        }

        /// <summary>
        /// The setter swaps in another list that CommandSize and ToBytes will read; a null list
        /// makes ToBytes throw when it enumerates.
        /// </summary>
        public ArrayList Parameters
        {
            get { return m_lstParameters; }
            set { m_lstParameters = value; }
        }

        public Int32 CommandSize
        {
            get
            {
                // OutputDrawList and SetWobble are sized from their contents: 2 opcode bytes plus
                // 2 per word. A draw list of two points has 1 + 2 * 4 = 9 words, so it takes 2 +
                // 18 = 20 bytes.
                if (Opcode == LECOpcodes.OutputDrawList || Opcode == LECOpcodes.SetWobble)
                {
                    // special-case for variable length commands
                    Int32 iTotalSize = 2 + Parameters.Count * 2;
                    return (iTotalSize);
                }
                else
                    return OpcodeSize(Opcode);
            }
        }

        // convert the command to bytes; any room left up to CommandSize is zero-filled
        public byte[] ToBytes()
        {
            // Reads the size once, so the buffer, the write loop and the padding all use the same
            // value. The opcode and all words fit only when CommandSize is at least 2 + 2 *
            // Parameters.Count; otherwise Array.Copy throws ArgumentException partway through.
            Int32 iCommandSize = CommandSize;
            byte[] arbBuf = new byte[iCommandSize];

            byte[] arbTemp;
            Int32 iCountBytes = 0;

            // write opcode
            arbTemp = BitConverter.GetBytes((Int16)m_enumOpcode);
            // Casts the opcode to Int16 and writes it with BitConverter in the machine's byte
            // order, which is little-endian on common platforms, filling bytes 0 and 1.
            Array.Copy(arbTemp, 0, arbBuf, iCountBytes, arbTemp.Length);
            iCountBytes += arbTemp.Length;

            // write parameters
            foreach (Int16 sParam in m_lstParameters)
            {
                // Each word occupies the next two bytes in order, so parameter n lands at offset 2
                // + 2n.
                arbTemp = BitConverter.GetBytes(sParam);
                Array.Copy(arbTemp, 0, arbBuf, iCountBytes, arbTemp.Length);
                iCountBytes += arbTemp.Length;
            }

            if (iCountBytes < iCommandSize)
            {
                arbTemp = new byte[(iCommandSize - iCountBytes)];
                Array.Copy(arbTemp, 0, arbBuf, iCountBytes, arbTemp.Length);
                iCountBytes += arbTemp.Length;
            }

            return arbBuf;
        }
        #endregion

        #region UTILITIES
        // convert opcode numbers to LECOpcodes
        public static LECOpcodes ToOpcode(Int32 piOpcodeValue)
        {
            // Maps an application opcode number, compared against the WinLaseOpcodes values, onto
            // LECOpcodes. Several inputs collapse onto one output: PolaAbs, PolbAbs and PolcAbs
            // become MarkAbs, JumpFire becomes JumpAbs, and SetSpeed becomes SetMarkSpeed. List,
            // character, circle and text markers become Skip, and any unlisted number returns
            // Unknown.
            switch (piOpcodeValue)
            {
                case (Int32)WinLaseOpcodes.JumpAbs:
                    return LECOpcodes.JumpAbs;
                case (Int32)WinLaseOpcodes.LaserOn:
                    return LECOpcodes.LaserOn;
                case (Int32)WinLaseOpcodes.LongDelay:
                    return LECOpcodes.LongDelay;
                case (Int32)WinLaseOpcodes.MarkAbs:
                    return LECOpcodes.MarkAbs;
                case (Int32)WinLaseOpcodes.PolaAbs:
                    return LECOpcodes.MarkAbs;
                case (Int32)WinLaseOpcodes.PolbAbs:
                    return LECOpcodes.MarkAbs;
                case (Int32)WinLaseOpcodes.PolcAbs:
                    return LECOpcodes.MarkAbs;
                case (Int32)WinLaseOpcodes.SetPen:
                    return LECOpcodes.SetPen;
                case (Int32)WinLaseOpcodes.EndList:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.PlaceholdLaserOn:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.SetSpeed:
                    return LECOpcodes.SetMarkSpeed;
                case (Int32)WinLaseOpcodes.WriteAnalog:
                    return LECOpcodes.WriteAnalog;
                case (Int32)WinLaseOpcodes.WriteDigital:
                    return LECOpcodes.WriteDigital;
                case (Int32)WinLaseOpcodes.BeginCharacter:
                    return LECOpcodes.Skip;     // Mark256 does not use this opcode, but the EZCAD transmission format for the Mark256 is the same as the Mark128.
                case (Int32)WinLaseOpcodes.EndCharacter:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.TextRadius:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.TextAscent:
                    return LECOpcodes.Skip;     // Mark256 does not use this opcode, but the EZCAD transmission format for the Mark256 is the same as the Mark128.
                case (Int32)WinLaseOpcodes.TextDescent:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.BeginPixels:
                    return LECOpcodes.BeginPixels;
                case (Int32)WinLaseOpcodes.EndPixels:
                    return LECOpcodes.EndPixels;
                case (Int32)WinLaseOpcodes.LaserSignalOn:
                    return LECOpcodes.LaserSignalOn;
                case (Int32)WinLaseOpcodes.LaserSignalOff:
                    return LECOpcodes.LaserSignalOff;
                case (Int32)WinLaseOpcodes.JumpFire:
                    return LECOpcodes.JumpAbs;
                case (Int32)WinLaseOpcodes.BeginCircle:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.EndCircle:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.BeginText:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.EndText:
                    return LECOpcodes.Skip;
                case (Int32)WinLaseOpcodes.JumpCircleStart:
                    return LECOpcodes.JumpCircleStart;
                case (Int32)WinLaseOpcodes.JumpCircleEnd:
                    return LECOpcodes.JumpCircleEnd;
                case (Int32)WinLaseOpcodes.StepMotor:
                    return LECOpcodes.StepMotor;
                case (Int32)WinLaseOpcodes.WaitForIO:
                    return LECOpcodes.WaitForIO;
                default:
                    return LECOpcodes.Unknown;
            }
        }

        // convert opcode numbers to LECOpcodes
        public static LECOpcodes ToServerOpcode(Int32 piOpcodeValue)
        {
            // Accepts a number already in LECOpcodes numbering and returns the same enum value
            // only if it is one of the listed opcodes. Anything else returns Unknown, including
            // Skip, BeginPixels or a number outside the enum, so this filters values rather than
            // translating them.
            switch (piOpcodeValue)
            {
                case (Int32)LECOpcodes.LaserOn: return LECOpcodes.LaserOn;
                case (Int32)LECOpcodes.LongDelay: return LECOpcodes.LongDelay;
                case (Int32)LECOpcodes.WriteAnalog: return LECOpcodes.WriteAnalog;
                case (Int32)LECOpcodes.WriteDigital: return LECOpcodes.WriteDigital;
                case (Int32)LECOpcodes.LaserSignalOn: return LECOpcodes.LaserSignalOn;
                case (Int32)LECOpcodes.LaserSignalOff: return LECOpcodes.LaserSignalOff;
                case (Int32)LECOpcodes.ApplicationEvent: return LECOpcodes.ApplicationEvent;
                case (Int32)LECOpcodes.BeginJob: return LECOpcodes.BeginJob;
                case (Int32)LECOpcodes.EndJob: return LECOpcodes.EndJob;
                case (Int32)LECOpcodes.JobMarker: return LECOpcodes.JobMarker;
                case (Int32)LECOpcodes.SetMarkSpeed: return LECOpcodes.SetMarkSpeed;
                case (Int32)LECOpcodes.SetJumpSpeed: return LECOpcodes.SetJumpSpeed;
                case (Int32)LECOpcodes.SetLaserPower: return LECOpcodes.SetLaserPower;
                case (Int32)LECOpcodes.SetLaserOffDelay: return LECOpcodes.SetLaserOffDelay;
                case (Int32)LECOpcodes.SetLaserOnDelay: return LECOpcodes.SetLaserOnDelay;
                case (Int32)LECOpcodes.SetWobble: return LECOpcodes.SetWobble;
                case (Int32)LECOpcodes.WobbleEnable: return LECOpcodes.WobbleEnable;
                case (Int32)LECOpcodes.SetRaster: return LECOpcodes.SetRaster;
                case (Int32)LECOpcodes.SetRasterLine: return LECOpcodes.SetRasterLine;
                case (Int32)LECOpcodes.SetResetJump: return LECOpcodes.SetResetJump;
                case (Int32)LECOpcodes.SetLaserPowerChangeDelay: return LECOpcodes.SetLaserPowerChangeDelay;
                case (Int32)LECOpcodes.SetMotfMode: return LECOpcodes.SetMotfMode;
                case (Int32)LECOpcodes.SetMotfCalFactor: return LECOpcodes.SetMotfCalFactor;
                case (Int32)LECOpcodes.SetMotfDirection: return LECOpcodes.SetMotfDirection;
                case (Int32)LECOpcodes.EnableMotf: return LECOpcodes.EnableMotf;
                case (Int32)LECOpcodes.WaitForMotfCount: return LECOpcodes.WaitForMotfCount;
                case (Int32)LECOpcodes.MotfResetJump: return LECOpcodes.MotfResetJump;
                case (Int32)LECOpcodes.SetCorrectionTable: return LECOpcodes.SetCorrectionTable;
                case (Int32)LECOpcodes.SetActiveCorrectionTable: return LECOpcodes.SetActiveCorrectionTable;
                case (Int32)LECOpcodes.SetFIFOCounter: return LECOpcodes.SetFIFOCounter;
                case (Int32)LECOpcodes.SetLaserModeConfig: return LECOpcodes.SetLaserModeConfig;
                case (Int32)LECOpcodes.SetLaserTiming: return LECOpcodes.SetLaserTiming;
                case (Int32)LECOpcodes.SetLaserPulse: return LECOpcodes.SetLaserPulse;
                case (Int32)LECOpcodes.SetLaserStandby: return LECOpcodes.SetLaserStandby;
                case (Int32)LECOpcodes.SetLaserFPK: return LECOpcodes.SetLaserFPK;
                case (Int32)LECOpcodes.SetLaserModDelay: return LECOpcodes.SetLaserModDelay;
                case (Int32)LECOpcodes.SetEnableLaser: return LECOpcodes.SetEnableLaser;
                case (Int32)LECOpcodes.SetLaserEnableDelay: return LECOpcodes.SetLaserEnableDelay;
                case (Int32)LECOpcodes.SetLaserEnableTimeout: return LECOpcodes.SetLaserEnableTimeout;
                case (Int32)LECOpcodes.SetGalvoDACConfig: return LECOpcodes.SetGalvoDACConfig;
                case (Int32)LECOpcodes.SetLaserPipelineDelay: return LECOpcodes.SetLaserPipelineDelay;
                case (Int32)LECOpcodes.SetMicrovectorDelay: return LECOpcodes.SetMicrovectorDelay;
                //Begin Trak 78
                case (Int32)LECOpcodes.SetPolyDelay: return LECOpcodes.SetPolyDelay;
                case (Int32)LECOpcodes.SetVariPolyDelayFlag: return LECOpcodes.SetVariPolyDelayFlag;
                case (Int32)LECOpcodes.SetJumpDelay: return LECOpcodes.SetJumpDelay;
                case (Int32)LECOpcodes.SetVariJumpDelay: return LECOpcodes.SetVariJumpDelay;
                case (Int32)LECOpcodes.SetMarkDelay: return LECOpcodes.SetMarkDelay;
                case (Int32)LECOpcodes.SetPen: return LECOpcodes.SetPen;
                case (Int32)LECOpcodes.OutputDrawList: return LECOpcodes.OutputDrawList;
		//End Trak 78

                // XEZGP specific codes
                case (Int32)LECOpcodes.JumpAbs: return LECOpcodes.JumpAbs;
                case (Int32)LECOpcodes.MarkAbs: return LECOpcodes.MarkAbs;
                case (Int32)LECOpcodes.SetServoConfig: return LECOpcodes.SetServoConfig;
                case (Int32)LECOpcodes.WaitForIO: return LECOpcodes.WaitForIO;

                default:
                    return LECOpcodes.Unknown;
            }
        }

        // convert opcode strings to LECOpcodes
        public static LECOpcodes ToOpcode(String pstrOpcodeValue)
        {
            // Matches the text exactly and case-sensitively; null or any other text gives Unknown.
            // Some names are aliases: "JumpFire" gives JumpAbs, "Draw" gives OutputDrawList,
            // "MotfEnable" gives EnableMotf, "MotfWaitForCount" gives WaitForMotfCount,
            // "SetJobDataCntr" gives SetFIFOCounter, and "SetLaserPowerDelay" gives
            // SetLaserPowerChangeDelay.
            switch (pstrOpcodeValue)
            {
                case "JumpAbs": return LECOpcodes.JumpAbs;
                case "JumpFire": return LECOpcodes.JumpAbs;
                case "LaserOn": return LECOpcodes.LaserOn;
                case "LongDelay": return LECOpcodes.LongDelay;
                case "MarkAbs": return LECOpcodes.MarkAbs;
                case "PolaAbs": return LECOpcodes.MarkAbs;
                case "PolbAbs": return LECOpcodes.MarkAbs;
                case "PolcAbs": return LECOpcodes.MarkAbs;
                case "WriteAnalog": return LECOpcodes.WriteAnalog;
                case "WriteDigital": return LECOpcodes.WriteDigital;
                case "LaserSignalOn": return LECOpcodes.LaserSignalOn;
                case "LaserSignalOff": return LECOpcodes.LaserSignalOff;
                case "ApplicationEvent": return LECOpcodes.ApplicationEvent;
                case "WaitForIO": return LECOpcodes.WaitForIO;
                case "BeginJob": return LECOpcodes.BeginJob;
                case "EndJob": return LECOpcodes.EndJob;
                case "JobMarker": return LECOpcodes.JobMarker;
                case "MotfEnable": return LECOpcodes.EnableMotf;
                case "MotfWaitForCount": return LECOpcodes.WaitForMotfCount;
                case "MotfResetJump": return LECOpcodes.MotfResetJump;
                case "Draw": return LECOpcodes.OutputDrawList;
                case "SetMarkSpeed": return LECOpcodes.SetMarkSpeed;
                case "SetJumpSpeed": return LECOpcodes.SetJumpSpeed;
                case "SetLaserPower": return LECOpcodes.SetLaserPower;
                case "SetLaserOffDelay": return LECOpcodes.SetLaserOffDelay;
                case "SetLaserOnDelay": return LECOpcodes.SetLaserOnDelay;
                case "SetWobble": return LECOpcodes.SetWobble;
                case "WobbleEnable": return LECOpcodes.WobbleEnable;
                case "SetRaster": return LECOpcodes.SetRaster;
                case "SetRasterLine": return LECOpcodes.SetRasterLine;
                case "SetResetJump": return LECOpcodes.SetResetJump;
                case "SetLaserPowerDelay": return LECOpcodes.SetLaserPowerChangeDelay;
                case "SetMotfCalFactor": return LECOpcodes.SetMotfCalFactor;
                case "SetMotfDirection": return LECOpcodes.SetMotfDirection;
                case "SetMotfMode": return LECOpcodes.SetMotfMode;
                case "SetCorrectionTable": return LECOpcodes.SetCorrectionTable;
                case "SetActiveCorrectionTable": return LECOpcodes.SetActiveCorrectionTable;
                case "SetJobDataCntr": return LECOpcodes.SetFIFOCounter;
                case "SetLaserModeConfig": return LECOpcodes.SetLaserModeConfig;
                case "SetLaserTiming": return LECOpcodes.SetLaserTiming;
                case "SetLaserPulse": return LECOpcodes.SetLaserPulse;
                case "SetLaserStandby": return LECOpcodes.SetLaserStandby;
                case "SetLaserFPK": return LECOpcodes.SetLaserFPK;
                case "SetLaserModDelay": return LECOpcodes.SetLaserModDelay;
                case "SetEnableLaser": return LECOpcodes.SetEnableLaser;
                case "SetLaserEnableDelay": return LECOpcodes.SetLaserEnableDelay;
                case "SetLaserEnableTimeout": return LECOpcodes.SetLaserEnableTimeout;
                case "SetGalvoDACConfig": return LECOpcodes.SetGalvoDACConfig;
                case "SetLaserPipelineDelay": return LECOpcodes.SetLaserPipelineDelay; //"Trak 69
                case "SetMicrovectorDelay": return LECOpcodes.SetMicrovectorDelay;     //"Trak 69
                //Begin Trak 78
                case "SetPolyDelay": return LECOpcodes.SetPolyDelay;
                case "SetVariPolyDelayFlag": return LECOpcodes.SetVariPolyDelayFlag;
                case "SetJumpDelay": return LECOpcodes.SetJumpDelay;
                case "SetVariJumpDelay": return LECOpcodes.SetVariJumpDelay;
                case "SetMarkDelay": return LECOpcodes.SetMarkDelay;
		//End Trak 78
                case "SetServoConfig": return LECOpcodes.SetServoConfig;
                case "SetListProcPeriod": return LECOpcodes.SetListProcPeriod;
                default: return LECOpcodes.Unknown;
            }
        }

        // convert application opcodes to LECOpcodes
        public static LECOpcodes ToOpcode(WinLaseOpcodes poAppOps)
        {
            // Gives the same result as the integer overload for each listed WinLaseOpcodes value,
            // and Unknown for any other enum value.
            switch (poAppOps)
            {
                case WinLaseOpcodes.JumpAbs: return LECOpcodes.JumpAbs;
                case WinLaseOpcodes.LaserOn: return LECOpcodes.LaserOn;
                case WinLaseOpcodes.LongDelay: return LECOpcodes.LongDelay;
                case WinLaseOpcodes.MarkAbs: return LECOpcodes.MarkAbs;
                case WinLaseOpcodes.PolaAbs: return LECOpcodes.MarkAbs;
                case WinLaseOpcodes.PolbAbs: return LECOpcodes.MarkAbs;
                case WinLaseOpcodes.PolcAbs: return LECOpcodes.MarkAbs;
                case WinLaseOpcodes.SetPen: return LECOpcodes.SetPen;
                case WinLaseOpcodes.EndList: return LECOpcodes.Skip;
                case WinLaseOpcodes.PlaceholdLaserOn: return LECOpcodes.Skip;
                case WinLaseOpcodes.SetSpeed: return LECOpcodes.SetMarkSpeed;
                case WinLaseOpcodes.WriteAnalog: return LECOpcodes.WriteAnalog;
                case WinLaseOpcodes.WriteDigital: return LECOpcodes.WriteDigital;
                case WinLaseOpcodes.WaitForIO: return LECOpcodes.WaitForIO;
                case WinLaseOpcodes.BeginCharacter: return LECOpcodes.Skip;
                case WinLaseOpcodes.EndCharacter: return LECOpcodes.Skip;
                case WinLaseOpcodes.TextRadius: return LECOpcodes.Skip;
                case WinLaseOpcodes.TextAscent: return LECOpcodes.Skip;
                case WinLaseOpcodes.TextDescent: return LECOpcodes.Skip;
                case WinLaseOpcodes.BeginPixels: return LECOpcodes.BeginPixels;
                case WinLaseOpcodes.EndPixels: return LECOpcodes.EndPixels;
                case WinLaseOpcodes.LaserSignalOn: return LECOpcodes.LaserSignalOn;
                case WinLaseOpcodes.LaserSignalOff: return LECOpcodes.LaserSignalOff;
                case WinLaseOpcodes.JumpFire: return LECOpcodes.JumpAbs;
                case WinLaseOpcodes.BeginCircle: return LECOpcodes.Skip;
                case WinLaseOpcodes.EndCircle: return LECOpcodes.Skip;
                case WinLaseOpcodes.BeginText: return LECOpcodes.Skip;
                case WinLaseOpcodes.EndText: return LECOpcodes.Skip;
                case WinLaseOpcodes.JumpCircleStart: return LECOpcodes.JumpCircleStart;
                case WinLaseOpcodes.JumpCircleEnd: return LECOpcodes.JumpCircleEnd;
                case WinLaseOpcodes.StepMotor: return LECOpcodes.StepMotor;
                default: return LECOpcodes.Unknown;
            }
        }

        public static uint ParameterCount(LECOpcodes penumOpcode)
        {
            // Returns how many source values an opcode takes, not how many words it sends. LaserOn
            // counts 1 here, but the string constructor turns that value into two words; WaitForIO
            // counts 4 values, which become five words. Opcodes not listed, including
            // OutputDrawList, return 0.
            switch (penumOpcode)
            {
                case LECOpcodes.SetPolyDelay:
                case LECOpcodes.SetVariPolyDelayFlag:
                case LECOpcodes.SetJumpDelay:
                case LECOpcodes.SetMarkDelay:
                case LECOpcodes.SetPen:
                case LECOpcodes.JobMarker:
                case LECOpcodes.LaserOn:
                case LECOpcodes.LongDelay:
                case LECOpcodes.SetLaserPower:
                case LECOpcodes.SetLaserOffDelay:
                case LECOpcodes.WobbleEnable:
                case LECOpcodes.SetMotfMode:
                case LECOpcodes.SetMotfDirection:
                case LECOpcodes.EnableMotf:
                case LECOpcodes.SetLaserPowerChangeDelay:
                case LECOpcodes.SetActiveCorrectionTable:
                case LECOpcodes.SetMotfCalFactor:
                case LECOpcodes.SetFIFOCounter:
                case LECOpcodes.SetLaserModeConfig:
                case LECOpcodes.SetLaserTiming:
                case LECOpcodes.SetLaserModDelay:
                case LECOpcodes.SetEnableLaser:
                case LECOpcodes.SetLaserEnableDelay:
                case LECOpcodes.SetLaserEnableTimeout:
                case LECOpcodes.SetGalvoDACConfig:
                case LECOpcodes.SetLaserPipelineDelay:
                case LECOpcodes.SetMicrovectorDelay:
                case LECOpcodes.SetServoConfig:
                case LECOpcodes.SetLaserOnDelay:
                case LECOpcodes.WaitForMotfCount:
                case LECOpcodes.SetListProcPeriod:
                    return (1);

                case LECOpcodes.SetVariJumpDelay:
                case LECOpcodes.SetWobble:
                case LECOpcodes.WriteAnalog:
                case LECOpcodes.WriteDigital:
                case LECOpcodes.SetMarkSpeed:
                case LECOpcodes.SetJumpSpeed:
                case LECOpcodes.SetLaserFPK:
                case LECOpcodes.ApplicationEvent:
                case LECOpcodes.SetCorrectionTable:
                    return (2);

                case LECOpcodes.SetRaster:
                case LECOpcodes.SetLaserPulse:
                case LECOpcodes.SetLaserStandby:
                case LECOpcodes.JumpAbs:
                case LECOpcodes.MarkAbs:

                    return (3);

                case LECOpcodes.MotfResetJump:
                case LECOpcodes.SetRasterLine:
                case LECOpcodes.WaitForIO:

                    return (4);
            }
            return 0;
        }

        public static uint ParameterMinCount(LECOpcodes penumOpcode)
        {
            switch (penumOpcode)
            {
                // JumpAbs and MarkAbs also accept just two values, so their minimum is 2 while
                // ParameterCount reports 3; every other opcode's minimum equals its full count.
                case LECOpcodes.JumpAbs:
                case LECOpcodes.MarkAbs:
                    return (2);
            }

            return ParameterCount(penumOpcode);
        }


        public static int OpcodeSize(LECOpcodes penumOpcode)
        {
            // Returns the total bytes for the command, including its 2-byte opcode; unlisted
            // opcodes get 4, room for the opcode and one word. A size may exceed what the words
            // fill, and ToBytes pads the rest with zeros: a JumpAbs with three words uses 2 + 6 =
            // 8 of its 16 bytes.
            switch (penumOpcode)
            {
                // This SetWobble entry applies only when OpcodeSize is called directly, because
                // CommandSize sizes SetWobble from its parameter count instead.
                case LECOpcodes.SetWobble:
                case LECOpcodes.LaserOn:
                case LECOpcodes.LongDelay:
                case LECOpcodes.SetLaserPowerChangeDelay:
                case LECOpcodes.SetMotfCalFactor:
                case LECOpcodes.WaitForMotfCount:
                case LECOpcodes.WriteAnalog:
                case LECOpcodes.WriteDigital:
                case LECOpcodes.SetMarkSpeed:
                case LECOpcodes.SetJumpSpeed:
                case LECOpcodes.SetLaserFPK:
                case LECOpcodes.ApplicationEvent:
                case LECOpcodes.SetCorrectionTable:
                case LECOpcodes.SetRaster:
                case LECOpcodes.SetVariJumpDelay:
                case LECOpcodes.ExternalStart:
                    return (8);

                case LECOpcodes.MotfResetJump:
                case LECOpcodes.SetRasterLine:
                case LECOpcodes.SetLaserPulse:
                case LECOpcodes.SetLaserStandby:
                case LECOpcodes.WaitForIO:
                case LECOpcodes.ExternalStartConfig:
                case LECOpcodes.RestoreXPIYVelocity:
                    return (12);

                case LECOpcodes.JumpAbs:
                case LECOpcodes.MarkAbs:
                    return 16;
            }

            return (4);
        }
        #endregion
    }
}
