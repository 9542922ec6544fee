using System;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// A Gateway pendant implementation class.
    /// </summary>
    public class Gateway : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant Gateway object.
        /// </summary>
        public Gateway()
        {
        }

        /// <summary>
        /// The kind of input this value expects.
        /// </summary>
        public InputType ValueType
        {
            get { return InputType.IPAddress; }
        }

        public string Value
        {
            get
            {
                // This is the fallback when no handler is attached or the handler returns null.
                string[] strResult = { "0.0.0.0" };
                if (m_oInputCommand != null)
                {
                    string[] strValueToSet = new string[1] { APICommands.GetLocalGateway.ToString() };
                    string[] strValues = m_oInputCommand(HostTypes.Pendant, strValueToSet);
                    // A non-null reply replaces the fallback completely, so an empty array makes
                    // the index below throw.
                    if (strValues != null)
                        strResult = strValues;
                }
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
                            APICommands.SetLocalGateway.ToString(),
                            pstrValue
                        };
                // The text goes through as given; any checking of the address format is left to
                // the handler.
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
