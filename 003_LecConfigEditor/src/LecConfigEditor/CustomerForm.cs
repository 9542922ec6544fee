/*
 * The dialog shows the parameter's name, range and description read-only. TrueFalse sits at the
 * same spot as PValue and starts hidden. AcceptButton makes Enter act as Save.
 */
namespace LecConfigEditor
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Value editor opened by ExplorerForm.EditParam for the selected list row. PValue holds the
    /// value, or TrueFalse for Bool parameters (EditParam shows one of the two). Save hands the
    /// value to ExplorerForm.ValidateSaveParam and closes only when it accepts it.
    /// </summary>
    public class CustomerForm : System.Windows.Forms.Form
    {
        public System.Windows.Forms.TextBox PName;
        public System.Windows.Forms.TextBox PValue;
        public System.Windows.Forms.ComboBox TrueFalse;
        public System.Windows.Forms.TextBox PDescr;
        public System.Windows.Forms.TextBox PMin;
        public System.Windows.Forms.TextBox PMax;
        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.Label valueLabel;
        private System.Windows.Forms.Label descrLabel;
        private System.Windows.Forms.Label minLabel;
        private System.Windows.Forms.Label maxLabel;
        private System.Windows.Forms.Button saveButton;

        public CustomerForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.nameLabel = new System.Windows.Forms.Label();
            this.valueLabel = new System.Windows.Forms.Label();
            this.descrLabel = new System.Windows.Forms.Label();
            this.minLabel = new System.Windows.Forms.Label();
            this.maxLabel = new System.Windows.Forms.Label();
            this.PName = new System.Windows.Forms.TextBox();
            this.PValue = new System.Windows.Forms.TextBox();
            this.TrueFalse = new System.Windows.Forms.ComboBox();
            this.PDescr = new System.Windows.Forms.TextBox();
            this.PMin = new System.Windows.Forms.TextBox();
            this.PMax = new System.Windows.Forms.TextBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.nameLabel.Location = new System.Drawing.Point(8, 11);
            this.nameLabel.Size = new System.Drawing.Size(80, 20);
            this.nameLabel.Text = "Parameter";
            this.valueLabel.Location = new System.Drawing.Point(8, 41);
            this.valueLabel.Size = new System.Drawing.Size(80, 20);
            this.valueLabel.Text = "Value";
            this.minLabel.Location = new System.Drawing.Point(8, 71);
            this.minLabel.Size = new System.Drawing.Size(80, 20);
            this.minLabel.Text = "Min";
            this.maxLabel.Location = new System.Drawing.Point(200, 71);
            this.maxLabel.Size = new System.Drawing.Size(40, 20);
            this.maxLabel.Text = "Max";
            this.descrLabel.Location = new System.Drawing.Point(8, 101);
            this.descrLabel.Size = new System.Drawing.Size(80, 20);
            this.descrLabel.Text = "Description";
            // 
            // PName
            // 
            this.PName.Location = new System.Drawing.Point(92, 8);
            this.PName.Name = "PName";
            this.PName.ReadOnly = true;
            this.PName.TabStop = false;
            this.PName.Size = new System.Drawing.Size(260, 20);
            // 
            // PValue
            // 
            this.PValue.Location = new System.Drawing.Point(92, 38);
            this.PValue.Name = "PValue";
            this.PValue.Size = new System.Drawing.Size(260, 20);
            // 
            // TrueFalse
            // 
            this.TrueFalse.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TrueFalse.Items.AddRange(new object[] {
            "True",
            "False"});
            this.TrueFalse.Location = new System.Drawing.Point(92, 38);
            this.TrueFalse.Name = "TrueFalse";
            this.TrueFalse.Size = new System.Drawing.Size(100, 21);
            this.TrueFalse.Visible = false;
            // 
            // PMin
            // 
            this.PMin.Location = new System.Drawing.Point(92, 68);
            this.PMin.Name = "PMin";
            this.PMin.ReadOnly = true;
            this.PMin.TabStop = false;
            this.PMin.Size = new System.Drawing.Size(100, 20);
            // 
            // PMax
            // 
            this.PMax.Location = new System.Drawing.Point(252, 68);
            this.PMax.Name = "PMax";
            this.PMax.ReadOnly = true;
            this.PMax.TabStop = false;
            this.PMax.Size = new System.Drawing.Size(100, 20);
            // 
            // PDescr
            // 
            this.PDescr.Location = new System.Drawing.Point(92, 98);
            this.PDescr.Multiline = true;
            this.PDescr.Name = "PDescr";
            this.PDescr.ReadOnly = true;
            this.PDescr.TabStop = false;
            this.PDescr.Size = new System.Drawing.Size(260, 48);
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(277, 156);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // CustomerForm
            // 
            this.AcceptButton = this.saveButton;
            this.ClientSize = new System.Drawing.Size(364, 188);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.PName);
            this.Controls.Add(this.valueLabel);
            this.Controls.Add(this.PValue);
            this.Controls.Add(this.TrueFalse);
            this.Controls.Add(this.minLabel);
            this.Controls.Add(this.PMin);
            this.Controls.Add(this.maxLabel);
            this.Controls.Add(this.PMax);
            this.Controls.Add(this.descrLabel);
            this.Controls.Add(this.PDescr);
            this.Controls.Add(this.saveButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CustomerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Edit Parameter";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // ValidateSaveParam returns true when it rejects the value; the form then stays open.
        private void saveButton_Click(object sender, System.EventArgs e)
        {
            // TrueFalse.Visible picks which control's text is sent and is also passed on as the
            // bool flag. As a DropDownList, TrueFalse gives True, False, or an empty string when
            // nothing is selected.
            string strValue = TrueFalse.Visible ? TrueFalse.Text : PValue.Text;

            // Enter reaches this line too, through AcceptButton.
            if (ExplorerForm.Instance.ValidateSaveParam(PName.Text, strValue, TrueFalse.Visible) == false)
                Close();
        }
    }
}
