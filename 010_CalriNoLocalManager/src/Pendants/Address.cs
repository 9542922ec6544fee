using System;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// Address manager of the local pendant. Allows the user to down load, modify, and upload
    /// the current IP Address of the device through a PDA or pendant.
    /// </summary>
    public class Address : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant Address object.
        /// </summary>
        public Address()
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
                string[] strResult = { "0.0.0.0" };
                if (m_oInputCommand != null)
                {
                    string[] strValueToSet = new string[1] {APICommands.GetLocalIP.ToString()};
                    string[] strValues = m_oInputCommand(HostTypes.Pendant, strValueToSet);
                    if (strValues != null)
                        strResult = strValues;
                }
                // Only the first element of the reply is used; any further elements are ignored.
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
            // With no handler subscribed the new address is silently dropped and no error is
            // raised.
            if (m_oInputCommand != null)
            {
                // The command name goes first and the value second; the handler reads them in that
                // order.
                string[] strValueToSet = new string[2]
                        {
                            APICommands.SetLocalIP.ToString(),
                            pstrValue
                        };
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
