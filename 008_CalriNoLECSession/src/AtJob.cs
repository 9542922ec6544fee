/*
 * Holds a job as an ordered list of protocol objects plus settings for external start, a MOTF mode
 * and timing, and turns it into protocol commands and bytes. FromXML parses one JobData document
 * into a single object of commands and appends it to the list. ToCommands flattens every object's
 * commands in list order and remembers the first JumpAbs command it meets. ToBeginJobCommands
 * clears that remembered command, so it must run before ToCommands if ToEndJobCommands is to use a
 * JumpAbs from the current commands. The wobble parser needs a step period, either read earlier in
 * the same XML or set through MarkSpeedStepPeriod.
 */
using System;
using System.Runtime.InteropServices;

namespace CalriNo.LECSession
{
	#region AT Job
	/// <summary>
	/// AT Job.
	/// 
	/// </summary>
	[ComVisible(false)]
	public sealed class AtJob
	{
		private bool m_bEnableMOTF = false;
		private int m_iMOTFWaitForCount = 0;
		private bool m_bExternalStart = false;
		private int m_iExternalPort;
		private int m_iExternalDebounce;
		private uint m_uiExternalStartTimeout;
		private int cacheSize;
		/// <summary>
		/// Only the low byte of this mode is used when ToBeginJobCommands packs it together with
		/// the port.
		/// </summary>
		private int m_iTriggerMode = 3;
		private string m_strJobName = "";
		private bool m_bOverwrite = false;
		/// <summary>
		/// Every item must be an AtObject, since Size and ToCommands cast each one; the indexer
		/// setter accepts any object.
		/// </summary>
		private System.Collections.ArrayList m_lstObjects = new System.Collections.ArrayList();
		/// <summary>
		/// First JumpAbs found by ToCommands since the last ToBeginJobCommands; ToEndJobCommands
		/// reads its parameters 0, 1, 2 and 5.
		/// </summary>
		private CalriNo.CommonLib.Protocol.AtCommand m_oFirstJumpAbs = null;
		/// <summary>
		/// Zero makes WobbleFromXML fail; FromXML sets it from the first parameter of a
		/// SetListProcPeriod command.
		/// </summary>
		private double m_dMarkSpeedStepPeriod = 0.0;

		public AtJob()
		{
		}

		public bool EnableMOTF
		{
			get { return m_bEnableMOTF; }
			set { m_bEnableMOTF = value; }
		}

		public int MOTFWaitForCount
		{
			get { return m_iMOTFWaitForCount; }
			set { m_iMOTFWaitForCount = value; }
		}

		public bool ExternalStart
		{
			get { return m_bExternalStart; }
			set { m_bExternalStart = value; }
		}

		public int ExternalPort
		{
			get { return m_iExternalPort; }
			set { m_iExternalPort = value; }
		}

		public int ExternalStartDebounce
		{
			get { return  m_iExternalDebounce;}
			set { m_iExternalDebounce = value; }
		}

		public int TriggerMode
		{
			get { return m_iTriggerMode; }
			set { m_iTriggerMode = value; }
		}

		public uint ExternalStartTimeout
		{
			get { return m_uiExternalStartTimeout; }
			set { m_uiExternalStartTimeout = value; }
		}

		public int CacheSize
		{
			get { return cacheSize; }
			set { cacheSize = value; }
		}

		public string JobName
		{
			get { return m_strJobName; }
			set { m_strJobName = value; }
		}

		public bool Overwrite
		{
			get { return m_bOverwrite; }
			set { m_bOverwrite = value; }
		}

		/// <summary>
		/// Reads only existing positions, while a write at exactly Count appends. For example, with
		/// 2 items, setting [2] adds a third item and setting [3] throws.
		/// </summary>
		public object this[int idx]
		{
			get
			{
				if (idx > -1 && idx < m_lstObjects.Count)
				{
					return m_lstObjects[idx];
				}

				throw new System.InvalidOperationException("[AtJob.get_Item] Index out of range");
			}
			set
			{
				if (idx > -1 && idx < m_lstObjects.Count)
				{
					m_lstObjects[idx] = value;
				}
				else if (idx == m_lstObjects.Count)
				{
					m_lstObjects.Add(value);
				}
				else
				{
					throw new System.InvalidOperationException("[AtJob.set_Item] Index out of range");
				}
			}
		}

