namespace PocketSudoku
{
    // One step of the Undo/Redo stacks of frmMain
    public class UndoStatus
    {
        /// <summary>
        /// Popping makes this object the live grid again, so frmMain stores Grid.Clone() here.
        /// </summary>
        public CGrid Grid;
        public byte CurrentNumber;
        public bool ShowPencilMarks;

        public UndoStatus(CGrid grid, byte currentNumber, bool showPencilMarks)
        {
            Grid = grid;
            CurrentNumber = currentNumber;
            ShowPencilMarks = showPencilMarks;
        }
    }
}
