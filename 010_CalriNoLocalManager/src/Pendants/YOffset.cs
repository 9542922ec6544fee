using System;
using CalriNo.CommonLib.Pendant;
using CalriNo.LECHardwareAbstraction;

namespace CalriNo.LocalManager.Pendants
{
	/// <summary>
	/// Pendant input data for the Y offset.
	/// </summary>
	public class YOffset: IPendantInputData
	{
		private InputCommandHandler OnInputHandler;
		private string description= "";

		public YOffset()
		{
		}


		#region IPendantInputData Members

		/// <summary>
		/// Data type owned by class
		/// </summary>
		public InputType ValueType {get {return InputType.Number;}}

		/// <summary>
		/// Property applicable to all data
		/// </summary>
		public string Value
		{
			// The value is read straight from the current performance settings, not through
			// OnInputCommand.
			get {return LECHAL.Instance.CurrentPerformance.YOffset.ToString();}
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
			short i;
			try
			{
				// Text that is not numeric, or falls outside the Int16 range, throws and becomes
				// 0, which is logged as critical.
				i= Convert.ToInt16(pstrValue);
			}
			catch(Exception e)
			{
				i = 0;
				CommonLib.General.Logging.Instance.Log(CommonLib.General.Logging.LoggingLevels.Error,
					string.Format("Pendant.YOffSet.UpdateValue  - Exception error = " + e.Message));
				CommonLib.General.Logging.Instance.Log(CommonLib.General.Logging.LoggingLevels.Error,
					e.ToString());
			}
			// Clamped to ±10000, so "-15000" is stored as -10000. Input beyond the Int16 range has
			// already been turned into 0.
			if(i > 10000)
				i= 10000;
			if(i < -10000)
				i= -10000;
			
			// The offset is persisted to file first, then the performance matrix is refreshed.
			LECHAL.Instance.CurrentPerformance.YOffset = i;
			LECHAL.Instance.SavePerformanceMatrixToFile();
			LECHAL.Instance.UpdatePerformanceMatrix();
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
