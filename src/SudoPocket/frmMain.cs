/*
 * Hosts a 9x9 Sudoku board: it draws a CGrid into a back buffer, turns taps, long presses and keys
 * into cell edits, and keeps undo and redo snapshots of the grid. The selected digit m_iValScroll
 * is shared state: a tap places it, a tap below or beside the board cycles it, and drawing
 * highlights it. Edits call pushCurrentGrid first so Undo can bring back a clone of the earlier
 * CGrid. While the user plays, a background thread writes the next puzzle to the startup file, and
 * New loads that file. genLock guards that file and genThread between the UI thread and the
 * generator, and quitting mid-game saves the current grid to the same file so it reopens at the
 * next launch.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using PocketSudoku;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace PocketSudoku
{
    public class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Full path of startup.sud beside the executable. The constructor and New read it; the
        /// background generator and Exit both write it.
        /// </summary>
        private string StartupFile;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem7;
        private System.Windows.Forms.MenuItem fileQuit;
        private System.Windows.Forms.MenuItem fileNew;
        private System.Windows.Forms.MenuItem fileGen;
        private System.Windows.Forms.MenuItem fileSolve;
        private System.Windows.Forms.MenuItem helpAbout;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem level_VE;
        private System.Windows.Forms.MenuItem level_E;
        private System.Windows.Forms.MenuItem level_M;
        private System.Windows.Forms.MenuItem level_H;
        private System.Windows.Forms.MenuItem level_VH;
        private System.Windows.Forms.MenuItem fileRestore;
        private System.Windows.Forms.MenuItem helpHelp;
        private System.Windows.Forms.Label lblNumber;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem fileSave;
        private System.Windows.Forms.MenuItem fileOpen;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        /// <summary>
        /// Set to 400 ms. If it fires while the press is still held, the press counts as a hold and
        /// clearTimerTick toggles a pencil mark or clears the cell.
        /// </summary>
        private System.Windows.Forms.Timer clearTimer;

        /// <summary>
        /// Off-screen bitmap the size of the client area. Draw creates it when needed, and
        /// frmMain_Resize drops it so it is rebuilt at the new size.
        /// </summary>
        private Bitmap backBuffer = null;
        /// <summary>
        /// The cell under the last press, kept for clearTimerTick. Presses below or right of the
        /// board give values above 8.
        /// </summary>
        private byte m_iColumn, m_iRow;
        /// <summary>
        /// Set by clearTimerTick once a hold has been handled, so that MouseReleased ignores the
        /// release that follows.
        /// </summary>
        private bool m_bCleared;
        private System.Windows.Forms.MenuItem PencilMarks;
        private System.Threading.Thread genThread;
        private readonly object genLock = new object();
        private System.Windows.Forms.MenuItem mnuResetMarks;
        private System.Windows.Forms.MenuItem menuUndo;
        private System.Windows.Forms.MenuItem menuRedo;
        /// <summary>
        /// The game on screen. Pop swaps in a snapshot object, so other code must not keep its own
        /// reference to this grid.
        /// </summary>
        private CGrid Grid = new CGrid();
        private CGrid nextGrid = new CGrid();
        // Undo/Redo stacks
        private const int MaxUndoStackLevel = 20;
        /// <summary>
        /// Newest snapshot at index 0. Push caps the list at MaxUndoStackLevel entries by dropping
        /// the oldest.
        /// </summary>
        private List<UndoStatus> UndoStack = new List<UndoStatus>();
        private List<UndoStatus> RedoStack = new List<UndoStatus>();
        private System.DateTime startInstant;
        /// <summary>
        /// The selected digit. Tapping outside the board and the keys keep it in 1..9. It can
        /// become 0 only by picking a cell whose value is 0. It is then shown as "_", and placing
        /// it clears a cell.
        /// </summary>
        private byte m_iValScroll = 1;
        /// <summary>
        /// False while a background generation is running. fileGen_Click refuses to load until it
        /// is true again.
        /// </summary>
        private bool newGridReady = true;
        /// <summary>
        /// Lets only the first KeyDown act until a KeyUp arrives, so holding a key does not keep
        /// stepping the digit.
        /// </summary>
        private bool processKeydown = true;
        /// <summary>
        /// First index is a 9-bit mask of the visible candidates (512 values). Second is the
        /// highlighted digit, or 0 when that digit is not visible in the cell.
        /// </summary>
        private Bitmap[,] pencilImageCache = new Bitmap[512, 10];
        /// <summary>
        /// Loads the game saved in the startup file, if there is one, and starts generating the
        /// next puzzle in the background.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();
            // Puts the initial digit, 1, into the number label.
            ShowValScroll();

            // Read the startup sudoku
            String Exe = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            String Path = System.IO.Path.GetDirectoryName(Exe);
            StartupFile = Path + "\\startup.sud";
            // Passing true loads the file as the current game; LoadStartup ignores a missing or
            // unreadable file.
            LoadStartup(true);
            System.Diagnostics.Debug.AutoFlush = true;
        }

        // Dispose Method
        protected override void Dispose(bool disposing)
        {
            Grid = null;
            nextGrid = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the menus and labels. Hard is the checked level, pencil marks are shown, and Undo
        /// and Redo stay disabled until the first snapshot is pushed.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.fileOpen = new System.Windows.Forms.MenuItem();
            this.fileSave = new System.Windows.Forms.MenuItem();
            this.fileQuit = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.fileNew = new System.Windows.Forms.MenuItem();
            this.fileGen = new System.Windows.Forms.MenuItem();
            this.fileRestore = new System.Windows.Forms.MenuItem();
            this.fileSolve = new System.Windows.Forms.MenuItem();
            this.mnuResetMarks = new System.Windows.Forms.MenuItem();
            this.PencilMarks = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.level_VE = new System.Windows.Forms.MenuItem();
            this.level_E = new System.Windows.Forms.MenuItem();
            this.level_M = new System.Windows.Forms.MenuItem();
            this.level_H = new System.Windows.Forms.MenuItem();
            this.level_VH = new System.Windows.Forms.MenuItem();
            this.menuUndo = new System.Windows.Forms.MenuItem();
            this.menuRedo = new System.Windows.Forms.MenuItem();
            this.menuItem7 = new System.Windows.Forms.MenuItem();
            this.helpHelp = new System.Windows.Forms.MenuItem();
            this.helpAbout = new System.Windows.Forms.MenuItem();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblNumber = new System.Windows.Forms.Label();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.clearTimer = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.Add(this.menuItem4);
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.mainMenu1.MenuItems.Add(this.menuUndo);
            this.mainMenu1.MenuItems.Add(this.menuRedo);
            this.mainMenu1.MenuItems.Add(this.menuItem7);
            //
            // menuItem4
            //
            this.menuItem4.MenuItems.Add(this.fileOpen);
            this.menuItem4.MenuItems.Add(this.fileSave);
            this.menuItem4.MenuItems.Add(this.fileQuit);
            this.menuItem4.Text = "File";
            //
            // fileOpen
            //
            this.fileOpen.Text = "Open";
            this.fileOpen.Click += new System.EventHandler(this.fileOpen_Click);
            //
            // fileSave
            //
            this.fileSave.Text = "Save";
            this.fileSave.Click += new System.EventHandler(this.fileSave_Click);
            //
            // fileQuit
            //
            this.fileQuit.Text = "Exit";
            this.fileQuit.Click += new System.EventHandler(this.fileExit_Click);
            //
            // menuItem1
            //
            this.menuItem1.MenuItems.Add(this.fileNew);
            this.menuItem1.MenuItems.Add(this.fileGen);
            this.menuItem1.MenuItems.Add(this.fileRestore);
            this.menuItem1.MenuItems.Add(this.fileSolve);
            this.menuItem1.MenuItems.Add(this.mnuResetMarks);
            this.menuItem1.MenuItems.Add(this.PencilMarks);
            this.menuItem1.Text = "Game";
            //
            // fileNew
            //
            this.fileNew.Text = "Clear";
            this.fileNew.Click += new System.EventHandler(this.fileNew_Click);
            //
            // fileGen
            //
            this.fileGen.Text = "New";
            this.fileGen.Click += new System.EventHandler(this.fileGen_Click);
            //
            // fileRestore
            //
            this.fileRestore.Text = "Restart";
            this.fileRestore.Click += new System.EventHandler(this.fileRestore_click);
            //
            // fileSolve
            //
            this.fileSolve.Text = "Solve";
            this.fileSolve.Click += new System.EventHandler(this.fileSolve_Click);
            //
            // mnuResetMarks
            //
            this.mnuResetMarks.Text = "Reset Pencil Marks";
            this.mnuResetMarks.Click += new System.EventHandler(this.mnuResetMarks_Click);
            //
            // PencilMarks
            //
            this.PencilMarks.Checked = true;
            this.PencilMarks.Text = "Pencil Marks";
            this.PencilMarks.Click += new System.EventHandler(this.PencilMarks_Click);
            //
            // menuItem2
            //
            this.menuItem2.MenuItems.Add(this.level_VE);
            this.menuItem2.MenuItems.Add(this.level_E);
            this.menuItem2.MenuItems.Add(this.level_M);
            this.menuItem2.MenuItems.Add(this.level_H);
            this.menuItem2.MenuItems.Add(this.level_VH);
            this.menuItem2.Text = "Level";
            //
            // level_VE
            //
            this.level_VE.Text = "Very Easy";
            this.level_VE.Click += new System.EventHandler(this.Level_Click);
            //
            // level_E
            //
            this.level_E.Text = "Easy";
            this.level_E.Click += new System.EventHandler(this.Level_Click);
            //
            // level_M
            //
            this.level_M.Text = "Medium";
            this.level_M.Click += new System.EventHandler(this.Level_Click);
            //
            // level_H
            //
            this.level_H.Checked = true;
            this.level_H.Text = "Hard";
            this.level_H.Click += new System.EventHandler(this.Level_Click);
            //
            // level_VH
            //
            this.level_VH.Text = "Very Hard";
            this.level_VH.Click += new System.EventHandler(this.Level_Click);
            //
            // menuUndo
            //
            this.menuUndo.Enabled = false;
            this.menuUndo.Text = "Undo";
            this.menuUndo.Click += new System.EventHandler(this.menuUndo_Click);
            //
            // menuRedo
            //
            this.menuRedo.Enabled = false;
            this.menuRedo.Text = "Redo";
            this.menuRedo.Click += new System.EventHandler(this.menuRedo_Click);
            //
            // menuItem7
            //
            this.menuItem7.MenuItems.Add(this.helpHelp);
            this.menuItem7.MenuItems.Add(this.helpAbout);
            this.menuItem7.Text = "Help";
            //
            // helpHelp
            //
            this.helpHelp.Text = "Help";
            this.helpHelp.Click += new System.EventHandler(this.helpHelp_Click);
            //
            // helpAbout
            //
            this.helpAbout.Text = "About";
            this.helpAbout.Click += new System.EventHandler(this.helpAbout_Click);
            //
            // lblStatus
            //
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F,
                System.Drawing.FontStyle.Bold);
            this.lblStatus.Location = new System.Drawing.Point(0, 239);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(240, 24);
            //
            // lblNumber
            //
            this.lblNumber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Right))));
            this.lblNumber.Font = new System.Drawing.Font("Verdana", 9.75F,
                System.Drawing.FontStyle.Bold);
            this.lblNumber.Location = new System.Drawing.Point(199, 244);
            this.lblNumber.Name = "lblNumber";
            this.lblNumber.Size = new System.Drawing.Size(41, 24);
            this.lblNumber.TextAlign = System.Drawing.ContentAlignment.TopRight;
            //
            // openFileDialog1
            //
            this.openFileDialog1.Filter =
                "Sudoku files (*.sud)|*.sud|Textual Sudoku Files (*.txt)|*.txt|All files (*.*)|*.*";
            //
            // saveFileDialog1
            //
            this.saveFileDialog1.Filter =
                "Sudoku files (*.sud)|*.sud|All files (*.*)|*.*";
            //
            // clearTimer
            //
            this.clearTimer.Interval = 400;
            this.clearTimer.Tick += new System.EventHandler(this.clearTimerTick);
            //
            // frmMain
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(96, 96);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblNumber);
            this.Controls.Add(this.lblStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.mainMenu1;
            this.Name = "frmMain";
            this.Text = "SudoPocket";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.Draw);
            this.Resize += new System.EventHandler(this.frmMain_Resize);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MouseReleased);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.frmMain_KeyUp);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmMain_KeyDown);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MousePressed);
            this.ResumeLayout(false);

        }

        private void MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {

        }

        /// <summary>
        /// Left empty so the form never erases its background; Draw paints every pixel from the
        /// back buffer, and this avoids flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Renders the whole board into backBuffer and then copies it onto the screen in a single
        /// DrawImage call.
        /// </summary>
        private void Draw(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            if (backBuffer == null)
            {
                backBuffer = new Bitmap(ClientSize.Width, ClientSize.Height);
            }
            using (Graphics gp = Graphics.FromImage(backBuffer))
                DrawGrid(gp);
            e.Graphics.DrawImage(backBuffer, 0, 0);
        }


        /// <summary>
        /// The board is a square in the top-left corner whose side is the smaller of the width and
        /// the height above the status label. At 240x268 with a 24 px label that is min(240, 243) =
        /// 240, so each cell is about 26.67 px.
        /// </summary>
        private void DrawGrid(System.Drawing.Graphics g)
        {
            g.Clear(Color.White);
            // just draw a square in a rectangular space
            int width = Math.Min(ClientSize.Width, ClientSize.Height - lblStatus.Height - 1);
            float cellSide = width / 9.0f;

            Pen blackPen = new Pen(Color.Black);
            SolidBrush blackBrush = new SolidBrush(Color.Black);
            SolidBrush blueBrush = new SolidBrush(Color.Blue);
            SolidBrush redBrush = new SolidBrush(Color.Red);
            Font fontBig;
            Font fontPencil;
            Font fontPencilBold;
            // Forms wider than 400 px use half the font proportion, e.g. a 17.8 pt digit in a
            // 26.67 px cell drops to 8.9 pt.
            if (this.Width > 400)
            {
                fontBig = new Font("Arial", cellSide * 1 / 3, FontStyle.Bold);
                fontPencil = new Font("Courier", cellSide * 1 / 9, FontStyle.Regular);
                fontPencilBold = new Font("Courier", cellSide * 1 / 9, FontStyle.Bold);
            }
            else
            {
                fontBig = new Font("Arial", cellSide * 2 / 3, FontStyle.Bold);
                fontPencil = new Font("Courier", cellSide * 2 / 9, FontStyle.Regular);
                fontPencilBold = new Font("Courier", cellSide * 2 / 9, FontStyle.Bold);
            }

            // Outer window lines
            g.DrawRectangle(blackPen, 0, 0, width, width);
            // Thin grid lines
            for (int i = 1; i < 9; i++)
            {
                // The positions use integer division. For width 240 the lines fall at 26, 53, 80,
                // …, while text is placed with the float cellSide.
                g.DrawLine(blackPen, i * width / 9, 0, i * width / 9, width);
            }
            for (int i = 1; i < 9; i++)
            {
                g.DrawLine(blackPen, 0, i * width / 9, width, i * width / 9);
            }
            // Thick grid lines
            for (int i = 1; i < 3; i++)
            {
                // Box borders are 2 px bars starting one pixel before every third line, e.g. x
                // 79..80 for width 240.
                g.FillRectangle(blackBrush, i * width / 3 - 1, 0, 2, width);
            }
            for (int i = 1; i < 3; i++)
            {
                g.FillRectangle(blackBrush, 0, i * width / 3 - 1, width, 2);
            }
            // Draw the numbers or pencil marks
            for (byte f = 0; f < 9; f++)
                for (byte e = 0; e < 9; e++)
                {
                    // f is the column (x) and e is the row (y), matching the argument order of
                    // Grid.Get.
                    byte n = Grid.Get(f, e);
                    // A placed digit equal to the selected digit is drawn in blue.
                    if (n != 0)
                    {
                        if (Grid.Original(f, e))
                        {
                            TextCenter(n.ToString(), g, fontBig, (n == m_iValScroll) ? blueBrush : blackBrush, (f + 0.5f) * cellSide, (e + 0.5f) * cellSide);
                        }
                        else
                        {
                            TextCenter(n.ToString(), g, fontBig, (n == m_iValScroll) ? blueBrush : blackBrush, (f + 0.5f) * cellSide, (e + 0.5f) * cellSide);
                        }
                    }
                    else if (PencilMarks.Checked)
                    {
                        // Pencil candidates come from a bitmap cache, so identical cells are not
                        // re-rendered on every paint.
                        Bitmap pencilImage = GetPencilImage(f, e, m_iValScroll, cellSide, fontPencil, fontPencilBold, blackBrush, redBrush);
                        ImageAttributes imageAttributes = new ImageAttributes();
                        // The colour key makes the bitmap's white background transparent when it
                        // is drawn over the cell.
                        imageAttributes.SetColorKey(Color.White, Color.White);
                        g.DrawImage(pencilImage, new Rectangle((int)(f * cellSide), (int)(e * cellSide), pencilImage.Width, pencilImage.Height),
                        0, 0, pencilImage.Width, pencilImage.Height, GraphicsUnit.Pixel, imageAttributes);
                        imageAttributes.Dispose();
                    }
                }

            // The pens, brushes and fonts are built for each paint, so they are released here.
            blackPen.Dispose();
            blackBrush.Dispose();
            blueBrush.Dispose();
            redBrush.Dispose();
            fontBig.Dispose();
            fontPencil.Dispose();
            fontPencilBold.Dispose();
        }

        /// <summary>
        /// Builds the cache key from the candidates still shown in the cell. A digit is shown when
        /// Grid.FoundNumbers does not report it and no pencil mark crosses it out. Digit 1 ends up
        /// in the highest bit, so a cell showing only 1 and 9 gets index 256 + 1 = 257.
        /// </summary>
        private Bitmap GetPencilImage(byte i, byte j, byte currNumber, float cellSide,
            Font fontPencil, Font fontPencilBold, SolidBrush brushBlack, SolidBrush brushPencil)
        {
            // Indexed by digit 1..9, hence the f + 1 below.
            bool[] foundNumbers = Grid.FoundNumbers(i, j);
            int index = 0;
            for (int f = 0; f < 9; f++)
            {
                int shown;
                if (foundNumbers[f + 1] || Grid.PencilMarks[i, j, f])
                {
                    shown = 0;
                }
                else
                {
                    shown = 1;
                }
                index = (index << 1) + shown;
            }
            // When the selected digit is hidden in this cell, the highlight cannot change the
            // picture, so key 0 lets all such cells share one bitmap.
            if (foundNumbers[currNumber] || Grid.PencilMarks[i, j, currNumber - 1])
            {
                currNumber = 0;
            }
            // The key does not include cell size, which is why frmMain_Resize empties the cache.
            if (pencilImageCache[index, currNumber] == null)
            {
                Bitmap bmp = new Bitmap((int)cellSide, (int)cellSide);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    for (int f = 0; f < 9; f++)
                    {
                        // Digit f + 1 goes to column f % 3 and row f / 3 of a 3x3 layout, with
                        // centres at 0.2, 0.533 and 0.867 of the cell. Digit 5 sits at 0.533,
                        // 0.533. The selected digit is drawn bold in the pencil brush.
                        if (!foundNumbers[f + 1] && !Grid.PencilMarks[i, j, f])
                            TextCenter((f + 1).ToString(), g, f + 1 != m_iValScroll ? fontPencil : fontPencilBold,
                                       f + 1 != m_iValScroll ? brushBlack : brushPencil,
                                       ((f % 3) / 3f + 0.2f) * cellSide, ((f / 3) / 3f + 0.2f) * cellSide);
                    }
                }
                pencilImageCache[index, currNumber] = bmp;
            }
            return pencilImageCache[index, currNumber];
        }

        /// <summary>
        /// Shifts the measured string by half its width and height so that (cx, cy) becomes its
        /// centre.
        /// </summary>
        private void TextCenter(string str, Graphics grph, Font fnt, Brush brsh, float cx, float cy)
        {
            SizeF textSize = grph.MeasureString(str, fnt);
            float x = (cx - (textSize.Width / 2));
            float y = (cy - (textSize.Height / 2));
            grph.DrawString(str, fnt, brsh, x, y);
        }

        /// <summary>
        /// Maps the press to a cell using whole-pixel cells, e.g. 240 / 9 = 26 px, so x = 130 gives
        /// column 5. It then starts the hold timer.
        /// </summary>
        private void MousePressed(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            int width = Math.Min(ClientSize.Width, ClientSize.Height - lblStatus.Height - 1);
            m_iColumn = (byte)(e.X / (width / 9));
            m_iRow = (byte)(e.Y / (width / 9));
            m_bCleared = false;
            clearTimer.Enabled = true;
        }

        private void MouseReleased(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The hold was already handled by clearTimerTick.
            if (m_bCleared) return; // Was a hold event
            clearTimer.Enabled = false;
            int width = Math.Min(ClientSize.Width, ClientSize.Height - lblStatus.Height - 1);
            byte col = (byte)(e.X / (width / 9));
            byte row = (byte)(e.Y / (width / 9));
            // A tap outside the board advances the digit and wraps 9 → 0 → 1, so it stays in 1..9.
            if ((col > 8) | (row > 8))
            {
                if (m_iValScroll == 9) m_iValScroll = 0;
                m_iValScroll++;
                ShowValScroll();
                return;
            }

            // A right click empties any cell that is not a given, with an undo snapshot.
            if (e.Button == MouseButtons.Right && !Grid.Original(col, row))
            {
                pushCurrentGrid();
                Grid.Set(col, row, 0);
                Invalidate();
                return;
            }

            // Placing is allowed on an empty non-given cell, or on any non-given cell when the
            // digit is 0 (which clears it).
            if (((m_iValScroll == 0) | (Grid.Get(col, row) == 0)) && !Grid.Original(col, row))
            {
                pushCurrentGrid();
                Grid.Set(col, row, m_iValScroll);
                bool complete;
                // If Check rejects the move, the Pop below brings back the snapshot pushed just
                // above and removes it. The conflicting digit is never kept.
                if (Grid.Check(out complete))
                {
                    Invalidate();
                    if (complete)
                    {
                        // Minutes are truncated and counted from startInstant, which LoadStartup
                        // sets when a puzzle is loaded.
                        if (MessageBox.Show("You solved this puzzle in " +
                            (int)DateTime.Now.Subtract(startInstant).TotalMinutes + " minutes.\r\n" +
                            "Press OK to start a new puzzle.", "Congratulations",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.None,
                            MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        {
                            // OK starts the next puzzle by the same path as the New menu item.
                            fileGen_Click(null, null);
                        }
                    }
                }
                else
                {
                    // Put Undo Status back to the stack
                    Pop(UndoStack);
                }
            }
            else
            {
                // Tapping a filled cell or a given makes its digit the selected one.
                m_iValScroll = Grid.Get(col, row);
                ShowValScroll();
            }
            lblStatus.Text = "";
        }

        static void Main()
        {
            Application.Run(new frmMain());
        }


        private void fileExit_Click(object sender, System.EventArgs e)
        {
            int count = Grid.UsedCellCount();
            // Only a game in progress is saved. An empty or full grid leaves the pre-generated
            // puzzle in the startup file.
            if (count > 0 && count < CGrid.TotalCellCount)
            {
                lock (genLock)          // the next puzzle must not overwrite the game
                {
                    if (genThread != null)
                    {
                        genThread.Abort();
                    }
                    Grid.SaveToFile(StartupFile, GetDifficulty(), PencilMarks.Checked);
                }
            }
            Application.Exit();
        }

        private void helpAbout_Click(object sender, System.EventArgs e)
        {
            frmAbout f = new frmAbout();
            f.ShowDialog();
            f.Dispose();
        }

        /// <summary>
        /// Empties the board, hides pencil marks and resets the digit to 1. The earlier state stays
        /// undoable.
        /// </summary>
        private void fileNew_Click(object sender, System.EventArgs e)
        {
            pushCurrentGrid();
            lblStatus.Text = "";
            Grid.Clear();
            PencilMarks.Checked = false;
            m_iValScroll = 1;
            ShowValScroll();
        }

        /// <summary>
        /// Runs on the background thread. It generates into a fresh CGrid so the game on screen is
        /// untouched, then writes the result to the startup file while holding genLock.
        /// </summary>
        private void ThreadPrepareNextRun()
        {
            Difficulty difficulty = GetDifficulty();
            CGrid grid = new CGrid();
            bool generated = grid.Generate(difficulty);
            lock (genLock)
            {
                if (generated)
                {
                    grid.SaveToFile(StartupFile, difficulty, PencilMarks.Checked);
                }
                // Set even when generation fails, so New is not blocked for good; it then reloads
                // whatever the file holds.
                newGridReady = true;
                genThread = null;
            }
            NewGridReady(); // I'm on a background thread, so it's safer to delegate
        }
        delegate void NewGridReadyDelegate();
        /// <summary>
        /// Reposts itself to the UI thread through Invoke when called from another thread, then
        /// updates the label there.
        /// </summary>
        private void NewGridReady()
        {
            if (lblStatus.InvokeRequired)
            {
                lblStatus.Invoke(new NewGridReadyDelegate(NewGridReady));
            }
            else
            {
                lblStatus.Text = "New grid ready";
            }
        }

        /// <summary>
        /// The first checked level item wins; Invalid is returned when none is checked.
        /// </summary>
        private Difficulty GetDifficulty()
        {
            Difficulty diff = Difficulty.Invalid;
            if (level_VE.Checked) diff = Difficulty.VeryEasy;
            else if (level_E.Checked) diff = Difficulty.Easy;
            else if (level_M.Checked) diff = Difficulty.Medium;
            else if (level_H.Checked) diff = Difficulty.Hard;
            else if (level_VH.Checked) diff = Difficulty.VeryHard;
            return diff;
        }

        /// <summary>
        /// Checks exactly the one item that matches, radio-button style.
        /// </summary>
        private void SetDifficulty(Difficulty diff)
        {
            level_VE.Checked = (diff == Difficulty.VeryEasy);
            level_E.Checked = (diff == Difficulty.Easy);
            level_M.Checked = (diff == Difficulty.Medium);
            level_H.Checked = (diff == Difficulty.Hard);
            level_VH.Checked = (diff == Difficulty.VeryHard);
        }

        /// <summary>
        /// Generates into nextGrid and makes it the current Grid. On failure it shows a message and
        /// uses the cleared grid.
        /// </summary>
        private void ThreadGen()
        {
            Difficulty diff = GetDifficulty();
            if (!nextGrid.Generate(diff))
            {
                lblStatus.Text = "Couldn't generate new sudoku";
                nextGrid.Clear();
            }
            else
            {
                lblStatus.Text = "Sudoku successfully generated!";
            }

            Grid = nextGrid;
            Invalidate();
        }

        /// <summary>
        /// With loadSaved true it loads the startup file into Grid and restores the pencil setting,
        /// level and start time. Any exception is swallowed, so a missing file leaves the current
        /// grid as it is. In both cases it restarts background generation at the checked level.
        /// </summary>
        private void LoadStartup(bool loadSaved)
        {
            try
            {
                if (loadSaved)
                {
                    Difficulty difficulty;
                    bool showPencilMarks;

                    Grid.LoadFromFile(StartupFile, out difficulty, out showPencilMarks);
                    PencilMarks.Checked = showPencilMarks;
                    SetDifficulty(difficulty);
                    Invalidate();
                    startInstant = DateTime.Now;
                }
            }
            catch (Exception)
            {
            }

            lock (genLock)          // no abort while the thread saves or clears genThread
            {
                if (genThread != null)
                {
                    genThread.Abort();
                }
                // New is refused from here until ThreadPrepareNextRun sets this flag back.
                newGridReady = false;
                // Prepare next sudoku on background
                genThread = new Thread(new ThreadStart(ThreadPrepareNextRun));
                genThread.Priority = ThreadPriority.BelowNormal;
                genThread.IsBackground = true;
                genThread.Start();
            }
        }

        /// <summary>
        /// Loads the puzzle the background thread wrote to the startup file. LoadStartup then
        /// starts writing the next one, so each New gets a fresh puzzle.
        /// </summary>
        private void fileGen_Click(object sender, System.EventArgs e)
        {
            lblStatus.Text = "";
            if (newGridReady)
            {
                pushCurrentGrid();
                LoadStartup(true);
                m_iValScroll = 1;
                ShowValScroll();
            }
            else
            {
                MessageBox.Show("Still generating puzzle,\nplease try again in a few moments", "Please wait");
            }
        }

        /// <summary>
        /// Grid.Solve fills the grid and returns the rating it found, or Invalid. The status line
        /// shows the result and the earlier state stays undoable.
        /// </summary>
        private void fileSolve_Click(object sender, System.EventArgs e)
        {
            pushCurrentGrid();
            switch (Grid.Solve())
            {
                case Difficulty.VeryEasy:
                    lblStatus.Text = "Solved, difficulty: very easy";
                    break;
                case Difficulty.Easy:
                    lblStatus.Text = "Solved, difficulty: easy";
                    break;
                case Difficulty.Medium:
                    lblStatus.Text = "Solved, difficulty: medium";
                    break;
                case Difficulty.Hard:
                    lblStatus.Text = "Solved, difficulty: hard";
                    break;
                case Difficulty.VeryHard:
                    lblStatus.Text = "Solved, difficulty: very hard";
                    break;
                case Difficulty.Invalid:
                    lblStatus.Text = "Couldn't solve the sudoku";
                    break;
            }
            Invalidate();
        }

        /// <summary>
        /// Reports whether Check found conflicts; the complete flag is ignored here.
        /// </summary>
        private void fileCheck_Click(object sender, System.EventArgs e)
        {
            bool complete;
            if (Grid.Check(out complete))
                lblStatus.Text = "No imposibilities were found";
            else
                lblStatus.Text = "There are numbers that don't fit";
            Invalidate();
        }

        /// <summary>
        /// Shared by all five level items. It checks only the sender, then regenerates the next
        /// puzzle at that level without touching the current game.
        /// </summary>
        private void Level_Click(object sender, System.EventArgs e)
        {
            level_VE.Checked = false;
            level_E.Checked = false;
            level_M.Checked = false;
            level_H.Checked = false;
            level_VH.Checked = false;
            (sender as MenuItem).Checked = true;
            LoadStartup(false);
        }

        /// <summary>
        /// Marks the digits now on the board as givens.
        /// </summary>
        private void fileSetOriginal_Click(object sender, System.EventArgs e)
        {
            Grid.SetCurrentOriginal();
            Invalidate();
        }


        /// <summary>
        /// Pins both labels to the bottom edge. The back buffer and pencil bitmaps depend on the
        /// client size, so they are disposed and rebuilt on the next paint.
        /// </summary>
        private void frmMain_Resize(object sender, System.EventArgs e)
        {
            lblStatus.Top = ClientSize.Height - lblStatus.Height;
            lblStatus.Width = ClientSize.Width;

            lblNumber.Top = ClientSize.Height - lblNumber.Height;
            lblNumber.Left = ClientSize.Width - lblNumber.Width;

            if (backBuffer != null) backBuffer.Dispose();
            backBuffer = null;
            foreach (Bitmap pencilImage in pencilImageCache)
                if (pencilImage != null) pencilImage.Dispose();
            pencilImageCache = new Bitmap[512, 10];

            lblStatus.Text = "";
            Invalidate();
        }

        /// <summary>
        /// Puts the grid back to its givens, with an undo snapshot.
        /// </summary>
        private void fileRestore_click(object sender, System.EventArgs e)
        {
            pushCurrentGrid();
            Grid.RestoreToOriginal();
            m_iValScroll = 1;
            // ShowValScroll also invalidates, which repaints the restored grid.
            ShowValScroll();
        }

        private void helpHelp_Click(object sender, System.EventArgs e)
        {
            frmHelp f = new frmHelp();
            f.ShowDialog();
            f.Dispose();

        }

        /// <summary>
        /// Shows the digit as "|n|", or "|_|" for 0. It repaints because the blue and bold
        /// highlights depend on the digit.
        /// </summary>
        private void ShowValScroll()
        {
            lblNumber.Text = "|" + ((m_iValScroll == 0) ? "_" : m_iValScroll.ToString()) + "|";
            lblStatus.Text = "";
            Invalidate();
        }

        private void frmMain_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            processKeydown = true;
        }

        private void frmMain_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (processKeydown)
            {
                processKeydown = false;
                // Next digit with wrap-around 9 → 1. Unlike tapping outside the board, the keys
                // never select 0.
                if ((e.KeyCode == Keys.Up) ||
                    (e.KeyCode == Keys.Right) ||
                    (e.KeyCode == Keys.Return) ||
                    (e.KeyCode == Keys.F23))
                {
                    if (m_iValScroll >= 9)
                        m_iValScroll = 1;
                    else
                        m_iValScroll++;
                    ShowValScroll();
                }
                else if ((e.KeyCode == Keys.Down) ||
                        (e.KeyCode == Keys.Left))
                {
                    if (m_iValScroll <= 1)
                        m_iValScroll = 9;
                    else
                        m_iValScroll--;
                    ShowValScroll();
                }
            }
        }

        private void fileStateSave_Click(object sender, System.EventArgs e)
        {
            // Keeps a snapshot inside Grid; fileStateLoad_Click brings it back.
            Grid.SaveState();
        }

        private void fileStateLoad_Click(object sender, System.EventArgs e)
        {
            pushCurrentGrid();
            Grid.LoadState();
            Invalidate();
        }

        /// <summary>
        /// Files ending in .txt (any case) go through the text loader. Other files also restore the
        /// difficulty and pencil setting.
        /// </summary>
        private void fileOpen_Click(object sender, System.EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    pushCurrentGrid();
                    if (openFileDialog1.FileName.ToLower().EndsWith(".txt"))
                    {
                        Grid.LoadFromTextFile(openFileDialog1.FileName);
                    }
                    else
                    {
                        Difficulty difficulty;
                        bool showPencilMarks;

                        Grid.LoadFromFile(openFileDialog1.FileName, out difficulty, out showPencilMarks);
                        PencilMarks.Checked = showPencilMarks;
                        SetDifficulty(difficulty);
                        Invalidate();
                    }
                }
                catch (Exception ex)
                {
                    // The snapshot pushed before the load is always there, so Pop restores the
                    // grid as it was before the failed load.
                    Pop(UndoStack);
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                }
            }
        }

        private void fileSave_Click(object sender, System.EventArgs e)
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Grid.SaveToFile(saveFileDialog1.FileName, GetDifficulty(), PencilMarks.Checked);
            }
        }

        /// <summary>
        /// Runs once per press when the hold lasts past the interval. A hold outside the board does
        /// nothing here, and the release then acts as a tap.
        /// </summary>
        private void clearTimerTick(object sender, System.EventArgs e)
        {
            if ((m_iColumn > 8) || (m_iRow > 8))
            {
                return;
            }
            int width = Math.Min(ClientSize.Width, ClientSize.Height - lblStatus.Height - 1);
            if ((m_iColumn < 9) && (m_iRow < 9) && Grid.Get(m_iColumn, m_iRow) == 0)
            {
                // On an empty cell the hold toggles the mark for the selected digit, but only if
                // TryValueInCell allows it. Only that cell's rectangle is repainted.
                if ((m_iValScroll > 0) && Grid.TryValueInCell(m_iColumn, m_iRow, (byte)(m_iValScroll - 1)))
                {
                    pushCurrentGrid();
                    Grid.PencilMarks[m_iColumn, m_iRow, m_iValScroll - 1] =
                        !Grid.PencilMarks[m_iColumn, m_iRow, m_iValScroll - 1];
                    Invalidate(new Rectangle(m_iColumn * width / 9, m_iRow * width / 9, width / 9, width / 9));
                }
            }
            else if (!Grid.Original(m_iColumn, m_iRow))
            {
                pushCurrentGrid();
                Grid.Set(m_iColumn, m_iRow, 0);
                for (byte w = 0; w < 9; w++)
                {
                    Grid.PencilMarks[m_iColumn, m_iRow, w] = false;
                }
                Invalidate();
            }
            // Stops further ticks and tells MouseReleased to ignore the release.
            clearTimer.Enabled = false;
            m_bCleared = true;
        }

        /// <summary>
        /// Toggles candidate display only; no snapshot is pushed.
        /// </summary>
        private void PencilMarks_Click(object sender, System.EventArgs e)
        {
            PencilMarks.Checked = !PencilMarks.Checked;
            lblStatus.Text = "";
            Invalidate();
        }

        /// <summary>
        /// Clears every mark, so all candidates show again. This is not undoable.
        /// </summary>
        private void mnuResetMarks_Click(object sender, System.EventArgs e)
        {
            for (int x = 0; x < 9; x++)
            {
                for (int y = 0; y < 9; y++)
                {
                    for (byte n = 0; n < 9; n++)
                    {
                        Grid.PencilMarks[x, y, n] = false;
                    }
                }
            }
            Invalidate();
            lblStatus.Text = "";
        }

        /// <summary>
        /// Snapshots a clone of Grid with the digit and pencil setting at index 0. When a 21st
        /// entry arrives, index 20, the oldest, is dropped.
        /// </summary>
        private void Push(List<UndoStatus> stack)
        {
            UndoStatus status = new UndoStatus(Grid.Clone(), m_iValScroll,
                PencilMarks.Checked);
            stack.Insert(0, status);
            if (stack.Count > MaxUndoStackLevel)
            {
                stack.RemoveAt(MaxUndoStackLevel);
            }
        }

        /// <summary>
        /// Any new edit discards the redo history, as with Undo and Redo menus in general.
        /// </summary>
        private void pushCurrentGrid()
        {
            Push(UndoStack);
            RedoStack.Clear();
            menuUndo.Enabled = true;
            menuRedo.Enabled = false;
        }

        /// <summary>
        /// Restores from index 0 and removes it, so callers must make sure the list is not empty.
        /// Grid becomes the stored clone itself.
        /// </summary>
        private void Pop(List<UndoStatus> stack)
        {
            Grid = stack[0].Grid;
            m_iValScroll = stack[0].CurrentNumber;
            PencilMarks.Checked = stack[0].ShowPencilMarks;
            ShowValScroll();
            stack.RemoveAt(0);
        }

        /// <summary>
        /// Saves the current state to the redo list before restoring, so Redo can return to it.
        /// </summary>
        private void menuUndo_Click(object sender, System.EventArgs e)
        {
            if (UndoStack.Count > 0)
            {
                Push(RedoStack);
                Pop(UndoStack);
                menuRedo.Enabled = true;
                menuUndo.Enabled = (UndoStack.Count > 0);
            }
            else
            {
                lblStatus.Text = "No more 'Undo'";
            }
        }

        /// <summary>
        /// Mirrors Undo with the two lists swapped.
        /// </summary>
        private void menuRedo_Click(object sender, System.EventArgs e)
        {
            if (RedoStack.Count > 0)
            {
                Push(UndoStack);
                Pop(RedoStack);
                menuUndo.Enabled = true;
                menuRedo.Enabled = (RedoStack.Count > 0);
            }
            else
            {
                lblStatus.Text = "No more 'Redo'";
            }
        }
    }
}