		public int Add(CalriNo.CommonLib.Protocol.AtObject poObject)
		{
			return m_lstObjects.Add(poObject);
		}

		public void Clear()
		{
			m_lstObjects.Clear();
		}

		/// <summary>
		/// Sums each object's Size and adds the opcode sizes of BeginJob and EndJob. The external
		/// start, calibrate, wait and restore commands that the begin and end sequences may add are
		/// not counted.
		/// </summary>
		public int Size
		{
			get
			{
				int iJobSize = 0;

				foreach (CalriNo.CommonLib.Protocol.AtObject objX in m_lstObjects)
				{
					iJobSize += objX.Size;
				}

				iJobSize +=
					CalriNo.CommonLib.Protocol.AtCommand.OpcodeSize(
						CommonLib.Protocol.LECOpcodes.BeginJob);
				iJobSize +=
					CalriNo.CommonLib.Protocol.AtCommand.OpcodeSize(
						CommonLib.Protocol.LECOpcodes.EndJob);

				return iJobSize;
			}
		}

		public double MarkSpeedStepPeriod
		{
			get { return m_dMarkSpeedStepPeriod; }
			set { m_dMarkSpeedStepPeriod = value; }
		}

		/// <summary>
		/// Serializes only the object commands, with no begin or end sequence. Because it calls
		/// ToCommands, it also updates the remembered JumpAbs.
		/// </summary>
		public byte[] ToBytes()
		{
			return (ToBytes(ToCommands()));
		}

		/// <summary>
		/// Works in two passes: it serializes each command and totals the lengths, then copies the
		/// pieces end to end into one array of exactly that size. An empty list gives an empty
		/// array, and every item must be an AtCommand.
		/// </summary>
		public byte[] ToBytes(System.Collections.ArrayList plstCommands)
		{
			System.Collections.ArrayList lstCommandBytes = new System.Collections.ArrayList();

			int iTotalSize = 0;
			foreach (CalriNo.CommonLib.Protocol.AtCommand objX in plstCommands)
			{
				byte[] ayCommandBytes = objX.ToBytes();
				iTotalSize += ayCommandBytes.Length;
				lstCommandBytes.Add(ayCommandBytes);
			}

			byte[] ayJob = new byte[iTotalSize];
			int iPos = 0;
			foreach (byte[] ayCmd in lstCommandBytes)
			{
				System.Array.Copy(ayCmd, 0, ayJob, iPos, ayCmd.Length);
				iPos += ayCmd.Length;
			}

			return ayJob;
		}

		public System.Collections.ArrayList ToCommands()
		{
			System.Collections.ArrayList lstCmds = new System.Collections.ArrayList();

			foreach (CalriNo.CommonLib.Protocol.AtObject objX in m_lstObjects)
			{
				// Appending at Count keeps the commands object by object, in list order.
				lstCmds.InsertRange(lstCmds.Count, objX.ToCommands());
			}

			// A JumpAbs is recorded only when none is remembered, so repeated calls keep the
			// earlier one until ToBeginJobCommands resets it.
			if (m_oFirstJumpAbs == null)
			{
				foreach (CalriNo.CommonLib.Protocol.AtCommand objY in lstCmds)
				{
					if (objY.Opcode == CalriNo.CommonLib.Protocol.LECOpcodes.JumpAbs)
					{
						m_oFirstJumpAbs = objY;
						break;
					}
				}
			}

			return lstCmds;
		}

		/// <summary>
		/// Builds the opening sequence. With external start it adds enable, configure and disable;
		/// then BeginJob; a velocity-calibrate command when EnableMOTF is set; and a WaitForIO on
		/// the servo when MOTFWaitForCount is not zero.
		/// </summary>
		public System.Collections.ArrayList ToBeginJobCommands()
		{
			System.Collections.ArrayList lstCmds = new System.Collections.ArrayList();
			CalriNo.CommonLib.Protocol.AtCommand oCmd = null;
			m_oFirstJumpAbs = null;

			if (ExternalStart == true)
			{
				oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
					CommonLib.Protocol.LECOpcodes.ExternalStart, 
					(short)CalriNo.CommonLib.Protocol.LECExternalStartType.LEC_ES_MODE,
					(short)LECBroadcast.EXTERNAL_START_ENABLE.ENABLED);
				lstCmds.Add(oCmd);

				// TriggerMode 3 with port 2 gives 3*256+2 = 770. A mode of 128 or more makes the
				// product pass 32767, so the short wraps negative. The port is not masked and
				// carries into the mode byte when it is above 255.
				short sTriggerMode = (short)((byte)TriggerMode * 256);	//trigger multiplied by 256 to fit to jump table max usage 65535
				sTriggerMode += (short)ExternalPort;
				
				oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
					CommonLib.Protocol.LECOpcodes.ExternalStartConfig,
					sTriggerMode,
					ExternalStartTimeout,
					(uint)ExternalStartDebounce);
				lstCmds.Add(oCmd);

				oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
					CommonLib.Protocol.LECOpcodes.ExternalStart, 
					(short)CalriNo.CommonLib.Protocol.LECExternalStartType.LEC_ES_MODE,
					(short)LECBroadcast.EXTERNAL_START_ENABLE.DISABLED);
				lstCmds.Add(oCmd);
			}

			oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
				CalriNo.CommonLib.Protocol.LECOpcodes.BeginJob);
			lstCmds.Add(oCmd);

			if (EnableMOTF == true)
			{
				oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
					CalriNo.CommonLib.Protocol.LECOpcodes.CalibrateXPIYVelocity, 
					(short)CalriNo.CommonLib.Protocol.LECXPIMotorVelocitySet.LEC_XPI_VELOCITY_CALIBRATE);
				lstCmds.Add(oCmd);
			}

			if (MOTFWaitForCount != 0)
			{
				oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
					CalriNo.CommonLib.Protocol.LECOpcodes.WaitForIO, 
					(short)CalriNo.CommonLib.Protocol.LECHardware.LEC_XML_SERVO, 
					MOTFWaitForCount);
				lstCmds.Add(oCmd);
			}

			return lstCmds;
		}


		/// <summary>
		/// With MOTF enabled and a remembered JumpAbs, first adds a restore command built from that
		/// command's parameters 0, 1, 2 and 5 plus a trailing 0, so the JumpAbs must carry at least
		/// six parameters. EndJob is always added last.
		/// </summary>
		public System.Collections.ArrayList ToEndJobCommands()
		{
			System.Collections.ArrayList lstCmds = new System.Collections.ArrayList();
			CalriNo.CommonLib.Protocol.AtCommand oCmd = null;

			if (EnableMOTF == true && m_oFirstJumpAbs != null)
			{
				oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
					CommonLib.Protocol.LECOpcodes.RestoreXPIYVelocity, 
					(short)m_oFirstJumpAbs.Parameters[0], 
					(short)m_oFirstJumpAbs.Parameters[1], 
					(short)m_oFirstJumpAbs.Parameters[2], 
					(short)m_oFirstJumpAbs.Parameters[5],
					(short)0);

				lstCmds.Add(oCmd);
			}
			
			oCmd = new CalriNo.CommonLib.Protocol.AtCommand(
				CalriNo.CommonLib.Protocol.LECOpcodes.EndJob);
			lstCmds.Add(oCmd);

			return lstCmds;
		}


		/// <summary>
		/// Collects the text of each vertex element as a comma-separated pair and keeps only its
		/// first two values. Reading stops at the closing draw element. With no vertex, or a vertex
		/// without two values, the method returns false and adds no command.
		/// </summary>
		private bool DrawListFromXML(CalriNo.CommonLib.Protocol.LECOpcodes penumOpcode,
			ref System.Xml.XmlTextReader xmlRead, 
			ref CalriNo.CommonLib.Protocol.AtObject oObject)
		{
			System.Collections.ArrayList lstParameters = new System.Collections.ArrayList();
			string[] ayPoints = null;

			// Reading starts after the element the caller stopped on. Each text node replaces the
			// pending pair, and each vertex end consumes it, so a vertex with no text of its own
			// fails.
			while (xmlRead.Read())
			{
				if (xmlRead.NodeType == System.Xml.XmlNodeType.Text)
				{
					ayPoints = xmlRead.Value.Split(',');
				}
				else if (xmlRead.NodeType == System.Xml.XmlNodeType.EndElement)
				{
					if (xmlRead.Name.ToLower().CompareTo("vertex") == 0)
					{
						if (ayPoints == null || ayPoints.Length < 2)
						{
							return false;
						}
						lstParameters.Add(ayPoints[0]);
						lstParameters.Add(ayPoints[1]);
						ayPoints = null;
					}
					else if (xmlRead.Name.ToLower().CompareTo("draw") == 0)
					{
						break;
					}
				}
			}

			if (lstParameters.Count == 0)
			{
				return false;
			}

			// All vertices go into one command as a flat list; vertices "1,2" and "3,4" give the
			// parameters 1, 2, 3, 4, still as strings.
			CalriNo.CommonLib.Protocol.AtCommand oCommand = 
				new CalriNo.CommonLib.Protocol.AtCommand(penumOpcode, lstParameters);
			oObject.Add(oCommand);

			return true;
		}

		/// <summary>
		/// Builds a table of 257 values: element 0 is a period count and elements 1 to 256 are sine
		/// amplitudes scaled by the diameter.
		/// </summary>
		private bool WobbleFromXML(CalriNo.CommonLib.Protocol.LECOpcodes penumOpcode, 
			ref System.Xml.XmlTextReader xmlRead, 
			ref CalriNo.CommonLib.Protocol.AtObject oObject)
		{
			if (m_dMarkSpeedStepPeriod == 0.0)
			{
				return false;
			}

			// Step 255 reaches 255·2π/1024, just short of π/2, so the last amplitude stays
			// slightly below the diameter.
			double dStepSin = (2 * Math.PI) / 1024.0;  //quarter sine wave over 256 steps
			short[] ayData = new short[257];

			string[] ayParameters = null;

			while (xmlRead.Read())
			{
				if (xmlRead.NodeType == System.Xml.XmlNodeType.Text)
				{
					ayParameters = xmlRead.Value.Split(',');
				}
				else if (xmlRead.NodeType == System.Xml.XmlNodeType.EndElement)
				{
					// The first end element met must be the set element with two values before it.
					// Any other end element fails the wobble.
					if (ayParameters != null && ayParameters.Length > 1 && xmlRead.Name.ToLower().CompareTo("set") == 0)
					{
						double dFrequency = Convert.ToDouble(ayParameters[0]);
						double dDiameter = Convert.ToDouble(ayParameters[1]);

						// Reduces to 1024·period/frequency: frequency 1000 with step period 10
						// gives 10.24, which rounds to 10. A zero frequency or a result outside
						// the short range throws, and the exception leaves FromXML.
						short sPeriod = Convert.ToInt16((256.0 / 
							(((dFrequency/1000000.0)/4.0)/(m_dMarkSpeedStepPeriod/1000000.0)) ));
						ayData[0] = sPeriod;

						for(int iStep = 0; iStep < 256; iStep++)
						{
							// Diameter 100 at step 128 gives sin(π/4)·100 ≈ 70.7, which rounds to
							// 71.
							short sAmplitude = Convert.ToInt16( ( Math.Sin( dStepSin * iStep ) * dDiameter ) );
							ayData[iStep+1] = sAmplitude;
						}

						break;
					}
					else
					{
						return false;
					}
				}
			}

			// Fails when the input ended before any text node was read.
			if (ayParameters == null)
			{
				return false;
			}
			
			CalriNo.CommonLib.Protocol.AtCommand oCommand = 
				new CalriNo.CommonLib.Protocol.AtCommand(penumOpcode, ayData, 257);
			oObject.Add(oCommand);

			return true;
		}


		/// <summary>
		/// A Data element whose type is exactly JobData must come before command elements; elements
		/// before it are ignored. Every later element becomes one command in a new AtObject, which
		/// is appended only when the whole document parses. Returns false on a wrong type, an
		/// unknown name or a bad parameter count; malformed XML or a value that fails to convert
		/// throws instead.
		/// </summary>
		public bool FromXML(string pstrData)
		{
			System.IO.StringReader oFileRead = new System.IO.StringReader(pstrData);
			System.Xml.XmlTextReader xmlRead = new System.Xml.XmlTextReader(oFileRead);
			// With no resolver, external entities and DTD references are not fetched.
			xmlRead.XmlResolver = null;
			CalriNo.CommonLib.Protocol.AtObject oObject = new CalriNo.CommonLib.Protocol.AtObject();

			bool bDataValid = false;

			for (bool bMore = xmlRead.Read(); bMore; bMore = xmlRead.Read())
			{
				if (xmlRead.NodeType == System.Xml.XmlNodeType.Element)
				{
					// This name match is case-sensitive, while set, vertex and draw are compared
					// in lower case.
					if (xmlRead.Name.CompareTo("Data") == 0)
					{
						if ("JobData".CompareTo(xmlRead.GetAttribute("type")) == 0)
						{
							bDataValid = true;
						}
						else
						{
							xmlRead.Close();
							oFileRead.Close();
							return false;
						}
					}
					else if (bDataValid == true)
					{
						string name = xmlRead.Name;

						if (name.ToLower().CompareTo("set") == 0)
						{
							// A set element takes its name from its id, so id="Wobble" gives
							// SetWobble; a missing id gives just "Set".
							name = "Set" + xmlRead.GetAttribute("id");
						}

						CalriNo.CommonLib.Protocol.LECOpcodes opCode = 
							CalriNo.CommonLib.Protocol.AtCommand.ToOpcode(name);

						if (opCode == CalriNo.CommonLib.Protocol.LECOpcodes.Unknown)
						{
							xmlRead.Close();
							oFileRead.Close();
							return false;
						}
						else if (opCode == CalriNo.CommonLib.Protocol.LECOpcodes.OutputDrawList)
						{
							if (DrawListFromXML(opCode, ref xmlRead, ref oObject) == false)
							{
								xmlRead.Close();
								oFileRead.Close();
								return false;
							}
							else
							{
								// The helper has already read through the closing element, so the
								// loop resumes after it.
								continue;
							}
						}
						else if (opCode == CalriNo.CommonLib.Protocol.LECOpcodes.SetWobble)
						{
							if (WobbleFromXML(opCode, ref xmlRead, ref oObject) == false)
							{
								xmlRead.Close();
								oFileRead.Close();
								return false;
							}
							else
							{
								continue;
							}
						}
						else
						{
							uint nParamCount = CalriNo.CommonLib.Protocol.AtCommand.ParameterCount(opCode);
							uint nMinParamCount = CalriNo.CommonLib.Protocol.AtCommand.ParameterMinCount(opCode);
							string[] ayParameters = null;

							if (nParamCount == 0 && nMinParamCount == 0)
							{
								//this command has no parameters...
							}
							else
							{
								for (bool bNext = xmlRead.Read(); bNext; bNext = xmlRead.Read())
								{
									if (xmlRead.NodeType == System.Xml.XmlNodeType.Text)
									{
										// Only the first text node counts, split on commas, so
										// "10,20,30" gives three string parameters.
										ayParameters = xmlRead.Value.Split(',');

										break;
									}
									else if (xmlRead.NodeType == System.Xml.XmlNodeType.EndElement)
									{
										break;
									}
								}
							}
							
							// No text means a parameterless command; the count checks apply only
							// when text was found.
							if (ayParameters == null)
							{
								CalriNo.CommonLib.Protocol.AtCommand oCmd = 
									new CalriNo.CommonLib.Protocol.AtCommand(opCode);
								oObject.Add(oCmd);
							}
							else
							{
								// With minimum 2 and maximum 3, "1,2" and "1,2,3" pass, while "1"
								// and "1,2,3,4" fail.
								if (ayParameters.Length < nMinParamCount || ayParameters.Length > nParamCount)
								{
									xmlRead.Close();
									oFileRead.Close();
									return false;
								}
								if (opCode == CalriNo.CommonLib.Protocol.LECOpcodes.SetListProcPeriod)
								{
									// Remembered so that a later SetWobble in this document can
									// compute its period; a wobble placed earlier fails unless a
									// period was already set.
									m_dMarkSpeedStepPeriod = Convert.ToDouble(ayParameters[0]);
								}

								CalriNo.CommonLib.Protocol.AtCommand oCmd = 
									new CalriNo.CommonLib.Protocol.AtCommand(opCode, ayParameters);
								oObject.Add(oCmd);
							}
						}
					}
				}
			}

			// Reached only when nothing failed. The object is appended even when it holds no
			// commands, including when no Data element appeared.
			Add(oObject);

			xmlRead.Close();
			oFileRead.Close();

			return true;
		}
	}
	#endregion
}
