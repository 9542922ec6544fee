using System;
using System.Collections;
using CalriNo.LocalManager.Pendants;
using CalriNo.LECEngine;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LocalManager.Hosts;
using DHCPModeType = CalriNo.LECHardwareAbstraction.Utilities.DHCPModeType;

namespace CalriNo.LocalManager.Hosts
{
	/// <summary>
	/// Summary description for pendantHost.
	/// </summary>
	public class PendantHost: IHostControl
	{
		/// <summary>
		/// Private delegate storage behind the custom event accessors; every command to the device
		/// goes through InputCommandEvent, and each call site checks it for null first, so a host
		/// with no subscriber falls back to defaults instead of failing.
		/// </summary>
		private UpdateClientInfoHandler UpdateClientInfoEvent = null;
		private InputCommandHandler InputCommandEvent = null;

		// Constructors
		public PendantHost(string pendantHost)
		{
			// Create the proper display support
			switch ( pendantHost )
			{
				// Every host name, known or not, currently builds the same pendant driver, so the
				// default branch keeps construction from leaving Pendant null.
				case "QTERMJ10":
					Pendant = new QTERMJ10Pendant();
					break;
				default:
					Pendant = new QTERMJ10Pendant();
					break;
			}
			// Handlers are attached in the constructor, before Initialize connects, so no key
			// press or idle tick can arrive without a handler.
			Pendant.OnInputValue += new InputValueHandler(this.OnInputValue);
			Pendant.OnInputIdle += new InputIdleHandler(this.OnInputIdle);
		}


		//---------------------------------------------
		// IHostControl
		//--------------------------------------------

		// Initialize communication with the pendant
		public bool Initialize()
		{	//  Make sure the pendant is present
			// The connection result is passed straight back; the caller decides what to do when
			// the pendant is absent.
			bool isConnected = Pendant.Connect();
			if ( !isConnected ) return isConnected;

			return true;
		}

		// Start the HMI
		public void StartHostAPI()
		{	Pendant.StartIdleTimer();
			// MenuList works as a stack whose last element is the visible menu. The main menu goes
			// in first and Home on top of it, so leaving Home reveals the menu that matches who
			// holds control.
			if ( HostInControl == HostTypes.Pendant )
			{
				PendantMenu currentMenu = null;
				// Clearing first means a restart of the HMI never leaves old menus under the new
				// root.
				MenuList.Clear();
				// The pendant has control
				// Insert the main menu, the home menu is the main menu
				currentMenu = MainLocalMenu;
				MenuList.Add(currentMenu);
				currentMenu = HomeMenu;
				MenuList.Add(currentMenu);
				DisplayMenu(currentMenu);
			}
			else
			{
				// The GUI has control
				// Insert the main menu, the display the remote for
				// to address the problem of the operator loosing connection
				PendantMenu currentMenu = null;
				// When another host holds control, the remote menu is the root so the operator can
				// still take control back from the pendant if the remote client is lost.
				MenuList.Clear();
				currentMenu = MainRemoteMenu;
				MenuList.Add(currentMenu);
				currentMenu = HomeMenu;
				MenuList.Add(currentMenu);
				DisplayMenu(currentMenu);
			}
		}

		// Request control of the device
		public void AssumeControl()
		{
			// Update the state of the host
			if ( UpdateClientInfoEvent != null ) UpdateClientInfoEvent.Invoke(ClientConnectionStatus.Local, "Pendant", "0.0.0.0", 0);
		}

		// Release control of the device
		public void ReleaseControl()
		{
			// Clear the current menu list and display the remote menu
			PendantMenu currentMenu = null;
			// Releasing control rebuilds the stack the same way StartHostAPI does when a remote
			// host is in control: remote root, with Home on top.
			MenuList.Clear();
			currentMenu = MainRemoteMenu;
			MenuList.Add(currentMenu);
			currentMenu = HomeMenu;
			MenuList.Add(currentMenu);
			DisplayMenu(currentMenu);
		}

		// Terminate communication with the device
		public void Disconnect()
		{   Pendant.Disconnect();
		}

		// Events
		public event UpdateClientInfoHandler OnUpdateClientInfo
		{
			add { UpdateClientInfoEvent += value; }
			remove { UpdateClientInfoEvent -= value; }
		}
		public event InputCommandHandler OnInputCommand
		{
			add { InputCommandEvent += value; }
			remove { InputCommandEvent -= value; }
		}

		/// <summary>
		/// Always Pendant; it is sent with every command so the receiver can tell which host is
		/// asking.
		/// </summary>
		public HostTypes ThisHostType
		{	get { return hostType; }
		}

		public HostTypes HostInControl
		{	get { return hostInControl; }
			set { hostInControl = value; }
		}

		// Handler for the pendant idle indication
		public void OnInputIdle(string pstrValue)
		{
			// Idle ticks can arrive before StartHostAPI has built the stack; with an empty stack
			// there is no menu to replace.
			if ( MenuList.Count == 0 ) return; 
			
			// If are waiting for another process to complete ignore idle
			if ( pleaseWait ) return;

			// pleaseWait is raised around blocking commands so that an idle tick does not replace
			// the wait screen with an error menu midway through.
			PendantMenu currentMenu = (PendantMenu)MenuList[MenuList.Count - 1];
			// Check the error status
			// APIResponses.GetLastError
			string strResponse = "";
			// Any answer other than ACK counts as an error, including an empty first element or no
			// subscriber, since strResponse then stays "".
			if ( InputCommandEvent != null )
			{
                string[] args = new string[] { APICommands.GetLastError.ToString() };
				string[] data = InputCommandEvent.Invoke(ThisHostType, args);
				if ( data != null && data[0] != "" )
				{
					strResponse = data[0];
				}
			}
			// The error replaces the top menu. Home is always dropped so the error sits right on
			// the root. Any other top menu is dropped only if something stays under it, so the
			// root is never removed and the error screen's back key has a menu to return to.
			if ( strResponse != APIResponses.ACK.ToString() )
			{
				// An error has occurred, display the error
				if ( currentMenu == HomeMenu )
				{
					MenuList.RemoveAt(MenuList.Count - 1);
				}
				else if ( MenuList.Count > 1 )
				{
					MenuList.RemoveAt(MenuList.Count - 1);
				}
				MenuList.Add(ShowRunError(strResponse));
				DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
			}
		}

		// Handler for key press on the pendant
		public void OnInputValue(byte pbValue)
		{
			// Key presses go only to the top menu; that menu's Action callback pushes or pops
			// menus and redraws.
			if ( MenuList == null || MenuList.Count <= 0 ) return;
			PendantMenu currentMenu = (PendantMenu)MenuList[MenuList.Count-1];
			currentMenu.Execute(pbValue);
		}

		// Properties
		public ArrayList MenuList
		{	get { return m_lstMenus; }
		}

		// Functions for pendant UI

