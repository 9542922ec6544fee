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
		JobConfirm = 17,
		/// <summary>
		/// Requests the controller answers on the same socket with one packet of the same opcode
		/// whose payload starts with a uint RemoteAnswers code. Integers are 4 bytes in
		/// BitConverter order; a text is an int byte count followed by its UTF-8 bytes. A name
		/// without an extension means name.xml (as ProcessDataFile reads it); storage 1 is
		/// FullFlashJobsPath, 2 FullUSBJobsPath.
		/// FixedDataRead: [int type][text name] -> [code][text XML of Config/name] (empty unless Done).
		/// FixedDataWrite: [text name][text XML] -> [code]; the file is then queued through
		/// UpdateNotification, whose processing raises FixDataDone on the event channel.
		/// JobSave: [int storage][int overwrite][text name][int size][AtJob bytes] -> [code];
		/// Exists when the file is there and overwrite is 0.
		/// JobList: [int storage] -> [code][int count][count texts: the job file names].
		/// </summary>
		FixedDataRead = 18,
		FixedDataWrite = 19,
		JobSave = 20,
		JobList = 21
	}

	/// <summary>
	/// First word of the answer to a RemoteCommands request.
	/// </summary>
	public enum RemoteAnswers : uint
	{
		Done = 0,
		NotFound = 1,
		Exists = 2,
		AccessFailed = 3,
		BadRequest = 4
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
