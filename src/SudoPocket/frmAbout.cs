/*
 * An About dialog built in code: it shows the program name and the executing assembly's version,
 * and its OK button closes it with DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace PocketSudoku
{
    public class frmAbout : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Button btnOK;

        public frmAbout()
        {
            InitializeComponent();
            lblVersion.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void InitializeComponent()
        {
            this.lblName = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // lblName
            //
            this.lblName.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F,
                System.Drawing.FontStyle.Bold);
            this.lblName.Location = new System.Drawing.Point(0, 40);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(240, 30);
            this.lblName.Text = "SudoPocket";
            this.lblName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // lblVersion
            //
            this.lblVersion.Location = new System.Drawing.Point(0, 80);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(240, 24);
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // btnOK
            //
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(85, 130);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(70, 24);
            this.btnOK.Text = "OK";
            //
            // frmAbout
            //
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(240, 170);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.btnOK);
            this.Name = "frmAbout";
            this.Text = "About";
            this.ResumeLayout(false);
        }
    }
}
