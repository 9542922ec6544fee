using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LecConfigEditor;
using Microsoft.Win32;
using Xunit;

namespace CalriNo.Tests.LecConfigEditor
{
    /// <summary>
    /// LecConfigEditor as its Main runs it (the window on the test run's display), driven like a
    /// user: menus, tree, list rows, and the dialogs it opens. Started from the test run's folder,
    /// which holds the editor's format files.
    /// </summary>
    public sealed class EditorWindow : IDisposable
    {
        private readonly Thread m_oThread;
        private Exception m_oFault;
        public readonly ExplorerForm Form;

        public EditorWindow(string localAddress = "0.0.0.0")
        {
            // ECUtils.GetLocalIPAddress reads the adapters' addresses here (scripts/editor.sh writes 0.0.0.0).
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\lo"))
                key.SetValue("IPAddress", new string[] { localAddress });
            ExplorerForm.Instance = null;
            m_oThread = new Thread(() =>
            {
                try
                {
                    ExplorerForm.Main(new string[0]);
                }
                catch (Exception e)
                {
                    m_oFault = e;
                }
            });
            m_oThread.SetApartmentState(ApartmentState.STA);
            m_oThread.IsBackground = true;
            m_oThread.Start();
            Assert.True(Poll.Until(() => m_oFault != null || (ExplorerForm.Instance != null && ExplorerForm.Instance.IsHandleCreated), 20000));
            Assert.Null(m_oFault);
            Form = ExplorerForm.Instance;
        }

        public bool Running
        {
            get { return m_oThread.IsAlive; }
        }

        public bool Ended(int timeoutMs)
        {
            return m_oThread.Join(timeoutMs);
        }

        public TreeView Tree
        {
            get { return Field<TreeView>("EC1000Tree"); }
        }

        public ListView List
        {
            get { return Field<ListView>("EC1000List"); }
        }

        public T Field<T>(string name)
        {
            return (T)typeof(ExplorerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public T OnWindow<T>(Func<T> work)
        {
            return (T)Form.Invoke(work);
        }

        public void OnWindow(Action work)
        {
            Form.Invoke(work);
        }

        /// <summary>
        /// Waits until the search has ended and the tree is rebuilt (no longer holds the root given)
        /// with the controllers' sets.
        /// </summary>
        public void WaitLoaded(TreeNode before = null)
        {
            Assert.True(Poll.Until(() => OnWindow(() => Field<Label>("treeLabel").Text.StartsWith("Data Loading done")
                && Tree.Nodes[0] != before && Tree.Nodes[0].Nodes.Count > 0 && Tree.Nodes[0].Nodes[0].Nodes.Count == 8), 60000));
        }

        /// <summary>
        /// Clicks File > text; returns at once, as the item may open a dialog.
        /// </summary>
        public void Menu(string text)
        {
            MenuItem item = Form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Single(m => m.Text == text);
            Form.BeginInvoke(new MethodInvoker(item.PerformClick));
        }

        /// <summary>
        /// Selects the set node of the first controller, as a click on it does.
        /// </summary>
        public TreeNode SelectSet(string name)
        {
            return OnWindow(() =>
            {
                TreeNode node = Tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == name);
                Tree.SelectedNode = node;
                return node;
            });
        }

        public Parameter Param(string set, string name)
        {
            return OnWindow(() => Tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == set)
                .Nodes.Cast<TreeNode>().Select(n => (Parameter)n.Tag).First(p => p.Pname == name));
        }

        /// <summary>
        /// Double-clicks the list row named text (selects and activates it); null: beside the rows.
        /// </summary>
        public void Activate(string text)
        {
            OnWindow(() =>
            {
                if (text != null)
                    List.Items.Cast<ListViewItem>().First(i => i.Text == text).Selected = true;
                typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(List, new object[] { EventArgs.Empty });
            });
        }

        public ListViewItem Row(string text)
        {
            return OnWindow(() => List.Items.Cast<ListViewItem>().First(i => i.Text == text));
        }

        /// <summary>
        /// The first open window (message box, file dialog, value editor) that matches.
        /// </summary>
        public Form Dialog(Func<Form, bool> match, int timeoutMs = 30000)
        {
            Form found = null;
            Assert.True(Poll.Until(() => (found = OnWindow(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && match(f)))) != null, timeoutMs));
            return found;
        }

        /// <summary>
        /// A message box with this caption; its text through text.
        /// </summary>
        public Form MessageBox(string caption, out string text)
        {
            Form box = Dialog(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption);
            text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            return box;
        }

        /// <summary>
        /// Presses the dialog's button and waits until the dialog has gone.
        /// </summary>
        public static void Press(Form dialog, string button)
        {
            dialog.Invoke(new MethodInvoker(() => dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()));
            Assert.True(Poll.Until(() => dialog.IsDisposed || !dialog.Visible));
        }

        /// <summary>
        /// Types the file name into an open or save dialog and presses its Open / Save button.
        /// </summary>
        public void ChooseFile(string path, string button)
        {
            Form dialog = Dialog(f => f.GetType().Name == "DialogForm");
            dialog.Invoke(new MethodInvoker(() => dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path));
            Press(dialog, button);
        }

        public void Dispose()
        {
            if (m_oThread.IsAlive)
            {
                OnWindow(() =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray())
                        open.Close();
                });
                Form.BeginInvoke(new MethodInvoker(Form.Close));
                m_oThread.Join(10000);
            }
            // The editor leaves the advertisement receiver attached when it is closed.
            Field<ECBroadcast>("m_oBroadcast")?.Detach();
        }
    }
}
