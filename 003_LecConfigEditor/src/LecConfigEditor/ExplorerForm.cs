/*
 * Finds EC1000 targets on the network, reads each target's numbered fix data sets as XML text and
 * parses them into Parameter lists by set type. The user browses and edits these in a tree and a
 * list view, and changed sets are written back to the targets. Menu handlers only raise flags, and
 * the one-second timer then runs the load or save on the window's thread. After a load,
 * explorerFormLoad builds the tree from m_oTargetDataList, and edits go into the tree's Parameter
 * tags and raise m_bDataModified. A save first copies flagged tree values into the lists, then
 * rebuilds each set's XML and writes the flagged sets. m_oSession, curList and strFormatData are
 * shared between these steps.
 */
namespace LecConfigEditor
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Drawing;
    using System.Collections;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Threading;

    /// <summary>
    /// Main window, holding the loaded target data, the tree of targets, sets and parameters, and
    /// the list view that shows whichever tree node is selected.
    /// </summary>
    public class ExplorerForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set by Main before Application.Run, so it refers to the running window; the constructor
        /// itself does not set it.
        /// </summary>
        public static ExplorerForm Instance;
        /// <summary>
        /// Lets the first AfterSelect pass without replacing treeLabel, so the wait text shown at
        /// start stays until a later selection.
        /// </summary>
        bool bFirstTime = true;

        /// <summary>
        /// Image indexes for tree nodes and list rows. The tree and the small list icons share
        /// treeViewImageList, and the large icons use largeImageList.
        /// </summary>
        private const int DISTRICTIMAGE = 0;
		private const int TARGETIMAGE = 1;
		private const int MEMBERIMAGE = 2;
        private const int METHODIMAGE = 3;

        /// <summary>
        /// The wait dialog, when present, is closed and cleared at the end of LoadAllEC1000s and
        /// SaveAllEC1000s.
        /// </summary>
        private WaitDialog wd;
        private bool bLaunchWaitDialog;
        private bool bKillWaitDialog;
        /// <summary>
        /// Work flags. Menu handlers and LoadData_thread set them, and Tick_Event clears each one
        /// before running its work.
        /// </summary>
        private bool bStartLoadAllEC1000s = false;
        private bool bStartSaveAllEC1000s = false;
        private bool bStartLoadData = false;
        /// <summary>
        /// Raised by ValidateSaveParam, MarkAsChanged and a failed save, and cleared by a target
        /// load and at the start of a save. menuItem5_Click does nothing while it is false, and
        /// LoadData_thread asks before discarding edits while it is true.
        /// </summary>
        public  bool m_bDataModified = false;

		/// <summary>
		/// Overwritten by ECUtils.GetLocalIPAddress in the constructor, before ECBroadcast and any
		/// ECSession are built with it.
		/// </summary>
		private string m_strLocalAddress = "192.168.101.22";

        /// <summary>
        /// Created once in the constructor. Each target load reads the current target's address and
        /// port from it after ReadSysInfo.
        /// </summary>
        private ECBroadcast m_oBroadcast;
        /// <summary>
        /// The most recent session, replaced by every target load and every target save and not set
        /// back to null after Detach. LoadDataFromXML and LoadDataToXML do nothing while it is
        /// null, and LoadDataFromXML takes set types and storage names from it.
        /// </summary>
        private ECSession m_oSession;

        /// <summary>
        /// One TargetData per target that was found and whose session attached, in the order the
        /// search listed them. Only a new target load clears it.
        /// </summary>
        private ArrayList m_oTargetDataList = new ArrayList();
        /// <summary>
        /// The parameter list that LoadParamFromXML appends to. It is pointed at a set's list only
        /// when that list is created, so later calls for the same set rely on it still pointing
        /// there.
        /// </summary>
        private ArrayList curList = null;        

        private string openFileName;
        private string folderName;
        private bool fileOpened;

        /// <summary>
        /// Text of the format file for the set being parsed. Like curList, it is kept between
        /// LoadParamFromXML calls, and it is empty when the format file was not found.
        /// </summary>
        private string strFormatData = "";
        /// <summary>
        /// Directory that format files are read from; the constructor replaces this default with
        /// the working directory at start.
        /// </summary>
        private string path = ".\\";  // Default to current directory

        /// <summary>
        /// Marker stored in Pvalue and Pdescr of parameters that stand for a parent element rather
        /// than a value. LoadDataToXML writes nothing for them but passes their name as the parent
        /// of the following parameters. CopyTreeViewToTargetDataList uses them to tell apart
        /// same-named parameters in different sections.
        /// </summary>
        private const String strParentElement = "*************************";

        private System.Windows.Forms.ContextMenu listContextMenu;
		private System.Windows.Forms.MenuItem largeIconsItem;
		private System.Windows.Forms.MenuItem smallIconsItem;
		private System.Windows.Forms.MenuItem listItem;
		private System.Windows.Forms.MenuItem detailsItem;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem fileItem;
		private System.Windows.Forms.Panel panel;
		private System.Windows.Forms.Splitter splitter;
		private System.Windows.Forms.TreeView EC1000Tree;
		private System.Windows.Forms.Label treeLabel;
		private System.Windows.Forms.ImageList treeViewImageList;
		private System.Windows.Forms.ListView EC1000List;
		private System.Windows.Forms.ImageList largeImageList;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem menuItem5;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.MenuItem menuItem3;

		/// <summary>
		/// Order matters: the local address must be read before ECBroadcast is built with it. path
		/// is captured before any dialog can change the current directory, because openFileDialog1
		/// does not restore it and format files are looked up under path. The search is left to the
		/// timer, so the form opens before it starts.
		/// </summary>
		public ExplorerForm()
		{
			// The controls are created here, and the rest of the constructor and every later
			// method refer to them.
			InitializeComponent();
            ECUtils.ConsoleInit();

            // Check for cross threads exceptions
            Control.CheckForIllegalCrossThreadCalls = false;

			// Get IP address of this local LEC cable
            ECUtils.GetLocalIPAddress(out m_strLocalAddress);

            // Save our current path for later.
            path = Directory.GetCurrentDirectory();

            // Attach to ECBroadcast; when that fails m_oBroadcast stays null, and the load below
            // reports that no target was found.
            try
            {
                // The broadcast object is bound to the local address read just above.
                m_oBroadcast = new ECBroadcast(m_strLocalAddress);
            }
            catch (Exception)
            {
            }

            // Go look for the ECUtils that we would be allowed to talk to.
            LoadData_click(null,null);
        }

		/// <summary>
		/// The designer's components (main menu, image lists, timer) are disposed only on an
		/// explicit Dispose, not from a finalizer; the base form then releases its own controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Designer layout. The File items map to LoadData_click (target load), menuItem5_Click
		/// (target save), menuItem1_Click and menuItem2_Click (local file load and save) and
		/// menuItem4_Click (close). The list's context menu switches the view, and timer1 starts
		/// enabled with a 1000 ms interval.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExplorerForm));
            this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
            this.fileItem = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.listItem = new System.Windows.Forms.MenuItem();
            this.listContextMenu = new System.Windows.Forms.ContextMenu();
            this.largeIconsItem = new System.Windows.Forms.MenuItem();
            this.smallIconsItem = new System.Windows.Forms.MenuItem();
            this.detailsItem = new System.Windows.Forms.MenuItem();
            this.panel = new System.Windows.Forms.Panel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.treeLabel = new System.Windows.Forms.Label();
            this.EC1000Tree = new System.Windows.Forms.TreeView();
            this.treeViewImageList = new System.Windows.Forms.ImageList(this.components);
            this.splitter = new System.Windows.Forms.Splitter();
            this.EC1000List = new System.Windows.Forms.ListView();
            this.largeImageList = new System.Windows.Forms.ImageList(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.fileItem});
            // 
            // fileItem
            // 
            this.fileItem.Index = 0;
            this.fileItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem3,
            this.menuItem5,
            this.menuItem1,
            this.menuItem2,
            this.menuItem4});
            this.fileItem.Text = "&File";
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 0;
            this.menuItem3.Text = "Load Target Data";
            this.menuItem3.Click += new System.EventHandler(this.LoadData_click);
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 1;
            this.menuItem5.Text = "Save Target Data";
            this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 2;
            this.menuItem1.Text = "Load Local Data";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 3;
            this.menuItem2.Text = "Save Local Data";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 4;
            this.menuItem4.Text = "Close Editor";
            this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
            // 
            // listItem
            // 
            this.listItem.Index = 2;
            this.listItem.RadioCheck = true;
            this.listItem.Text = "List";
            this.listItem.Click += new System.EventHandler(this.listClick);
            // 
            // listContextMenu
            // 
            this.listContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.largeIconsItem,
            this.smallIconsItem,
            this.listItem,
            this.detailsItem});
            this.listContextMenu.Popup += new System.EventHandler(this.listContextMenu_Popup);
            // 
            // largeIconsItem
            // 
            this.largeIconsItem.Index = 0;
            this.largeIconsItem.RadioCheck = true;
            this.largeIconsItem.Text = "Large Icons";
            this.largeIconsItem.Click += new System.EventHandler(this.largeIconsClick);
            // 
            // smallIconsItem
            // 
            this.smallIconsItem.Index = 1;
            this.smallIconsItem.RadioCheck = true;
            this.smallIconsItem.Text = "Small Icons";
            this.smallIconsItem.Click += new System.EventHandler(this.smallIconsClick);
            // 
            // detailsItem
            // 
            this.detailsItem.Index = 3;
            this.detailsItem.RadioCheck = true;
            this.detailsItem.Text = "Details";
            this.detailsItem.Click += new System.EventHandler(this.detailsClick);
            // 
            // panel
            // 
            this.panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel.Controls.Add(this.progressBar1);
            this.panel.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(696, 32);
            this.panel.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(496, 3);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(187, 23);
            this.progressBar1.TabIndex = 5;
            // 
            // treeLabel
            // 
            this.treeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.treeLabel.Location = new System.Drawing.Point(0, 5);
            this.treeLabel.Name = "treeLabel";
            this.treeLabel.Size = new System.Drawing.Size(466, 23);
            this.treeLabel.TabIndex = 1;
            this.treeLabel.Text = "Please Wait while we search for EC1000 targets and load their configurations";
            // 
            // EC1000Tree
            // 
            this.EC1000Tree.Dock = System.Windows.Forms.DockStyle.Left;
            this.EC1000Tree.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.EC1000Tree.ImageIndex = 0;
            this.EC1000Tree.ImageList = this.treeViewImageList;
            this.EC1000Tree.Location = new System.Drawing.Point(0, 32);
            this.EC1000Tree.Name = "EC1000Tree";
            this.EC1000Tree.SelectedImageIndex = 0;
            this.EC1000Tree.Size = new System.Drawing.Size(232, 389);
            this.EC1000Tree.TabIndex = 2;
            this.EC1000Tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.EC1000TreeSelect);
            this.EC1000Tree.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.ExpandTree_click);
            // 
            // treeViewImageList
            // 
            this.treeViewImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("treeViewImageList.ImageStream")));
            this.treeViewImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.treeViewImageList.Images.SetKeyName(0, "");
            this.treeViewImageList.Images.SetKeyName(1, "");
            this.treeViewImageList.Images.SetKeyName(2, "");
            // 
            // splitter
            // 
            this.splitter.Location = new System.Drawing.Point(232, 32);
            this.splitter.Name = "splitter";
            this.splitter.Size = new System.Drawing.Size(3, 389);
            this.splitter.TabIndex = 3;
            this.splitter.TabStop = false;
            // 
            // EC1000List
            // 
            this.EC1000List.ContextMenu = this.listContextMenu;
            this.EC1000List.Dock = System.Windows.Forms.DockStyle.Fill;
            this.EC1000List.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.EC1000List.ForeColor = System.Drawing.SystemColors.WindowText;
            this.EC1000List.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.EC1000List.LargeImageList = this.largeImageList;
            this.EC1000List.Location = new System.Drawing.Point(235, 32);
            this.EC1000List.Name = "EC1000List";
            this.EC1000List.Size = new System.Drawing.Size(461, 389);
            this.EC1000List.SmallImageList = this.treeViewImageList;
            this.EC1000List.TabIndex = 4;
            this.EC1000List.UseCompatibleStateImageBehavior = false;
            this.EC1000List.ItemActivate += new System.EventHandler(this.EditParam);
            this.EC1000List.SelectedIndexChanged += new System.EventHandler(this.EC1000List_SelectedIndexChanged);
            // 
            // largeImageList
            // 
            this.largeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("largeImageList.ImageStream")));
            this.largeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.largeImageList.Images.SetKeyName(0, "");
            this.largeImageList.Images.SetKeyName(1, "");
            this.largeImageList.Images.SetKeyName(2, "");
            this.largeImageList.Images.SetKeyName(3, "");
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.Tick_Event);
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.SelectedPath = ".\\";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "xml";
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "xml files (*.xml)|*.xml";
            this.openFileDialog1.InitialDirectory = ".\\";
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "xml";
            this.saveFileDialog1.FileName = "saveFileDialog1";
            this.saveFileDialog1.Filter = "xml files (*.xml)|*.xml";
            this.saveFileDialog1.InitialDirectory = ".\\";
            // 
            // ExplorerForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 16);
            this.ClientSize = new System.Drawing.Size(696, 421);
            this.Controls.Add(this.EC1000List);
            this.Controls.Add(this.splitter);
            this.Controls.Add(this.EC1000Tree);
            this.Controls.Add(this.treeLabel);
            this.Controls.Add(this.panel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.mainMenu;
            this.Name = "ExplorerForm";
            this.Text = "Halvorsen Optics Ltd.  -  Configuration Editor";
            this.Resize += new System.EventHandler(this.ExplorerForm_Resize);
            this.DoubleClick += new System.EventHandler(this.ExplorerForm_DoubleClick);
            this.Load += new System.EventHandler(this.explorerFormLoad);
            this.panel.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// Detaches the broadcast when one was created. It runs just before the window closes
        /// because no target was found.
        /// </summary>
        private void LecEC1000Closing()
        {
            if (m_oBroadcast != null)
                m_oBroadcast.Detach();
        }

        // Detect all EC1000s on LAN and read the matching XML formated configuration files
        private int LoadAllEC1000s()
        {
            // Returns the number of targets the last search reported, not the number loaded: a
            // target whose session fails to attach is left out of m_oTargetDataList but still
            // counted. A return of 0 covers a missing broadcast, a failed last search or an empty
            // result, and LoadData_thread then closes the window.
            string strEC1000List = "Empty";
            int     targetCount = 0;
            uint    rc = 0;
            uint okTargetCnt = 0;

            if (m_oBroadcast == null)
            {
                Console.WriteLine("\nLecConfigEditor: ERROR iBroadcast not created. ");
                return 0;
            }

            // Set Progress Bar.
            progressBar1.Visible = true;
            // Ten search rounds move the bar from 1 toward its maximum of 10. PerformStep stops at
            // Maximum, so the final step does not overflow it.
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 10;
            progressBar1.Value = 1;
            progressBar1.Step = 1;

            // Ignore errors because of possible network delays, put in a search retry loop for resiliency. 
            for (int s=0;s<10;s++)
            {
                // Only the last round's result counts, because rc, targetCount and strEC1000List
                // are overwritten each time; the loop succeeds if the tenth search does.
                rc = m_oBroadcast.SearchEC1000s(out targetCount, out strEC1000List, 1);

                // Update Progress Bar.
                progressBar1.PerformStep();
                // Refresh repaints immediately. The loop runs on the window's thread, so painting
                // would otherwise wait until the method returns.
                this.Refresh();
            }

            // The bar is hidden again before the per-target reads, and each of those reads shows
            // and resets it.
            progressBar1.Visible = false;

            if (rc != 0)
                return 0;

            // strEC1000List holds the search result as XML. The i-th LEC element's name attribute
            // gives each target's name, so a targetCount of 3 reads LEC elements 0, 1 and 2.
            for (int i=0;i<targetCount;i++)
            {
                TargetData oTargetData = new TargetData();

                ECUtils.ReadFromXML(strEC1000List,i, "LEC", "name",out oTargetData.TargetName);

                Console.WriteLine("\nLecConfigEditor: Target found: "+oTargetData.TargetName);

                // Go read the ECs configurations data and save it all inside oTargetData
                if ( oTargetData.TargetName != null && GetEC1000Data(oTargetData) )
                {
                    // Only targets with a name and an attached session are kept and counted in
                    // okTargetCnt.
                    okTargetCnt++;
                    m_oTargetDataList.Add(oTargetData);
                }
            }
            
            // Kill wait dialog
            if (wd != null)
            {
                wd.Close();
                wd = null;
            }

            // The label shows okTargetCnt, which can be lower than the count returned below.
            treeLabel.Text =  "Data Loading done... Targets loaded: " + okTargetCnt;

            return targetCount;
        }

        // Load all data from an EC1000
        private bool GetEC1000Data(TargetData oTargetData)
        {
            // Returns false only when there is no broadcast or the session will not attach. A set
            // that fails to read still lets the target return true: its text stays empty, a
            // message is shown, and LoadDataFromXML is not called, so its type and storage name
            // are not recorded.
            if (m_oBroadcast != null)
            {
                string strEC1000Data;

                // ReadSysInfo comes before the session is built, because the session takes
                // strCurrECAddress and iCurrECPortNumber from m_oBroadcast.
                m_oBroadcast.ReadSysInfo(oTargetData.TargetName, out strEC1000Data);

                // Set Progress Bar.
                progressBar1.Visible = true;
                // The bar of 10 gets one step on attach, one per set and one at the end. If there
                // are more sets than that, the bar simply stays at its maximum.
                progressBar1.Minimum = 0;
                progressBar1.Maximum = 10;
                progressBar1.Value = 1;
                progressBar1.Step = 1;

                // A new session for each target, addressed with what ReadSysInfo just left in the
                // broadcast; it remains in m_oSession after this method.
                m_oSession = new ECSession(m_strLocalAddress,
                                           m_oBroadcast.strCurrECAddress,
                                           m_oBroadcast.iCurrECPortNumber);

                if (m_oSession != null && m_oSession.Attach())
				{
                    // Update Progress Bar.
                    progressBar1.PerformStep();
                    this.Refresh();

                    // Address and port are copied into the target, so SetEC1000Data can reconnect
                    // later without searching again.
                    oTargetData.strECAddress = m_oBroadcast.strCurrECAddress;
                    oTargetData.iECPortNumber = m_oBroadcast.iCurrECPortNumber;

                    // All four per-set arrays are sized FIXDATACOUNT and indexed by set number,
                    // and every later method uses the same index i for a set across them.
                    oTargetData.bFixDataChanged = new bool[ECSession.FIXDATACOUNT];
                    oTargetData.FixDataType = new ECSession.eFixDataType[ECSession.FIXDATACOUNT];
                    oTargetData.StorageNames = new string[ECSession.FIXDATACOUNT];
                    oTargetData.strFixDatas = new string[ECSession.FIXDATACOUNT];

                    for (int i=0;i<ECSession.FIXDATACOUNT;i++)
                    {
                        oTargetData.bFixDataChanged[i] = false;  // Set to unmodified flag
                        oTargetData.strFixDatas[i] = "";
                    
                        // A result code of 0 means the set was read, and only then is its XML
                        // parsed into a parameter list.
                        uint rc = m_oSession.ReadFixData(out oTargetData.strFixDatas[i], i);
                        if (rc == 0)
                        {
                            LoadDataFromXML(oTargetData,oTargetData.strFixDatas[i],i);
                        }
                        else
                        {
                            // The failure is shown on the console and in a message box, and the
                            // loop goes on with the next set.
                            Console.WriteLine("Error: "+rc + " while reading fix data, unable to read '"+m_oSession.StorageName(i)+"' from target: "+oTargetData.TargetName);
                            MessageBox.Show("Error: "+rc + " while reading fix data, unable to read '"+m_oSession.StorageName(i)+"' from target: "+oTargetData.TargetName,"LecConfigEditor: Load data");
                        }

                        // Update Progress Bar.
                        progressBar1.PerformStep();
                        this.Refresh();
                    }

                    // Detach follows the last set; the session object stays in m_oSession.
                    m_oSession.Detach();

                    // Update Progress Bar.
                    progressBar1.PerformStep();

                    progressBar1.Visible = false;
                    this.Refresh();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one Parameter for an element or an attribute and appends it to the list for the
        /// set's type, creating that list and loading its format file the first time. The defaults
        /// (ReadOnly type, Controller usage) stay only when no format text is available; otherwise
        /// the fields are read from the format element of the same name. A null value adds nothing.
        /// </summary>
        private void LoadParamFromXML(TargetData oTargetData, int iFixDataIndex, string strElementName, int iAttribCnt, string strAttributeName, string strValue)
        {
            if (strValue == null)
                return;

            Parameter param = new Parameter();

            param.Pdescr = "description";
            param.Ptype =  "ReadOnly";
            param.Pusage = "Controller";
            param.Pchanged = false; // Has not been modified yet

            param.Pname = strElementName;
            param.PattribCnt = iAttribCnt;
            param.Pattrib = strAttributeName;
            param.Pvalue = strValue;

            // Get the format associated with the element (from XML file)
            switch (oTargetData.FixDataType[iFixDataIndex])
            {
                // Each type creates its list and loads its format only while the list is null.
                // CORRECTION and CORRECTION2 both use CorFormat.xml but keep separate lists.
                case ECSession.eFixDataType.ADMIN :
                    if (oTargetData.m_oAdminList == null)
                    {
                        curList = oTargetData.m_oAdminList = new ArrayList();
                        LoadFormatFromXML("AdminFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.CONTROL :
                    if (oTargetData.m_oControlList == null)
                    {
                        curList = oTargetData.m_oControlList = new ArrayList();
                        LoadFormatFromXML("ControlFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.LENS :
                    if (oTargetData.m_oLensList == null)
                    {
                        curList = oTargetData.m_oLensList = new ArrayList();
                        LoadFormatFromXML("LensFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.LASER :
                    if (oTargetData.m_oLaserList == null)
                    {
                        curList = oTargetData.m_oLaserList = new ArrayList();
                        LoadFormatFromXML("LaserFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.USER :
                    if (oTargetData.m_oUserList == null)
                    {
                        curList = oTargetData.m_oUserList = new ArrayList();
                        LoadFormatFromXML("UserFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.CORRECTION :
                    if (oTargetData.m_oCorrectionList == null)
                    {
                        curList = oTargetData.m_oCorrectionList = new ArrayList();
                        LoadFormatFromXML("CorFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.CORRECTION2 :
                    if (oTargetData.m_oCorrection2List == null)
                    {
                        curList = oTargetData.m_oCorrection2List = new ArrayList();
                        LoadFormatFromXML("CorFormat.xml",out strFormatData);
                    }
                    break;

                case ECSession.eFixDataType.PERFORMANCE :
                    if (oTargetData.m_oPerformanceList == null)
                    {
                        curList = oTargetData.m_oPerformanceList = new ArrayList();
                        LoadFormatFromXML("GlobalFormat.xml",out strFormatData);
                    }
                    break;

                // An unknown type sets curList to null, so the parameter is dropped; strFormatData
                // keeps whatever text it last held.
                default:
                    curList = null;
                    break;
            }

            // Use the XML format file to tag our param
            if (strFormatData.Length != 0)
            {
                // The format file holds one element per parameter name, and its attributes give
                // the description, type, range and usage; the first element of that name is used.
                ECUtils.ReadFromXML(strFormatData, 0, strElementName, "Pdescr", out param.Pdescr);
                ECUtils.ReadFromXML(strFormatData, 0, strElementName, "Ptype", out param.Ptype);
                ECUtils.ReadFromXML(strFormatData, 0, strElementName, "Pmin", out param.Pmin);
                ECUtils.ReadFromXML(strFormatData, 0, strElementName, "Pmax", out param.Pmax);
                ECUtils.ReadFromXML(strFormatData, 0, strElementName, "Pusage", out param.Pusage);
                
                // An empty Ptype in the format marks a parent element. Its value and description
                // become strParentElement, so EditParam's default branch refuses to edit it and
                // LoadDataToXML skips it.
                if(param.Ptype == "") 
                {   
                    param.Pvalue = strParentElement;
                    param.Pdescr = strParentElement;
                }
            }
	
            // If we found it, add it to the config list
            if (curList != null)
                curList.Add(param);
            
		}

        // Load an XML formated configuration file for a particular fix data of a target
        private void LoadDataFromXML(TargetData oTargetData, string strFixData, int iFixDataIndex)
        {
            // Parses one set's XML into Parameters in document order: one per attribute, or one
            // per element without attributes. LoadDataToXML and CopyTreeViewToTargetDataList use
            // that order to pair repeated elements by position.
            if (m_oSession == null)
                return;

            // The type and storage name are recorded even for empty text, so the section still
            // shows in the tree. A section read from a local file keeps its target's storage name,
            // as m_oSession then belongs to the target loaded or saved last.
            oTargetData.FixDataType[iFixDataIndex] = m_oSession.FixDataType(iFixDataIndex);
            oTargetData.StorageNames[iFixDataIndex] = oTargetData.StorageNames[iFixDataIndex] ?? m_oSession.StorageName(iFixDataIndex);

            if (strFixData.Length == 0)
                return;

            // XMLData  ∊= {<element>,</element>,attrib="value",data}
        
            StringReader tRead = new StringReader(strFixData);
            // The text is read as a forward-only XML stream. The reader starts before the first
            // node, so the loop's first pass only advances it.
            XmlTextReader xTextReader = new XmlTextReader(tRead);               
            // With no resolver, external entities or DTDs named in the text are not fetched.
            xTextReader.XmlResolver = null;

            string strElementName = "";
            // bFirstChunk is true while an element without attributes has been seen but no value
            // has been recorded for it yet.
            bool bElemPending = true, bFirstChunk = false;

            while (bElemPending)
            {
                switch (xTextReader.NodeType)
                {
                    case XmlNodeType.Element:
                        
                        // A new element while the previous one is pending means the previous one
                        // had child elements instead of text. It is recorded with an empty value,
                        // which becomes a parent marker when its format Ptype is empty. For
                        // example, <A><B>5</B></A> yields A with "" and then B with 5.
                        if (bFirstChunk == true)
                            LoadParamFromXML(oTargetData, iFixDataIndex, strElementName, 0, null, "");

                        bFirstChunk = true;
                        strElementName = xTextReader.Name;
                        
                        // An element with attributes yields one parameter per attribute, each
                        // carrying the attribute count. Clearing bFirstChunk means any text inside
                        // it is not recorded. For example, <Axis a="1" b="2"/> yields Axis.a and
                        // Axis.b, each with PattribCnt 2.
                        if (xTextReader.AttributeCount != 0)
                        {
                            int iAttribCnt = xTextReader.AttributeCount;

                            bFirstChunk = false;
                            xTextReader.MoveToFirstAttribute();
                            do
                            {
                                LoadParamFromXML(oTargetData, iFixDataIndex, strElementName, iAttribCnt, xTextReader.Name, xTextReader.Value);
                            }
                            while (xTextReader.MoveToNextAttribute());
                        }

                        break;

                    case XmlNodeType.Text:
                        
                        // Only the first text node of a pending element is taken.
                        if (bFirstChunk == true)
                        {
                            bFirstChunk = false;
                            LoadParamFromXML(oTargetData, iFixDataIndex, strElementName, 0, null, xTextReader.Value);
                        }
                        break;

                    case XmlNodeType.EndElement:

                        // An element closed without text, such as <X></X>, is recorded with an
                        // empty value.
                        if (bFirstChunk == true)
                        {
                            bFirstChunk = false;
                            LoadParamFromXML(oTargetData, iFixDataIndex, strElementName, 0, null, "");  
                            // Treat EndElement as Blank element Text for now, will address if this changes 
                        }
                        break;

                    case XmlNodeType.EndEntity:
                    case XmlNodeType.XmlDeclaration:
                        break;
                }

                // Read returns false at the end of the text, which ends the loop.
                if (xTextReader.Read() == false)
                    break;
            }

            xTextReader.Close();

            tRead.Close();
        }

        // Loads the XML format file of a given fix data
        private bool LoadFormatFromXML(string strFormatName, out string strFormatData)
        {
            // Returns false and leaves strFormatData empty when the file is missing, after writing
            // a console line and showing a message box. Callers ignore the result and rely on the
            // empty text, which skips the format lookup.
            strFormatData = "";
            bool fileReadSuccessful = false;

            // See if our format file exists and read it into strFormatData
            string strFileName = path + "\\" + strFormatName;

            if (File.Exists(strFileName)) 
            {
                StreamReader sr = new StreamReader(strFileName);
                strFormatData = sr.ReadToEnd();
                sr.Close();
                fileReadSuccessful = true;
            } 
            else 
            {
                Console.WriteLine("ERROR: unable to find and open format file "+ strFileName);
                MessageBox.Show("ERROR: unable to find and open format file "+ strFormatName, "LecConfigEditor");
            }

            return fileReadSuccessful;
        }

        // Save all changed fix datas of EC1000s
        private bool SaveAllEC1000s()
        {
            // Every target is tried even after one fails, and the result is true only when all of
            // them saved. The tree is copied into the lists first because that copy is what sets
            // the per-set changed flags that SetEC1000Data goes by.
            bool bSaveAllEC1000sOk = true;

            // First copy treeview data into TargetList
            CopyTreeViewToTargetDataList();

            // Go save all of targets' fix data which are marked as changed
            foreach (TargetData oTargetData in m_oTargetDataList) 
            {
                Console.WriteLine("\nLecConfigEditor: Target found: " + oTargetData.TargetName);

                if (oTargetData.TargetName != null && SetEC1000Data(oTargetData) == false)
                {
                    bSaveAllEC1000sOk = false; // one save failed
                }
            }

            // Kill wait dialog
            if (wd != null)
            {
                wd.Close();
                wd = null;
            }

            treeLabel.Text = "Data Saving done...";

            return bSaveAllEC1000sOk;
        }

        // Save all flagged (modified) data of an EC1000
        private bool SetEC1000Data(TargetData oTargetData)
        {
            // The bar of 8 gets one step on attach, one per set and a final one, and it stops at
            // its maximum. Each set's text is rebuilt from its list, but only sets flagged as
            // changed are written. Returns false if the session cannot attach or any write fails;
            // the remaining sets are still tried.
            bool bSaveEC1000sOk = true;

            // Set Progress Bar.
            progressBar1.Visible = true;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 8;
            progressBar1.Value = 1;
            progressBar1.Step = 1;

			m_oSession = new ECSession(m_strLocalAddress,
				                       oTargetData.strECAddress,
				                       oTargetData.iECPortNumber);
			// The storage names of sets 2 to 7 come from this target's CONTROL set (index 1).
			m_oSession.UpdateStorageNames(oTargetData.strFixDatas[1]);

			// When attach fails no set is written, so every changed flag stays set for a later
			// save.
			if (m_oSession == null || m_oSession.Attach() == false) 
            {
                bSaveEC1000sOk = false;
                Console.WriteLine("Error: while saving fix data, unable to connect to target: " + oTargetData.TargetName);
                MessageBox.Show("Error: while saving fix data, unable to connect to target: " + oTargetData.TargetName, "LecConfigEditor: Save data");
            }
            else
            {
                // Update Progress Bar.
                progressBar1.PerformStep();
                this.Refresh();

                for (int i=0;i<ECSession.FIXDATACOUNT;i++)
                {
                    // LoadDataToXML updates strFixDatas[i] in place, so the local copy of every
                    // set, flagged or not, now holds the list's values.
                    LoadDataToXML(oTargetData, ref oTargetData.strFixDatas[i],i);

                    if (oTargetData.bFixDataChanged[i])
                    {
                        // The flag is cleared once the section is written, so a section whose
                        // write fails is sent again by the next save.
                        uint rc = m_oSession.WriteFixData(oTargetData.strFixDatas[i],i);
                        if (rc != 0)
                        {
                            Console.WriteLine("Error: "+rc + " while saving fix data, unable to write "+oTargetData.StorageNames[i] +" to target: "+oTargetData.TargetName);
                            MessageBox.Show("Error: "+rc + " while saving fix data, unable to write "+oTargetData.StorageNames[i]+" to target: "+oTargetData.TargetName,"LecConfigEditor: Save data");
                            bSaveEC1000sOk = false; // one save of fix data failed
                        }
                        else
                            oTargetData.bFixDataChanged[i] = false; // clear flag
                    }

                    // Update Progress Bar.
                    progressBar1.PerformStep();
                    this.Refresh();
                }

                m_oSession.Detach();
            }
        
            // Update Progress Bar.
            progressBar1.PerformStep();

            progressBar1.Visible = false;
            this.Refresh();

            return bSaveEC1000sOk;
        }

        // Create an XML formated configuration file for a particular fix data of a target
        private void LoadDataToXML(TargetData oTargetData, ref string strFixData, int iFixDataIndex)
        {
            // Values are written into the existing XML text rather than into new text, so a set
            // with empty text stays empty. WriteToXML receives the element's occurrence number,
            // the name of the last parent marker, and the element, attribute and value.
            if (m_oSession == null){
                 return;
            }

            if (strFixData.Length == 0){
                return;
            }

            // The list is chosen by the set's recorded FixDataType, and a set without a list keeps
            // its text as it is.
            ArrayList oConfigList = GetConfigList(oTargetData, iFixDataIndex);

            // XMLData  ∊ {<element>,</element>,attrib=”value”,data}
            if (oConfigList != null)
            {
                // Write each element back into XML file
                int iAttribCnt = 0;
                int iElementCnt = 0;
                string strLastParamName = "";
                string strAttributeName = "";
                
                foreach (Parameter param in oConfigList)
                {
                    // Clear count before persuing new element name
                    if (param.Pname != strLastParamName)
                    {
                        iElementCnt = 0;
                        iAttribCnt = 0;
                    }
                    else
                    {
                        // Write another element back to XML file passing iElementCnt to maintain order.
                        if (param.PattribCnt <= ++iAttribCnt)
                        {
                            iElementCnt++;
                            iAttribCnt = 0;
                        }
                    }

                    if (param.Pvalue != strParentElement)
                    {
                        ECUtils.WriteToXML(ref strFixData, iElementCnt, strAttributeName, param.Pname, param.Pattrib, param.Pvalue);
                    }
                    else
                    {
                        // A parent marker is not written itself. Its name becomes the parent
                        // passed with the following parameters until the next marker.
                        strAttributeName = param.Pname;
                        Console.WriteLine("Skiping parent element: " + param.Pname);
                    }
                    
                    strLastParamName = param.Pname;
                }
            }
        }

        // Remove a list of parameters of a fix data of a target
        private void RemoveConfigList(TargetData oTargetData, int i)
        {
            // Drops the list for the set's type, so the next parse of that set creates a fresh
            // list and reloads its format. Types not listed here are left alone.
            switch (oTargetData.FixDataType[i])
            {
                case ECSession.eFixDataType.ADMIN :
                    oTargetData.m_oAdminList = null;
                    break;

                case ECSession.eFixDataType.CONTROL :
                    oTargetData.m_oControlList = null;
                    break;

                case ECSession.eFixDataType.LENS :
                    oTargetData.m_oLensList = null;
                    break;

                case ECSession.eFixDataType.LASER :
                    oTargetData.m_oLaserList = null;
                    break;

                case ECSession.eFixDataType.USER :
                    oTargetData.m_oUserList = null;
                    break;

                case ECSession.eFixDataType.CORRECTION :
                    oTargetData.m_oCorrectionList = null;
                    break;

                case ECSession.eFixDataType.CORRECTION2 :
                    oTargetData.m_oCorrection2List = null;
                    break;

                case ECSession.eFixDataType.PERFORMANCE :
                    oTargetData.m_oPerformanceList = null;
                    break;
            }
        }

        // Get the list of parameters of a fix data of a target
        private ArrayList GetConfigList(TargetData oTargetData, int i)
        {
            // Maps a set to its list by the FixDataType recorded when the set was parsed. It
            // returns null for other types and for types with no list yet.
            switch (oTargetData.FixDataType[i])
            {
                case ECSession.eFixDataType.ADMIN :
                    return oTargetData.m_oAdminList;

                case ECSession.eFixDataType.CONTROL :
                    return oTargetData.m_oControlList;

                case ECSession.eFixDataType.LENS :
                    return oTargetData.m_oLensList;

                case ECSession.eFixDataType.LASER :
                    return oTargetData.m_oLaserList;

                case ECSession.eFixDataType.USER :
                    return oTargetData.m_oUserList;

                case ECSession.eFixDataType.CORRECTION :
                    return oTargetData.m_oCorrectionList;

                case ECSession.eFixDataType.CORRECTION2 :
                    return oTargetData.m_oCorrection2List;

                case ECSession.eFixDataType.PERFORMANCE :
                    return oTargetData.m_oPerformanceList;
            }

            return null;
        }

        // Returns TreeView Image index based on Storage name
        private int GetFileTypeIndex(string strFixDataType)
        {
            // Mapping of fix data storage names to index numbers
            switch (strFixDataType)
            {
                // Maps known storage names to fixed index numbers. Any other name, null included,
                // gives -1.
                case "AdminData" :
                    return 10;
                case "ControlConfigData" :
                    return 5;
                case "LensConfigData" :
                    return 2;
                case "LaserConfigData" :
                    return 6;
                case "UserConfigData" :
                    return 15;
                case "CorrTableData" :
                    return 13;
                case "PerformanceMatrixData" :
                    return 16;
            }

            return -1;
        }

		public static void Main(string[] args)
		{
            // The form is stored in Instance before the message loop starts; closing it ends Run
            // and the program.
            Instance = new ExplorerForm();
			System.Windows.Forms.Application.Run(Instance);
		}

        // Displays target list in the list view
        void displayTargets(TreeNode node)
        {
	        // Clear removes the columns as well as the items, so each display method adds its
	        // columns again. Here a single column spans the list width minus 4.
	        EC1000List.Clear();

	        EC1000List.Columns.Add("Target",EC1000List.Width - 4,HorizontalAlignment.Left);

	        foreach (System.Windows.Forms.TreeNode item in node.Nodes)
	        {
                ListViewItem current = new ListViewItem(item.Text, TARGETIMAGE);
		        EC1000List.Items.Add(current);
	        }
        }

        // Displays fix data files in the list view
        void displayConfigFiles(TreeNode node)
        {
	        EC1000List.Clear();

            EC1000List.Columns.Add("Config File",EC1000List.Width - 4,HorizontalAlignment.Left);

            // One row per child node, with targets under the root and sets under a target.
            foreach (System.Windows.Forms.TreeNode item in node.Nodes)
	        {
		        ListViewItem current = new ListViewItem(item.Text, TARGETIMAGE);
		        EC1000List.Items.Add(current);
	        }
        }

        // Displays parameters of a fix data in the list view
        void displayMembers(ref TreeNode node)
        {
	        // The width minus 4 is split into a quarter, a quarter, an eighth and three eighths;
	        // at a width of 461 that is 114, 114, 57 and 171. Rows carry three further subitems
	        // (type, min and max) that have no column, and EditParam and ValidateSaveParam read
	        // them.
	        EC1000List.Clear();

            EC1000List.Columns.Add("Parameter Name", (EC1000List.Width - 4)/4,HorizontalAlignment.Left);
            EC1000List.Columns.Add("Value", (EC1000List.Width - 4)/4,HorizontalAlignment.Left);
            EC1000List.Columns.Add("Usage", (EC1000List.Width - 4)/8,HorizontalAlignment.Left);
            EC1000List.Columns.Add("Description", (EC1000List.Width -4)*3/8,HorizontalAlignment.Left);

	        foreach (System.Windows.Forms.TreeNode item in node.Nodes)
	        {
		        // Only the Details view fills in the subitems. The other views show just the node
		        // text, so their rows cannot be edited.
		        if (EC1000List.View == View.Details)
		        {
                    // Each child of a set node carries a Parameter in its Tag, as explorerFormLoad
                    // built it.
                    Parameter param = (Parameter)item.Tag;

                    string strParamName = param.Pname;

                    // An attribute parameter is shown as element.attribute, for example Axis.a.
                    // Element text parameters have a null Pattrib and show the element name alone.
                    if (param.Pattrib != null)
                        strParamName = strParamName + "." + param.Pattrib;

			        ListViewItem current = new ListViewItem(strParamName, MEMBERIMAGE);
                    current.SubItems.Add(param.Pvalue);
                    current.SubItems.Add(param.Pusage);
                    current.SubItems.Add(param.Pdescr);
                    current.SubItems.Add(param.Ptype);
                    current.SubItems.Add(param.Pmin);
                    current.SubItems.Add(param.Pmax);
                    // Red marks a parameter edited since the last load or save.
                    if (param.Pchanged)
                        current.ForeColor = Color.Red;
                    EC1000List.Items.Add(current);
		        }
		        else
		        {
			        ListViewItem current = new ListViewItem(item.Text, MEMBERIMAGE);
			        EC1000List.Items.Add(current);
		        }
	        }
        }

        // Displays parameters of a fix data in the list view
        void displaySingleMethod(ref TreeNode node)
        {
	        // Same layout as displayMembers, but for the single parameter leaf that is selected,
	        // so that leaf can be edited on its own.
	        EC1000List.Clear();

            EC1000List.Columns.Add("Parameter Name", (EC1000List.Width - 4)/4,HorizontalAlignment.Left);
            EC1000List.Columns.Add("Value", (EC1000List.Width - 4)/4,HorizontalAlignment.Left);
            EC1000List.Columns.Add("Usage", (EC1000List.Width - 4)/8,HorizontalAlignment.Left);
            EC1000List.Columns.Add("Description", (EC1000List.Width -4)*3/8,HorizontalAlignment.Left);

		    if (EC1000List.View == View.Details)
		    {
                Parameter param = (Parameter)node.Tag;

                string strParamName = param.Pname;

                if (param.Pattrib != null)
                    strParamName = strParamName + "." + param.Pattrib;

                ListViewItem current = new ListViewItem(strParamName, MEMBERIMAGE);
                current.SubItems.Add(param.Pvalue);
                current.SubItems.Add(param.Pusage);
                current.SubItems.Add(param.Pdescr);
                current.SubItems.Add(param.Ptype);
                current.SubItems.Add(param.Pmin);
                current.SubItems.Add(param.Pmax);
                if (param.Pchanged)
                    current.ForeColor = Color.Red;
                EC1000List.Items.Add(current);
            }
	        else
	        {
		        ListViewItem current = new ListViewItem(node.Text, MEMBERIMAGE);
		        EC1000List.Items.Add(current);
	        }
        }

        // Update the listview display based on the selected node of the treeview
        void updateListView(ref TreeNode node)
        {
            // The tag shows the node's level: the strings TargetList, Target and ConfigFile for
            // the root, target and set nodes, and a Parameter for a leaf. Any other string leaves
            // the list as it is.
            if (node == null || node.Tag == null)
                return;

            if (node.Tag.GetType().Equals(typeof(System.String)))
            {
                switch ((string)node.Tag)
                {
                    case "TargetList":
                        displayTargets(node);
                        break;

                    case "Target":
                        displayConfigFiles(node);
                        break;

                    case "ConfigFile":
                        displayMembers(ref node);
                        break;

                    default:
                        break;
                }
            }
            else
            {
                displaySingleMethod(ref node);
            }
        }

        // Initializes treeview in the form and its defaults
        private void explorerFormLoad(object sender,System.EventArgs e)
        {
	        // initialize treeview
            EC1000Tree.Nodes.Clear();

            // Rebuilds the whole tree from m_oTargetDataList: a root, one node per target, one per
            // set named by StorageNames[i], and one leaf per Parameter with the Parameter as its
            // Tag. At form load the list is still empty, so only the root appears. Any earlier
            // selection and expansion are lost.
            TreeNode districtsNode = new TreeNode("EC1000 targets", DISTRICTIMAGE, DISTRICTIMAGE);
            districtsNode.Tag = "TargetList";
	        EC1000Tree.Nodes.Add(districtsNode);

            TreeNode targetNode    = null;
            TreeNode membersNode   = null;
            TreeNode methodNode    = null;

            foreach (TargetData curTarget in m_oTargetDataList)
            {
		        // add target to treenode
                targetNode = new TreeNode(curTarget.TargetName, TARGETIMAGE, 0);
                targetNode.Tag = "Target";
		        districtsNode.Nodes.Add(targetNode);

                for (int i=0;i<ECSession.FIXDATACOUNT;i++)
                {
		            // add members and add members to treenode
                    membersNode = new TreeNode(curTarget.StorageNames[i], TARGETIMAGE, 0);
                    membersNode.Tag = "ConfigFile";
                    targetNode.Nodes.Add(membersNode);

                    // A set without a list gets a node with no children.
                    ArrayList oConfigList = GetConfigList(curTarget, i);

                    if (oConfigList != null)
                    {
			            foreach (Parameter member in oConfigList)
                        {
				            // Leaf nodes follow the list order, which ValidateSaveParam and
				            // CopyTreeViewToTargetDataList count on.
				            methodNode = new TreeNode(member.ToString(), MEMBERIMAGE, MEMBERIMAGE);
 				            methodNode.Tag = member;
				            membersNode.Nodes.Add(methodNode);
                        }
                    }
                }
            }

            // set to have details (members beside districts) initially
	        largeIconsItem.Checked = false;
	        smallIconsItem.Checked = false;
	        listItem.Checked       = false;
	        detailsItem.Checked    = true;
	        EC1000List.View        = View.Details;
        }

        // Copies TreeVIew back into TargetList, assumes values are valid Ok to overwrite,
        private void CopyTreeViewToTargetDataList()
        {
            // Walks the root, target and set nodes, pairing targets by name and sets by storage
            // name. Each leaf is then matched to a list parameter by section, name, attribute and
            // occurrence. Only list parameters with Pchanged take the tree's value, which also
            // clears Pchanged and flags the set for writing.
            ArrayList oConfigList = null;

            Console.WriteLine("Starting CopyTreeViewToTargetDataList ( ).");

            // Cycle thru all nodes in the target list
            foreach (System.Windows.Forms.TreeNode anode in this.EC1000Tree.Nodes)
            {
                // Cycle thru all nodes in the device list
                foreach (System.Windows.Forms.TreeNode devnode in anode.Nodes)
                {
                    // Combine treenode with Left TargetData (key)
                    foreach (TargetData curTarget in m_oTargetDataList)
                    {
                        // A tree target is matched to its data by name, so two targets with the
                        // same name would both match.
                        if (devnode.Text == curTarget.TargetName)
                        {
                            foreach (System.Windows.Forms.TreeNode filenode in devnode.Nodes)
                            {
                                // Combine node names and only copy those descr & value
                                for (int i=0;i<ECSession.FIXDATACOUNT;i++)
                                {
                                    if (filenode.Text == curTarget.StorageNames[i])
                                    {
                                        oConfigList = GetConfigList(curTarget, i); 

                                        // Copy treenode values back into the param list, use .Tag to get actual param
                                        //   have to do it this way as treenode order may not be initial order
                                        if (oConfigList != null)
                                        {
                                            // get equivalent m_oConfigList
                                            int iAttribCnt = 0;
                                            int iElementCnt = 0;
                                            int iNodeElementCnt = 0;
                                            string strParam = "";
                                            string strSubParam = "";
                                            string strDefaultParam = "";

                                            foreach (System.Windows.Forms.TreeNode treenode in filenode.Nodes)
                                            {
                                                Parameter param = (Parameter)treenode.Tag;

                                                // Clear count before persuing new element name
                                                if (param.Pname != strParam)
                                                {
                                                    iElementCnt = 0;
                                                    iAttribCnt = 0;
                                                }
                                                else
                                                {
                                                    // Write another element back to XML file passing iElementCnt to maintain order.
                                                    if (param.PattribCnt <= ++iAttribCnt)
                                                    {
                                                        iElementCnt++;
                                                        iAttribCnt = 0;
                                                    }
                                                }
                                                strParam = param.Pname;

                                                // strSubParam holds the section, meaning the last
                                                // parent marker above the leaf.
                                                if (param.Pvalue == strParentElement)
                                                    strSubParam = param.Pname;
                                                
                                                // Copy in data

                                                foreach (Parameter lparam in oConfigList)
                                                {
                                                    // Get treenode corresponding to the list node
                                                    if (lparam.Pvalue == strParentElement)
                                                        strDefaultParam = lparam.Pname;

                                                    // strDefaultParam follows the section of each list
                                                    // entry as the scan passes parent markers. A match
                                                    // needs the same section, name and attribute.
                                                    if (strDefaultParam == strSubParam &&
                                                        lparam.Pname == param.Pname &&
                                                        lparam.Pattrib == param.Pattrib )
                                                    { 
                                                        // iNodeElementCnt counts matches until it reaches
                                                        // the leaf's occurrence number, so the second Axis.a
                                                        // (number 1) takes the second matching entry. The
                                                        // counter resets once an entry is taken.
                                                        if (iNodeElementCnt++ >= iElementCnt)
                                                        {
                                                            iNodeElementCnt = 0;

                                                            // Only entries with Pchanged set are copied;
                                                            // MarkAsChanged and ValidateSaveParam set that flag
                                                            // on Parameters.
                                                            if (lparam.Pchanged)
                                                            {

                                                                lparam.Pchanged = false;  // not modified yet
                                                                // Update fix data with datavalue from dialog box

                                                                lparam.Pvalue = param.Pvalue;
                                                                // This flag is what makes SetEC1000Data write the
                                                                // set.
                                                                curTarget.bFixDataChanged[i] = true;

                                                                Console.WriteLine("CopyTreeViewToTargetDataList {0} = {1} ",lparam.Pname,lparam.Pvalue);
                                                            }

                                                            break; // goto next Param
                                                        }
                                                    }
                                                }                                   
                                            }
                                        }
                                    }
                                }       
                            }
                        }
                    }        
                }
            }
        }

        // Marks the target file as modified, so we will saveai
        private void MarkAsChanged(string strTargetName, string strFileName)
        {
            // Combine treenode with Left TargetData (key)
            foreach (System.Windows.Forms.TreeNode anode in this.EC1000Tree.Nodes)
            {                
                // Sets Pchanged on every leaf of the named set of the named target, so the next
                // save copies and writes the whole set. m_bDataModified is raised only when that
                // set node is found.
                foreach (System.Windows.Forms.TreeNode devnode in anode.Nodes)
                    {
                    // Find right device matching strTargetName
                    if (devnode.Text == strTargetName)
                    {
                        foreach (System.Windows.Forms.TreeNode filenode in devnode.Nodes)
                        {
                            // Combine node names and only copy those descr & value
                            if (filenode.Text == strFileName)
                            {
                                foreach (System.Windows.Forms.TreeNode treenode in filenode.Nodes)
                                {
                                    Parameter param = (Parameter)treenode.Tag;
                                        
                                    param.Pchanged = true;
                                }
                                m_bDataModified = true;
                            }
                        }
                    }
                }        
            }
        }

		private void EC1000TreeSelect(object sender,TreeViewEventArgs e)
		{
			TreeNode node = e.Node;

            // The first selection leaves the label alone, and later ones show the node's path,
            // such as EC1000 targets\<target>\<set>.
            if (bFirstTime)
                bFirstTime = false;
            else
                this.treeLabel.Text = "Path: " + node.FullPath;

			updateListView(ref node);
		}

		/// <summary>
		/// Each view item checks itself, unchecks the other three and redraws the selected node.
		/// Only Details shows values and allows editing.
		/// </summary>
		private void largeIconsClick(object sender,System.EventArgs e)
		{
			largeIconsItem.Checked = true;
			smallIconsItem.Checked = false;
			listItem.Checked       = false;
			detailsItem.Checked    = false;
			EC1000List.View        = View.LargeIcon;
			// SelectedNode may be null, and updateListView then does nothing.
			TreeNode node = EC1000Tree.SelectedNode;
            updateListView(ref node);
		}
		private void smallIconsClick(object sender,System.EventArgs e)
		{
			largeIconsItem.Checked = false;
			smallIconsItem.Checked = true;
			listItem.Checked       = false;
			detailsItem.Checked    = false;
			EC1000List.View        = View.SmallIcon;
			TreeNode node = EC1000Tree.SelectedNode;
            updateListView(ref node); 
		}

		private void listClick(object sender,System.EventArgs e)
		{
			largeIconsItem.Checked = false;
			smallIconsItem.Checked = false;
			listItem.Checked       = true;
			detailsItem.Checked    = false;
			EC1000List.View        = View.List;
			TreeNode node = EC1000Tree.SelectedNode;
            updateListView(ref node); 
		}

		private void detailsClick(object sender,System.EventArgs e)
		{
			largeIconsItem.Checked = false;
			smallIconsItem.Checked = false;
			listItem.Checked       = false;
			detailsItem.Checked    = true;
			EC1000List.View        = View.Details;
			TreeNode node = EC1000Tree.SelectedNode;
            updateListView(ref node); 
		}

		private void exitItemClick(object sender,System.EventArgs e)
		{
			Close();
		}

        private void ExplorerForm_Resize(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// A double-click rebuilds the tree and returns the window from a minimized or maximized
        /// state.
        /// </summary>
        private void ExplorerForm_DoubleClick(object sender, System.EventArgs e)
        {
            explorerFormLoad(null, null);

            Show();
            WindowState = FormWindowState.Normal;
        }
		
        /// <summary>
        /// Runs on the UI thread every 1000 ms and picks up flagged work. Each flag
        /// is cleared before acting, because the timer keeps ticking while a message box below is
        /// open, and clearing first keeps the work from starting again.
        /// </summary>
        private void Tick_Event(object sender, System.EventArgs e)
        {
            if (bStartLoadAllEC1000s == true)
            {
                bStartLoadAllEC1000s = false;

                // The tree is rebuilt one tick after LoadData_thread raised this flag, from the
                // list it has just loaded.
                explorerFormLoad(null,null);

                Show();
            }            

            if (bStartSaveAllEC1000s == true)
            {
                bStartSaveAllEC1000s = false;

                m_bDataModified = false;

                // SaveAllEC1000s runs here on the window's thread and blocks it until every target
                // has been handled.
                if (SaveAllEC1000s() == true)
                {
                    m_bDataModified = false;

                    MessageBox.Show("Target fix data has been updated.", "LecConfigEditor: Save data");
                }
                else
                {
                    // What was not written stays modified, so Save Target Data sends it again.
                    m_bDataModified = true;

                    MessageBox.Show("Error: while saving fix data to the targets.", "LecConfigEditor: Save data");
                }
            }


            if (bLaunchWaitDialog == true)
            {
                bLaunchWaitDialog = false;

                wd = new WaitDialog();
                wd.Show();
            }

            if (bKillWaitDialog == true)
            {
                bKillWaitDialog = false;

                wd.Close();
            }

            // Loading and saving run here, on the window's thread: under Mono a message box shown
            // from a pool thread paints beside the window's own painting and brings the program down.
            // The load comes last, as it may close the window.
            if (bStartLoadData == true)
            {
                bStartLoadData = false;

                // The argument is passed as null; LoadData_thread makes no use of it.
                LoadData_thread(null);
            }
        }

        // Load data dialog box
        private void LoadData_click(object sender, System.EventArgs e)
        {
            // Tick_Event runs the load on the window's thread.
            bStartLoadData = true;
        }

        /// <summary>
        /// Runs from Tick_Event. The prompt only appears when edits or imports are pending.
        /// </summary>
        private void LoadData_thread(Object stateInfo)
        {
            // With no unsaved edits the load goes ahead without a prompt. Answering No leaves the
            // data and the tree as they are.
            DialogResult result = DialogResult.Yes;

            if (m_bDataModified == true) 
            {
                result = MessageBox.Show("Are you sure you want to overwrite unsaved modifications with target data ?", "LecConfigEditor: Load data", MessageBoxButtons.YesNo);
            }	

            if (result == DialogResult.Yes || m_bDataModified == false)
                {
                // Clear the list views
                EC1000List.Clear();
                EC1000Tree.CollapseAll();
                // Old targets are dropped before the search, so a failed search leaves no data
                // behind.
                m_oTargetDataList.Clear();

                treeLabel.Text = "Please Wait while we search for EC1000 targets and read their configuration data...";

                m_bDataModified = false; // Current data will overwritten anyway

                // Zero means no target was found or the last search failed. The window then
                // closes, which ends Application.Run and the program.
                if (LoadAllEC1000s() == 0) 
                {
                    MessageBox.Show("Error: while searching for targets. None found.", "LecConfigEditor: Load data");
                    LecEC1000Closing();
                    Close();
                }

                // Tick_Event rebuilds the tree from the new list on its next tick.
                bStartLoadAllEC1000s = true;
            }
            
        }

        // Save data dialog box
        private void menuItem5_Click(object sender, System.EventArgs e)
        {
            // Save only proceeds after ValidateSaveParam, MarkAsChanged or a failed save has set
            // the flag.
            if (m_bDataModified == false)
                return;

            // Answering Yes clears the list and collapses the tree. The nodes stay, so the save
            // can still read them, and the save itself is left to Tick_Event.
            DialogResult result = MessageBox.Show("Are you sure you want to overwrite target data with this new data changes ?", "LecConfigEditor: Save data", MessageBoxButtons.YesNo);

            if (result == DialogResult.Yes)
            {
                // Clear the list views
                EC1000List.Clear();
                EC1000Tree.CollapseAll();

                treeLabel.Text = "Please Wait while we search for EC1000 targets and write their configuration data...";

                bStartSaveAllEC1000s = true;
            }
        }

        private void SaveData_thread(Object stateInfo)
        {
            m_bDataModified = false;

            if (SaveAllEC1000s() == true)
            {
                m_bDataModified = false;

                MessageBox.Show("Target fix data has been updated.", "LecConfigEditor: Save data");
            }
            else
            {
                m_bDataModified = true;

                MessageBox.Show("Error: while saving fix data to the targets.", "LecConfigEditor: Save data");
            }
        }

        // Exit program event
        private void menuItem4_Click(object sender, System.EventArgs e)
        {
            // Closing the main window ends the program; the broadcast is not detached on this
            // path.
            Close();
        }

        private void EC1000List_SelectedIndexChanged(object sender,System.EventArgs e)
        {
        }

        private void EditParam(object sender,System.EventArgs e)
        {
            // Opened by activating a list row. It reads the hidden subitems 4 to 6, so it depends
            // on the Details layout. Mono also raises it for a double click beside the rows (or on a
            // row's value, which does not select the row), and the rows of targets and sets, like
            // those of the other views, carry no subitems; there is then nothing to edit.
            if (EC1000List.SelectedItems.Count == 0 || EC1000List.SelectedItems[0].SubItems.Count < 7)
                return;
            // Opens the edit form without blocking, filled from the selected row. String and Bool
            // show N/A for the range, and Bool uses the true/false control instead of the text
            // box. Int, UInt, Float and Hex keep the row's min and max. Any other type, including
            // parent markers with an empty type, only shows a message.
            CustomerForm customer = new CustomerForm();

            // Display this data in a dialog box, where we are allowed to adjust it upto PMin and PMax
            customer.PValue.Visible = true;
            customer.TrueFalse.Visible = false;
            // Min and max come from the hidden subitems, and the switch below overrides them for
            // String and Bool.
            customer.PMin.Text = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmin].Text;
            customer.PMax.Text = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmax].Text;
            
            switch (EC1000List.SelectedItems[0].SubItems[(int)eParam.Ptype].Text)
            {
                case "String":
                    customer.PMin.Text = "N/A";
                    customer.PMax.Text = "N/A";
                    break;

                case "Bool":
                    customer.PValue.Visible = false;
                    customer.TrueFalse.Visible = true;
                    customer.TrueFalse.Text = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pvalue].Text;
                    customer.PMin.Text = "N/A";
                    customer.PMax.Text = "N/A";
                    break;

                case "Int":
                case "UInt":
                case "Float":
                case "Hex":
                    break;

                case "ReadOnly":
                default:
                    string strMessage = "This item can not be modified by user:  " + EC1000List.SelectedItems[0].Text + "\n" +
                        EC1000List.SelectedItems[0].SubItems[(int)eParam.Pvalue].Text + "\n" +
                        EC1000List.SelectedItems[0].SubItems[(int)eParam.Pdescr].Text;
                    MessageBox.Show(strMessage);
                    return;
            }

            // Name, value and description are filled only for editable types, since the read-only
            // branch has already returned.
            customer.PName.Text = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pname].Text;
            customer.PValue.Text = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pvalue].Text;
            customer.PDescr.Text = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pdescr].Text;
            customer.Show();
        }

        // Validate Entered Value
        public bool ValidateSaveParam(string strPname, string strPvalue, bool bTrueFalse)
        {
            // Returns true when the value is rejected, and false when it is accepted or unchanged.
            // Int, UInt, Float and Hex parse the value, min and max, and reject values outside the
            // range; for example, Int with min 0 and max 100 rejects 150. A value that does not
            // parse, or a blank range, ends in the catch and returns true. bTrueFalse skips the
            // range checks.
            bool bInvalidValue = false;
            bool bReturnValue;
            // A selected list row is required, and every read and write below uses the first one.
            string strParsed = EC1000List.SelectedItems[0].SubItems[(int)eParam.Pvalue].Text;
            
            Console.WriteLine("\nLecConfigEditor: Parsing data  value= " + strPvalue + 
                                                        " type= " + EC1000List.SelectedItems[0].SubItems[(int)eParam.Ptype].Text +
                                                        " min= " + EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmin].Text + 
                                                        " max= " + EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmax].Text);

            try 
            {
                if (bTrueFalse == false)
                {
                    switch (EC1000List.SelectedItems[0].SubItems[(int)eParam.Ptype].Text)
                    {
                        case "ReadOnly":
                            break;
                        case "String":
                            // general strings is difficult to check without knowing expected format.
                            break;

                        case "Bool":
                            break;

                        case "Int":
                            int iIntValue;
                            int iIntMin;
                            int iIntMax;

                            // Convert.ToInt32 throws on text that is not a number or is outside
                            // the int range, and the catch below turns that into a rejection.
                            iIntValue = Convert.ToInt32(strPvalue);
                            iIntMin = Convert.ToInt32(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmin].Text);
                            iIntMax = Convert.ToInt32(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmax].Text);
                            
                            if ((iIntMin > iIntValue) || (iIntMax < iIntValue))
                                bInvalidValue = true;

                            break;

                        case "UInt":
                            uint iUIntValue;
                            uint iUIntMin;
                            uint iUIntMax;

                            iUIntValue = Convert.ToUInt32(strPvalue);
                            iUIntMin = Convert.ToUInt32(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmin].Text);
                            iUIntMax = Convert.ToUInt32(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmax].Text);

                            if ((iUIntMin > iUIntValue) || (iUIntMax < iUIntValue))
                                bInvalidValue = true;
                        
                            break;

                        case "Float":
                            double dFloatValue;
                            double dFloatMin;
                            double dFloatMax;

                            dFloatValue = Convert.ToDouble(strPvalue);
                            dFloatMin   = Convert.ToDouble(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmin].Text);
                            dFloatMax   = Convert.ToDouble(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmax].Text);

                            if ((dFloatMin > dFloatValue) || (dFloatMax < dFloatValue))
                                bInvalidValue = true;
                        
                            break;

                        case "Hex":
                            uint iHexValue;
                            uint iHexMin;
                            uint iHexMax;

                            // Hex values are parsed in base 16 and compared as numbers: "1F" is
                            // 31, which lies between "0" and "FF" (255).
                            iHexValue = Convert.ToUInt32(strPvalue,16);
                            iHexMin = Convert.ToUInt32(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmin].Text,16);
                            iHexMax = Convert.ToUInt32(EC1000List.SelectedItems[0].SubItems[(int)eParam.Pmax].Text,16);

                            if ((iHexMin > iHexValue) || (iHexMax < iHexValue))
                                bInvalidValue = true;

                            break;

                        default:
                            break;
                    }

                    if (bInvalidValue == true)
                        return bInvalidValue;
                }

                // If the values have not changed, dont bother with the rest.
                if (EC1000List.SelectedItems[0].SubItems[(int)eParam.Pvalue].Text == strPvalue)
                    return false;

                // Reached only for a new value that passed its check, so from here on the edit
                // counts as unsaved.
                m_bDataModified = true;

                // If this is a valid value, submit the string we parsed above
                strParsed = strPvalue;
                EC1000List.SelectedItems[0].SubItems[(int)eParam.Pvalue].Text = strParsed;

                // Mark dramatic modified value, so user sees a change from initial load, Red Font
                EC1000List.SelectedItems[0].ForeColor = Color.Red;


                // Now load it back into treeview,
                // data is copied back into LIST when 'save' button is pressed in 'dialog' box)
                if (EC1000Tree.SelectedNode.Nodes.Count == 0)   
                {
                    // A selected leaf is a single parameter. Its Tag is updated when the name
                    // passed in matches, and Pchanged marks it for the save.
                    Console.WriteLine("Selected ParameterNode= " +  EC1000Tree.SelectedNode.Text);
                    Parameter param = (Parameter)EC1000Tree.SelectedNode.Tag;

                    if (strPname == param.Pname)
                    {
                        param.Pvalue = strParsed;
                        param.Pchanged = true;
                        EC1000Tree.SelectedNode.Tag = param;
                        Console.WriteLine("Updating " + param.Pname + " with " + ((Parameter)EC1000Tree.SelectedNode.Tag).Pvalue);
                    }
                }
                else
                {
                    // Directly load List values back into treeview

                    int i = 0;
                    // A set node is selected. Each list row's value is copied into the leaf at the
                    // same position, relying on displayMembers having listed the leaves in tree
                    // order. Only values that differ are marked as changed.
                    Console.WriteLine("Selected FileNode= " +  EC1000Tree.SelectedNode.Text);
                    foreach (System.Windows.Forms.TreeNode treenode in EC1000Tree.SelectedNode.Nodes)
                    {
                        Parameter param = (Parameter)treenode.Tag;

                        if (param.Pvalue != EC1000List.Items[i].SubItems[(int)eParam.Pvalue].Text)
                        {
                            param.Pvalue = EC1000List.Items[i].SubItems[(int)eParam.Pvalue].Text;
                            Console.WriteLine("Updating " + param.Pname + " with " + ((Parameter)treenode.Tag).Pvalue);
                            param.Pchanged = true;
                            treenode.Tag = param;
                        }
                        i++;
                    }                    
                }
                bReturnValue = bInvalidValue;
            }
            catch (Exception ex)
            {
                // The parse error is reported on the console only, and the caller gets true.
                Console.WriteLine("\nERROR: Data entered is invalid: " + ex.Message);
                bReturnValue = true;

                return (bReturnValue);
            }

            return bInvalidValue;
        }

        private void listContextMenu_Popup(object sender, System.EventArgs e)
        {

        }

        private void ExpandTree_click(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {

        }


        // Load Local Data
        // Reload any local config file from a disk file
        private void menuItem1_Click(object sender, System.EventArgs e)
        {
            // Replaces one set with a local XML file. The selected node must be a set node, whose
            // Data.type parameter holds the set's type, and the file is accepted only when its own
            // Data.type attribute has the same value. The set's list is then rebuilt from the file
            // text, the tree redrawn and the whole set marked as changed, so Save Target Data
            // writes it.
            bool bFound = false;
            int i = 0;  		    // index to file type

            if (EC1000Tree.SelectedNode == null)
            {
                MessageBox.Show("ERROR: You must select a config file in the TreeView before yo can save it to a local file.");
                return;
            }

            Console.WriteLine("Selected FileNode to be replaced w/ local file = " +  EC1000Tree.SelectedNode.Text);
            foreach (System.Windows.Forms.TreeNode treenode in EC1000Tree.SelectedNode.Nodes)
            {
                // Children of the root and of target nodes have string tags, so selecting either
                // of those ends here. A leaf has no children and falls through to the not-found
                // message.
                if (!(treenode.Tag is Parameter))
                {
                    MessageBox.Show("ERROR: You must select a config file in the tree view before browsing for a replacement local file.");
                    return;
                }
                Parameter param = (Parameter)treenode.Tag;

                if (param.Pname == "Data" && param.Pattrib == "type")
                {
                    bFound = true;
                    string formatData = "";
                    string formatType = "";
                    // Clearing FileName keeps the dialog from offering the designer's placeholder
                    // name.
                    openFileDialog1.FileName = null;
                    DialogResult result = openFileDialog1.ShowDialog();
                    if( result == DialogResult.OK)
                    {
                        openFileName = openFileDialog1.FileName;
			            try
			            {
                            // OpenFile opens the chosen file read-only.
                            Stream myStream = openFileDialog1.OpenFile();
                            myStream.Position = 0;
                            StreamReader myReader = new StreamReader(myStream);
                            formatData = myReader.ReadToEnd();
                            myStream.Close();
		        			fileOpened = true;
                            // The file's type is the type attribute of its first Data element. On
                            // a read error it stays empty and fails the match below unless the
                            // set's type is empty too.
                            ECUtils.ReadFromXML(formatData,0, "Data", "type", out formatType);
                        }

                        catch (Exception ex)
                        {
				            MessageBox.Show("An error occurred while attempting to load the file. The error is:" + 
					            System.Environment.NewLine + ex.ToString() + System.Environment.NewLine);
                            fileOpened = false;
				        }
                        this.Invalidate();
			        }
                    else if(result == DialogResult.Cancel)
                    {
                        return;
                    }
                    if (param.Pvalue == formatType)
                    {
                        foreach (TargetData curTarget in m_oTargetDataList)
                        {
                            // The selected set's parent node names the target, and its own text is
                            // the set's storage name.
                            if (EC1000Tree.SelectedNode.Parent.Text == curTarget.TargetName)
                            {
                                for (i=0;i<ECSession.FIXDATACOUNT;i++)
                                {
                                    if (EC1000Tree.SelectedNode.Text == curTarget.StorageNames[i])
                                    {
                                        // Save for delete later, these may have been changed in the save to XML code above
                                        string  strTargetName = curTarget.TargetName;
                                        string  strFileName = curTarget.StorageNames[i];

                                        // Dropping the old list first lets LoadParamFromXML create
                                        // a new one and point curList at it. If the old list were
                                        // still there, curList would keep whatever list the last
                                        // parse left.
                                        RemoveConfigList(curTarget, i);
                                        curTarget.strFixDatas[i] = formatData;
                                        // LoadDataFromXML returns before parsing when m_oSession
                                        // is null, so an import only yields parameters after a
                                        // session has been created by a target load.
                                        LoadDataFromXML(curTarget,formatData,i);
                                        // The tree is rebuilt before MarkAsChanged, because
                                        // MarkAsChanged flags the leaves it finds in the tree, and
                                        // those must be the new ones.
                                        explorerFormLoad(null,null);

                                        MarkAsChanged(strTargetName, strFileName);
                                        MessageBox.Show("Updating '"+formatType+"' with:\n"+ formatData);

                                        return;
                                    }
                                }
                            }
                        }
                        break;
                    }
                    // A type mismatch leaves the set unchanged and ends the search.
                    MessageBox.Show("ERROR: local file type '"+formatType+"' does not match selected tree view file type '"+param.Pvalue+"'.");
                    break;
                }
                i++;
            }
            if (bFound == false)
            {
                MessageBox.Show("ERROR: You must select a config file in the tree view before browsing for a replacement local file.");
            }
        }

        // Save Local Data
        // Save the selected Config file locally
        private void menuItem2_Click(object sender, System.EventArgs e)
		{
            // Writes the selected set's XML text to a chosen file. LoadDataToXML first rebuilds
            // that text from the set's list, so the file holds the list's values rather than the
            // text as read. The node checks are the same as for the local load.
            bool bFound = false;

            if (EC1000Tree.SelectedNode == null)
            {
                MessageBox.Show("ERROR: You must select a config file in the TreeView before yo can save it to a local file.");
                return;
            }

            Console.WriteLine("Selected FileNode to be replaced w/ local file = " +  EC1000Tree.SelectedNode.Text);
            foreach (System.Windows.Forms.TreeNode treenode in EC1000Tree.SelectedNode.Nodes)
            {
                if (!(treenode.Tag is Parameter))
                {
                    MessageBox.Show("ERROR: You must select a config file in the TreeView before yo can save it to a local file.");
                    return;
                }
                Parameter param = (Parameter)treenode.Tag;

                if (param.Pname == "Data" && param.Pattrib == "type")
                {
                    bFound = true;

                    foreach (TargetData curTarget in m_oTargetDataList)
                    {
                        if (EC1000Tree.SelectedNode.Parent.Text == curTarget.TargetName)
                        {
                            for (int i=0;i<ECSession.FIXDATACOUNT;i++)
                            {
                                if (EC1000Tree.SelectedNode.Text == curTarget.StorageNames[i])
                                {
                                    // RestoreDirectory puts the working directory back after the
                                    // dialog. The default name is the storage name plus .xml, such
                                    // as LensConfigData.xml.
                                    saveFileDialog1.RestoreDirectory = true;
                                    saveFileDialog1.FileName = EC1000Tree.SelectedNode.Text + ".xml";

                                    DialogResult result = saveFileDialog1.ShowDialog();
                                    if( result == DialogResult.OK)
                                    {
                                        try
                                        {
                                            Stream myStream;
                                            if( (myStream = saveFileDialog1.OpenFile()) != null)
                                            {
                                                myStream.Position = 0;
                                                StreamWriter myWriter = new StreamWriter(myStream);

                                                // AutoFlush sends the text to the stream as it is
                                                // written, because the stream is closed directly and
                                                // the writer is never flushed or disposed.
                                                myWriter.AutoFlush = true;

                                                LoadDataToXML(curTarget, ref curTarget.strFixDatas[i],i);
                                                // WriteLine adds a line break after the XML text.
                                                myWriter.WriteLine(curTarget.strFixDatas[i]);
                                                myStream.Close();
                                                
                                                MessageBox.Show("Updating file '"+saveFileDialog1.FileName+"' with:\n"+ curTarget.strFixDatas[i]);
                                            }
                                        }

                                        catch (Exception ex)
                                        {
                                            MessageBox.Show("An error occurred while attempting to save the file. The error is:" + 
                                                System.Environment.NewLine + ex.ToString() + System.Environment.NewLine);
                                        }
                                        this.Invalidate();
				                    }

                                    return;
                                }
                            }
                        }
                    }
                    break;  // goto next file, should never get here
                }
            }
            // Reached when the selected node has no Data.type parameter, for example a leaf or a
            // set without one.
            if (bFound == false)
            {
                MessageBox.Show("ERROR: You must select a config file in the tree view before browsing for a replacement local file.");
            }
        }
    }

}
