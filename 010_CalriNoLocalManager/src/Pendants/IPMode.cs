/*
 * Exposes the DHCP mode as a pendant input, routing reads and writes through the OnInputCommand
 * delegate with the pendant as the source. Value sends the get-mode command text and returns the
 * first element of the reply. UpdateValue sends the set-mode command text plus the new value. With
 * no subscriber, reads return "Autodetect" and writes are dropped.
 */
using System;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// A Number pendant implementation class.
    /// </summary>
    public class IPMode : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant IPMode object.
        /// </summary>
        public IPMode()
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
            get
            {
                // This text is returned when no handler is attached or the handler returns null.
                string[] strResult = { "Autodetect" };
                if (m_oInputCommand != null)
                {
                    string[] strValueToSet = new string[1] { APICommands.GetDHCPMode.ToString() };
                    string[] strValues = m_oInputCommand(HostTypes.Pendant, strValueToSet);
                    if (strValues != null)
                        strResult = strValues;
                }
                // Only element zero is returned, and an empty reply array throws
                // IndexOutOfRangeException here.
                return strResult[0];
            }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Provides a string value.
        /// </summary>
        public void UpdateValue(string pstrValue)
        {
            if (m_oInputCommand != null)
            {
                string[] strValueToSet = new string[2]
                        {
                            APICommands.SetDHCPMode.ToString(),
                            pstrValue
                        };
                // The handler's return value is discarded, so a failed change produces no signal
                // to the caller.
                m_oInputCommand(HostTypes.Pendant, strValueToSet);
            }
        }

        public event InputCommandHandler OnInputCommand
        {
            add { m_oInputCommand += value; }
            remove { m_oInputCommand -= value; }
        }
    }
}
