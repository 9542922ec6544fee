/*
 * Unit tests of CommonLib's protocol classes: how AtObject turns delay settings into moves, how
 * AtCommand encodes to bytes, how AtRestart and AtInterlocks parse ServiceData XML, and the
 * StatInfoData byte round trip. Each test builds its own input and checks what comes back from
 * ToCommands, ToBytes, FromXML or the byte constructor.
 */
using System.Collections;
using CalriNo.CommonLib.Protocol;
using Xunit;

namespace CalriNo.Tests.CommonLib
{
    public class AtObjectTests
    {
        private static AtCommand Cmd(LECOpcodes op, short a) { return new AtCommand(op, a); }
        private static AtCommand Cmd(LECOpcodes op, short a, short b) { return new AtCommand(op, a, b); }

        // The processed move at index idx of the object's commands.
        private static ArrayList Move(AtObject obj, int idx) { return ((AtCommand)obj.ToCommands()[idx]).Parameters; }

        /// <summary>
        /// Index 1 is the first mark, where the path turns from heading 0 to 90 degrees. With a
        /// fixed poly delay, its corner slot gets the full 100 and its mark delay slot gets 20.
        /// </summary>
        [Fact]
        public void CornerDelayGoesIntoTheTurningMovesCornerSlotByTheSmallerTurn()
        {
            AtObject fixedDelay = new AtObject();
            fixedDelay.Add(Cmd(LECOpcodes.SetPolyDelay, 100));
            fixedDelay.Add(Cmd(LECOpcodes.SetMarkDelay, 20));
            fixedDelay.Add(Cmd(LECOpcodes.JumpAbs, 0, 0));
            fixedDelay.Add(Cmd(LECOpcodes.MarkAbs, 10, 0));
            fixedDelay.Add(Cmd(LECOpcodes.MarkAbs, 10, 10));
            Assert.Equal(new short[] { 100, 20 }, new[] { (short)Move(fixedDelay, 1)[2], (short)Move(fixedDelay, 1)[5] });

            // Heading 315 then 0 degrees: a 45 degree turn, 1 - cos 45 of the delay.
            AtObject variable = new AtObject();
            variable.Add(Cmd(LECOpcodes.SetPolyDelay, 100));
            variable.Add(Cmd(LECOpcodes.SetVariPolyDelayFlag, 1));
            variable.Add(Cmd(LECOpcodes.SetMarkDelay, 20));
            variable.Add(Cmd(LECOpcodes.JumpAbs, 0, 0));
            variable.Add(Cmd(LECOpcodes.MarkAbs, 10, -10));
            variable.Add(Cmd(LECOpcodes.MarkAbs, 30, -10));
            // 100 × (1 − 0.707) is about 29.3, so the slot gets 29, and the mark delay stays 20.
            Assert.Equal(new short[] { 29, 20 }, new[] { (short)Move(variable, 1)[2], (short)Move(variable, 1)[5] });
        }

        /// <summary>
        /// The jump delay is 50 and the slope 100. A 10-unit jump gets 50 × 10 / 100 = 5. Jumps of
        /// 20010 and 40000 units are longer than the slope, so they keep the full 50.
        /// </summary>
        [Fact]
        public void VariableJumpDelayFollowsTheLengthOfJumpsShorterThanTheSlope()
        {
            AtObject obj = new AtObject();
            obj.Add(Cmd(LECOpcodes.SetJumpDelay, 50));
            obj.Add(Cmd(LECOpcodes.SetVariJumpDelay, 0, 100));
            obj.Add(Cmd(LECOpcodes.JumpAbs, 0, 0));
            obj.Add(Cmd(LECOpcodes.JumpAbs, 10, 0));
            obj.Add(Cmd(LECOpcodes.JumpAbs, -20000, 0));
            obj.Add(Cmd(LECOpcodes.JumpAbs, 20000, 0));
            Assert.Equal(new short[] { 50, 5, 50, 50 },
                new[] { (short)Move(obj, 0)[5], (short)Move(obj, 1)[5], (short)Move(obj, 2)[5], (short)Move(obj, 3)[5] });
        }

        /// <summary>
        /// A LongDelay of 200000 must encode the same after Clear, so nothing left over from the
        /// first ToBytes may change the second.
        /// </summary>
        [Fact]
        public void CommandsAddedAfterClearAreProcessedAgain()
        {
            AtObject obj = new AtObject();
            obj.Add(new AtCommand(LECOpcodes.LongDelay, 200000));
            byte[] first = obj.ToBytes();
            obj.Clear();
            obj.Add(new AtCommand(LECOpcodes.LongDelay, 200000));
            Assert.Equal(first, obj.ToBytes());
        }

        [Fact]
        public void CommandBytesHoldEveryWord()
        {
            // Opcode 0x012F comes first, in little-endian order, then 10 and 100 as 16-bit words
            // and a zero word: 8 bytes in all.
            Assert.Equal(new byte[] { 0x2F, 0x01, 10, 0, 100, 0, 0, 0 },
                new AtCommand(LECOpcodes.SetVariJumpDelay, new[] { "10", "100" }).ToBytes());
            // The 2-byte opcode, one 16-bit word and two 32-bit values make 2 + 2 + 4 + 4 = 12
            // bytes.
            Assert.Equal(12, new AtCommand(LECOpcodes.ExternalStartConfig, (short)770, 5u, 20u).ToBytes().Length);
        }

        /// <summary>
        /// Only a Data element of type ServiceData holding a Msg with an id is accepted; a missing
        /// Msg, type attribute or id gives false.
        /// </summary>
        [Fact]
        public void ServiceMessageIsReadOnlyFromItsMsg()
        {
            Assert.True(new AtRestart().FromXML("<Data type='ServiceData'><Msg id='Restart'/></Data>"));
            Assert.False(new AtRestart().FromXML("<Data type='ServiceData'></Data>"));
            Assert.False(new AtRestart().FromXML("<Data><Msg id='Restart'/></Data>"));
            Assert.False(new AtRestart().FromXML("<Data type='ServiceData'><Msg/></Data>"));
            Assert.False(new AtInterlocks().FromXML("<Data type='ServiceData'></Data>"));
            Assert.False(new AtInterlocks().FromXML("<Data><Msg id='SetInterlockEnable' config='1F'/></Data>"));
        }

        /// <summary>
        /// The stream version is set to one before ToBytes, and all three counters must survive the
        /// round trip.
        /// </summary>
        [Fact]
        public void StatInfoOfStreamVersionOneReadsBackWhatItWrote()
        {
            StatInfoData sent = new StatInfoData();
            sent.StreamVersion = "StreamVersion=1";
            sent.CurrentDIO = 5;
            sent.JobMarker = 7;
            sent.JobDataCounter = 9;
            StatInfoData read = new StatInfoData(sent.ToBytes());
            Assert.Equal(new[] { 5, 7, 9 }, new[] { (int)read.CurrentDIO, read.JobMarker, read.JobDataCounter });
        }
    }
}
