using System;
using CalriNo.LECHardwareAbstraction;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// A Number pendant implementation class.
    /// </summary>
    public class MarkSpeed : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant MarkSpeed object.
        /// </summary>
        public MarkSpeed()
        {
        }

        /// <summary>
        /// The kind of input this value expects.
        /// </summary>
        public InputType ValueType
        {
            get { return InputType.Number; }
        }

        public string Value
        {
            // Stored as a fraction and shown as a percent. For example, 0.9 shows as "90".
            get { return (LECHAL.Instance.CurrentPerformance.MarkSpeedPercent * 100.0).ToString(); }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Provides a string value and let the system convert and utilize according to
        /// the implementers standards.
        /// </summary>
        public void UpdateValue(string pstrValue)
        {
            Int16 iNewValue;
            try
            {
                // Text that cannot be parsed, or that overflows Int16, falls back to 100% and the
                // error is logged.
                iNewValue = Convert.ToInt16(pstrValue);
            }
            catch (Exception ex)
            {
                iNewValue = 100;
                CommonLib.General.Logging.Instance.Log(CommonLib.ErrorSeverity.Error, string.Format("Pendant.MarkSpeed.UpdateValue  - Exception error = " + ex.Message));
                CommonLib.General.Logging.Instance.Log(CommonLib.ErrorSeverity.Error, ex.ToString());
            }

            //	Per PRD limit the mark speed setting to 80% - 120%
            if (iNewValue > 120) iNewValue = 120;
            // Clamped to 80–120 before saving, so 200 becomes 120 and 0 becomes 80.
            if (iNewValue < 80) iNewValue = 80;

            // Stored as a fraction, so 110 becomes 1.1. The matrix is saved to file first and then
            // applied.
            LECHAL.Instance.CurrentPerformance.MarkSpeedPercent = iNewValue / 100.0;
            LECHAL.Instance.SavePerformanceMatrixToFile();
            LECHAL.Instance.UpdatePerformanceMatrix();
        }

        public event InputCommandHandler OnInputCommand
        {
            add { m_oInputCommand += value; }
            remove { m_oInputCommand -= value; }
        }
    }
}
