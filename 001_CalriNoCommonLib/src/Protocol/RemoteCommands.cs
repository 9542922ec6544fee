namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// Opcodes of the data channel (TransmitPacket.Opcode). AtAction shares its number with
	/// ActionReader.Opcode; the job opcodes lie outside the numbers of the configuration readers.
	/// </summary>
	public enum RemoteCommands : uint
	{
		AtAction = 3,
		Job = 4,
		JobConfirm = 17
	}

	/// <summary>
	/// Opcodes the PC session puts in its packets.
	/// </summary>
	public enum LECTransmitParameters : uint
	{
		TRANSMIT_OP_ALIVE_PACKET = 3
	}

	/// <summary>
	/// Opcodes of the controller's advertisement packets (ServerAdPacket.Opcode): SysInfoReader.Opcode
	/// and StatInfoReader.Opcode.
	/// </summary>
	public class ServerAdData
	{
		public const uint System = SysInfoReader.Opcode;
		public const uint StatList = StatInfoReader.Opcode;
	}
}
