/*
 * Serializes laser, control and performance settings into FPGA opcode records in a caller-supplied
 * byte buffer, and rebuilds a correction table under a gain, offset and rotation transform. Each
 * record starts with a 16-bit opcode from LECHAL.FPGAOpcodes, followed by 16-bit and sometimes
 * 32-bit values, in the platform byte order BitConverter uses. ProcessControlData and
 * ProcessLaserData can be called repeatedly: piIndexOpcode names the opcode step to start at, each
 * call refills the buffer from offset zero, and when a record does not fit they stop early and
 * store a step index back in piIndexOpcode. ProcessPerformanceData writes its whole fixed block in
 * one call. TransformCorrTable can change the caller's settings object while it clamps them.
 */
using System;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
	internal class EngineUtil
	{
		/// <summary>
		/// The constructor keeps nothing from its argument; every other member is static.
		/// </summary>
		public EngineUtil(CalriNo.LECHardwareAbstraction.LECHAL lecHardware)
		{
		}

		/// <summary>
		/// Writes up to six control records: motion calibration (8 bytes), then mode, direction,
		/// galvo DAC range, servo config and pipeline delay (4 bytes each). Steps whose index is
		/// below piIndexOpcode are skipped, so a caller that starts at 0 and passes the returned
		/// index back continues the sequence; after a full pass piIndexOpcode is 6, equal to
		/// piTotalOpcodes.
		/// </summary>
		public static void ProcessControlData(ControlConfigReader poControl, ref byte[] pbyteBuf, out int piBufSize, ref int piIndexOpcode, out int piTotalOpcodes)
		{
			Logging.Instance.Log(LogLevel.Trace, "EngineUtil.ProcessControlData() called.");
			piTotalOpcodes = 6;
			int liOp = 0;
			piBufSize = 0;
			byte[] lbyteOpcode = null;
			// Each step checks room for its whole record before writing, so a record is never
			// split; on a short buffer piIndexOpcode becomes liOp - 1 and piBufSize keeps the
			// bytes already written. With index 0 and a buffer under 8 bytes, this returns with
			// piIndexOpcode -1 and piBufSize 0.
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 8 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetMotfCalFactor);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)0);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				// Converts the calibration to 16.16 fixed point, truncating toward zero: 1.5 gives
				// 98304 and 0.25 gives 16384.
				int liData = (int)(poControl.MotfEncoderCal * 65536.0);
				lbyteOpcode = BitConverter.GetBytes(liData);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetMotfMode);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poControl.MotfMode);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetMotfDirection);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes(poControl.MotfDirection);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetGalvoDACConfig);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poControl.AxisDACRange);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetServoConfig);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poControl.ServoConfig);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserPipelineDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poControl.PipelineDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			// Reached only when every remaining step fit; the index then points one past the last
			// step.
			piIndexOpcode = liOp;
		}

		/// <summary>
		/// Writes ten laser records in the same resumable way as ProcessControlData. Step 0 sends
		/// SetLaserModeConfig with 0, and the last step sends it again with the assembled mode
		/// word, so all the other laser settings go out between these two mode writes.
		/// </summary>
		public static void ProcessLaserData(LaserConfigReader poLaser, ref byte[] pbyteBuf, out int piBufSize, ref int piIndexOpcode, out int piTotalOpcodes)
		{
			Logging.Instance.Log(LogLevel.Trace, "EngineUtil.ProcessLaserData() called.");
			piTotalOpcodes = 10;
			int liOp = 0;
			piBufSize = 0;
			byte[] lbyteOpcode = null;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserModeConfig);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)0);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserTiming);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poLaser.LaserTiming);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				// This record is the opcode, a zero word and the delay value, which is
				// LaserPowerDelay multiplied by 1000 before conversion; the room check allows four
				// bytes for that value.
				if (piBufSize + 8 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserPowerChangeDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)0);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes(poLaser.LaserPowerDelay * 1000);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 8 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				// The FPK record is opcode, position, width and a zero pad word, eight bytes in
				// all.
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserFPK);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poLaser.FpsPosition);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poLaser.FpsWidth);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)0);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				// This one step emits two 12-byte SetLaserStandby records, sub-index 1 and 2, each
				// with its own width and period, hence the 24-byte room check; both are written or
				// neither.
				if (piBufSize + 24 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserStandby);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)1);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes(poLaser.TickleWidth);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				// The period is LaserTiming × 20 divided by the tickle frequency in float
				// arithmetic, then truncated: LaserTiming 50 and TickleFrequency 25 give 1000 / 25
				// = 40.
				int liTicklePeriod = (int)((float)(poLaser.LaserTiming * 20u) / poLaser.TickleFrequency);
				lbyteOpcode = BitConverter.GetBytes(liTicklePeriod);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserStandby);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)2);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes(poLaser.TickleWidth2);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				liTicklePeriod = (int)((float)(poLaser.LaserTiming * 20u) / poLaser.TickleFrequency2);
				lbyteOpcode = BitConverter.GetBytes(liTicklePeriod);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserEnableDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poLaser.EnableDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				// Enforces a floor of 10 on the timeout: 4 is sent as 10, while 25 stays 25.
				short lsTimeout = (short)((poLaser.EnableTimeout >= 10) ? poLaser.EnableTimeout : 10);
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserEnableTimeout);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes(lsTimeout);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserModDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poLaser.LaserModDelay);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserPower);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes((short)poLaser.InitBits);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			if (liOp >= piIndexOpcode)
			{
				if (piBufSize + 4 > pbyteBuf.Length)
				{
					piIndexOpcode = liOp - 1;
					return;
				}
				// Builds the mode word: LsrMode_Activate is always set, each polarity bit is set
				// when its matching *High flag is false, LsrMode_PowerMode is set when
				// LaserPowerMode is true, and LaserOn2Cfg is shifted up to start at bit 10. For
				// example, with every *High flag true, LaserPowerMode false and LaserOn2Cfg 1, the
				// word is LsrMode_Activate | 0x400.
				short lsData = (short)(LECHAL.LsrMode_Activate | ((!poLaser.LaserEnableHigh) ? LECHAL.LsrMode_EnablePolarity : 0) | ((!poLaser.LaserFPKHigh) ? LECHAL.LsrMode_FPKPolarity : 0) | ((!poLaser.LaserMOD1High) ? LECHAL.LsrMode_Mod1Polarity : 0) | ((!poLaser.LaserMOD2High) ? LECHAL.LsrMode_Mod2Polarity : 0) | ((!poLaser.LaserOnHigh) ? LECHAL.LsrMode_On1Polarity : 0) | ((!poLaser.LaserOn2High) ? LECHAL.LsrMode_On2Polarity : 0) | ((!poLaser.LaserPowerMode) ? 0 : LECHAL.LsrMode_PowerMode) | (poLaser.LaserOn2Cfg << 10));
				lbyteOpcode = BitConverter.GetBytes((ushort)LECHAL.FPGAOpcodes.SetLaserModeConfig);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
				lbyteOpcode = BitConverter.GetBytes(lsData);
				Array.Copy(lbyteOpcode, 0, pbyteBuf, piBufSize, lbyteOpcode.Length);
				piBufSize += lbyteOpcode.Length;
			}
			liOp++;
			piIndexOpcode = liOp;
		}

		/// <summary>
		/// Writes a fixed 44-byte block of six performance-matrix records in one pass, starting at
		/// offset 0. It ignores the incoming piIndexOpcode and returns both piIndexOpcode and
		/// piTotalOpcodes as 0, so callers get no resume position from it.
		/// </summary>
		public static void ProcessPerformanceData(PerformanceMatrixData poPerformance, ref byte[] pbyteBuf, out int piBufSize, ref int piIndexOpcode, out int piTotalOpcodes)
		{
			int piOffset = 0;
			byte[] lbData = BitConverter.GetBytes((short)LECHAL.FPGAOpcodes.SetPMMarkSpeedPct);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((short)0);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			// Percentages go out as fixed point scaled by 1024 and truncated, so 0.5 becomes 512.
			// The second word differs per record: 0 for mark speed and laser power, 1 for pulse
			// width and pulse period.
			lbData = BitConverter.GetBytes((int)(poPerformance.MarkSpeedPercent * 1024.0));
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 4);
			piOffset += 4;
			lbData = BitConverter.GetBytes((short)LECHAL.FPGAOpcodes.SetPMPulseWidthPct);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((short)1);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((int)(poPerformance.PulseWidthPercent * 1024.0));
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 4);
			piOffset += 4;
			lbData = BitConverter.GetBytes((short)LECHAL.FPGAOpcodes.SetPMPulsePeriodPct);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((short)1);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((int)(poPerformance.PeriodPercent * 1024.0));
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 4);
			piOffset += 4;
			lbData = BitConverter.GetBytes((short)LECHAL.FPGAOpcodes.SetPMLaserPowerPct);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((short)0);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			// Laser power is the product of power and compensation, scaled by 1024: 0.8 × 0.9 ×
			// 1024 = 737.28, sent as 737.
			int liVal = (int)(poPerformance.LaserPowerPercent * poPerformance.LaserPowerCompPercent * 1024.0);
			lbData = BitConverter.GetBytes(liVal);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 4);
			piOffset += 4;
			lbData = BitConverter.GetBytes((short)LECHAL.FPGAOpcodes.SetPMFieldOffset);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			// Only the first two bytes of each offset's GetBytes result are copied, so the field
			// offset record is the opcode plus three 16-bit words, eight bytes in all.
			lbData = BitConverter.GetBytes(poPerformance.XOffset);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes(poPerformance.YOffset);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes(poPerformance.ZOffset);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((short)LECHAL.FPGAOpcodes.SetPMFieldOrientation);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			lbData = BitConverter.GetBytes((short)poPerformance.FieldOrientation);
			Array.Copy(lbData, 0, pbyteBuf, piOffset, 2);
			piOffset += 2;
			piBufSize = piOffset;
			piIndexOpcode = 0;
			piTotalOpcodes = 0;
		}

		/// <summary>
		/// Returns a table whose entries are the source corrections re-expressed after gain, offset
		/// and rotation are applied to each corrected grid point. With zero offsets, unit gains and
		/// zero rotation it returns poSrcTable itself rather than a new table. Otherwise it writes
		/// the clamped or zeroed values back into poSettings, so the caller sees the adjusted
		/// settings afterwards.
		/// </summary>
		public static CorrTableReader TransformCorrTable(CorrTableReader poSrcTable, UserConfigReader poSettings, AtUpdateCorrInfo poInformation)
		{
			Logging.Instance.Log(LogLevel.Trace, "EngineUtil.TransformCorrTable() called.");
			if (poSettings.XOffset == 0 && poSettings.YOffset == 0 && poSettings.XGain == 1.0 && poSettings.YGain == 1.0 && poSettings.Rotation == 0.0)
			{
				return poSrcTable;
			}
			CorrTableReader lpoDstTable = new CorrTableReader();
			// A null poInformation enables every transform; otherwise a transform whose flag is
			// clear in ApplyTransforms is reset to its neutral value. The identity test above runs
			// first, so settings that are only neutralised here still produce a new table.
			if (poInformation != null && (poInformation.ApplyTransforms & AtUpdateCorrInfo.TransformType.Offset) == 0)
			{
				poSettings.XOffset = 0;
				poSettings.YOffset = 0;
			}
			else
			{
				// Offsets are truncated to int and clamped to ±10000, so 12345.6 becomes 10000;
				// below, gains are clamped to 0.8–1.2 and rotation to ±90.
				int liXOffset = Math.Max(-10000, Math.Min(10000, (int)poSettings.XOffset));
				int liYOffset = Math.Max(-10000, Math.Min(10000, (int)poSettings.YOffset));
				poSettings.XOffset = (short)liXOffset;
				poSettings.YOffset = (short)liYOffset;
			}
			if (poInformation != null && (poInformation.ApplyTransforms & AtUpdateCorrInfo.TransformType.Gain) == 0)
			{
				poSettings.XGain = 1f;
				poSettings.YGain = 1f;
			}
			else
			{
				float lfXGain = Math.Max(0.8f, Math.Min(1.2f, poSettings.XGain));
				float lfYGain = Math.Max(0.8f, Math.Min(1.2f, poSettings.YGain));
				poSettings.XGain = lfXGain;
				poSettings.YGain = lfYGain;
			}
			if (poInformation != null && (poInformation.ApplyTransforms & AtUpdateCorrInfo.TransformType.Rotation) == 0)
			{
				poSettings.Rotation = 0f;
			}
			else
			{
				float lfRotation = Math.Max(-90f, Math.Min(90f, poSettings.Rotation));
				poSettings.Rotation = lfRotation;
			}
			CalriNo.CommonLib.General.Matrix lpoBaseMatrx = new CalriNo.CommonLib.General.Matrix();
			lpoBaseMatrx.SetToIdentity();
			CalriNo.CommonLib.General.Matrix lpoCurMatrx = new CalriNo.CommonLib.General.Matrix();
			lpoCurMatrx.ModifyMatrix(poSettings.XGain, poSettings.YGain, poSettings.XOffset, poSettings.YOffset, poSettings.Rotation);
			Logging.Instance.Log(LogLevel.Trace, "EngineUtil.TransformCorrTable() - Scale X=" + poSettings.XGain.ToString() + " Scale Y=" + poSettings.YGain.ToString());
			Logging.Instance.Log(LogLevel.Trace, "Offset X=" + poSettings.XOffset.ToString() + " Offset Y=" + poSettings.YOffset.ToString());
			Logging.Instance.Log(LogLevel.Trace, "Rotation=" + poSettings.Rotation.ToString());
			CalriNo.CommonLib.General.Matrix lpoTmpMatrx = lpoBaseMatrx * lpoCurMatrx;
			for (int j = 0; j < poSrcTable.Points; j++)
			{
				for (int i = 0; i < poSrcTable.Points; i++)
				{
					// Grid points lie every 1024 units from -32768, and the last index is pulled
					// in by one so it stays within 16-bit range: with 65 points, i = 64 gives
					// -32768 + 65536 - 1 = 32767.
					CalriNo.CommonLib.General.Point3D lpoGridPoint = new CalriNo.CommonLib.General.Point3D(-32768 + 1024 * i - ((i == poSrcTable.Points - 1) ? 1 : 0), -32768 + 1024 * j - ((j == poSrcTable.Points - 1) ? 1 : 0), 0.0);
					// Entries are stored row by row at i + j × Points. Each correction is added to
					// its grid point, the sum is transformed, and the result minus the
					// untransformed grid point is stored.
					CalriNo.CommonLib.General.Point3D lpoCorrPoint = poSrcTable[i + j * poSrcTable.Points] as CalriNo.CommonLib.General.Point3D;
					CalriNo.CommonLib.General.Point3D lpoSumPoint = lpoGridPoint + lpoCorrPoint;
					CalriNo.CommonLib.General.Point3D lpoTransPoint = lpoTmpMatrx.ApplyTransform(lpoSumPoint);
					CalriNo.CommonLib.General.Point3D lpoDeltaPoint = lpoTransPoint - lpoGridPoint;
					lpoDstTable[i + j * poSrcTable.Points] = lpoDeltaPoint;
				}
			}
			return lpoDstTable;
		}
	}
}
