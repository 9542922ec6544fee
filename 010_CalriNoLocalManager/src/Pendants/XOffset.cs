using System;
using CalriNo.CommonLib.Pendant;
using CalriNo.LECHardwareAbstraction;

namespace CalriNo.LocalManager.Pendants
{
	/// <summary>
	/// Pendant input data for the X offset.
	/// </summary>
	public class XOffset: IPendantInputData
	{
		private InputCommandHandler OnInputHandler;
		private string description= "";

		public XOffset()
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
			get {return LECHAL.Instance.CurrentPerformance.XOffset.ToString();}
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
				// Text that is not numeric, or falls outside the Int16 range, throws and falls
				// back to 0, which is logged as critical.
				i= Convert.ToInt16(pstrValue);
			}
			catch(Exception e)
			{
				i = 0;
				CommonLib.General.Logging.Instance.Log(CommonLib.General.Logging.LoggingLevels.Error,
					string.Format("Pendant.XOffSet.UpdateValue  - Exception error = " + e.Message));
				CommonLib.General.Logging.Instance.Log(CommonLib.General.Logging.LoggingLevels.Error,
					e.ToString());
			}

			// Clamped to ±10000, so "12000" is stored as 10000. Because an out-of-range input
			// already becomes 0, "40000" is stored as 0.
			if(i > 10000)
				i= 10000;
			if(i < -10000)
				i= -10000;
			
			// Save to file comes before UpdatePerformanceMatrix, so the new offset is persisted
			// before it is applied.
			LECHAL.Instance.CurrentPerformance.XOffset = i;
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
