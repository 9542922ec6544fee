using System;
using System.Collections;
using System.Resources;
using System.Globalization;
using System.Reflection;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// One terminal screen: title lines, numbered body lines that can be selected, and a final
    /// cursor placement. The built display is cached until a change clears it.
    /// </summary>
    public class PendantMenu
    {
        #region Menu Custom Delegates

        private MenuCallback m_oAction = null;
        public event MenuCallback Action
        {
            add { m_oAction += value; }
            remove { m_oAction -= value; }
        }
        private BeforeDisplayCallback m_oBeforeDisplay = null;
        public event BeforeDisplayCallback BeforeDisplay
        {
            add { m_oBeforeDisplay += value; }
            remove { m_oBeforeDisplay -= value; }
        }

        #endregion

        #region Menu Construction Components

        /// <summary>
        /// Resource names are looked up with the current culture. A missing key falls back to the
        /// key itself.
        /// </summary>
        private static ResourceManager m_oRes = new System.Resources.ResourceManager("CalriNo.LocalManager.Pendants.MenuData", System.Reflection.Assembly.GetExecutingAssembly());
        private static CultureInfo m_oCulture = System.Globalization.CultureInfo.CurrentCulture;
        IPendant Pendant = null;

        private ArrayList m_lstTitle  = new ArrayList();
        public ArrayList Title { get { return m_lstTitle; } }

        private uint m_uiMenuSelection = 0;
        public uint MenuSelection
        {
            get { return m_uiMenuSelection; }
            set { m_uiMenuSelection = value; }
        }

        private uint m_uiMenuSelectionCount = 0;
        public uint MenuSelectionCount
        {
            get { return m_uiMenuSelectionCount; }
            set { m_uiMenuSelectionCount = value; }
        }

        private ArrayList m_lstBody   = new ArrayList();
        public ArrayList Body { get { return m_lstBody; } }

        private bool showCursor = false;
        public bool ShowCursor
        {
            get { return showCursor; }
            set { showCursor = value; }
        }

        object[] m_lstDisplay = null;

        private uint m_uiCursorRowPosition = 0;
        private uint m_uiCursorColumnPosition = 0;

        #endregion

        public PendantMenu(string[] pstrTitle, string[] pstrBody, IPendant pendantDevice)
        {
            Pendant = pendantDevice;

			// Title strings can be null and if so don't allocate a title,
			// but don't allow empty strings to be translated

            if (pstrTitle != null)
            {
                foreach (String strLine in pstrTitle)
                {
                    // An empty line is kept as "" and is not looked up as a resource name. A null
                    // element would throw here.
                    if (strLine.Length > 0)
                    {
                        string line = m_oRes.GetString(strLine, m_oCulture);
                        m_lstTitle.Add((line != null) ? line : strLine);
                    }
                    else
                    {
                        m_lstTitle.Add("");
                    }
                }
            }

			// Body strings can be empty strings to fill up a menu, or partially populate
			// a menu.  If so, then do not translate the empty string.

            if (pstrBody != null)
            {
                // An empty body leaves the selection count and the selection at 0, so there is
                // nothing to select.
                if (pstrBody.Length > 0)
                {
                    // the menu selection is the body array number of elements.
                    MenuSelectionCount = (uint)pstrBody.Length;
                    MenuSelection = 1;
                }
                foreach (string strLine in pstrBody)
                {
                    if (strLine.Length > 0)
                    {
                        string line = m_oRes.GetString(strLine, m_oCulture);
                        m_lstBody.Add((line != null) ? line : strLine);
                    }
                    else
                    {
                        m_lstBody.Add("");
                    }
                }
            }
        }

        /// <summary>
        /// Update an Item in the Menu Body - useful for state machine menus
        /// or environments that display constantly changing parameters.
        /// </summary>
        /// <param name="strBodyItem"></param>
        /// <param name="piIndex"></param>
        public void UpdateBody(int piIndex, string strBodyItem)
        {
            if (piIndex >= 0 && piIndex < m_lstBody.Count)
            {
                // Unlike the constructor, an empty string is looked up here. An index out of range
                // is ignored.
                string line = m_oRes.GetString(strBodyItem, m_oCulture);
                m_lstBody[piIndex] = (line != null) ? line : strBodyItem;
                // Clearing the cache forces BuildDisplay to rebuild with the new text.
                m_lstDisplay = null;
            }
        }

		/// <summary>
		/// Update a Title item - useful for state machine menus or environments
        /// that display constantly changing parameters.
		/// </summary>
		/// <param name="strTitleItem"></param>
		/// <param name="piIndex"></param>
		public void UpdateTitle(int piIndex, string strTitleItem)
		{
            if (piIndex >= 0 && piIndex < m_lstTitle.Count)
			{
				string line = m_oRes.GetString(strTitleItem, m_oCulture);
				m_lstTitle[piIndex] = (line != null) ? line : strTitleItem;
				m_lstDisplay = null;
			}
		}

        public void SetSelection(uint uiValue)
        {
            uint uiOldMenuSelection = MenuSelection;
            // Clamps the value to 1..count. If the count is 0, a nonzero value becomes 0.
            if (uiValue > MenuSelectionCount)
            {
                MenuSelection = MenuSelectionCount;
            }
            else if (uiValue == 0)
            {
                MenuSelection = 1;
            }
            else
            {
                MenuSelection = uiValue;
            }
            
            if ( MenuSelection != uiOldMenuSelection )
            {
                m_lstDisplay = null;
            }
        }

        public void NextSelection()
        {
            uint uiOldMenuSelection = MenuSelection;
            // Wraps past the last item back to 1. For example, with 4 items, 4 goes to 1.
            MenuSelection++;

            if (MenuSelection > MenuSelectionCount)
            {
                MenuSelection = 1;
            }

            if (MenuSelection != uiOldMenuSelection)
            {
                m_lstDisplay = null;
            }
        }

        public void PreviousSelection()
        {
            uint uiOldMenuSelection = MenuSelection;
            // Wraps from 1 to the last item. If the count is 0, this lands at 0 again.
            MenuSelection--;

            if (MenuSelection == 0)
            {
                MenuSelection = MenuSelectionCount;
            }

            if (MenuSelection != uiOldMenuSelection)
            {
                m_lstDisplay = null;
            }
        }

        public object[] BuildDisplay
        {
            get
            {
                // callback function to allow the display to update it's contents
                // right before it is displayed
                if (m_oBeforeDisplay != null)
                {
                    // This runs on every call, even when the cached display is reused. Changes it
                    // makes only show if it calls an Update or Selection method that clears the
                    // cache.
                    m_oBeforeDisplay();
                }

                if (m_lstDisplay == null)
                {
                    // the first line is the show or hide cursor command and for simplicity
                    // is included as a line in the array.
                    m_lstDisplay = new object[m_lstTitle.Count + m_lstBody.Count + 1 + 1];
                    int index = 0;
                    if (this.ShowCursor)
                        m_lstDisplay[index++] = Pendant.ShowEditCursorSequence;
                    else
                        m_lstDisplay[index++] = Pendant.HideCursorSequence;
                    // list the title strings next in the display array
                    foreach (string title in m_lstTitle)
                    {
                        m_lstDisplay[index++] = title;
                    }
                    int menuIndex = 1;
                    foreach (string body in m_lstBody)
                    {
                        // Body lines are numbered from 1. The selected line gets the marker only
                        // when the pendant defines one that is not zero.
                        if (menuIndex == this.MenuSelection && Pendant.SelectedLineCharacter != ((char)0x00))
                            m_lstDisplay[index++] = menuIndex.ToString() + Pendant.SelectedLineCharacter.ToString() + body;
                        else
                            m_lstDisplay[index++] = menuIndex.ToString() + " " + body;
                        menuIndex ++;
                    }

                    // This is built from the cursor position at the time of the build. Changing
                    // CursorRow or CursorColumn later does not clear the cache.
                    m_lstDisplay[index++] = Pendant.SetCursorPositionSequence(this.CursorRowPosition, this.CursorColumnPosition);
                }

                return m_lstDisplay;
            }
        }

        /// <summary>
        /// Executes the pendant menu option for a pendant key press event.
        /// </summary>
        /// <param name="pbValue"></param>
        public void Execute(byte pbValue)
        {
            if (m_oAction != null)
            {
                m_oAction(pbValue);
            }
        }

        public uint CursorRowPosition
        {
            get { return m_uiCursorRowPosition; }
            set { m_uiCursorRowPosition = value; }
        }

        public uint CursorColumnPosition
        {
            get { return m_uiCursorColumnPosition; }
            set { m_uiCursorColumnPosition = value; }
        }

        public static string GetStringFromResource(string pstrName)
        {
            // Returns null when the name has no resource; the caller must handle it.
            return m_oRes.GetString(pstrName, m_oCulture);
        }
    }
}
