/*
 * Finds the priority of a service message by scanning XML elements in document order with a
 * forward-only reader. Data elements are skipped while their type attribute is ServiceData, and a
 * Data element of any other type ends the scan with Unknown. The first element that is not such a
 * Data element decides the result. A Msg whose id is one of six known names gives the matching
 * PriorityIDs value, and anything else gives Unknown.
 */
using System;
using System.Xml;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// Determines the priority of a service message from its XML form.
	/// </summary>
	public class AtPriority
	{
		#region Constructors
		#region Default Constructors/Destructors
		/// <summary>
		/// AtPriority default constructor.
		/// </summary>
		public AtPriority()
		{
		}
		#endregion
		#endregion

		#region Public Methods
		#region XML Management
		/// <summary>
		/// Decode a XML string into a service message priority.
		/// </summary>
		/// <param name="pstrData">String to parse</param>
		/// <returns></returns>
		public PriorityIDs FromXML(string pstrData)
		{
			System.IO.StringReader loRead = new System.IO.StringReader(pstrData);
			XmlTextReader loXmlRead = new XmlTextReader(loRead);
			// Unknown is what comes back when no deciding element is reached, for example for
			// input holding only a ServiceData Data element or no elements at all.
			PriorityIDs leResult = PriorityIDs.Unknown;
			bool lbFoundAbort = false;
			bool lbFoundSuspend = false;
			bool lbFoundResume = false;
			bool lbFoundRegisters = false;
			bool lbFoundInterlocks = false;
			bool lbFoundRestart = false;

			//parse reply string
			bool lbRead = loXmlRead.Read();
			while (lbRead)
			{
				if ( (loXmlRead.NodeType == XmlNodeType.Element) )
				{
					//find the string parameter
					if (String.Compare(loXmlRead.Name,"Data") == 0)
					{
						string lstrTemp = loXmlRead.GetAttribute("type");
						// A missing type attribute gives null, which String.Compare orders before
						// any string, so it also ends the scan with Unknown.
						if (String.Compare(lstrTemp,"ServiceData") != 0)
							break;
						else
						{
							// Without this continue, control would fall into the priority chain
							// below and end the scan with Unknown. The Read here takes the place
							// of the one at the loop end, which continue skips.
							lbRead = loXmlRead.Read();
							continue;
						}
					}
					else if (String.Compare(loXmlRead.Name,"Msg") == 0)
					{
						// An unknown or missing id breaks out at once, leaving the result Unknown.
						string lstrTemp = loXmlRead.GetAttribute("id");
						if (String.Compare(lstrTemp,"Abort") == 0)
							lbFoundAbort = true;
						else if (String.Compare(lstrTemp,"Suspend") == 0)
							lbFoundSuspend = true;
						else if (String.Compare(lstrTemp,"Resume") == 0)
							lbFoundResume = true;
						else if (String.Compare(lstrTemp,"GetRegisters") == 0)
							lbFoundRegisters = true;
						else if (String.Compare(lstrTemp,"SetInterlockEnable") == 0)
							lbFoundInterlocks = true;
						else if (String.Compare(lstrTemp,"Restart") == 0)
							lbFoundRestart = true;
						else
							break;
					}
					//At which priority is the command being sent
					if (lbFoundAbort)
					{
						leResult = PriorityIDs.Abort;
						break;
					}
					else if (lbFoundSuspend)
					{
						leResult = PriorityIDs.Suspend;
						break;
					}
					else if (lbFoundResume)
					{
						leResult = PriorityIDs.Resume;
						break;
					}
					else if (lbFoundRegisters)
					{
						leResult = PriorityIDs.Registers;
						break;
					}
					else if (lbFoundInterlocks)
					{
						leResult = PriorityIDs.Interlocks;
						break;
					}
					else if (lbFoundRestart)
					{
						leResult = PriorityIDs.Restart;
						break;
					}
					else
					{
						leResult = PriorityIDs.Unknown;
						break;
					}
				}
				lbRead = loXmlRead.Read();
			}
			loXmlRead.Close();
			loRead.Close();
			return (leResult);
		}
		#endregion
		#endregion
	}
}
