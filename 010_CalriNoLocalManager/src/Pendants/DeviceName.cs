/*
 * Reads and writes the node's friendly name as a plain string pendant input. It does so by sending
 * command arrays through the OnInputCommand delegate. A read sends only the get command and takes
 * element zero of the reply. A write sends the set command followed by the user's text. Without a
 * subscriber, reads return an empty string and writes do nothing.
 */
using System;

namespace CalriNo.LocalManager.Pendants
{
    public class DeviceName : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant DeviceName object.
        /// </summary>
        public DeviceName()
        {
        }

        public InputType ValueType
        {
            get { return InputType.String; }
        }

        public string Value
        {
            get
            {
                // This is returned when no handler is attached or the handler replies with null.
                string[] strResult = { "" };
                if (m_oInputCommand != null)
                {
                    string[] strValueToSet = new string[1]
                    {
                        APICommands.GetNodeFriendlyName.ToString()
                    };
                    // Multiple subscribers form a multicast delegate, and the value comes from the
                    // last one invoked.
                    string[] strValues = m_oInputCommand(HostTypes.Pendant, strValueToSet);
                    if (strValues != null)
                        strResult = strValues;
                }
                // An empty reply array makes this throw IndexOutOfRangeException.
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
                            APICommands.SetNodeFriendlyName.ToString(),
                            pstrValue
                        };
                // The set command comes first and the new name second, so the handler reads the
                // command from element zero.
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
