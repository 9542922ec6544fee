/*
 * Drives the configuration editor against a running controller program, the way a user would.
 * EditorFixture starts the controller on the first Editor access and hands out an editor whose
 * sets are loaded. An editor that has ended or holds unsaved edits is replaced, so a test may
 * close the editor or leave changes behind. Tests edit values through the value dialog, save to
 * the controller or to files, and check the controller's config files in FlashFolder.ConfigPath,
 * restoring them in finally blocks. ExplorerFormWithoutControllerTests clears the process-wide
 * list of heard controllers first, so the editor starts with none. Both classes share the Board
 * collection, so xunit runs them one at a time with the other Board tests.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.LECBroadcast;
using CalriNo.LECHardwareAbstraction;
using CalriNo.Tests.LocalMgr;
using LecConfigEditor;
using Xunit;

namespace CalriNo.Tests.LecConfigEditor
{
    /// <summary>
    /// The controller program and, beside it, the editor with the controller's sets loaded and no
    /// unsaved change; an editor that was closed or holds changes is replaced by a new one.
    /// </summary>
    public class EditorFixture : IDisposable
    {
        /// <summary>
        /// Created lazily on the first Editor access and kept running for the whole test class.
        /// </summary>
        private LocalMgrFixture m_oController;
        private EditorWindow m_oEditor;

        public EditorWindow Editor
        {
            get
            {
                // The controller is started before any editor, so the search the editor runs at
                // start can find it.
                if (m_oController == null)
                    m_oController = new LocalMgrFixture();
                // m_bDataModified stays set after an edit that was not saved; disposing that
                // window and loading a fresh one from the controller drops those edits for the
                // next test.
                if (m_oEditor != null && (!m_oEditor.Running || m_oEditor.Form.m_bDataModified))
                {
                    m_oEditor.Dispose();
                    m_oEditor = null;
                }
                if (m_oEditor == null)
                {
                    m_oEditor = new EditorWindow();
                    // Without a previous root, WaitLoaded returns once the tree holds the first
                    // controller with its eight sets.
                    m_oEditor.WaitLoaded();
                }
                return m_oEditor;
            }
        }

        /// <summary>
        /// The editor is closed before the controller it is connected to.
        /// </summary>
        public void Dispose()
        {
            if (m_oEditor != null)
                m_oEditor.Dispose();
            if (m_oController != null)
                m_oController.Dispose();
        }
    }

    [Collection("Board")]
    public class ExplorerFormTests : IClassFixture<EditorFixture>
    {
        private readonly EditorFixture m_oFixture;

        public ExplorerFormTests(EditorFixture fixture)
        {
            m_oFixture = fixture;
        }

        [Fact]
        public void AtStartTheEditorFindsTheControllerAndLoadsItsEightSetsIntoTheTree()
        {
            EditorWindow editor = m_oFixture.Editor;
            // Nodes[0] is the tree's root, and its first child is the first controller found.
            TreeNode target = editor.OnWindow(() => editor.Tree.Nodes[0].Nodes[0]);
            Assert.Equal("LEC-1", target.Text);
            // The order is the one the controller returns; NoCorrection appears twice as two
            // separate sets.
            Assert.Equal(new[] { "AdminConfig", "LECControlConfig", "LECLens", "laser00", "LecUser", "NoCorrection", "NoCorrection", "LECGlobalConfig" },
                editor.OnWindow(() => target.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
            // Param reads the Parameter kept in a parameter node's Tag, not the text shown in the
            // list.
            Assert.Equal("LEC-1", editor.Param("AdminConfig", "FriendlyName").Pvalue);
            Assert.Equal("laser00", editor.Param("LECControlConfig", "LaserFile").Pvalue);
            Assert.Equal("CorrTableData", editor.Param("NoCorrection", "Data").Pvalue);
        }

        [Fact]
        public void SelectingASetListsItsParametersWithValueTypeAndRange()
        {
            EditorWindow editor = m_oFixture.Editor;
            editor.SelectSet("LECControlConfig");
            ListViewItem row = editor.Row("MotfMode");
            // Name, value, usage, description, then type, min and max.
            Assert.Equal(new[] { "MotfMode", "0", "Controller", "Marking on the fly mode", "UInt", "0", "65535" },
                editor.OnWindow(() => row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
            // The first row of every set is its Data.type entry, listed before the parameters.
            Assert.Equal("Data.type", editor.OnWindow(() => editor.List.Items[0].Text));
        }

        [Fact]
        public void EditingRefusesAValueOutsideItsRangeAndMarksAValidOneChanged()
        {
            EditorWindow editor = m_oFixture.Editor;
            editor.SelectSet("LECControlConfig");
            editor.Activate("MotfMode");
            // Dialog polls the open forms, because the value editor opens asynchronously after the
            // activation.
            CustomerForm customer = (CustomerForm)editor.Dialog(f => f is CustomerForm);
            Assert.Equal(new[] { "MotfMode", "0", "0", "65535" }, editor.OnWindow(() => new[] { customer.PName.Text, customer.PValue.Text, customer.PMin.Text, customer.PMax.Text }));

            // 65536 is one above the maximum 65535 shown in the dialog: the dialog stays open and
            // the list row keeps 0.
            editor.OnWindow(() => { customer.PValue.Text = "65536"; customer.AcceptButton.PerformClick(); });
            Assert.True(editor.OnWindow(() => customer.Visible));
            Assert.Equal("0", editor.Row("MotfMode").SubItems[1].Text);

            // 3 lies within 0 to 65535, so the dialog accepts it and closes.
            editor.OnWindow(() => { customer.PValue.Text = "3"; customer.AcceptButton.PerformClick(); });
            Assert.True(Poll.Until(() => customer.IsDisposed));
            ListViewItem row = editor.Row("MotfMode");
            Assert.Equal("3", row.SubItems[1].Text);
            // A changed value is shown in red, its Parameter is marked Pchanged, and the form is
            // marked modified, which makes the fixture replace this editor next time.
            Assert.Equal(Color.Red, row.ForeColor);
            Assert.True(editor.Param("LECControlConfig", "MotfMode").Pchanged);
            Assert.True(editor.Form.m_bDataModified);
        }

        [Fact]
        public void ADoubleClickBesideTheRowsOrOnASetsRowOpensNoEditorAndKeepsTheProgramRunning()
        {
            // Mono activates the list on a double click on a row's value, which selects no row.
            EditorWindow editor = m_oFixture.Editor;
            editor.SelectSet("laser00");
            // With null, no row is selected before activation, as with a double click beside the
            // rows.
            editor.Activate(null);
            // The target's rows name its sets; they hold no value.
            editor.OnWindow(() => { editor.Tree.SelectedNode = editor.Tree.Nodes[0].Nodes[0]; });
            editor.Activate("laser00");
            // Running checks that no exception ended the editor's thread.
            Assert.True(editor.Running);
            Assert.False(editor.OnWindow(() => Application.OpenForms.OfType<CustomerForm>().Any()));
        }

        [Fact]
        public void SaveTargetDataSendsTheChangedSetWhichTheControllerAppliesAndAReloadShows()
        {
            EditorWindow editor = m_oFixture.Editor;
            // Every config file's text is kept in its original order, both to prove that only
            // laser00.xml changed and to restore them all afterwards.
            string[] files = Directory.GetFiles(FlashFolder.ConfigPath);
            string[] before = files.Select(File.ReadAllText).ToArray();
            string laser = Path.Combine(FlashFolder.ConfigPath, "laser00.xml");
            try
            {
                editor.SelectSet("laser00");
                editor.Activate("LsrPwrDly");
                CustomerForm customer = (CustomerForm)editor.Dialog(f => f is CustomerForm);
                editor.OnWindow(() => { customer.PValue.Text = "777"; customer.AcceptButton.PerformClick(); });

                // Menu returns at once; the confirmation box is then found by polling.
                editor.Menu("Save Target Data");
                string text;
                // The confirmation is answered Yes, and the message box that follows reports the
                // outcome.
                EditorWindow.Press(editor.MessageBox("LecConfigEditor: Save data", out text), "Yes");
                Form done = editor.MessageBox("LecConfigEditor: Save data", out text);
                Assert.Equal("Target fix data has been updated.", text);
                EditorWindow.Press(done, "OK");

                // Only the laser set went to the controller, which applied it.
                for (int i = 0; i < files.Length; i++)
                    Assert.True(files[i] == laser || File.ReadAllText(files[i]) == before[i], files[i]);
                // The new value reaches the controller's laser file on disk.
                Assert.Contains("<LsrPwrDly>777</LsrPwrDly>", File.ReadAllText(laser));
                // Poll.Until gives the controller time to apply the saved set to the hardware
                // layer's current laser.
                Assert.True(Poll.Until(() => LECHAL.Instance.CurrentLaser.LaserPowerDelay == 777));

                // The old root is captured so that WaitLoaded waits for a rebuilt tree rather than
                // returning on the one already shown.
                TreeNode root = editor.OnWindow(() => editor.Tree.Nodes[0]);
                editor.Menu("Load Target Data");
                editor.WaitLoaded(root);
                Assert.Equal("777", editor.Param("laser00", "LsrPwrDly").Pvalue);
            }
            finally
            {
                // Restores every config file from its snapshot, whatever the test did.
                for (int i = 0; i < files.Length; i++)
                    File.WriteAllText(files[i], before[i]);
            }
        }

        [Fact]
        public void ASaveTheControllerRefusesIsReportedAsFailedAndTheNextSaveSendsTheChange()
        {
            EditorWindow editor = m_oFixture.Editor;
            string laser = Path.Combine(FlashFolder.ConfigPath, "laser00.xml");
            string before = File.ReadAllText(laser);
            using (LanClient lan = new LanClient())
            {
                try
                {
                    editor.SelectSet("laser00");
                    editor.Activate("LsrPwrDly");
                    CustomerForm customer = (CustomerForm)editor.Dialog(f => f is CustomerForm);
                    editor.OnWindow(() => { customer.PValue.Text = "778"; customer.AcceptButton.PerformClick(); });

                    // With the LAN host in control the stream host takes no login.
                    Assert.Equal("ACK", lan.Send("TakeHostControl"));
                    // Port 12200 is the stream port kept in AdminConfig; once the LAN client has
                    // host control, nothing listens there and the editor's login fails.
                    Assert.True(Poll.Until(() => !LocalMgrFixture.Listening(12200)));
                    editor.Menu("Save Target Data");
                    string text;
                    EditorWindow.Press(editor.MessageBox("LecConfigEditor: Save data", out text), "Yes");
                    // The failed login first shows the session's own message box, then the editor
                    // reports the failure for the target, then the overall failure.
                    EditorWindow.Press(editor.MessageBox("LecSession client", out text), "OK");
                    EditorWindow.Press(editor.MessageBox("LecConfigEditor: Save data", out text), "OK");
                    Assert.Equal("Error: while saving fix data, unable to connect to target: LEC-1", text);
                    Form failed = editor.MessageBox("LecConfigEditor: Save data", out text);
                    Assert.Equal("Error: while saving fix data to the targets.", text);
                    EditorWindow.Press(failed, "OK");
                    // The refused save left the laser file untouched.
                    Assert.Equal(before, File.ReadAllText(laser));

                    // After release the stream port listens again; the edit is still marked
                    // changed, so the next save sends it.
                    Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
                    Assert.True(Poll.Until(() => LocalMgrFixture.Listening(12200)));
                    editor.Menu("Save Target Data");
                    EditorWindow.Press(editor.MessageBox("LecConfigEditor: Save data", out text), "Yes");
                    Form done = editor.MessageBox("LecConfigEditor: Save data", out text);
                    Assert.Equal("Target fix data has been updated.", text);
                    EditorWindow.Press(done, "OK");
                    Assert.Contains("<LsrPwrDly>778</LsrPwrDly>", File.ReadAllText(laser));
                }
                finally
                {
                    // Host control is released again in case an assertion stopped the test midway;
                    // the reply is ignored here.
                    lan.Send("ReleaseHostControl");
                    File.WriteAllText(laser, before);
                }
            }
        }

        // Beside LEC-1 a controller LEC-2 is advertised whose stream port nobody serves.
        [Fact]
        public void WithTwoControllersEachIsLoadedAndSavedThroughItsOwnSession()
        {
            EditorWindow editor = m_oFixture.Editor;
            string global = Path.Combine(FlashFolder.ConfigPath, "LECGlobalConfig.xml");
            // The write time of the global config is recorded so that the later save can be shown
            // to have reached LEC-1's file.
            DateTime written = File.GetLastWriteTimeUtc(global);
            string file = Path.Combine(Path.GetTempPath(), "lec-editor-" + Guid.NewGuid().ToString("N") + ".xml");
            // A copy in the temp folder serves as the local file loaded below.
            File.Copy(global, file);
            try
            {
                // An advertisement for a second controller, LEC-2, at stream port 12300, sent by
                // UDP to the broadcast address and port from AdminSettings.
                SysInfoData sysInfo = new SysInfoData { FriendlyName = "LEC-2", NodeMACAddress = "00:11:22:33:44:55", TCPPortNumber = 12300 };
                ServerAdPacket packet = new ServerAdPacket { Address = IPAddress.Loopback, Opcode = SysInfoReader.Opcode, Data = sysInfo.ToBytes() };
                packet.DataSize = (uint)packet.Data.Length;
                byte[] bytes = packet.ToBytes();
                using (UdpClient udp = new UdpClient())
                    udp.Send(bytes, bytes.Length, new IPEndPoint(AdminSettings.BroadcastSettings.Address, AdminSettings.BroadcastSettings.Port));

                TreeNode root = editor.OnWindow(() => editor.Tree.Nodes[0]);
                editor.Menu("Load Target Data");
                string text;
                // Logging in to LEC-2 fails with the session's message box, so after the reload
                // only LEC-1 stays in the tree.
                EditorWindow.Press(editor.MessageBox("LecSession client", out text), "OK");
                editor.WaitLoaded(root);
                Assert.Equal(new[] { "LEC-1" }, editor.OnWindow(() => editor.Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));

                // A set read back from a file keeps LEC-1's name for it, not that of the session
                // built last (LEC-2's, with the default names), and the save reaches LEC-1.
                editor.SelectSet("LECGlobalConfig");
                editor.Menu("Load Local Data");
                editor.ChooseFile(file, "Open");
                EditorWindow.Press(editor.MessageBox("", out text), "OK");
                // The value read from the file is marked changed, so the save sends it to the
                // controller owning the set.
                Assert.True(editor.Param("LECGlobalConfig", "Data").Pchanged);
                editor.Menu("Save Target Data");
                EditorWindow.Press(editor.MessageBox("LecConfigEditor: Save data", out text), "Yes");
                Form done = editor.MessageBox("LecConfigEditor: Save data", out text);
                Assert.Equal("Target fix data has been updated.", text);
                EditorWindow.Press(done, "OK");
                // A newer write time shows the controller rewrote LECGlobalConfig.xml.
                Assert.True(File.GetLastWriteTimeUtc(global) > written);
            }
            finally
            {
                // LEC-2 is removed from the process-wide list of heard controllers, so later
                // editors find only LEC-1; the name is read by reflection from each entry's
                // ServerData.
                ArrayList heard = ExplorerFormWithoutControllerTests.Heard();
                foreach (object entry in heard.ToArray())
                    if (((BaseConfig)entry.GetType().GetProperty("ServerData").GetValue(entry)).ServerName.StartsWith("LEC-2"))
                        heard.Remove(entry);
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveLocalDataWritesASetToAFileAndLoadLocalDataReadsOneBackIntoTheTree()
        {
            EditorWindow editor = m_oFixture.Editor;
            string folder = Path.Combine(Path.GetTempPath(), "lec-editor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string file = Path.Combine(folder, "laser.xml");
                // The value currently loaded is what the saved file must hold.
                string value = editor.Param("laser00", "LsrPwrDly").Pvalue;
                editor.SelectSet("laser00");
                editor.Menu("Save Local Data");
                editor.ChooseFile(file, "Save");
                string text;
                EditorWindow.Press(editor.MessageBox("", out text), "OK");
                Assert.StartsWith("Updating file '" + file + "'", text);
                Assert.Contains("<LsrPwrDly>" + value + "</LsrPwrDly>", File.ReadAllText(file));

                // The search text ends with the "<" of the end tag so only the whole value is
                // replaced, not a value that merely starts with the same digits.
                File.WriteAllText(file, File.ReadAllText(file).Replace("<LsrPwrDly>" + value + "<", "<LsrPwrDly>4321<"));
                editor.SelectSet("laser00");
                editor.Menu("Load Local Data");
                editor.ChooseFile(file, "Open");
                // Loading into the selected set replaces its value and marks it changed, just like
                // an edit in the dialog.
                EditorWindow.Press(editor.MessageBox("", out text), "OK");
                Assert.StartsWith("Updating 'LaserConfigData' with:", text);
                Parameter param = editor.Param("laser00", "LsrPwrDly");
                Assert.Equal("4321", param.Pvalue);
                Assert.True(param.Pchanged);
            }
            finally
            {
                // Deletes the temporary folder together with the file saved into it.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CloseEditorEndsTheProgram()
        {
            EditorWindow editor = m_oFixture.Editor;
            editor.Menu("Close Editor");
            // Closing ends the thread running Main and disposes the form; the fixture then builds
            // a new editor for the next test, since this one no longer runs.
            Assert.True(editor.Ended(10000));
            Assert.True(editor.Form.IsDisposed);
        }
    }

    [Collection("Board")]
    public class ExplorerFormWithoutControllerTests
    {
        /// <summary>
        /// The controllers LECBroadcast has heard: one list per process.
        /// </summary>
        public static ArrayList Heard()
        {
            // Reflection reaches the LECBroadcast assembly's internal singleton and its private
            // packetList; any change made to that list holds for the whole test process.
            object heard = typeof(Broadcast).Assembly.GetType("CalriNo.LECBroadcast.BroadcastPacketList").GetProperty("Instance").GetValue(null);
            return (ArrayList)heard.GetType().GetField("packetList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(heard);
        }

        // The editor starts as its own process would, with no controller heard yet.
        [Fact]
        public void WithNoControllerTheEditorSaysSoAndCloses()
        {
            // Clears every controller heard so far, so the editor's search finds none.
            Heard().Clear();
            using (EditorWindow editor = new EditorWindow())
            {
                string text;
                Form box = editor.MessageBox("LecConfigEditor: Load data", out text);
                Assert.Equal("Error: while searching for targets. None found.", text);
                EditorWindow.Press(box, "OK");
                Assert.True(editor.Ended(10000));
            }
        }

        // The PC's adapter setting names an address this machine does not have (a cable unplugged):
        // no advertisement can be received, and the editor keeps no half-attached receiver.
        [Fact]
        public void WithALocalAddressNotOnThisMachineTheEditorHasNoReceiverSaysNoneFoundAndCloses()
        {
            using (EditorWindow editor = new EditorWindow("192.0.2.1"))
            {
                // No advertisement receiver is kept when the local address cannot be used.
                Assert.Null(editor.Field<ECBroadcast>("m_oBroadcast"));
                string text;
                Form box = editor.MessageBox("LecConfigEditor: Load data", out text);
                Assert.Equal("Error: while searching for targets. None found.", text);
                EditorWindow.Press(box, "OK");
                Assert.True(editor.Ended(10000));
            }
        }
    }
}
