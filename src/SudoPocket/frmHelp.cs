/*
 * A dialog showing fixed usage help in a read-only scrolling text box, closed by its OK button.
 */
using System;
using System.Windows.Forms;

namespace PocketSudoku
{
    public class frmHelp : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox txtHelp;
        private System.Windows.Forms.Button btnOK;

        public frmHelp()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.txtHelp = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // txtHelp
            //
            this.txtHelp.Location = new System.Drawing.Point(0, 0);
            this.txtHelp.Multiline = true;
            this.txtHelp.Name = "txtHelp";
            this.txtHelp.ReadOnly = true;
            this.txtHelp.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtHelp.Size = new System.Drawing.Size(240, 236);
            this.txtHelp.TabIndex = 1;
            this.txtHelp.Text =
                "The current number is shown as |n| at the bottom right, and in blue on the grid.\r\n\r\n" +
                "Tap an empty cell to put the current number there; a number that clashes with its row, " +
                "column or box is refused. Tap a filled cell to make its number the current one. " +
                "Right click clears a cell that is not a given.\r\n\r\n" +
                "Tap and hold (under half a second is enough) an empty cell to toggle the current number's pencil mark " +
                "there, or a filled cell that is not a given to clear it.\r\n\r\n" +
                "A tap under the grid, Up, Right or Enter steps the current number up; Down or Left steps it down.\r\n\r\n" +
                "File: Open reads .sud files and .txt puzzles (nine lines of nine characters, 1 to 9 a given, " +
                "anything else an empty cell); Save writes the game to a .sud file; Exit keeps an unfinished game " +
                "for the next start.\r\n\r\n" +
                "Game: Clear empties the grid; New loads the next puzzle, prepared in the background; " +
                "Restart keeps only the givens; Solve fills the grid and tells its difficulty; " +
                "Reset Pencil Marks clears all pencil marks; Pencil Marks shows or hides them.\r\n\r\n" +
                "Level: the difficulty of the next puzzle.\r\n\r\n" +
                "Undo and Redo: take back or redo up to 20 steps.";
            //
            // btnOK
            //
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(85, 240);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(70, 24);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            //
            // frmHelp
            //
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.txtHelp);
            this.Controls.Add(this.btnOK);
            this.Name = "frmHelp";
            this.Text = "Help";
            this.ResumeLayout(false);
        }
    }
}
