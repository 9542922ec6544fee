using System;
using CalriNo.CommonLib.Pendant;

namespace CalriNo.LocalManager.Pendants
{
	/// <summary>
	/// Pendant input data for the user password.
	/// </summary>
	public class UserPasswordData: IPendantInputData
	{
		/// <summary>
		/// The backing delegate for OnInputCommand. The PIN is read and written only through the
		/// host handler.
		/// </summary>
		private InputCommandHandler OnInputHandler;
		private string description= "";

		public UserPasswordData()
		{
		}


		#region IPendantInputData Members

		/// <summary>
		/// Data type owned by class
		/// </summary>
		public InputType ValueType {get {return InputType.Password;}}

		/// <summary>
		/// Property applicable to all data
		/// </summary>
		public string Value
		{
			get
			{
				string[] strRetVal;
				string[] strCmd= {APICommands.GetUserPIN.ToString()};
				// When there is no handler, or it returns null, the PIN reads as an empty string.
				string strValue= "";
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
			// The new PIN goes to the host as the second command element, unchanged.
			string[] strCmd= {APICommands.SetUserPIN.ToString(), pstrValue};

			if(OnInputHandler != null)
			{
				// The result is discarded, so a rejected PIN gives no feedback here.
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
