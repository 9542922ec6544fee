using System;
using CalriNo.CommonLib.Pendant;

namespace CalriNo.LocalManager.Pendants
{
	/// <summary>
	/// Pendant input data for the subnet mask.
	/// </summary>
	public class SubnetMask : IPendantInputData
	{
		/// <summary>
		/// The backing delegate for OnInputCommand. Value and UpdateValue only reach the host
		/// through it.
		/// </summary>
		private InputCommandHandler OnInputHandler;
		private string description= "";

		public SubnetMask()
		{
		}


		#region IPendantInputData Members

		/// <summary>
		/// Data type owned by class
		/// </summary>
		public InputType ValueType {get {return InputType.IPAddress;}}

		/// <summary>
		/// Property applicable to all data
		/// </summary>
		public string Value
		{
			get
			{
				string[] strRetVal;
				// The command's first element is the API command name. Any arguments follow it.
				string[] strCmd= {APICommands.GetSubnetMask.ToString()};
				// Returned when no handler is attached or the handler returns null.
				string strValue= "0.0.0.0";
				if(OnInputHandler != null)
				{
					strRetVal= OnInputHandler(HostTypes.Pendant, strCmd);
					if(strRetVal != null)
						strValue= strRetVal[0];
				}
				return strValue;
			}
		}

		/// <summary>
		/// Property applicable to all data
		/// </summary>
		public string Description
		{
			get {return description;}
			set {description= value;}
		}

		/// <summary>
		/// Updates the data with the given string
		/// </summary>
		/// <param name="pstrValue">The new value that the data is to be updated with</param>
		public void UpdateValue(string pstrValue)
		{
			string[] strRetVal;
			string[] strCmd= {APICommands.SetSubnetMask.ToString(), pstrValue};

			if(OnInputHandler != null)
			{
				// The reply is ignored, and nothing checks that the value is a valid mask before
				// it is sent.
				strRetVal= OnInputHandler(HostTypes.Pendant, strCmd);
			}
		}

		/// <summary>
		/// OnInputCommand event for the IPendantInputData interface
		/// </summary>
		public event InputCommandHandler OnInputCommand
		{
			add
			{
				OnInputHandler += value;
			}

			remove
			{
				OnInputHandler -= value;
			}
		}
		#endregion
	}
}
