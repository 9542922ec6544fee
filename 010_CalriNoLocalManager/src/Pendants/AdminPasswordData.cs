/*
 * Exposes the administrator PIN as a password-type pendant input. All access goes through the
 * OnInputCommand delegate, tagged as coming from the pendant. Reading Value sends a one-element
 * array with the get-PIN command text, and UpdateValue sends the set-PIN command text plus the new
 * value. With no subscriber, reads return an empty string and updates are dropped.
 */
using System;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// A Password pendant implementation class.
    /// </summary>
    public class AdminPasswordData : IPendantInputData
    {
        private string description = "";
        private InputCommandHandler m_oInputCommand = null;

        /// <summary>
        /// Constructor and intializer for the Pendant AdminPasswordData object.
        /// </summary>
        public AdminPasswordData()
        {
        }

        /// <summary>
        /// The kind of input this value expects.
        /// </summary>
        public InputType ValueType
        {
            get { return InputType.Password; }
        }

        public string Value
        {
            get
            {
                // This is the result when no handler is attached or the handler returns null. Only
                // the first element of any returned array is used.
                string[] strResult = { "" };
                if (m_oInputCommand != null)
                {
                    // The command is passed as its ToString text, so the handler has to match on
                    // that string.
                    string[] strValueToSet = new string[1] { APICommands.GetAdminPIN.ToString() };
                    string[] strValues = m_oInputCommand(HostTypes.Pendant, strValueToSet);
                    if (strValues != null)
                        strResult = strValues;
                }
                // If the handler returns an empty array, this index throws
                // IndexOutOfRangeException.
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
                            APICommands.SetAdminPIN.ToString(),
                            pstrValue
                        };
                // The handler's reply is ignored, so a rejected PIN does not show up here.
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
