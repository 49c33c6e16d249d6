namespace PocketSudoku
{
	public struct SolveStruct
	{
		public string     str;		// cell as "xy"
		public Difficulty diff;
	}
}
