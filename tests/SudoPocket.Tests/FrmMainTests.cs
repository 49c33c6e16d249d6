/*
 * Drives a real frmMain through its menus, mouse and key handlers and checks the grid, the status
 * text, the menu checks and the saved files. Each case first writes a game to startup.sud and then
 * creates the form, which resumes that game. Private fields are read by reflection, and protected
 * event methods are invoked directly. Modal dialogs go through Modal, whose timer answers or
 * closes them while the dialog's own loop runs. Dispose stops the background puzzle thread before
 * the form goes, and the assembly attribute keeps cases from running at once because they share
 * one startup file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PocketSudoku;
using Xunit;

// one frmMain and one startup.sud at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each case and calls Dispose after it, so f holds the form of the
/// case that just ran.
/// </summary>
public class FrmMainTests : IDisposable
{
    // frmMain joins the exe's folder and the name with a backslash
    private static readonly string StartupFile =
        Path.GetDirectoryName(typeof(frmMain).Assembly.Location) + "\\startup.sud";
    /// <summary>
    /// Width of a cell when the grid is 240 pixels across: 240 / 9 = 26 in integer division, so
    /// cell centres fall at 13, 39, 65 and so on.
    /// </summary>
    private const int Cell = 240 / 9;
    /// <summary>
    /// Set by Start; Dispose uses it, so each case calls Start first.
    /// </summary>
    private frmMain f;

    // a full solution; the puzzles are cut from it
    private static int V(int x, int y) { return (y * 3 + y / 3 + x) % 9 + 1; }

    // nine lines of the solution, with the cells named "xy" left empty
    private static string[] Full(params string[] empty)
    {
        // Each row string starts as null and is built with +=, which treats null as empty. With V,
        // row 0 is 123456789 and row 1 starts 456; each row shifts by three, and by one more every
        // third row, so every row, column and box holds 1 to 9.
        string[] rows = new string[9];
        // A cell whose "xy" name is in empty becomes '.', which the text loader reads as an empty
        // cell; the name is x then y, so "10" is column 1 of the top row.
        for (int y = 0; y < 9; y++)
            for (int x = 0; x < 9; x++)
                rows[y] += Array.IndexOf(empty, "" + x + y) >= 0 ? '.' : (char)('0' + V(x, y));
        return rows;
    }

    private static string TextFile(string[] rows)
    {
        // GetTempFileName makes an empty file; adding ".txt" gives a fresh path with the extension
        // that the Open menu treats as a text puzzle.
        string path = Path.GetTempFileName() + ".txt";
        File.WriteAllLines(path, rows);
        return path;
    }

    // starts the program as Main does, on a game saved in startup.sud
    private void Start(string[] rows, Difficulty level = Difficulty.VeryEasy, bool marks = true)
    {
        // The rows become givens through the text loader and are saved to startup.sud with the
        // level and the pencil-mark setting, so the new form resumes this game.
        CGrid saved = new CGrid();
        saved.LoadFromTextFile(TextFile(rows));
        saved.SaveToFile(StartupFile, level, marks);
        f = new frmMain();
        f.Show();
        // Lets the form handle its load and first paint messages before the case starts tapping.
        Pump(50);
    }

    public void Dispose()
    {
        Thread gen;
        lock (Field("genLock"))         // as the program stops it: not while it saves startup.sud
        {
            gen = (Thread)Field("genThread");
            if (gen != null) gen.Abort();
        }
        // Joining waits for the aborted thread to end, so it no longer touches the form or
        // startup.sud when the form is disposed and the next case starts.
        if (gen != null) gen.Join();
        Pump(100);
        f.Dispose();
    }

    private object Field(string name)
    {
        // Reads a private instance field of frmMain by name; a misspelt name makes GetField return
        // null, and the call then throws a NullReferenceException.
        return typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    private CGrid Grid { get { return (CGrid)Field("Grid"); } }
    private string Status { get { return f.Controls["lblStatus"].Text; } }
    private string Number { get { return f.Controls["lblNumber"].Text; } }
    /// <summary>
    /// Menu indexes as these cases use them: 0 File (Open, Save, Exit), 1 Game (Clear, New,
    /// Restart, Solve, Reset Pencil Marks, Pencil Marks), 2 Level (very easy to very hard), 3 Undo,
    /// 4 Redo, 5 Help (Help, About).
    /// </summary>
    private MenuItem Item(int menu, int item) { return f.Menu.MenuItems[menu].MenuItems[item]; }
    private void Click(int menu, int item) { Item(menu, item).PerformClick(); }

    private static void Pump(int ms)
    {
        // Runs the message loop for about ms milliseconds, so that queued messages such as timer
        // ticks and paints get handled, sleeping 5 ms between rounds.
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    private static void WaitFor(Func<bool> done)
    {
        // Polls done between 20 ms spells of pumping for up to two minutes; the final Assert turns
        // a timeout into a failure instead of a hang.
        DateTime end = DateTime.Now.AddMinutes(2);
        while (!done() && DateTime.Now < end)
            Pump(20);
        Assert.True(done());
    }

    private void Raise(string method, EventArgs e)
    {
        // Looks the protected method up on Control and invokes it on the form; Invoke on a virtual
        // method dispatches to frmMain's override, as if the input had really arrived.
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { e });
    }

    private void Press(int x, int y, MouseButtons button, int holdMs)
    {
        // Aims at the centre of cell (x, y): cell (4, 4) gives 4 * 26 + 13 = 117 on both axes, and
        // y = 9 gives 247, just below the 234-pixel grid.
        MouseEventArgs e = new MouseEventArgs(button, 1, x * Cell + Cell / 2, y * Cell + Cell / 2, 0);
        Raise("OnMouseDown", e);
        // The pause between down and up is the hold time: Tap uses none, and Hold uses 600 ms,
        // more than the hold the help text asks for.
        Pump(holdMs);
        Raise("OnMouseUp", e);
    }

    private void Tap(int x, int y, MouseButtons button = MouseButtons.Left) { Press(x, y, button, 0); }
    private void Hold(int x, int y) { Press(x, y, MouseButtons.Left, 600); }

    private void Key(Keys key)
    {
        // Both down and up are sent because a held key steps the number only once until it is up,
        // as Keys_StepCurrentNumber shows.
        Raise("OnKeyDown", new KeyEventArgs(key));
        Raise("OnKeyUp", new KeyEventArgs(key));
    }

    // runs what opens modal dialogs; each is answered in turn, or else closed; gives their captions
    private string Modal(Action open, params Action<Form>[] answers)
    {
        // Dialogs met so far, in the order they were first seen; their captions make up the return
        // value.
        List<Form> seen = new List<Form>();
        // A Windows Forms timer still ticks inside the modal loop that open() blocks in, so it can
        // reach the dialogs before the call returns.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        timer.Tick += (s, e) =>
        {
            // Each tick acts on at most one dialog and then returns at once, so a Close never
            // changes OpenForms while it is being enumerated.
            foreach (Form dialog in Application.OpenForms)
            {
                if (dialog == f) continue;
                if (seen.Contains(dialog))
                {
                    // A seen dialog that is hidden is on its way out and is skipped; one still
                    // visible after its answer gets closed on a later tick.
                    if (!dialog.Visible) continue;
                    dialog.Close();                 // its answer left it open
                    return;
                }
                seen.Add(dialog);
                // A new dialog gets the answer at its position, the first seen getting answers[0];
                // extra dialogs, or all of them when no answers are given, are just closed.
                if (seen.Count <= answers.Length) answers[seen.Count - 1](dialog); else dialog.Close();
                return;
            }
        };
        timer.Start();
        // Returns only after every modal loop that open() started has ended; Dispose then stops
        // the timer.
        open();
        timer.Dispose();
        // Captions are joined with ", ", so an Open that fails gives "Open, Error".
        return string.Join(", ", seen.ConvertAll(dialog => dialog.Text));
    }

    // types a path into a file dialog and presses its Open or Save button
    private static Action<Form> FileName(string path)
    {
        return dialog =>
        {
            // Puts the path into each ComboBox in DropDown style, which takes typed text, then
            // presses the dialog's accept button as a user pressing Open or Save would.
            foreach (Control c in dialog.Controls)
            {
                ComboBox box = c as ComboBox;
                if (box != null && box.DropDownStyle == ComboBoxStyle.DropDown) box.Text = path;
            }
            dialog.AcceptButton.PerformClick();
        };
    }

    private string Open(string path)
    {
        return Modal(() => Click(0, 0), FileName(path));
    }

    [Fact]
    public void Start_ResumesSavedGameAndPreparesNextPuzzle()
    {
        // Easy with hidden pencil marks is saved, so the second Level item should be checked and
        // Pencil Marks unchecked; (0,0) stays empty and (1,0) keeps its given 2.
        Start(Full("00"), Difficulty.Easy, false);
        Assert.Equal(0, Grid.Get(0, 0));
        Assert.Equal(V(1, 0), Grid.Get(1, 0));
        Assert.True(Grid.Original(1, 0));
        Assert.True(Item(2, 1).Checked);
        Assert.False(Item(2, 3).Checked);
        Assert.False(Item(1, 5).Checked);
        // Resuming also starts the background thread, which reports in the status label once the
        // next puzzle is made.
        WaitFor(() => Status == "New grid ready");
    }

    [Fact]
    public void GameNew_LoadsPreparedPuzzleAtCheckedLevel()
    {
        Start(Full("00"), Difficulty.Easy);
        WaitFor(() => Status == "New grid ready");
        // New takes the puzzle made in the background; every filled cell must be a given, and the
        // givens must number 17 to 45.
        Click(1, 1);
        int givens = 0;
        for (byte x = 0; x < 9; x++)
            for (byte y = 0; y < 9; y++)
                if (Grid.Get(x, y) != 0)
                {
                    Assert.True(Grid.Original(x, y));
                    givens++;
                }
        Assert.InRange(givens, 17, 45);
        Assert.True(Item(2, 1).Checked);
    }

    [Fact]
    public void GameNew_WhileGenerating_AsksToWait()
    {
        Start(Full("00"), Difficulty.VeryHard);
        // A very hard puzzle is awaited until newGridReady is false; New then only shows the
        // Please wait box and leaves the 80 cells alone.
        WaitFor(() => !(bool)Field("newGridReady"));
        Assert.Equal("Please wait", Modal(() => Click(1, 1)));
        Assert.Equal(80, Grid.UsedCellCount());
    }

    [Fact]
    public void Level_ChecksOneAndPreparesNextPuzzleAtIt()
    {
        Start(Full("00"));
        WaitFor(() => Status == "New grid ready");
        Assert.Equal("Please wait", Modal(() => { Click(2, 2); Click(1, 1); }));    // not the puzzle of the level before
        // Exactly one level item is checked: the third, Medium.
        for (int i = 0; i < 5; i++)
            Assert.Equal(i == 2, Item(2, i).Checked);
        WaitFor(() => Status == "New grid ready");
        Difficulty level;
        bool marks;
        // Once the new puzzle is ready, startup.sud is read back and carries the Medium level.
        new CGrid().LoadFromFile(StartupFile, out level, out marks);
        Assert.Equal(Difficulty.Medium, level);
    }

    [Fact]
    public void Mouse_PutsNumbersByTheRules()
    {
        // Givens are 1 at (0,0) and 2 at (8,1); the current number starts at 1, so taps try to put
        // 1.
        Start(new[] { "1........", "........2", ".........", ".........", ".........",
                      ".........", ".........", ".........", "........." });
        Tap(1, 1);                      // 1 is in the box
        Tap(4, 0);                      // in the row
        Tap(0, 4);                      // in the column
        Assert.Equal(2, Grid.UsedCellCount());
        Tap(4, 4);
        Assert.Equal(1, Grid.Get(4, 4));
        Tap(8, 1);                      // a filled cell gives its number
        Assert.Equal("|2|", Number);
        Tap(4, 9);                      // under the grid
        // The tap under the grid stepped the current number from 2 to 3.
        Assert.Equal("|3|", Number);
        Tap(4, 4, MouseButtons.Right);
        Tap(0, 0, MouseButtons.Right);  // a given stays
        Assert.Equal(0, Grid.Get(4, 4));
        Assert.Equal(1, Grid.Get(0, 0));
    }

    [Fact]
    public void Mouse_FillingLastCell_SaysSolved()
    {
        Start(Full("44"));
        Key(Keys.Down);                 // 1 -> 9
        // V(4,4) = (12 + 1 + 4) % 9 + 1 = 9, so the loop needs i < 0 and never runs; 9 stays
        // current, the number the empty cell needs.
        for (int i = 1; i < 9 - V(4, 4); i++) Key(Keys.Left);
        // Setting startInstant 75 minutes back makes the elapsed time in the message 75 minutes.
        typeof(frmMain).GetField("startInstant", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(f, DateTime.Now.AddMinutes(-75));
        string text = null;             // Mono's message box keeps its text in msgbox_text
        // The answer reads the box's text before the Modal timer closes it; the box's caption
        // comes back as the result.
        Assert.Equal("Congratulations", Modal(() => Tap(4, 4),
            dialog => text = (string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)));
        Assert.StartsWith("You solved this puzzle in 75 minutes.", text);
        Assert.Equal(81, Grid.UsedCellCount());
    }

    [Fact]
    public void Hold_TogglesPencilMarkOrClearsCell()
    {
        // Empty cells are (0,0), (1,0) and (0,3); pencil mark index 0 belongs to number 1, the
        // current one.
        Start(Full("00", "10", "03"));
        Hold(0, 0);
        Assert.True(Grid.PencilMarks[0, 0, 0]);
        Hold(0, 0);
        Assert.False(Grid.PencilMarks[0, 0, 0]);
        Hold(0, 3);                     // 1 is in its row
        // The 1 of row 3 is at (8,3), since that row runs 2 to 9 and then 1.
        Assert.False(Grid.PencilMarks[0, 3, 0]);
        // The tap puts 1 in (0,0), and holding a filled cell that is not a given then clears it.
        Tap(0, 0);
        Hold(0, 0);
        Hold(2, 0);                     // a given stays
        Assert.Equal(0, Grid.Get(0, 0));
        Assert.Equal(V(2, 0), Grid.Get(2, 0));
    }

    [Fact]
    public void Keys_StepCurrentNumber()
    {
        Start(Full("00"));
        // The current number starts at 1; Up, Right and Enter each add one, giving 4.
        Key(Keys.Up);
        Key(Keys.Right);
        Key(Keys.Enter);
        Assert.Equal("|4|", Number);
        Key(Keys.Left);
        Assert.Equal("|3|", Number);
        // Two downs without an up count as one held press, so 3 goes only to 2.
        Raise("OnKeyDown", new KeyEventArgs(Keys.Down));
        Raise("OnKeyDown", new KeyEventArgs(Keys.Down));   // held: one step until the key is up
        Assert.Equal("|2|", Number);
        Raise("OnKeyUp", new KeyEventArgs(Keys.Down));
        // 2 goes down to 1, a further Down wraps to 9, and Up from 9 wraps back to 1.
        Key(Keys.Down);
        Key(Keys.Down);
        Assert.Equal("|9|", Number);
        Key(Keys.Up);
        Assert.Equal("|1|", Number);
    }

    [Fact]
    public void PencilMarks_ShowHideAndReset()
    {
        Start(Full("00", "10"));
        // Pencil Marks starts checked because Start saves the marks as shown; one click hides them
        // and the next shows them again.
        Click(1, 5);
        Assert.False(Item(1, 5).Checked);
        Click(1, 5);
        Assert.True(Item(1, 5).Checked);
        Hold(0, 0);
        Assert.True(Grid.PencilMarks[0, 0, 0]);
        // Reset Pencil Marks clears the mark left on (0,0).
        Click(1, 4);
        Assert.False(Grid.PencilMarks[0, 0, 0]);
    }

    [Fact]
    public void ClearAndRestart()
    {
        Start(Full("00", "10"));
        // (0,0) takes the current 1; Restart keeps only the 79 givens.
        Tap(0, 0);
        Click(1, 2);
        Assert.Equal(79, Grid.UsedCellCount());
        Tap(0, 0);
        // Clear empties even the givens and unchecks Pencil Marks.
        Click(1, 0);
        Assert.Equal(0, Grid.UsedCellCount());
        Assert.False(Item(1, 5).Checked);
    }

    [Fact]
    public void Solve_FillsGridOrSaysItCannot()
    {
        Start(Full("00", "10", "44"));
        // With three cells empty, the status names the level the solver needed, here the easiest.
        Click(1, 3);
        Assert.Equal("Solved, difficulty: very easy", Status);
        Assert.Equal(V(4, 4), Grid.Get(4, 4));
        Click(1, 0);
        // Solve on the cleared, all-empty grid is expected to report that it cannot solve it.
        Click(1, 3);
        Assert.Equal("Couldn't solve the sudoku", Status);
    }

    // hard: a box holds a number's candidates in one row or column only;
    // very hard: as many cells in a row, column or box as the candidates they share
    [Theory]
    [InlineData("040000020002005001000380004000060012361000050000000000805020706024600005090700000", "hard")]
    [InlineData("000020008090035000768090500004000210300000000080040006000009002005000100030160007", "very hard")]
    public void Solve_UsesTheTechniquesOfEachLevel(string puzzle, string level)
    {
        // Each 81-character puzzle is cut into nine rows of nine; 0 is an empty cell for the text
        // loader, since only 1 to 9 are givens.
        string[] rows = new string[9];
        for (int y = 0; y < 9; y++)
            rows[y] = puzzle.Substring(y * 9, 9);
        Start(rows);
        Click(1, 3);
        Assert.Equal("Solved, difficulty: " + level, Status);
        bool complete;
        // Check must pass and also report the grid complete.
        Assert.True(Grid.Check(out complete) && complete);
    }

    [Fact]
    public void UndoRedo_UpToTwentySteps()
    {
        Start(Full("00", "10"));
        // 21 steps at (0,0): even i puts 1 with the left button, odd i clears it with the right,
        // ending on 1.
        for (int i = 0; i < 21; i++)
            Tap(0, 0, i % 2 == 0 ? MouseButtons.Left : MouseButtons.Right);
        // Only 20 steps are kept, so 20 undos reach the state after the first tap, still 1, not
        // the empty start.
        for (int i = 0; i < 20; i++)
            f.Menu.MenuItems[3].PerformClick();
        Assert.Equal(1, Grid.Get(0, 0));
        f.Menu.MenuItems[3].PerformClick();
        Assert.Equal("No more 'Undo'", Status);
        // Redo from there gives the state after the second tap, 0; 19 more reach the last state,
        // 1.
        f.Menu.MenuItems[4].PerformClick();
        Assert.Equal(0, Grid.Get(0, 0));
        for (int i = 0; i < 19; i++)
            f.Menu.MenuItems[4].PerformClick();
        Assert.Equal(1, Grid.Get(0, 0));
        f.Menu.MenuItems[4].PerformClick();
        Assert.Equal("No more 'Redo'", Status);
    }

    [Fact]
    public void SaveAndOpen_KeepGridGivensLevelAndPencilMarks()
    {
        // Medium with marks hidden; (0,0) then gets a placed 1 that is not a given.
        Start(Full("00", "10"), Difficulty.Medium, false);
        Tap(0, 0);
        string path = Path.GetTempFileName() + ".sud";
        Assert.Equal("Save As", Modal(() => Click(0, 1), FileName(path)));
        // Clear and Very hard change the grid and the level, so the Open can be seen to bring back
        // the saved ones.
        Click(1, 0);
        Click(2, 4);
        Assert.Equal("Open", Open(path));
        Assert.Equal(1, Grid.Get(0, 0));
        Assert.False(Grid.Original(0, 0));
        Assert.True(Grid.Original(2, 0));
        Assert.Equal(0, Grid.Get(1, 0));
        Assert.True(Item(2, 2).Checked);
        Assert.False(Item(2, 4).Checked);
        Assert.False(Item(1, 5).Checked);
    }

    [Fact]
    public void Open_TextPuzzle_LoadsGivens()
    {
        Start(Full("00"));
        // Three cells are empty, leaving 78 givens, and the empty (0,0) is not a given.
        Assert.Equal("Open", Open(TextFile(Full("00", "10", "20"))));
        Assert.Equal(78, Grid.UsedCellCount());
        Assert.True(Grid.Original(3, 0));
        Assert.False(Grid.Original(0, 0));
    }

    [Fact]
    public void Open_UnreadableFile_ShowsErrorAndKeepsGrid()
    {
        Start(Full("00"));
        string path = Path.GetTempFileName() + ".sud";
        // Three bytes that frmMain cannot read: the Error box follows the Open dialog, and the
        // grid keeps its 80 cells.
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        Assert.Equal("Open, Error", Open(path));
        Assert.Equal(80, Grid.UsedCellCount());
        File.WriteAllBytes(path, new byte[0]);     // the file is closed
    }

    [Fact]
    public void Exit_KeepsUnfinishedGame()
    {
        Start(Full("00", "10"), Difficulty.VeryHard);
        // The thread is fetched before Exit, because the form may drop its reference while
        // stopping it.
        Thread gen = (Thread)Field("genThread");
        Tap(0, 0);
        Click(0, 2);                    // while the next puzzle is being made
        // Waiting for the thread before reading startup.sud means nothing writes the file after it
        // is read.
        gen.Join();
        CGrid kept = new CGrid();
        Difficulty level;
        bool marks;
        // The kept game has the placed 1 and leaves (1,0) empty.
        kept.LoadFromFile(StartupFile, out level, out marks);
        Assert.Equal(1, kept.Get(0, 0));
        Assert.Equal(0, kept.Get(1, 0));
    }

    [Theory]
    [InlineData(0, typeof(frmHelp))]
    [InlineData(1, typeof(frmAbout))]
    public void HelpMenu_OpensDialogThatItsButtonCloses(int item, Type dialogType)
    {
        Start(Full("00"));
        Form shown = null;
        // The answer keeps the dialog and presses its accept button, OK in both dialogs.
        Modal(() => Click(5, item), dialog => { shown = dialog; dialog.AcceptButton.PerformClick(); });
        Assert.IsType(dialogType, shown);
        Assert.Equal(DialogResult.OK, shown.DialogResult);
    }

    [Fact]
    public void Resize_PaintedGridFollowsNewSize()
    {
        Start(Full("00"));
        // Images taken before the resize: the back buffer and one pencil mark image from the
        // cache.
        Bitmap buffer = (Bitmap)Field("backBuffer");
        Bitmap pencil = null;
        foreach (Bitmap b in (Bitmap[,])Field("pencilImageCache"))
            if (b != null) pencil = b;
        f.ClientSize = new Size(420, 470);
        Pump(100);
        Assert.Throws<ArgumentException>(() => buffer.Width);   // the old images are released
        Assert.Throws<ArgumentException>(() => pencil.Width);
        Bitmap painted = new Bitmap(420, 470);
        f.DrawToBitmap(painted, new Rectangle(0, 0, 420, 470));
        int third = 420 * 2 / 3 - 1;  // a thick line of the grid, 420 wide now
        // 420 * 2 / 3 - 1 = 279; the pixel at x 279 in row 300, and at y 279 in column 300, must
        // be black for both thick lines to be drawn at the new size.
        Assert.Equal(Color.Black.ToArgb(), painted.GetPixel(third, 300).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), painted.GetPixel(300, third).ToArgb());
    }
}
