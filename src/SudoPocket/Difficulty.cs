/*
 * Puzzle difficulty levels from easiest to hardest, followed by Invalid.
 */
namespace PocketSudoku
{
	public enum Difficulty
	{
		VeryEasy,
		Easy,
		Medium,
		Hard,
		VeryHard,
		Invalid
	}
}