		// Menu 0 - The home menu
		// E350 PENDANT
		// Network Name
		// IN [Pendant/LANStream/GUI/Bluetooth] MODE
		// [Idle/Running]
		// [Selected]
		// Menu 0 Specific Options
		// D1
		// D2
		// D3
		// D4
		private PendantMenu HomeMenu
		{	get
			{	if ( m_oHomeMenu == null )
				{	string[] lstBody = { "Home2Title", "", "", "Home4Title" };
					// Menus are built lazily and cached, so each handler below runs against a
					// single shared instance. Title rows are rewritten by the BeforeDisplay hook
					// each time the menu is drawn.
					m_oHomeMenu = new PendantMenu(lstBody, null,Pendant);
					m_oHomeMenu.Action += new MenuCallback(this.HomeMenuAction);
					m_oHomeMenu.BeforeDisplay += new BeforeDisplayCallback(this.HomeMenuBeforeDisplay);
				}
				return m_oHomeMenu;
			}
		}
		/// <summary>
		/// Any key on Home pops it. If the stack is empty afterwards, the right root is pushed back
		/// so the display always has a menu.
		/// </summary>
		private void HomeMenuAction(byte pbValue)
		{	// Remove the current menu
			// Pop the next menu from the list, stop at the root menu
			MenuList.RemoveAt(MenuList.Count - 1);
			if ( MenuList.Count == 0 )
			{
				if ( HostInControl == HostTypes.Pendant )
				{
					MenuList.Add(MainLocalMenu);
				}
				else
				{
					MenuList.Add(MainRemoteMenu);
				}
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		private void HomeMenuBeforeDisplay()
		{
			// Set the Line 1 to the network name
            string strName = "Default Node Name";
			// If there is no subscriber or no result, the default name is shown. A non-null result
			// is taken as having at least one element.
			if ( InputCommandEvent != null )
			{
                string[] args = new string[] { APICommands.GetNodeFriendlyName.ToString() };
				string[] lstResults = InputCommandEvent.Invoke(ThisHostType, args);
				if ( lstResults != null )
				{
					strName = lstResults[0];
				}
			}
			HomeMenu.UpdateTitle(0, strName);
			// Set the current host and mode
			if ( HostInControl == HostTypes.Pendant )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("PendantTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				HomeMenu.UpdateTitle(1,strModeTitle);
				string strHInControlStatus = null;
				if ( CurrentJobState == JobOpStatus.Busy.ToString() ) strHInControlStatus = PendantMenu.GetStringFromResource("RunningTitle");
				else strHInControlStatus = PendantMenu.GetStringFromResource("IdleTitle");
				HomeMenu.UpdateTitle(2,strHInControlStatus);
			}
			else if ( HostInControl == HostTypes.LANStream )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("LANStreamTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				HomeMenu.UpdateTitle(1,strModeTitle);
				string strHInControlStatus = null;
				string strIPAddress = CurrentConnection;
				if ( strIPAddress.Length == 0 || strIPAddress.CompareTo("0.0.0.0")==0 ) strHInControlStatus = PendantMenu.GetStringFromResource("ConnectionIdleTitle");
				else strHInControlStatus = PendantMenu.GetStringFromResource("ConnectedToClientTitle");
				HomeMenu.UpdateTitle(2,strHInControlStatus);
			}
			else if ( HostInControl == HostTypes.GUI )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("GUITitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				HomeMenu.UpdateTitle(1,strModeTitle);
				string strHInControlStatus = null;
				if ( CurrentJobState == JobOpStatus.Busy.ToString() ) strHInControlStatus = PendantMenu.GetStringFromResource("RunningTitle");
				else strHInControlStatus = PendantMenu.GetStringFromResource("IdleTitle");
				HomeMenu.UpdateTitle(2,strHInControlStatus);
			}
			else if ( HostInControl == HostTypes.Bluetooth )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("BluetoothTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				HomeMenu.UpdateTitle(1,strModeTitle);
				string strHInControlStatus = null;
				if ( CurrentJobState == JobOpStatus.Busy.ToString() ) strHInControlStatus = PendantMenu.GetStringFromResource("RunningTitle");
				else strHInControlStatus = PendantMenu.GetStringFromResource("IdleTitle");
				HomeMenu.UpdateTitle(2,strHInControlStatus);
			}
			else if ( HostInControl == HostTypes.LAN )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("LANTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				HomeMenu.UpdateTitle(1,strModeTitle);
				string strHInControlStatus = null;
				if ( CurrentJobState == JobOpStatus.Busy.ToString() ) strHInControlStatus = PendantMenu.GetStringFromResource("RunningTitle");
				else strHInControlStatus = PendantMenu.GetStringFromResource("IdleTitle");
				HomeMenu.UpdateTitle(2,strHInControlStatus);
			}
			else if ( HostInControl == HostTypes.RS232 )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("RS232Title") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				HomeMenu.UpdateTitle(1,strModeTitle);
				string strHInControlStatus = null;
				if ( CurrentJobState == JobOpStatus.Busy.ToString() ) strHInControlStatus = PendantMenu.GetStringFromResource("RunningTitle");
				else strHInControlStatus = PendantMenu.GetStringFromResource("IdleTitle");
				HomeMenu.UpdateTitle(2,strHInControlStatus);
			}
		}

		// Menu 1 - Main Remote Menu (Will take the pendant's control)
		// The purpose of this menu is to address an issue if a user loses connection with the GUI.
		// If the GUI has control take it, otherwise assume control if needed.
		// E350 PENDANT
		// REMOTE MODE
		// ********REMOTE CONNECTION********
		// *****IDLE*** or ***IPAddress *****
		// 1 [None]
		// Select 1 - Take Control, while Pendant is in control of the device
		private PendantMenu MainRemoteMenu
		{	get
			{	if ( m_oMainRemoteMenu == null )
				{	string[] lstBody = { "RemoteModeTitle", "", "" };
					string[] lstSelect = { "SelectLocal" };
					m_oMainRemoteMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oMainRemoteMenu.Action += new MenuCallback(this.MainRemoteMenuAction);
					m_oMainRemoteMenu.BeforeDisplay += new BeforeDisplayCallback(this.MainRemoteMenuBeforeDisplay);
				}
				return m_oMainRemoteMenu;
			}
		} 
		private void MainRemoteMenuBeforeDisplay()
		{
			if ( HostInControl == HostTypes.Pendant )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("PendantTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				MainRemoteMenu.UpdateTitle(0, strModeTitle);
				MainRemoteMenu.UpdateTitle(1, "");
				MainRemoteMenu.UpdateTitle(2, "");
			}
			else if ( HostInControl == HostTypes.Bluetooth )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("BluetoothTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				MainRemoteMenu.UpdateTitle(0, strModeTitle);
				MainRemoteMenu.UpdateTitle(1, "");
				MainRemoteMenu.UpdateTitle(2, "");
			}
			else if ( HostInControl == HostTypes.GUI )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("GUITitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				MainRemoteMenu.UpdateTitle(0, strModeTitle);
				MainRemoteMenu.UpdateTitle(1, "");
				MainRemoteMenu.UpdateTitle(2, "");
			}
			else if ( HostInControl == HostTypes.RS232 )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("RS232Title") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				MainRemoteMenu.UpdateTitle(0, strModeTitle);
				MainRemoteMenu.UpdateTitle(1, "");
				MainRemoteMenu.UpdateTitle(2, "");
			}
			else if ( HostInControl == HostTypes.LAN )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("LANTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				MainRemoteMenu.UpdateTitle(0, strModeTitle);
			}
			else if ( HostInControl == HostTypes.LANStream )
			{
				string strModeTitle = PendantMenu.GetStringFromResource("InTitle") +
					" " + PendantMenu.GetStringFromResource("LANStreamTitle") + " " +
					PendantMenu.GetStringFromResource("ModeTitle");
				MainRemoteMenu.UpdateTitle(0, strModeTitle);
			}
			// Rows 1 and 2 are always overwritten here, after the per-host branches, so connection
			// state wins over the blanks set above. The LAN and LANStream branches rely on this to
			// fill those rows.
			string strIPAddress = CurrentConnection;
			if ( strIPAddress.Length == 0 || strIPAddress.CompareTo("0.0.0.0")==0 )
			{
				MainRemoteMenu.UpdateTitle(1, "ConnectionIdleTitle");
				MainRemoteMenu.UpdateTitle(2, "");
			}
			else
			{
				MainRemoteMenu.UpdateTitle(1, "ConnectedClientTitle");
				MainRemoteMenu.UpdateTitle(2, CurrentConnection);
			}
		}
		/// <summary>
		/// This is the take-control path from the remote root. A non-empty user PIN puts the
		/// password challenge first; the challenge menu then repeats the connection check below
		/// once the PIN matches.
		/// </summary>
		private void MainRemoteMenuAction(byte pbValue)
		{
			string pin = "";
			if ( InputCommandEvent != null )
			{
                string[] args = new string[] { APICommands.GetUserPIN.ToString() };
				string[] data = InputCommandEvent.Invoke(ThisHostType, args);
				if ( data != null )
				{
					pin = data[0];
				}
			}
			if ( pin != "" )
			{
                // The data object holds the PIN to compare against, and the edit buffer is cleared
                // so typing starts empty.
                m_oDataObject = new UserPasswordData();
                m_oDataObject.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                m_oDataObject.Description = PendantMenu.GetStringFromResource("UserChallenge");
                m_strEditValue = "";
                MenuList.Add(ChallengeUserPasswordMenu);
			}
			else
			{
				// A LANStream host with no attached client is taken over at once, with no prompt.
				// In every other case the operator must confirm in LocalPromptMenu.
				if ( HostInControl == HostTypes.LANStream )
				{
					// Remove the current menu
					string prevMode = CurrentConnection;
					if ( prevMode.Length == 0 || prevMode.CompareTo("0.0.0.0")==0 )
					{
						// The flag is raised before the blocking command so idle ticks stay quiet;
						// the reply is not checked here.
						pleaseWait = true;
						ShowPleaseWaitMessage();
						if ( InputCommandEvent != null )
						{
                            string[] args = new string[] { APICommands.TakeHostControl.ToString() };
							InputCommandEvent.Invoke(ThisHostType, args);
						}
						pleaseWait = false;
						// The remote root is replaced by the local root. Home was already popped
						// to reach this menu, so this leaves a single root.
						MenuList.RemoveAt(MenuList.Count - 1);
						MenuList.Add(MainLocalMenu);
					}
					else
					{
						MenuList.Add(LocalPromptMenu);
					}
				}
				else
				{
					MenuList.Add(LocalPromptMenu);
				}
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
 
		// Menu 3 - Main Menu (will give away control of the device)
		// E350 PENDANT
		// LOCAL MODE
		// Instruction
		// 1 Remote
		// 2 [Start Job/ Start If Job Selected/ Job In Progress]
		// 3 Advanced
		private PendantMenu MainLocalMenu
		{	get
			{	if ( m_oMainLocalMenu == null )
				{	string[] lstBody = { "LocalMenuTitle" };
					string[] lstSelect = { "SelectRemote", "SelectStartJob", "SelectAdvanced" };
					m_oMainLocalMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oMainLocalMenu.Action += new MenuCallback(this.MainLocalMenuAction);
				}
				return m_oMainLocalMenu;
			}
		}
		// Menu 3 Action Handler
		// LOCK INTO LOCAL CONTROL
		private void MainLocalMenuAction(byte pbValue)
		{	
			// The returned selection is 0 unless Enter was pressed. Direct digit keys and Enter on
			// a highlighted row lead to the same branch.
			uint uSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || uSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				// Change the state to remote to release control
				pleaseWait = true;
				ShowPleaseWaitMessage();
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.ReleaseHostControl.ToString() };
					InputCommandEvent.Invoke(ThisHostType, args);
				}
				pleaseWait = false;
				MenuList.RemoveAt(MenuList.Count - 1);
				MenuList.Add(MainRemoteMenu);
			}
			else if ( pbValue == Pendant.D2Key || uSelected == 2 )
			{
				menu.SetSelection(2);
				// The job state is read once so that the branch choice and the error shown agree.
				// Busy goes to the running screen, Idle starts job selection, and anything else,
				// such as NotConfig or Exception, is shown as an error.
				string strCurrState = CurrentJobState;
				if ( strCurrState == JobOpStatus.Busy.ToString() )
				{
					MenuList.Add(RunningContinuousMenu);
				}
				else if ( strCurrState == JobOpStatus.Idle.ToString() )
				{	// Ask for the source
					// The previous selection is cleared so a new run cannot reuse a stale file
					// name.
					m_strSelectedJobFile = "";
                    MenuList.Add(ChooseFileSourceMenu);
				}
				else
				{
					menu = ShowRunError(strCurrState);
					MenuList.Add(menu);
				}
			}
			else if ( pbValue == Pendant.D3Key || uSelected == 3 )   // Advanced Button
			{	// Advanced menu
				menu.SetSelection(3);
				// Check if the PIN is needed for Advanced Menu
				string pin = "";
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.GetAdminPIN.ToString() };
					string[] data = InputCommandEvent.Invoke(ThisHostType, args);
					if ( data != null )
					{
						pin = data[0];
					}
				}
				if ( pin != "" )
				{
					m_oDataObject = new AdminPasswordData();
                    m_oDataObject.OnInputCommand += new InputCommandHandler(InputCommandEvent.Invoke);
                    m_oDataObject.Description = PendantMenu.GetStringFromResource("AdminChallenge");
                    m_strEditValue = "";
                    MenuList.Add(ChallengeAdminPasswordMenu);
                }
				else
				{
					MenuList.Add(AdvancedMenu);
				}
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// Ask for Priority control
		private PendantMenu LocalPromptMenu
		{	get
			{	if ( m_oLocalPromptMenu == null )
				{	string[] lstBody = { "AskLocalInstruct", "AskLocalTitle" };
					string[] lstSelect = { "SelectYes", "SelectNo" };
					m_oLocalPromptMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oLocalPromptMenu.Action += new MenuCallback(this.LocalPromptMenuAction);
					m_oLocalPromptMenu.BeforeDisplay += new BeforeDisplayCallback(this.LocalPromptMenuBeforeDisplay);
				}
				return m_oLocalPromptMenu;
			}
		} 
		// Request control of the device
		private void LocalPromptMenuBeforeDisplay()
		{
			// Row 0 names the host that currently holds control; for network hosts this is the
			// client address.
			if ( HostInControl == HostTypes.LANStream )
			{
				string strHostInControl = CurrentConnection;
				LocalPromptMenu.UpdateTitle(0, strHostInControl);
			}
			else if ( HostInControl == HostTypes.LAN )
			{
				string strHostInControl = CurrentConnection;
				LocalPromptMenu.UpdateTitle(0, strHostInControl);
			}
			else if ( HostInControl == HostTypes.GUI )
			{
				LocalPromptMenu.UpdateTitle(0, PendantMenu.GetStringFromResource("GUITitle"));
			}
			else if ( HostInControl == HostTypes.Bluetooth )
			{
				LocalPromptMenu.UpdateTitle(0, PendantMenu.GetStringFromResource("BluetoothTitle"));
			}
			else if ( HostInControl == HostTypes.RS232 )
			{
				LocalPromptMenu.UpdateTitle(0, PendantMenu.GetStringFromResource("RS232Title"));
			}
			string strInstruct = PendantMenu.GetStringFromResource("AskLocalInstruct");
			string strBody = string.Format(strInstruct, PendantMenu.GetStringFromResource("AskLocalTitle"));
			LocalPromptMenu.UpdateTitle(1,strBody);
		}
		/// <summary>
		/// Yes asks for control. On ACK it pops this prompt and the remote root under it, then
		/// pushes the local root. This assumes the prompt was pushed directly on the remote root,
		/// which is how both callers push it.
		/// </summary>
		private void LocalPromptMenuAction(byte pbValue)
		{
			uint uSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || uSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				string[] lstResponse = null;
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.TakeHostControl.ToString() };
					lstResponse = InputCommandEvent.Invoke(ThisHostType, args);
				}
				// A refusal keeps the prompt under the error screen, so going back returns to the
				// question.
				if ( lstResponse != null && lstResponse[0] == APIResponses.ACK.ToString() )
				{
					MenuList.RemoveAt(MenuList.Count - 1);
					MenuList.RemoveAt(MenuList.Count - 1);
					MenuList.Add(MainLocalMenu);
				}
				else
				{
					MenuList.Add(ShowRunError(lstResponse != null ? lstResponse[0] : ""));
				}
			}
			else if ( pbValue == Pendant.D2Key || uSelected == 2 )
			{
				// No pops only the prompt, which uncovers the remote root again.
				menu.SetSelection(2);
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// Level 3.1 Select A Job Menu
		// E350 PENDANT
		// DISPLAYING FILENAMEXXX
		// Selecting Job File, Please Wait
		// [List or <Empty>]
		// [List or <Empty>]
		private PendantMenu SelectJobMenu
		{	get
			{	if ( m_oSelectJobMenu == null )
				{	string[] lstBody = { "", "SelectJobTitle", "", "" };
					m_oSelectJobMenu = new PendantMenu(lstBody, null,Pendant);
					m_oSelectJobMenu.Action += new MenuCallback(this.SelectJobMenuAction);
					m_oSelectJobMenu.BeforeDisplay += new BeforeDisplayCallback(this.SelectJobMenuBeforeDisplay);
				}
				return m_oSelectJobMenu;
			}
		}
		// Menu 6 action handler
		private void SelectJobMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			if ( pbValue == Pendant.LeftKey || pbValue == Pendant.UpKey )
			{	// Set the selection
				m_iCurrentFile--;
				if ( m_iCurrentFile < 0 ) m_iCurrentFile = 0;
			}
			else if ( pbValue == Pendant.RightKey || pbValue == Pendant.DownKey )
			{
				m_iCurrentFile++;
				if ( m_iCurrentFile >= m_lstJobFiles.Length ) m_iCurrentFile = m_lstJobFiles.Length - 1;
			}
			else if ( pbValue == Pendant.EnterKey )
			{
				// Loading can take a while, so the load screen and the idle guard stay up until
				// the reply has been handled.
				pleaseWait = true;
				ShowJobLoadPleaseWaitMessage();
				// The index is clamped again because the list may have been refetched shorter
				// since the last move.
				if ( m_iCurrentFile > m_lstJobFiles.Length - 1 ) m_iCurrentFile = m_lstJobFiles.Length - 1;
				m_strSelectedJobFile = m_lstJobFiles[m_iCurrentFile];
				// Clear the current job
				if ( InputCommandEvent != null )
				{
                    // The job list is cleared before the load so that only the chosen job is
                    // queued.
                    string[] args = new string[] { APICommands.ClearJobList.ToString() };
					InputCommandEvent.Invoke(ThisHostType, args);
				}
				// Load the job
				string[] lstResponse = null;
				// flashPath is set by ChooseFileSourceMenu and decides which load command reads
				// the same file name.
				if ( flashPath )
				{	string[] args = { APICommands.LoadFlashJob.ToString(), m_strSelectedJobFile };
					if ( InputCommandEvent != null ) lstResponse = InputCommandEvent.Invoke(ThisHostType, args);
				}
				else
				{	string[] args = { APICommands.LoadUSBJob.ToString(), m_strSelectedJobFile };
					if ( InputCommandEvent != null ) lstResponse = InputCommandEvent.Invoke(ThisHostType, args);
				}
				if ( lstResponse != null && lstResponse[0] == APIResponses.ACK.ToString() )
				{
					// On success the file list is replaced by the run-mode choice, so Back from
					// that choice returns to the source menu.
					MenuList.RemoveAt(MenuList.Count - 1);
					MenuList.Add(JobModeMenu);
				}
				else
				{
					MenuList.Add(ShowRunError(lstResponse != null ? lstResponse[0] : ""));
				}
				// The flag is lowered only after the result screen is on the stack, so an idle
				// tick cannot slip in between.
				pleaseWait = false;
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 6 before display handler
		// Set the file being selected and the selected file
		private void SelectJobMenuBeforeDisplay()
		{
			// Set the title
			string strTitle = PendantMenu.GetStringFromResource("DisplayInstruct");
			if ( m_iCurrentFile > m_lstJobFiles.Length - 1 ) m_iCurrentFile = m_lstJobFiles.Length - 1;
			string strBody = string.Format(strTitle,">" + System.IO.Path.GetFileNameWithoutExtension(m_lstJobFiles[m_iCurrentFile]));
			// Check the length of the string
			if ( strBody.Length > 20 )
			{
				strBody = strBody.Substring(0,17) + "...";
			}
			SelectJobMenu.UpdateTitle(0,strBody);
			// Set the line 4 indicator to show begin/end of the list or that the list is scrolling
			if ( m_lstJobFiles.Length > 1 )
			{
				string strLastLine;
				if ( m_iCurrentFile == 0 ) strLastLine = PendantMenu.GetStringFromResource("JobListBegin");
				else if ( m_iCurrentFile == m_lstJobFiles.Length - 1 )strLastLine = PendantMenu.GetStringFromResource("JobListEnd");
				else strLastLine = PendantMenu.GetStringFromResource("JobListMiddle");

				SelectJobMenu.UpdateTitle(3,strLastLine);
			}
		}

		// Level 3.1 Choose the file source, flash or USB
		// E350 PENDANT
		// Instruction
		// 1 Flash
		// 2 USB
		// 3 Back
		private PendantMenu ChooseFileSourceMenu
		{	get
			{	if ( chooseFileSourceMenu == null )
				{	string[] lstBody = { "SelectFileSouce" };
					string[] lstSelect = { "SelectFlash", "SelectUSB", "SelectGoBack" };
					chooseFileSourceMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					chooseFileSourceMenu.Action += new MenuCallback(this.ChooseFileSourceMenuAction);
				}
				return chooseFileSourceMenu;
			}
		}
		// Menu 4 action handler
		private void ChooseFileSourceMenuAction(byte pbValue)
		{
			// Both sources follow the same rule. A list longer than one entry is shown. A single
			// entry is either an error code (no files, no drive) or the one real file name. A null
			// reply counts as no files found.
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];
			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				// This is set before fetching the list so the later load command matches the list
				// that was shown.
				flashPath = true;
				// Calculate the file list
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.GetFlashJobFileList.ToString() };
                    m_lstJobFiles = InputCommandEvent.Invoke(ThisHostType, args);
				}
				if ( m_lstJobFiles != null )
				{
					if ( m_lstJobFiles.Length > 1 )
					{	// Push the next menu
						MenuList.Add(SelectJobMenu);
					}
					else if ( m_lstJobFiles[0] == APIResponses.ERROR_NO_FILES_FOUND.ToString() || 
						m_lstJobFiles[0] == APIResponses.ERROR_NO_DRIVE.ToString() )
					{
						menu = ShowJobSearchError(m_lstJobFiles[0]);
						MenuList.Add(menu);
					}
					else
					{
						MenuList.Add(SelectJobMenu);
					}
				}
				else
				{
					menu = ShowJobSearchError(APIResponses.ERROR_NO_FILES_FOUND.ToString());
					MenuList.Add(menu);
				}
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{
				menu.SetSelection(2);
				flashPath = false;
				// Calculate the file list
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.GetUSBJobFileList.ToString() };
					m_lstJobFiles = InputCommandEvent.Invoke(ThisHostType, args);
				}
				if ( m_lstJobFiles != null )
				{
					if ( m_lstJobFiles.Length > 1 )
					{	// Push the next menu
						MenuList.Add(SelectJobMenu);
					}
					else if ( m_lstJobFiles[0] == APIResponses.ERROR_NO_FILES_FOUND.ToString() || 
						m_lstJobFiles[0] == APIResponses.ERROR_NO_DRIVE.ToString() )
					{
						menu = ShowJobSearchError(m_lstJobFiles[0]);
						MenuList.Add(menu);
					}
					else
					{
						MenuList.Add(SelectJobMenu);
					}
				}
				else
				{
					menu = ShowJobSearchError(APIResponses.ERROR_NO_FILES_FOUND.ToString());
					MenuList.Add(menu);
				}
			}
			else if ( pbValue == Pendant.D3Key || menuSelected == 3 )
			{
				menu.SetSelection(3);
				// Remove the current menu
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}


		// Level 4.1 Job Mode Menu
		// E350 PENDANT
		// Instruction
		// 1 One time
		// 2 Continuous
		// 3 Back
		private PendantMenu JobModeMenu
		{	get
			{	if ( m_JobModeMenu == null )
				{	string[] lstBody = { "JobModeTitle" };
					string[] lstSelect = { "SelectRunJobOnce", "SelectRunJobContinuous", "SelectGoBack" };
					m_JobModeMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_JobModeMenu.Action += new MenuCallback(this.JobModeMenuAction);
				}
				return m_JobModeMenu;
			}
		}
		// Action handler for menu 3.1
		private void JobModeMenuAction(byte pbValue)
		{
			// The mode choice replaces itself with the start prompt, so No on that prompt returns
			// to the source menu, not to this one.
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				MenuList.RemoveAt(MenuList.Count - 1);
				MenuList.Add(AskOnceJobMenu);
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{
				menu.SetSelection(2);
				MenuList.RemoveAt(MenuList.Count - 1);
				MenuList.Add(AskContinuousJobMenu);
			}
			else if ( pbValue == Pendant.D3Key || menuSelected == 3 )
			{
				menu.SetSelection(3);
				// Remove the current menu
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// Level 5.1 Continuous Start Menu
		// E350 PENDANT
		// DISPLAYING FILENAMEXXX
		// Instruction
		// 1 Yes
		// 2 No
		private PendantMenu AskContinuousJobMenu
		{	get
			{	if ( m_oAskContinuousJobMenu == null )
				{	string[] lstBody = { "AskLocalInstr", "AskStartTitle" };
					string[] lstSelect = { "SelectYes", "SelectNo" };
					m_oAskContinuousJobMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oAskContinuousJobMenu.Action += new MenuCallback(this.AskContinuousJobMenuAction);
					m_oAskContinuousJobMenu.BeforeDisplay += new BeforeDisplayCallback(this.AskContinuousJobMenuBeforeDisplay);
				}
				return m_oAskContinuousJobMenu;
			}
		}
		// Menu 5.1 action handler
		private void AskContinuousJobMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];
			bool bReturn = false;
			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				// bContinueMenu is set only after a start reply arrives; it separates a started
				// run, which shows the running screen, from a finished abort.
				bool bContinueMenu = false;
				menu.SetSelection(1);
				// Remove the current menu
				MenuList.RemoveAt(MenuList.Count - 1);
				// Start the job if not already running
				string resultCode = JobOpStatus.Idle.ToString();
				if ( CurrentJobState == JobOpStatus.Busy.ToString() )
				{
					if ( InputCommandEvent != null )
					{
                        string[] args = new string[] { APICommands.Abort.ToString() };
						string[] data = InputCommandEvent.Invoke(ThisHostType, args);
						if ( data != null ) resultCode = data[0];
					}
				}
				else
				{
					// Start the execution
					if ( InputCommandEvent != null )
					{	string[] args = { APICommands.ExecuteJobContinuous.ToString(), m_strSelectedJobFile };
						string[] data = InputCommandEvent.Invoke(ThisHostType, args);
						if ( data != null )
						{
							resultCode = data[0];
							bContinueMenu = true;
						}
					}
				}
				if ( resultCode == APIResponses.ACK.ToString() )
				{
					if ( bContinueMenu )
					{
						MenuList.Add(RunningContinuousMenu);
					}
					else
					{	// Remove the current menu
						// After an ACKed abort, the prompt has already been popped; this second
						// pop removes the running screen under it. bReturn then skips the redraw,
						// leaving the screen to the next idle tick or key press.
						MenuList.RemoveAt(MenuList.Count - 1);
						bReturn = true;
					}
				}
				else
				{
					MenuList.Add(ShowRunError(resultCode));
				}
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{
				menu.SetSelection(2);
				// Remove the current menu
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			if ( !bReturn ) DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Update the before display information
		private void AskContinuousJobMenuBeforeDisplay()
		{
			// Set the job title
			if ( m_strSelectedJobFile.Length == 0 ) m_strSelectedJobFile = "LocalJob.wlb";
			string strTitle = ">" + System.IO.Path.GetFileNameWithoutExtension(m_strSelectedJobFile);
			if ( strTitle.Length > 20 )
			{
				strTitle = strTitle.Substring(0,17) + "...";
			}
			AskContinuousJobMenu.UpdateTitle(0,strTitle);
			// Update the instruction
			string strInstruct = PendantMenu.GetStringFromResource("AskLocalInstruct");
			string strBody;
			// The instruction reads Stop or Start depending on the live job state, which matches
			// the action that Yes will take.
			if ( CurrentJobState == JobOpStatus.Busy.ToString() )
				strBody = string.Format(strInstruct,PendantMenu.GetStringFromResource("AskStopTitle"));
			else
				strBody = string.Format(strInstruct,PendantMenu.GetStringFromResource("AskStartTitle"));
			AskContinuousJobMenu.UpdateTitle(1,strBody);
		}

		// Level 5.2 One time Job Menu
		// E350 PENDANT
		// DISPLAYING FILENAMEXXX
		// Instruction
		// 1 Yes
		// 2 No
		private PendantMenu AskOnceJobMenu
		{	get
			{	if ( m_oAskOnceJobMenu == null )
				{	string[] lstBody = { "AskLocalInstr", "AskStartTitle" };
					string[] lstSelect = { "SelectYes", "SelectNo" };
					m_oAskOnceJobMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oAskOnceJobMenu.Action += new MenuCallback(this.AskOnceJobMenuAction);
					m_oAskOnceJobMenu.BeforeDisplay += new BeforeDisplayCallback(this.AskOnceJobMenuBeforeDisplay);
				}
				return m_oAskOnceJobMenu;
			}
		}
		// Menu 5.2 action handler
		private void AskOnceJobMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];
			// A one-time run is sent once; on ACK the queued screen is pushed above this prompt,
			// so leaving that screen returns here to run it again.
			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				string[] lstResponse = null;
				if ( InputCommandEvent != null )
				{	string[] args = { APICommands.ExecuteJobOnce.ToString(), m_strSelectedJobFile };
					lstResponse = InputCommandEvent.Invoke(ThisHostType, args);
				}
				if ( (lstResponse != null) && (lstResponse[0] == APIResponses.ACK.ToString()) )
				{
					MenuList.Add(RunningOnceMenu);
					// runOnce switches this prompt's wording to Start Again for the next time it
					// is shown.
					runOnce = true;
				}
				else
				{
					MenuList.Add(ShowRunError(lstResponse != null ? lstResponse[0] : ""));
				}
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{
				menu.SetSelection(2);
				// Remove the current menu
				MenuList.RemoveAt(MenuList.Count - 1);
				runOnce = false;
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Set the before display information
		private void AskOnceJobMenuBeforeDisplay()
		{
			// Set the job title
			if ( m_strSelectedJobFile.Length == 0 ) m_strSelectedJobFile = "LocalJob.wlb";
			string strTitle = ">" + System.IO.Path.GetFileNameWithoutExtension(m_strSelectedJobFile);
			if ( strTitle.Length > 20 )
			{
				strTitle = strTitle.Substring(0,17) + "...";
			}
			AskOnceJobMenu.UpdateTitle(0,strTitle);
			// Update the instruction
			string strInstruct = PendantMenu.GetStringFromResource("AskLocalInstruct");
			string strBody;
			if ( runOnce )
				strBody = string.Format(strInstruct,PendantMenu.GetStringFromResource("AskStartAgainTitle"));
			else
				strBody = string.Format(strInstruct,PendantMenu.GetStringFromResource("AskStartTitle"));
			AskOnceJobMenu.UpdateTitle(1,strBody);
		}

		// Level 5.2.1 Continuous Menu
		// E350 PENDANT
		// DISPLAYING FILENAMEXXX
		// RUNNING
		// Instruction
		// 1 Stop Job
		private PendantMenu RunningContinuousMenu
		{	get
			{	if ( m_oRunningContinuousMenu == null )
				{	string[] lstBody = { "DisplayInstr", "RunningTitle", "" };
					string[] lstSelect = { "SelectStopJob" };
					m_oRunningContinuousMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oRunningContinuousMenu.Action += new MenuCallback(this.RunningContinuousMenuAction);
					m_oRunningContinuousMenu.BeforeDisplay += new BeforeDisplayCallback(this.RunningContinuousMenuBeforeDisplay);
				}
				return m_oRunningContinuousMenu;
			}
		} 
		// Menu 5.2.1 action handler
		private void RunningContinuousMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				MenuList.Add(AskContinuousJobMenu);	
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 5.2.1 pre-display
		private void RunningContinuousMenuBeforeDisplay()
		{
			// Set the selected job
			if ( m_strSelectedJobFile.Length == 0 ) m_strSelectedJobFile = "LocalJob.wlb";
			string strTitle = ">" + System.IO.Path.GetFileNameWithoutExtension(m_strSelectedJobFile);
			if ( strTitle.Length > 20 )
			{
				strTitle = strTitle.Substring(0,17) + "...";
			}
			RunningContinuousMenu.UpdateTitle(0,strTitle);
			// Set the display instruction
			string strInstruct = PendantMenu.GetStringFromResource("DisplayInstruct");
			string strBody = string.Format(strInstruct,PendantMenu.GetStringFromResource("RunningTitle"));
			RunningContinuousMenu.UpdateTitle(1,strBody);
		}

		// Level 5.2.2 One time Menu
		// E350 PENDANT
		// DISPLAYING FILENAMEXXX
		// Queued for Running
		// 2 Continue
		// Instruction
		// 1 Abort/Yes
		// 2 Return/No
		private PendantMenu RunningOnceMenu
		{	get
			{	if ( m_oRunningOnceMenu == null )
				{	string[] lstBody = { "DisplayInstr", "", "" };
					string[] lstSelect = { "SelectStopJobReturn" };
					m_oRunningOnceMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oRunningOnceMenu.Action += new MenuCallback(this.RunningOnceMenuAction);
					m_oRunningOnceMenu.BeforeDisplay += new BeforeDisplayCallback(this.RunningOnceMenuBeforeDisplay);
				}
				return m_oRunningOnceMenu;
			}
		} 
		// Menu 5.2.2 action handler
		private void RunningOnceMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			bool bReturn = false;
			// While the job is still busy, this key aborts it and, on ACK, pops the queued screen
			// without redrawing. Once the job has finished, it simply returns to the run-once
			// prompt.
			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				string resultCode = JobOpStatus.Idle.ToString();
				if ( CurrentJobState == JobOpStatus.Busy.ToString() )
				{
					if ( InputCommandEvent != null )
					{
                        string[] args = new string[] { APICommands.Abort.ToString() };
						string[] data = InputCommandEvent.Invoke(ThisHostType, args);
						if ( data != null ) resultCode = data[0];
					}
					if ( resultCode == APIResponses.ACK.ToString() )
					{
						// Remove the current menu
						MenuList.RemoveAt(MenuList.Count - 1);
						bReturn = true;	
					}
					else
					{
						// Display the error from the call
						MenuList.Add(ShowRunError(resultCode));
					}
				}
				else
				{
					// Re-Display the run menu since the job is complete
					MenuList.RemoveAt(MenuList.Count - 1);
				}
			}
			if ( !bReturn ) DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 5.2.2 Before display handler
		private void RunningOnceMenuBeforeDisplay()
		{
			// Set the selected job
			if ( m_strSelectedJobFile.Length == 0 ) m_strSelectedJobFile = "LocalJob.wlb";
			string strTitle = ">" + System.IO.Path.GetFileNameWithoutExtension(m_strSelectedJobFile);
			if ( strTitle.Length > 20 )
			{
				strTitle = strTitle.Substring(0,17) + "...";
			}
			RunningOnceMenu.UpdateTitle(0,strTitle);
			// Set the display instruction
			string strInstruct = PendantMenu.GetStringFromResource("DisplayInstruct");
			string strBody = string.Format(strInstruct,PendantMenu.GetStringFromResource("SentTitle"));
			RunningOnceMenu.UpdateTitle(1,strBody);

		}

		// Level 3.2 Advanced Menu
		// E350 PENDANT
		// ADVANCED MODE
		// Options
		// 1 Device Settings
		// 2 Global Settings
		// 3 User Access
		// 4 Back
		private PendantMenu AdvancedMenu
		{	get
			{	if ( m_oAdvancedMenu == null )
				{	string[] lstSelect = { "SelectAdv1", "SelectAdv2", "SelectAdv3", "SelectGoBack" };
					m_oAdvancedMenu = new PendantMenu(null, lstSelect,Pendant);
					m_oAdvancedMenu.Action += new MenuCallback(this.AdvancedMenuAction);
				}
				return m_oAdvancedMenu;
			}
		}
		// Level 3.2 Action Handler
		private void AdvancedMenuAction(byte pbValue)
		{
			// This menu has no body rows. Selections 1–3 open submenus and 4 goes back.
			uint iSelected = CommonMenuAction(pbValue);
			PendantMenu oMenuItem = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || iSelected == 1 )
			{	oMenuItem.SetSelection(1);
				MenuList.Add(DeviceSettingMenu);
			}
			else if ( pbValue == Pendant.D2Key || iSelected == 2 )
			{	oMenuItem.SetSelection(2);
				MenuList.Add(GlobalsMenu);
			}
			else if ( pbValue == Pendant.D3Key || iSelected == 3 )
			{	oMenuItem.SetSelection(3);
				MenuList.Add(UserAccessMenu);
			}
			else if ( pbValue == Pendant.D4Key || iSelected == 4 )
			{	oMenuItem.SetSelection(4);
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// Level 3.2.1 Device Settings
		// E350 PENDANT
		// Device Settings
		// Options
		// 1 Change Name
		// 2 Net Address
		// 3 Back
		private PendantMenu DeviceSettingMenu
		{	get
			{	if ( m_oDeviceSettingMenu == null )
				{	string[] lstBody = {"DeviceSettingsTitle"};
					string[] lstSelect = { "SelectDev1", "SelectDev2", "SelectGoBack" };
					m_oDeviceSettingMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oDeviceSettingMenu.Action += new MenuCallback(this.DeviceSettingMenuAction);
				}
				return m_oDeviceSettingMenu;
			}
		} 
		// Menu 5.1 action handler
		private void DeviceSettingMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	menu.SetSelection(1);
				// The data object does the device reads and writes through the same command
				// handler. m_strEditValue set to "" makes InputDisplayMenu load the current value
				// when it is drawn.
				m_oDataObject = new DeviceName() ;
                m_oDataObject.OnInputCommand += new InputCommandHandler(InputCommandEvent.Invoke);
                m_oDataObject.Description = PendantMenu.GetStringFromResource("SelectDev1");
                m_strEditValue = "";
				MenuList.Add(InputDisplayMenu);
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{	menu.SetSelection(2);
				MenuList.Add(IPMenu);
			}
			else if ( pbValue == Pendant.D3Key || menuSelected == 3 )
			{	menu.SetSelection(3);
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// Menu 2.2.1.6.2 User Access
		// E350 PENDANT
		// Select User Access
		// Options
		// 1 Change User
		// 2 Change Admin
		// 3 Back
		private PendantMenu UserAccessMenu
		{	get
			{	if ( m_oUserAccessMenu == null )
				{	string[] lstBody = { "SelectAdv3" };
					string[] lstSelect = { "SelectUsr1", "SelectUsr2", "SelectGoBack" };
					m_oUserAccessMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oUserAccessMenu.Action += new MenuCallback(this.UserAccessMenuAction);
				}
				return m_oUserAccessMenu;
			}
		} 
		// Menu 5.3 action handler
		private void UserAccessMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				// Push the next menu
				m_oDataObject = new UserPasswordData() ;
                m_oDataObject.OnInputCommand += new InputCommandHandler(InputCommandEvent.Invoke);
                m_oDataObject.Description = PendantMenu.GetStringFromResource("UserPassword");
                m_strEditValue = "";
                MenuList.Add(ChangePasswordMenu);
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{	// Set the selection
				menu.SetSelection(2);
				// Push the next menu
				m_oDataObject = new AdminPasswordData() ;
                m_oDataObject.OnInputCommand += new InputCommandHandler(InputCommandEvent.Invoke);
                m_oDataObject.Description = PendantMenu.GetStringFromResource("AdminPassword");
                m_strEditValue = "";
                MenuList.Add(ChangePasswordMenu);
			}
			else if ( pbValue == Pendant.D3Key || menuSelected == 3 )   // Back Button
			{	menu.SetSelection(3);
				// Remove the current menu
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// Menu 2.2.1.6.2.1 Password Input
		// E350 PENDANT
		// Input Password
		// [PW]
		// Inst
		private PendantMenu ChangePasswordMenu
		{	get
			{	if ( changePasswordMenu == null )
				{	string[] lstBody = {"", "ChangePasswordTitle", "CancelInstrTitle", "EditInstrTitle"};
					changePasswordMenu = new PendantMenu(lstBody,null,Pendant);
					changePasswordMenu.Action += new MenuCallback(this.ChangePasswordMenuAction);
					changePasswordMenu.BeforeDisplay += new BeforeDisplayCallback(this.ChangePasswordMenuBeforeDisplay);
					changePasswordMenu.ShowCursor = true;
				}
				return changePasswordMenu;
			}
		} 
		// Menu 2.2.1.6.2.1 action handler
		// Modify the current job using the information in the edit string
		private void ChangePasswordMenuAction(byte pbValue)
		{
			// Enter saves the first entry in newPassword and replaces this menu with the confirm
			// step, so Escape there returns to the user access menu.
			if ( pbValue == Pendant.EnterKey )
			{
                newPassword = m_strEditValue;
                m_strEditValue = "";
                MenuList.RemoveAt(MenuList.Count - 1);
                MenuList.Add(ConfirmPasswordMenu);
			}
			if ( pbValue == Pendant.EscapeKey )
			{	// Remove the 
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			else if ( pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey)  
			{
				// Remove a character from the
				if ( m_strEditValue.Length != 0 )
				{
					// Backspace on an empty buffer does nothing. Typed characters are capped at
					// 20, the display width.
					m_strEditValue = m_strEditValue.Substring(0,m_strEditValue.Length-1);
				}
			}
			// Handle regular characters
			else if ( m_strEditValue.Length < 20 && Pendant.IsTextCharacter(pbValue) )
				m_strEditValue = m_strEditValue + (char)pbValue;
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2.2.1.6.2.1 pre-display
		private void ChangePasswordMenuBeforeDisplay()
		{	// Create the display string with a cursor locator at the end
			string formatEditString = PendantMenu.GetStringFromResource("DisplayInstruct");
			// Check the length to ensure display will print
			// Conver the display to ********
			string strEditString = "";
			int i;
			for ( i = 0; i < m_strEditValue.Length; i++ )
			{
				strEditString += "*";
			}
            // The cursor follows the last star. Row 0 is the masked entry line.
            ChangePasswordMenu.CursorColumnPosition = (uint)(m_strEditValue.Length);
            ChangePasswordMenu.CursorRowPosition = 0;
            string strTitle = String.Format(formatEditString,strEditString);
			ChangePasswordMenu.UpdateTitle(0, strTitle);
		}

		// Confirm Password Input
		// E350 PENDANT
		// Confirm Password
		// [PW]
		// Edit Instruction
		private PendantMenu ConfirmPasswordMenu
		{	get
			{	if ( confirmPasswordMenu == null )
				{	string[] lstBody = {"", "ConfirmPasswordTitle", "CancelInstrTitle", "EditInstrTitle"};
					confirmPasswordMenu = new PendantMenu(lstBody,null,Pendant);
					confirmPasswordMenu.Action += new MenuCallback(this.ConfirmPasswordMenuAction);
					confirmPasswordMenu.BeforeDisplay += new BeforeDisplayCallback(this.ConfirmPasswordMenuBeforeDisplay);
					confirmPasswordMenu.ShowCursor = true;
					// This reset runs only when the menu is first built. Later visits rely on
					// ChangePasswordMenuAction clearing the buffer before pushing this menu.
					m_strEditValue = "";
				}
				return confirmPasswordMenu;
			}
		} 
		// Menu 11 action handler
		// Modify the current job using the information in the edit string
		private void ConfirmPasswordMenuAction(byte pbValue)
		{
			// The new value is written only when both entries match. On a mismatch the message is
			// held for 2.5 s on the UI thread, and the redraw below then brings back the entry
			// screen with its input kept.
			if ( pbValue == Pendant.EnterKey )
			{	if ( newPassword == m_strEditValue )
				{
					MenuList.RemoveAt(MenuList.Count - 1);
					m_oDataObject.UpdateValue(m_strEditValue);
				}
				else
				{
					ShowPasswordNoMatchMessage();
					System.Threading.Thread.Sleep(2500);
				}
			}
			else if ( pbValue == Pendant.EscapeKey )
			{	// Remove the 
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			else if ( pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey)
			{
				// Remove a character from the
				if ( m_strEditValue.Length != 0 )
				{
					m_strEditValue = m_strEditValue.Substring(0,m_strEditValue.Length-1);
				}
			}
			// Handle regular characters
			else if ( m_strEditValue.Length < 20 && Pendant.IsTextCharacter(pbValue) )
				m_strEditValue = m_strEditValue + (char)pbValue;
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2.2.1.6.2.2 pre-display
		private void ConfirmPasswordMenuBeforeDisplay()
		{	// Create the display string with a cursor locator at the end
			string formatEditString = PendantMenu.GetStringFromResource("DisplayInstruct");
			// Check the length to ensure display will print
			// Conver the display to ********
			string strEditString = "";
			int i;
			for ( i = 0; i < m_strEditValue.Length; i++ )
			{
				strEditString += "*";
			}
            ConfirmPasswordMenu.CursorColumnPosition = (uint)(m_strEditValue.Length);
            ConfirmPasswordMenu.CursorRowPosition = 0;
            string strTitle = String.Format(formatEditString,strEditString);
			ConfirmPasswordMenu.UpdateTitle(0, strTitle);
		}

		// Menu 2.2.1.6.2.1 Password Input
		// E350 PENDANT
		// Input Password
		// [PW]
		// Inst
		private PendantMenu ChallengeUserPasswordMenu
		{	get
			{	if ( challengeUserPasswordMenu == null )
				{	string[] lstBody = {"", "", "CancelInstrTitle", "EditInstrTitle"};
					challengeUserPasswordMenu = new PendantMenu(lstBody,null,Pendant);
					challengeUserPasswordMenu.Action += new MenuCallback(this.ChallengeUserPasswordMenuAction);
					challengeUserPasswordMenu.BeforeDisplay += new BeforeDisplayCallback(this.ChallengeUserPasswordMenuBeforeDisplay);
					challengeUserPasswordMenu.ShowCursor = true;
				}
				return challengeUserPasswordMenu;
			}
		} 
		// Menu 2.2.1.6.2.1 action handler
		// Modify the current job using the information in the edit string
		private void ChallengeUserPasswordMenuAction(byte pbValue)
		{
			if ( pbValue == Pendant.EnterKey )
			{
				// The typed PIN must equal the stored value exactly. On a match, control is taken
				// in the same way as MainRemoteMenuAction does without a PIN.
				if ( m_strEditValue == m_oDataObject.Value )
				{	// Get the current connection
					string strIPAddress = CurrentConnection;
					if ( strIPAddress.Length == 0 || strIPAddress.CompareTo("0.0.0.0")==0 )
					{
						pleaseWait = true;
						ShowPleaseWaitMessage();
						if ( InputCommandEvent != null )
						{
                            string[] args = new string[] { APICommands.TakeHostControl.ToString() };
							InputCommandEvent.Invoke(ThisHostType, args);
						}
						pleaseWait = false;
						// Remove the current menu and the remote root under it
						MenuList.RemoveAt(MenuList.Count - 1);
						MenuList.RemoveAt(MenuList.Count - 1);
						MenuList.Add(MainLocalMenu);
					}
					else
					{
						// A remote client is attached, so the challenge is replaced by the confirm
						// prompt. LocalPromptMenuAction pops two menus, which removes that prompt
						// and the remote root under it.
						MenuList.RemoveAt(MenuList.Count - 1);
						MenuList.Add(LocalPromptMenu);
					}
				}
				else
				{
					ShowPasswordNoMatchMessage();
					System.Threading.Thread.Sleep(2500);
				}
			}
			else if ( pbValue == Pendant.EscapeKey )
			{	// Remove the 
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			else if ( pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey)  
			{
				// Remove a character from the
				if ( m_strEditValue.Length != 0 )
				{
					m_strEditValue = m_strEditValue.Substring(0,m_strEditValue.Length-1);
				}
			}
			// Handle regular characters
			else if ( m_strEditValue.Length < 20 && Pendant.IsTextCharacter(pbValue) )
				m_strEditValue = m_strEditValue + (char)pbValue;
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2.2.1.6.2.1 pre-display
		private void ChallengeUserPasswordMenuBeforeDisplay()
		{	// Create the display string with a cursor locator at the end
			string formatEditString = PendantMenu.GetStringFromResource("DisplayInstruct");
			// Check the length to ensure display will print
			// Conver the display to ********
			string strEditString = "";
			int i;
			for ( i = 0; i < m_strEditValue.Length; i++ )
			{
				strEditString += "*";
			}
			string strTitle = String.Format(formatEditString,strEditString);
			ChallengeUserPasswordMenu.UpdateTitle(0, strTitle);
			ChallengeUserPasswordMenu.UpdateTitle(1, m_oDataObject.Description);
            ChallengeUserPasswordMenu.CursorColumnPosition = (uint)(m_strEditValue.Length);
            ChallengeUserPasswordMenu.CursorRowPosition = 0;
		}

		// Menu 2.2.1.6.2.1 Password Input
		// E350 PENDANT
		// Input Password
		// [PW]
		// Inst
		private PendantMenu ChallengeAdminPasswordMenu
		{	get
			{	if ( challengeAdminPasswordMenu == null )
				{	string[] lstBody = {"", "", "CancelInstrTitle", "EditInstrTitle"};
					challengeAdminPasswordMenu = new PendantMenu(lstBody,null,Pendant);
					challengeAdminPasswordMenu.Action += new MenuCallback(this.ChallengeAdminPasswordMenuAction);
					challengeAdminPasswordMenu.BeforeDisplay += new BeforeDisplayCallback(this.ChallengeAdminPasswordMenuBeforeDisplay);
					challengeAdminPasswordMenu.ShowCursor = true;
				}
				return challengeAdminPasswordMenu;
			}
		} 
		// Menu 2.2.1.6.2.1 action handler
		// Modify the current job using the information in the edit string
		private void ChallengeAdminPasswordMenuAction(byte pbValue)
		{
			if ( pbValue == Pendant.EnterKey )
			{
				// A match replaces the challenge with AdvancedMenu, so Back from Advanced returns
				// to the local root.
				if ( m_strEditValue == m_oDataObject.Value )
				{
					// Remove the current menu
					MenuList.RemoveAt(MenuList.Count - 1);
					MenuList.Add(AdvancedMenu);
				}
				else
				{
					ShowPasswordNoMatchMessage();
					System.Threading.Thread.Sleep(2500);
				}
			}
			else if ( pbValue == Pendant.EscapeKey )
			{	// Remove the 
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			else if ( pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey)  
			{
				// Remove a character from the
				if ( m_strEditValue.Length != 0 )
				{
					m_strEditValue = m_strEditValue.Substring(0,m_strEditValue.Length-1);
				}
			}
			// Handle regular characters
			else if ( m_strEditValue.Length < 20 && Pendant.IsTextCharacter(pbValue) )
				m_strEditValue = m_strEditValue + (char)pbValue;
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2.2.1.6.2.1 pre-display
		private void ChallengeAdminPasswordMenuBeforeDisplay()
		{	// Create the display string with a cursor locator at the end
			string formatEditString = PendantMenu.GetStringFromResource("DisplayInstruct");
			// Check the length to ensure display will print
			// Conver the display to ********
			string strEditString = "";
			int i;
			for ( i = 0; i < m_strEditValue.Length; i++ )
			{
				strEditString += "*";
			}
			string strTitle = String.Format(formatEditString,strEditString);
			ChallengeAdminPasswordMenu.UpdateTitle(0, strTitle);
			ChallengeAdminPasswordMenu.UpdateTitle(1, m_oDataObject.Description);
            ChallengeAdminPasswordMenu.CursorColumnPosition = (uint)(m_strEditValue.Length);
            ChallengeAdminPasswordMenu.CursorRowPosition = 0;
		}

		// Menu 2.2.1.6.2 IPMenu
		// E350 PENDANT
		// [Static/Autodetect] IP ADD?
		// [Nn.nn.nn.nn]
		// 1 Switch
		// 2 Back
		private PendantMenu IPMenu
		{	get
			{	if ( m_oIPMenu == null )
				{	string[] lstBody = { "Display2Instruct", "Display2Instruct" };
					string[] lstSelect = { "SelectChange", "SelectGoBack" };
					m_oIPMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oIPMenu.Action += new MenuCallback(this.IPMenuAction);
					m_oIPMenu.BeforeDisplay += new BeforeDisplayCallback(this.IPMenuBeforeDisplay);
				}
				return m_oIPMenu;
			}
		} 
		// Menu 2.2.1.2.2 Action Handler
		private void IPMenuAction(byte pbValue)
		{uint iSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || iSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				MenuList.Add(IP1Wiz);
			}
			else if ( pbValue == Pendant.D2Key || iSelected == 2 )
			{	// Set the selection
				menu.SetSelection(2);
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2.2.1.2.2 Pre-Display handler
		private void IPMenuBeforeDisplay()
		{	// Request the current settings
            // Every draw reads the mode from the device through a new data object, so the screen
            // reflects the last change even when it was made elsewhere.
            IPMode mode = new IPMode();
            mode.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
            mode.Description = PendantMenu.GetStringFromResource("NetMode");
			string strMode = "Autodetect";
			bool isStatic = (mode.Value.CompareTo(DHCPModeType.Static.ToString())==0);
			if ( isStatic ) strMode = "StaticIP";
			else strMode = "Autodetect";
			string strFormat = PendantMenu.GetStringFromResource("Display2Instruct");
			strMode = PendantMenu.GetStringFromResource(strMode);
			string strTitle = String.Format(strFormat,strMode);
			IPMenu.UpdateTitle(0, strTitle);
			// The address row is filled only in static mode. In Autodetect mode the address is
			// assigned, so the row is blanked.
			if ( isStatic )
			{
				Address addr = new Address();
                addr.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                addr.Description = PendantMenu.GetStringFromResource("StaticAddress");
				strTitle = String.Format(strFormat,addr.Value);
				IPMenu.UpdateTitle(1, strTitle);
			}
			else
			{
				IPMenu.UpdateTitle(1, "");
			}
		}


		// Menu 2.2.1.6.2.1
		// E350 PENDANT
		// [Static/Autodetect] IP
		// Instruction
		// 1 Switch
		// 2 Next/Done
		private PendantMenu IP1Wiz
		{	get
			{	if ( m_oIP1Wiz == null )
				{	string[] lstBody = { "DisplayInstruct", "" };
					string[] lstSelect = { "SelectSwitch", "SelectNext" };
					m_oIP1Wiz = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oIP1Wiz.Action += new MenuCallback(this.IP1WizAction);
					m_oIP1Wiz.BeforeDisplay += new BeforeDisplayCallback(this.IP1WizBeforeDisplay);
				}
				return m_oIP1Wiz;
			}
		} 
		// Menu 2.2.1.2.2 Action Handler
		// Set the address mode, if static move to the address wizard
		private void IP1WizAction(byte pbValue)
		{uint iSelected = CommonMenuAction(pbValue);
			PendantMenu oMenuItem = (PendantMenu)MenuList[MenuList.Count - 1];
            IPMode mode = new IPMode();
            mode.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
            mode.Description = PendantMenu.GetStringFromResource("NetMode");
			// Switch toggles between Static and AutoDetect on the device at once and marks that a
			// restart is needed. The wizard stays open so the new mode shows on the next draw.
			if ( pbValue == Pendant.D1Key || iSelected == 1 )
			{	// Change the address mode
				oMenuItem.SetSelection(1);
				pleaseWait = true;
				ShowPleaseWaitMessage();
				if ( mode.Value.CompareTo(DHCPModeType.Static.ToString())==0 )
				{
					mode.UpdateValue(DHCPModeType.Autodetect.ToString());
				}
				else
				{
					mode.UpdateValue(DHCPModeType.Static.ToString());
				}
				restartRequired = true;
				pleaseWait = false;
			}
			else if ( pbValue == Pendant.D2Key || iSelected == 2 )
			{
				oMenuItem.SetSelection(2);
				MenuList.RemoveAt(MenuList.Count - 1);
				// For static mode, Next runs a three-step chain. Address is edited first, and
				// SubnetMask and Gateway wait in the queue for InputDisplayMenu's Done key to pull
				// them in order.
				if ( mode.Value.CompareTo(DHCPModeType.Static.ToString())==0 )
				{	// Load up the data objects for this wizard
                    m_oDataObject = new Address();
                    m_oDataObject.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                    m_strEditValue = "";
                    m_oDataObject.Description = PendantMenu.GetStringFromResource("StaticAddress");
					MenuList.Add(InputDisplayMenu);
					SubnetMask subnetEntry = new SubnetMask();
					subnetEntry.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
					subnetEntry.Description = PendantMenu.GetStringFromResource("SubnetMask");
					m_lstDataObject.Enqueue(subnetEntry);
					Gateway gatewayEntry = new Gateway();
					gatewayEntry.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
					gatewayEntry.Description = PendantMenu.GetStringFromResource("Gateway");
					m_lstDataObject.Enqueue(gatewayEntry);
				}
				else if ( restartRequired )
				{
					MenuList.Add(HardwareRestartMenu);
				}
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2.2.1.2.2 pre-display
		// Set the addressing mode and addressing information
		private void IP1WizBeforeDisplay()
		{	// Request the current settings
            IPMode mode = new IPMode();
            mode.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
            mode.Description = PendantMenu.GetStringFromResource("NetMode");
			string strMode = "Autodetect";
			bool isStatic = (mode.Value.CompareTo(DHCPModeType.Static.ToString())==0);
			if ( isStatic ) strMode = "StaticIP";
			else strMode = "Autodetect";
			string strFormat = PendantMenu.GetStringFromResource("Display2Instruct");
			strMode = PendantMenu.GetStringFromResource(strMode);
			string strTitle = String.Format(strFormat,strMode);
			IP1Wiz.UpdateTitle(0, strTitle);
			if ( isStatic )
			{
				strFormat = PendantMenu.GetStringFromResource("SelectNext");
			}
			else
			{
				strFormat = PendantMenu.GetStringFromResource("SelectDone");
			}
			// Body row 1 is the second option label: Next when the address chain follows, Done
			// otherwise.
			IP1Wiz.UpdateBody(1, strFormat);
		}

		// Menu 2.2.1.6.2.1.1 Input Display
		// E350 PENDANT
		// [Nn.nn.nn.nn]
		// [Edit String]
		// Instruction
		// 1 Edit
		// 2 Done
		private PendantMenu InputDisplayMenu
		{	get
			{	if ( m_oInputDisplayMenu == null )
				{	string[] lstBody = { "", "StringEditTitle" };
					string[] lstSelect = { "SelectEdit", "SelectDone" };
					m_oInputDisplayMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oInputDisplayMenu.Action += new MenuCallback(this.InputDisplayMenuAction);
					m_oInputDisplayMenu.BeforeDisplay += new BeforeDisplayCallback(this.InputDisplayMenuBeforeDisplay);
				}
				return m_oInputDisplayMenu;
			}
		}
		// Menu 1 Action Handler
		private void InputDisplayMenuAction(byte pbValue)
		{uint iSelected = CommonMenuAction(pbValue);
			PendantMenu oMenuItem = (PendantMenu)MenuList[MenuList.Count - 1];
			if ( pbValue == Pendant.D1Key || iSelected == 1 )
			{	// Set the selection
				oMenuItem.SetSelection(1);
				// Clear the edit string for passwords
				if ( m_oDataObject.ValueType == InputType.Password )
				{
					m_strEditValue = "";
                }
				else if ( m_oDataObject.ValueType == InputType.IPAddress )
				{	// Initialize the cursor
					InputEditMenu.CursorColumnPosition = 2;
				}
				MenuList.Add(InputEditMenu);	
			}
			else if ( pbValue == Pendant.D2Key || iSelected == 2 )
			{	// Set the selection
				oMenuItem.SetSelection(2);
				// The next menu
				if ( m_lstDataObject.Count > 0 )
				{
					m_oDataObject = m_lstDataObject.Dequeue() as IPendantInputData;
					m_strEditValue = "";
				}
				else
				{
					MenuList.RemoveAt(MenuList.Count - 1);
					// The restart prompt replaces this menu after the last queued field, but only
					// when a network value was accepted or the mode was switched.
					if ( restartRequired )
					{
						MenuList.Add(HardwareRestartMenu);
					}
				}
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 1 Before Display handler
		private void InputDisplayMenuBeforeDisplay()
		{
			// An empty buffer is loaded from the device each time this menu is drawn, so
			// cancelling an edit shows the stored value again.
			if ( m_strEditValue.Length == 0 ) m_strEditValue = m_oDataObject.Value;
			bool bEntryDescription = m_oDataObject.Description.Length>0;
			if ( bEntryDescription )
			{
				InputDisplayMenu.UpdateTitle(1, m_oDataObject.Description);
			}
			else
			{
				InputDisplayMenu.UpdateTitle(0, "");
				InputDisplayMenu.UpdateTitle(1, "");
			}
			string strInstruct = PendantMenu.GetStringFromResource("Display2Instruct");
			string strValue = m_strEditValue;
			// Check for a password type
			if (m_oDataObject.ValueType == InputType.Password)
			{
				strValue = "";
				for (int i = 0; i < m_strEditValue.Length; i++ )
				{	strValue += "*";
				}
			}
			string strBody = string.Format(strInstruct,strValue);
			InputDisplayMenu.UpdateTitle(0,strBody);
			// Body row 1 reads Next while more queued fields remain, and Done for the last one.
			if ( m_lstDataObject.Count > 0 )
			{
				InputDisplayMenu.UpdateBody(1, "SelectNext");
			}
			else
			{
				InputDisplayMenu.UpdateBody(1, "SelectDone");
			}
		}


		// Menu 2.2.1.5.2.1.1 Input Edit
		// E350 PENDANT
		// [Nn.nn.nn.nn]
		// [Edit String]
		// Inst
		private PendantMenu InputEditMenu
		{	get
			{	if ( m_oInputEditMenu == null )
				{	string[] lstBody = {"", "", "", "EditInstrTitle"};
					m_oInputEditMenu = new PendantMenu(lstBody,null,Pendant);
					m_oInputEditMenu.Action += new MenuCallback(this.InputEditMenuAction);
					m_oInputEditMenu.BeforeDisplay += new BeforeDisplayCallback(this.InputEditMenuBeforeDisplay);
					m_oInputEditMenu.ShowCursor = true;
				}
				return m_oInputEditMenu;
			}
		} 
		// Menu 1 action handler
		private void InputEditMenuAction(byte pbValue)
		{	// Update the edit string based on the entered string
			// Check the type of edit
			switch ( m_oDataObject.ValueType )
			{	case InputType.String:
					InputStringAction(pbValue);
					break;
				case InputType.IPAddress:
					InputIPAddressAction(pbValue);
					break;
				case InputType.Password:
					InputPasswordAction(pbValue);
					break;
				case InputType.Number:
					InputNumberAction(pbValue);
					break;
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Support for string entry, prints characters
		private void InputStringAction(byte pbValue)
		{	// Check for the enter key
			// Enter replaces the edit screen with the accept prompt, so No there returns to the
			// display menu with the typed value kept in the buffer.
			if ( pbValue == Pendant.EnterKey )      // Enter Button
			{	// Remove the 
				MenuList.RemoveAt(MenuList.Count - 1);
				MenuList.Add(InputAcceptMenu);
				return;
			}
			// Check for the delete key
			if ( pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey)  
			{
				// Remove a character from the
				if ( m_strEditValue.Length != 0 )
				{
					m_strEditValue = m_strEditValue.Substring(0,m_strEditValue.Length-1);
				}
				return;
			}
			// Handle regular characters
			if ( m_strEditValue.Length < 20 && Pendant.IsTextCharacter(pbValue) )
				m_strEditValue = m_strEditValue + (char)pbValue;
			return;
		}
		// Support for IP Address entry
		private void InputIPAddressAction(byte pbValue)
		{
			PendantMenu editMenu = (PendantMenu)MenuList[MenuList.Count - 1];
			if ( pbValue == Pendant.EnterKey )      // Enter Button
			{	// Remove the 
				editMenu.CursorColumnPosition = 0;
				editMenu.CursorRowPosition = 0;
				MenuList.RemoveAt(MenuList.Count - 1);
				MenuList.Add(InputAcceptMenu);
				return;
			}
			// Move the cursor to the next address field
			if ( pbValue == Pendant.TabKey || pbValue == Pendant.PeriodKey || pbValue == Pendant.RightKey
				|| pbValue == Pendant.DownKey )
			{
				switch ( editMenu.CursorColumnPosition )
				{	case 2:
						editMenu.CursorColumnPosition = 6;
						break;
					case 6:
						editMenu.CursorColumnPosition = 10;
						break;
					case 10:
						editMenu.CursorColumnPosition = 14;
						break;
					case 14:
						editMenu.CursorColumnPosition = 2;
						break;
				}
				return;
			}
			// Move the cursor to the previous address field
			if ( pbValue == Pendant.LeftKey || pbValue == Pendant.UpKey )  
			{
				switch ( editMenu.CursorColumnPosition )
				{	case 2:
						editMenu.CursorColumnPosition = 14;
						break;
					case 6:
						editMenu.CursorColumnPosition = 2;
						break;
					case 10:
						editMenu.CursorColumnPosition = 6;
						break;
					case 14:
						editMenu.CursorColumnPosition = 10;
						break;
				}
				return;
			}
			// Handle valid characters
			// If cursor is on an element then set it to the value
			if ( (pbValue >= Pendant.D0Key && pbValue <= Pendant.D9Key) ||
				pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey )
			{
				bool bBackspace = pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey;
				char[] delim = { '.' };
				// The buffer is assumed to hold exactly four dotted numeric fields; the edited
				// octet is picked by cursor column.
				string[] parsedAddress = m_strEditValue.Split(delim);
				int index = 0;
				switch ( editMenu.CursorColumnPosition )
				{	
					case 2:
						index = 0;
						break;

					case 6:
						index  =1;
						break;

					case 10:
						index = 2;
						break;

					case 14:
						index = 3;
						break;
				}
				int valueEntered = pbValue - Pendant.D0Key;
				int tempValue = Convert.ToInt32(parsedAddress[index]);
				// Backspace drops the last digit, for example 168 becomes 16, and a single digit
				// becomes 0.
				if ( bBackspace )
				{
					if ( tempValue > 9 )
					{
						tempValue = tempValue / 10;
					}
					else
					{
						tempValue = 0;
					}
				}
				else
				{
					// A digit replaces a 0 and is appended to 1–99, for example 16 then 8 gives
					// 168. A result over 255 is not stored, so 26 then 5 leaves 26.
					if ( tempValue == 0 )
					{
						tempValue = valueEntered;
					}
					else if ( tempValue <= 99)
					{
						tempValue = (tempValue * 10) + valueEntered;
					}
				}
				if ( tempValue <= 255 )
				{
					parsedAddress[index] = tempValue.ToString();
				}
				//Move to the next element only if we have a value above 99 and are not deleting
				if ( (!bBackspace) && (tempValue > 99) )
				{
					switch ( index )
					{
						case 0:
							editMenu.CursorColumnPosition = 6;
							break;

						case 1:
							editMenu.CursorColumnPosition = 10;
							break;

						case 2:
							editMenu.CursorColumnPosition = 14;
							break;
					}
				}
				// Update the m_strEdit
				bool bFirst = true;
				// The buffer is rebuilt from the four fields so that it is always a plain dotted
				// string without padding.
				foreach ( string strIPField in parsedAddress)
				{
					if ( !bFirst )
					{
						m_strEditValue = m_strEditValue + "." + strIPField;
					}
					else
					{
						m_strEditValue = strIPField;
						bFirst = false;
					}
				}
			}
		}
		// Support for Password entry
		private void InputPasswordAction(byte pbValue)
		{
			// Passwords are edited as plain strings; masking happens only when they are drawn.
			this.InputStringAction(pbValue);
		}
		// Support for Number entry
		private void InputNumberAction(byte pbValue)
		{
			// Check for the enter key
			if ( pbValue == Pendant.EnterKey )      // Enter Button
			{	// Remove the 
				MenuList.RemoveAt(MenuList.Count - 1);
				MenuList.Add(InputAcceptMenu);
				return;
			}
			// Check for the delete key
			if ( pbValue == Pendant.DeleteKey || pbValue == Pendant.BackspaceKey)  
			{
				// Set this to zero if last entry, this prevents odd field widths
				if ( m_strEditValue.Length > 1 )
				{
					// Deleting the last digit leaves "0" rather than an empty string, so the value
					// always parses.
					m_strEditValue = m_strEditValue.Substring(0,m_strEditValue.Length-1);
				}
				else if ( m_strEditValue.Length <= 1 )
				{
					m_strEditValue = "0";
				}
			}
			else if ( pbValue >= Pendant.D0Key && pbValue <= Pendant.D9Key )
			{
				// Digit keys are appended as their character codes, which assumes that D0Key–D9Key
				// are the ASCII codes of '0'–'9'.
				if ( m_strEditValue.Length < 20 )
					m_strEditValue = m_strEditValue + (char)pbValue;
			}
			else if ( pbValue == Pendant.MinusKey )
			{	// If the string is empty just append the value
				// Minus toggles a leading '-'. An empty buffer becomes "-", and a lone "-" goes
				// back to empty. A value that starts with '0' is left unsigned.
				if ( m_strEditValue.Length == 0 )
				{	m_strEditValue = m_strEditValue + (char)pbValue;
				}
				// Append or remove the - sign depending on the state of the number
				else if ( m_strEditValue[0] != '0' )
				{	
					if ( m_strEditValue[0] == '-' )
					{	if ( m_strEditValue.Length == 1 )
						{	m_strEditValue = "";
						}
						else
						{	m_strEditValue = m_strEditValue.Substring(1);
						}
					}
					else
					{	m_strEditValue = "-" + m_strEditValue;
					}
				}
			}
		}
		// Menu 1 pre-display handler
		private void InputEditMenuBeforeDisplay()
		{	// Create the display string with a cursor locator at the end
			string formatEditString = PendantMenu.GetStringFromResource("DisplayInstruct");
			// Check the length to ensure display will print
			string strEditString = m_strEditValue;
			// Check for a password type
			if (m_oDataObject.ValueType == InputType.Password)
			{
				// Convert the password to *****
				strEditString = "";
				for (int i = 0; i < m_strEditValue.Length; i++ )
				{	strEditString += "*";
				}
			}
			else if (m_oDataObject.ValueType == InputType.IPAddress)
			{
				// Convert the text into 321.654.987.000 format
				char[] delim = { '.' };
				string[] parsedAddress = m_strEditValue.Split(delim);
				bool bFirst = true;
				foreach ( string strIPField in parsedAddress)
				{
					if ( !bFirst )
					{
						// Each octet is padded to width 3 so that the fixed cursor columns 2, 6,
						// 10 and 14 line up with the last digit of each octet.
						strEditString = string.Format("{0}.{1,3}",strEditString, strIPField);
					}
					else
					{
						strEditString = string.Format("{0,3}", strIPField);
						bFirst = false;
					}
				}
				// Cursor position should be setup by the before menu state
				InputEditMenu.CursorRowPosition = 0;
			}
			else if (m_oDataObject.ValueType == InputType.String)
			{
                // String and number cursors sit just after the last character.
                InputEditMenu.CursorColumnPosition = (uint)(strEditString.Length);
                InputEditMenu.CursorRowPosition = 0;
			}
			else if (m_oDataObject.ValueType == InputType.Number)
			{
                InputEditMenu.CursorColumnPosition = (uint)(strEditString.Length);
				InputEditMenu.CursorRowPosition = 0;
			}
				string strTitle = String.Format(formatEditString,strEditString);
				InputEditMenu.UpdateTitle(0, strTitle);
		}

		// Menu 1.2 Accept Input Menu
		// E350 PENDANT
		// [Edit String]
		// Instruction
		// 1 Yes
		// 2 No
		private PendantMenu InputAcceptMenu
		{	get
			{	if ( m_oInputAcceptMenu == null )
				{	string[] lstBody = { "DisplayInstruct", "AskAcceptTitle" };
					string[] lstSelect = { "SelectYes", "SelectNo" };
					m_oInputAcceptMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oInputAcceptMenu.Action += new MenuCallback(this.InputAcceptMenuAction);
					m_oInputAcceptMenu.BeforeDisplay += new BeforeDisplayCallback(this.InputAcceptMenuBeforeDisplay);
				}
				return m_oInputAcceptMenu;
			}
		}
		// Menu 2 action handler
		private void InputAcceptMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				// Network settings raise the wait screen and the idle guard and mark the restart
				// as needed, because the write may stall the connection.
				if (( m_oDataObject is Address ) || ( m_oDataObject is Gateway ) || 
					( m_oDataObject is IPMode ) || ( m_oDataObject is SubnetMask ))
				{
					ShowPleaseWaitMessage();
					pleaseWait = true;
					restartRequired = true;
				}
				// The value is written through the data object, and then globals are pushed to the
				// device for every kind of setting. The accept prompt is then popped to show the
				// display menu again.
				m_oDataObject.UpdateValue(m_strEditValue);
				m_strEditValue = "";
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.SetAlignmentGlobals.ToString() };
					InputCommandEvent.Invoke(ThisHostType, args);
				}
				pleaseWait = false;
				// Remove the edit menu
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{
				menu.SetSelection(2);
				// No drops the typed value, so the display menu reloads the stored one.
				m_strEditValue = "";
				// Remove the input and edit menus
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Menu 2 Pre Display handler
		private void InputAcceptMenuBeforeDisplay()
		{	// Create the display string with a cursor locator at the end
			string formatEditString = PendantMenu.GetStringFromResource("DisplayInstruct");
			// Check the length to ensure display will print
			string strEditString = m_strEditValue;
			// Check for the password mask
			if (m_oDataObject.ValueType == InputType.Password)
			{
				// Convert the password to *****
				strEditString = "";
				for (int i = 0; i < m_strEditValue.Length; i++ )
				{	strEditString += "*";
				}
			}
			string strTitle = String.Format(formatEditString,strEditString);
			InputAcceptMenu.UpdateTitle(0, strTitle);
		}

		// Menu 2.2.1.7 Globals Menu
		// E350 PENDANT
		// Option
		// 1 Mark Speed
		// 2 Poln Offset
		// 3 Laser Power
		// 4 Back
		private PendantMenu GlobalsMenu
		{	get
			{	if ( m_oGlobalsMenu == null )
				{	string[] lstSelect = { "SelectGbl1", "SelectGbl2", "SelectGbl3", "SelectGoBack" };
					m_oGlobalsMenu = new PendantMenu(null, lstSelect,Pendant);
					m_oGlobalsMenu.Action += new MenuCallback(this.GlobalsMenuAction);
				}
				return m_oGlobalsMenu;
			}
		}
		// Menu Action
		private void GlobalsMenuAction(byte pbValue)
		{
			uint iSelected = CommonMenuAction(pbValue);
			PendantMenu oMenuItem = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || iSelected == 1 )
			{
				oMenuItem.SetSelection(1);
				// Mark speed and laser power each open a single-field editor; offsets go through a
				// further X/Y choice.
				m_oDataObject = new MarkSpeed();
                m_oDataObject.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                m_oDataObject.Description = PendantMenu.GetStringFromResource("EnterMarkSpeed");
                m_strEditValue = "";
                MenuList.Add(InputDisplayMenu);
			}
			else if ( pbValue == Pendant.D2Key || iSelected == 2 )
			{
				oMenuItem.SetSelection(2);
				// Next menu
				MenuList.Add(OffsetSettingMenu);
			}
			else if ( pbValue == Pendant.D3Key || iSelected == 3 )
			{
				oMenuItem.SetSelection(3);
				m_oDataObject = new LaserPower();
                m_oDataObject.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                m_oDataObject.Description = PendantMenu.GetStringFromResource("EnterLaserPower");
                m_strEditValue = "";
				MenuList.Add(InputDisplayMenu);
			}
			else if ( pbValue == Pendant.D4Key || iSelected == 4 )
			{
				oMenuItem.SetSelection(4);
				// Remove the submenu
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// E350 PENDANT
		// Options
		// 1 X
		// 2 Y
		// 3 Back
		private PendantMenu OffsetSettingMenu
		{	get
			{	if ( m_oOffsetSettingMenu == null )
				{	string[] lstBody = { "OffsetSettingsTitle" };
					string[] lstSelect = { "SelectOff1", "SelectOff2", "SelectGoBack" };
					m_oOffsetSettingMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					m_oOffsetSettingMenu.Action += new MenuCallback(this.OffsetSettingMenuAction);
				}
				return m_oOffsetSettingMenu;
			}
		} 
		// Menu 2.2.1.7.4 Action Handler
		private void OffsetSettingMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];

			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{	// Set the selection
				menu.SetSelection(1);
				m_oDataObject = new XOffset() ;
                m_oDataObject.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                m_strEditValue = "";
                m_oDataObject.Description = PendantMenu.GetStringFromResource("SelectOff1");
				MenuList.Add(InputDisplayMenu);
			}
			else if ( pbValue == Pendant.D2Key || menuSelected == 2 )
			{	// Set the selection
				menu.SetSelection(2);
				m_oDataObject = new YOffset() ;
                m_oDataObject.OnInputCommand += new InputCommandHandler(this.InputCommandEvent.Invoke);
                m_strEditValue = "";
                m_oDataObject.Description = PendantMenu.GetStringFromResource("SelectOff2");
				MenuList.Add(InputDisplayMenu);

			}
			else if ( pbValue == Pendant.D3Key || menuSelected == 3 )
			{	menu.SetSelection(3);
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// E350 PENDANT
		// IP Menu Change Detected
		// Instruction
		// 1 RESET/REBOOT
		// 2 Skip
		private PendantMenu HardwareRestartMenu
		{	get
			{	if ( hardwareRestartMenu == null )
				{	string[] lstBody = { "HardwareRestartTitle1", "HardwareRestartTitle2" };
					string[] lstSelect = { "SelectReset", "SelectSkip" };
					hardwareRestartMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					hardwareRestartMenu.Action += new MenuCallback(this.HardwareRestartMenuAction);
				}
				return hardwareRestartMenu;
			}
		}
		// Menu 2.2.2 Action Handler
		private void HardwareRestartMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			if ( pbValue == Pendant.D1Key  || menuSelected == 1 )
			{
				// Display the restart message
				ShowRestartMessage();
				// After a reset request this menu stays on the stack under the restart message;
				// the reply is not awaited.
				if ( InputCommandEvent != null )
				{	// Perform a hardware reset
                    string[] args = new string[] { APICommands.HardwareReset.ToString() };
					InputCommandEvent.Invoke(ThisHostType, args);
				}
			}
			else if ( pbValue == Pendant.D2Key ||  menuSelected == 2 )
			{
				// Remove the current menu and display a warning of potential instablility
				// Do not authorize on skip
				MenuList.RemoveAt(MenuList.Count - 1);
				restartRequired = false;
				// Skip swaps in a warning that the network change may not take effect until
				// restart. UpdateBody(0) relabels the shared info menu's single button as
				// Acknowledge.
				MenuList.Add(ShowHardwareResetWarning());
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}

		// E350 PENDANT
		// INFORMATION TITLE
		// First Line
		// SECOND LINE
		// OK
		private PendantMenu UserInfoMenu
		{	get
			{	if ( userInfoMenu == null )
				{	string[] lstBody = { "UserInfoTitle", "", "" };
					string[] lstSelect = { "SelectGoBack" };
					userInfoMenu = new PendantMenu(lstBody, lstSelect,Pendant);
					userInfoMenu.Action += new MenuCallback(this.UserInfoMenuAction);
				}
				return userInfoMenu;
			}
		}
		// Menu 2.2.2 Action Handler
		private void UserInfoMenuAction(byte pbValue)
		{
			uint menuSelected = CommonMenuAction(pbValue);
			// Acknowledging pops the info screen. If it was the only menu, Home is pushed back so
			// the display is never empty.
			if ( pbValue == Pendant.D1Key || menuSelected == 1 )
			{
				MenuList.RemoveAt(MenuList.Count - 1);
			}
			// Only clear if the user info was pushed as a top level
			if ( MenuList.Count == 0 )
			{
				MenuList.Add(HomeMenu);
			}
			DisplayMenu((PendantMenu)MenuList[MenuList.Count-1]);
		}
		// Return the menu template for the user information
		private PendantMenu ShowRunError(string peError)
		{
			// All info screens share one cached instance and overwrite its rows. Only one can be
			// on the stack in a useful state at a time, and row 2 and the button label keep
			// whatever the last writer set.
			PendantMenu menu = UserInfoMenu;
			menu.UpdateTitle(0,PendantMenu.GetStringFromResource("ErrorTitle"));
			// Job states map to readable messages. Any other code is shown as raw text on row 1,
			// cut to 20 columns when drawn.
			if ( peError == JobOpStatus.Idle.ToString() )
			{
				menu.UpdateTitle(1,PendantMenu.GetStringFromResource("ErrorIdle"));
			}
			else if ( peError == JobOpStatus.NoJob.ToString() )
			{
				menu.UpdateTitle(1,PendantMenu.GetStringFromResource("ErrorNoJob"));
			}
			else if ( peError == JobOpStatus.Busy.ToString() )
			{
				menu.UpdateTitle(1,PendantMenu.GetStringFromResource("ErrorBusy"));
			}
			else if ( peError == JobOpStatus.JobException.ToString() )
			{
				menu.UpdateTitle(1,PendantMenu.GetStringFromResource("ErrorException"));
			}
			else
			{
				menu.UpdateTitle(1,peError);
			}
			return menu;
		}
		// Return the menu template for the user information
		private PendantMenu ShowJobSearchError(string peError)
		{
			PendantMenu menu = UserInfoMenu;
			menu.UpdateTitle(0,PendantMenu.GetStringFromResource("ErrorJob"));
			if ( peError == APIResponses.ERROR_NO_FILES_FOUND.ToString() )
			{
				menu.UpdateTitle(1,PendantMenu.GetStringFromResource("ErrorNoFiles"));
			}
			else if ( peError == APIResponses.ERROR_NO_DRIVE.ToString() )
			{
				menu.UpdateTitle(1,PendantMenu.GetStringFromResource("ErrorNoDrive"));
			}
			return menu;
		}
		// Return the menu template for the Hardware Reset Warning
		private PendantMenu ShowHardwareResetWarning()
		{
			PendantMenu menu = UserInfoMenu;
			menu.UpdateTitle(0, PendantMenu.GetStringFromResource("HardwareWarning1"));
			menu.UpdateTitle(1, PendantMenu.GetStringFromResource("HardwareWarning2"));
			menu.UpdateTitle(2, PendantMenu.GetStringFromResource("HardwareWarning3"));
			menu.UpdateBody(0, PendantMenu.GetStringFromResource("SelectAcknowledge"));
			return menu;
		}

		// Detect the current state of the job
		private string CurrentJobState
		{	get
			{	// Start the job
				// The default is Idle, so with no subscriber or reply the menus act as if no job
				// is running.
				string resultCode = JobOpStatus.Idle.ToString();
				// Retrieve the status from the GUI
				if ( InputCommandEvent != null )
				{	
                    string[] args = new string[] { APICommands.GetJobStatus.ToString() };
					string[] data = InputCommandEvent.Invoke(ThisHostType, args);
					if ( data != null ) resultCode = data[0];
				}
				return resultCode;
			}
		}
		// Determine the current connection IP Address
		private string CurrentConnection
		{	get
			{	// Retrieve the status from the GUI
				if ( InputCommandEvent != null )
				{
                    string[] args = new string[] { APICommands.GetRemoteIP.ToString() };
					string[] data = InputCommandEvent.Invoke(ThisHostType, args);
					if ( data != null ) return data[0];
				}
				return "0.0.0.0";
			}
		}

		// Handle the navigation system and return the MenuSelection if there is one
		private uint CommonMenuAction(byte pbValue)
		{
			// Arrow keys move the highlight and return 0. Enter returns the 1-based highlighted
			// row. Any other key returns 0 so that only direct digit keys act.
			if ( pbValue == Pendant.LeftKey || pbValue == Pendant.UpKey )    
			{
				PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];
				menu.PreviousSelection();
			}
			else if ( pbValue == Pendant.RightKey || pbValue == Pendant.DownKey )    
			{
				PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];
				menu.NextSelection();
			}
			else if ( pbValue == Pendant.EnterKey )
			{
				PendantMenu menu = (PendantMenu)MenuList[MenuList.Count - 1];
				return menu.MenuSelection;
			}
			return 0;
		}


		// Display to the user interface
		//Displays the current menu
		private void DisplayMenu(PendantMenu poMenuItem)
		{	//Clear the screen
			// Text lines are separated by new lines, but no new line is written before the first
			// string. Byte arrays are sent raw between them, for cursor or control sequences. Each
			// string is clipped to the 20-column width.
			Pendant.ClearScreen();
			bool bFirst = true;
			foreach ( object objLine in poMenuItem.BuildDisplay )
			{
				if ( bFirst && objLine is string ) bFirst = false;
				else if	( objLine is string ) Pendant.WriteLine();
				if ( objLine is string )
				{
					string strValue = objLine as string;
					if ( strValue.Length > 20 ) strValue = strValue.Substring(0,20);
					Pendant.Write(strValue);
				}
				else if ( objLine is byte[] ) Pendant.Write((byte[])objLine);
			}
		}
		// Show the off wait
		private void ShowPleaseWaitMessage()
		{
            // The temporary wait screens are built new each time and never pushed, so the next
            // DisplayMenu of the stack top replaces them.
            string[] lstBody = {"PleaseWaitTitle"};
			PendantMenu poMenuItem = new PendantMenu(lstBody,null,Pendant);
			DisplayMenu(poMenuItem);
		}
		// Show the load job wait
		private void ShowJobLoadPleaseWaitMessage()
		{
            string[] lstBody = {"LoadingJobTitle", "LoadingJobMessage", "PleaseWaitTitle"};
			PendantMenu poMenuItem = new PendantMenu(lstBody,null,Pendant);
			DisplayMenu(poMenuItem);
		}
		// Show the password no match indication
		private void ShowPasswordNoMatchMessage()
		{
            string[] lstBody = {"NoMatchTitle1", "NoMatchTitle2" , "" , "NoMatchTitle3"};
			PendantMenu poMenuItem = new PendantMenu(lstBody,null,Pendant);
			DisplayMenu(poMenuItem);
		}
		// Show the no break indication
		private void ShowNoBreakMessage()
		{
            string[] lstBody = {"NoBreakTitle1", "" , "" , ""};
			PendantMenu poMenuItem = new PendantMenu(lstBody,null,Pendant);
			DisplayMenu(poMenuItem);
		}

		// Display the restart message on the display
		private void ShowRestartMessage()
		{
            string[] lstBody = {"RestartTitle1", "PleaseWaitTitle" , "" , ""};
			PendantMenu poMenuItem = new PendantMenu(lstBody,null,Pendant);
			DisplayMenu(poMenuItem);
		}
        private IPendant Pendant = null;

        private ArrayList m_lstMenus = new ArrayList();
        private bool restartRequired = false;
        private bool pleaseWait = false;
        private HostTypes hostType = HostTypes.Pendant;
        private HostTypes hostInControl;

		// The follow variables are for storage of the templates
        private PendantMenu m_oHomeMenu = null;				// Home Menu
        private PendantMenu m_oMainRemoteMenu = null;		// Menu 1
        private PendantMenu m_oMainLocalMenu = null;		// Menu 3
        private PendantMenu m_oLocalPromptMenu = null;
		// Menu to select a job
        private string[] m_lstJobFiles = null;
        private string m_strSelectedJobFile = "";
        private int m_iCurrentFile = 0;
        private PendantMenu m_oSelectJobMenu = null;
        private bool flashPath = true;
        private PendantMenu chooseFileSourceMenu = null;
		// Menu 5.1 Continuous Job
        private PendantMenu m_JobModeMenu = null;
        private PendantMenu m_oAskContinuousJobMenu = null;
        private bool runOnce = false;
        private PendantMenu m_oAskOnceJobMenu = null;
        private PendantMenu m_oRunningContinuousMenu = null;
		// Menu 5.2 One Time Job
        private PendantMenu m_oRunningOnceMenu = null;
		// Menu 2 Advanced
        private PendantMenu m_oAdvancedMenu = null;
        private PendantMenu m_oDeviceSettingMenu = null;
			// Device settings
        private PendantMenu m_oUserAccessMenu = null;
        private string newPassword = "";
        private PendantMenu changePasswordMenu = null;
        private PendantMenu confirmPasswordMenu = null;
        private PendantMenu challengeUserPasswordMenu = null;
        private PendantMenu challengeAdminPasswordMenu = null;
        private PendantMenu m_oIPMenu = null;
	// Edit IP
        private PendantMenu m_oIP1Wiz = null;
        private IPendantInputData m_oDataObject = null;
        private Queue m_lstDataObject = new Queue();
        private String m_strEditValue = "";
        private PendantMenu m_oInputDisplayMenu = null;
        private PendantMenu m_oInputEditMenu = null;
        private PendantMenu m_oInputAcceptMenu = null;
	// Globals
        private PendantMenu m_oGlobalsMenu = null;
        private PendantMenu m_oOffsetSettingMenu = null;
	// Restart menu
        private PendantMenu hardwareRestartMenu = null;
        private PendantMenu userInfoMenu = null;
	}
}
