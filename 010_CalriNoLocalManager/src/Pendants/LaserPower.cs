using System;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// A Number pendant implementation class.
    /// </summary>
    public class LaserPower : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant LaserPower object.
        /// </summary>
        public LaserPower()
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
            // Stored as a fraction and shown as a percent. For example, 1.05 shows as "105".
            get { return (LECHardwareAbstraction.LECHAL.Instance.CurrentPerformance.LaserPowerPercent * 100.0).ToString(); }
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
            // Bypasses the command handler and writes straight to the hardware layer.
            Int16 iNewValue;
            try
            {
                iNewValue = Convert.ToInt16(pstrValue);
            }
            catch (Exception ex)
            {
                // Text that cannot be parsed, including overflow past Int16, falls back to 100%
                // and is logged, not rethrown.
                iNewValue = 100;
                CommonLib.General.Logging.Instance.Log(CommonLib.ErrorSeverity.Error, string.Format("Pendant.LaserPower.UpdateValue  - Exception error = " + ex.Message));
                CommonLib.General.Logging.Instance.Log(CommonLib.ErrorSeverity.Error, ex.ToString());
            }

            //	Per PRD limit the laser setting to 80% - 120%
            if (iNewValue > 120) iNewValue = 120;
            // Clamped to 80–120. For example, 150 becomes 120 and 5 becomes 80.
            if (iNewValue < 80) iNewValue = 80;

            // Stores the setting as a fraction, so 95 becomes 0.95. The matrix is saved to file
            // before it is applied.
            LECHardwareAbstraction.LECHAL.Instance.CurrentPerformance.LaserPowerPercent = iNewValue / 100.0;
            LECHardwareAbstraction.LECHAL.Instance.SavePerformanceMatrixToFile();
            LECHardwareAbstraction.LECHAL.Instance.UpdatePerformanceMatrix();
        }

        public event InputCommandHandler OnInputCommand
        {
            add { m_oInputCommand += value; }
            remove { m_oInputCommand -= value; }
        }
    }
}
