/*
 * A fixed dialog with no control box, so the user cannot close it. Its one docked label centres
 * the text over the 260 by 80 client area.
 */
namespace LecConfigEditor
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Small window shown while the editor talks to the targets; the explorer form creates it,
    /// shows it and closes it.
    /// </summary>
    public class WaitDialog : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label waitLabel;

        public WaitDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.waitLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // waitLabel
            // 
            this.waitLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.waitLabel.Name = "waitLabel";
            this.waitLabel.Text = "Please wait...";
            this.waitLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // WaitDialog
            // 
            this.ClientSize = new System.Drawing.Size(260, 80);
            this.Controls.Add(this.waitLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.Name = "WaitDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LecConfigEditor";
            this.ResumeLayout(false);
        }
    }
}
