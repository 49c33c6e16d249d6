/*
 * Holds a 9x9 sudoku board in which each cell stores -1 for empty or 0 to 8 for a digit (shown as
 * 1 to 9), along with given-cell flags, pencil marks and a backup copy. Boards load from a
 * line-per-row text form and load or save in a fixed binary form. SolveIt copies the board into
 * SolvedGrid, builds a 9-bit candidate mask per cell and applies deduction techniques gated by a
 * rising Difficulty level until the board fills or the level passes its limit. Generate fills a
 * complete board by giving each digit one cell per box from non-clashing placement patterns, then
 * empties cells through RecurseSolve, which rates each trial removal with SolveIt. Check,
 * FoundNumbers and the cell accessors work on Grid directly.
 */
using System;
using System.IO;
using System.Collections;

namespace PocketSudoku
{
	/// <summary>
	/// The first array index is the column and the second the row: the text loader stores character
	/// x of line y in Grid[x,y], and Check walks Grid[x,y2] as a column.
	/// </summary>
	public class CGrid
	{
		private const byte   TotalCount=81;
		/// <summary>
		/// Target counts of empty cells per difficulty, which Generate passes to RecurseSolve as
		/// MaxLevel; the three easier targets are lowered by 0 to 4 at random, so VeryEasy aims at
		/// 36 to 40 empty cells.
		/// </summary>
		private const byte   VeryEasyRemoveCount=40;
		private const byte   EasyRemoveCount=45;
		private const byte   MediumRemoveCount=50;
		private const byte   HardRemoveCount=60;
		private const byte   VeryHardRemoveCount=81;

		/// <summary>
		/// Single-bit masks for digits 1 to 9, and a cell's candidates are the OR of these: a mask
		/// of 5 (One|Three) means UI digits 1 and 3 are still possible. Nine is an int because 256
		/// does not fit in a byte.
		/// </summary>
		private const byte  One   =1;
		private const byte  Two   =2;
		private const byte  Three =4;
		private const byte  Four  =8;
		private const byte  Five  =16;
		private const byte  Six   =32;
		private const byte  Seven =64;
		private const byte  Eight =128;
		private const int  Nine  =256;

		/// <summary>
		/// Holds 0 or 1 rather than bool and is written as a byte by SaveToFile.
		/// </summary>
		private byte[,]  IsOriginal;        // true = part of original question
		private sbyte[,] Grid;              // value of cell, 0 - 8 (UI is 1 - 9)
		/// <summary>
		/// Working copy that SolveIt fills; Solve copies it back into Grid on success, and the row,
		/// column and box counters read this array, not Grid.
		/// </summary>
		private sbyte[,] SolvedGrid;
		/// <summary>
		/// Snapshot of Grid values only, written by SaveState and read by LoadState.
		/// </summary>
		private sbyte[,] BackupGrid;
		/// <summary>
		/// Counts RecurseSolve calls since Generate last reset it; RecurseSolve starts no new
		/// branch once the count reaches 250.
		/// </summary>
		private int m_TryCount;

		/// <summary>
		/// Maps 1 to 9 onto its bit, e.g. 4 gives Four = 8; any other id yields 0, and a 0 flag
		/// satisfies every (mask &amp; flag)==flag test.
		/// </summary>
		private int IdToFlag(byte id)
		{
			switch (id)
			{
				case 1  :return One;
				case 2  :return Two;
				case 3  :return Three;
				case 4  :return Four;
				case 5  :return Five;
				case 6  :return Six;
				case 7  :return Seven;
				case 8  :return Eight;
				case 9  :return Nine;
			}
			return 0;
		}
		/// <summary>
		/// Inverse of IdToFlag for a single-bit mask; a mask with no bit or several bits returns 0.
		/// </summary>
		private byte FlagToId(int flag)
		{
			switch (flag)
			{
				case One  :return 1;
				case Two  :return 2;
				case Three:return 3;
				case Four :return 4;
				case Five :return 5;
				case Six  :return 6;
				case Seven:return 7;
				case Eight:return 8;
				case Nine :return 9;
			}
			return 0;
		}

		/// <summary>
		/// The copy gets Grid, IsOriginal and PencilMarks copied value by value; its SolvedGrid and
		/// BackupGrid start empty from Clear.
		/// </summary>
		public CGrid Clone()
		{
			return new CGrid(Grid, IsOriginal, PencilMarks);
		}

		/// <summary>
		/// Indexed [x, y, digit 0-8]; Clear, RestoreToOriginal and both loaders replace the array,
		/// so a reference held elsewhere keeps the old marks.
		/// </summary>
		public bool[,,]  PencilMarks=new bool[9,9,9];
		private Random rnd=new Random();

		/// <summary>
		/// Filled once by CalcCombos when Combo3s is empty; each entry is an ascending string of
		/// distinct cell positions 0-8, e.g. "247", not digits.
		/// </summary>
		private ArrayList  Combo3s=new ArrayList();							// all combos for used cells in column etc...
		private ArrayList  Combo4s=new ArrayList();
		private ArrayList  Combo5s=new ArrayList();
		private ArrayList  Combo6s=new ArrayList();

		/// <summary>
		/// Clear allocates the arrays first, and the loops copy element by element, so the new grid
		/// shares no array with its source.
		/// </summary>
		protected CGrid(sbyte[,] grid, byte[,] isOriginal, bool[,,] pencilMarks)
		{
			Clear();

			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					Grid[x,y]       =grid[x,y];
					IsOriginal[x,y] =isOriginal[x,y];
					for (int z=0; z<9; z++)
					{
						PencilMarks[x,y,z]=pencilMarks[x,y,z];
					}
				}
			}
		}

		public CGrid()
		{
			Clear ();
		}

		/// <summary>
		/// Writes 81 pairs of (value sbyte, original byte) with the first index outermost, then the
		/// difficulty as one byte and the flag as a BinaryWriter bool, 164 bytes in all;
		/// LoadFromFile reads the same order. The pencil marks array is not written,
		/// FileMode.Create overwrites an existing file, and stream exceptions propagate instead of
		/// returning false.
		/// </summary>
		public bool  SaveToFile(string FileName, Difficulty diff, bool pencilMarks)
		{
			using (FileStream fStream=new FileStream(FileName, FileMode.Create))
			{
				BinaryWriter writer=new BinaryWriter(fStream);

				for (int i=0; i<9; i++)
				{
					for (int j=0; j<9; j++)
					{
						writer.Write (Grid        [i,j]);
						writer.Write (IsOriginal  [i,j]);
					}
				}
				writer.Write ((byte) diff);
				writer.Write (pencilMarks);

				writer.Close();
				fStream.Close();
				return true;
			}
		}

		// load from text file
		public bool LoadFromTextFile(string FileName)
		{
			// Reads nine lines, one row each: characters '1' to '9' become values 0 to 8 and are
			// flagged as given, and any other character leaves the cell empty and not given. A
			// line shorter than nine characters, or fewer than nine lines, makes the indexing
			// throw.
			PencilMarks=new bool[9,9,9];
			using (StreamReader reader=new StreamReader(FileName))
			{
				for (int y=0; y<9; y++)
				{
					string str=reader.ReadLine ();
					for (int x=0; x<9; x++)
					{
						// '7' gives 7-1 = 6 as stored value; '0' or '.' gives -1.
						sbyte v=((str[x]>'0') && (str[x]<='9') ? (sbyte) (str[x]-'1') : (sbyte) (-1));
						Grid        [x,y]=v;
						IsOriginal  [x,y]=(byte) ((v==-1) ? 0 : 1);
					}
				}
				reader.Close ();
				return true;
			}
		}

		public bool LoadFromFile(string FileName, out Difficulty diff, out bool pencilMarks)
		{
			// Expects the exact layout SaveToFile writes, and a shorter file makes the reader
			// throw at end of stream. Only Grid and IsOriginal are replaced; SolvedGrid and
			// BackupGrid keep their contents.
			PencilMarks=new bool[9,9,9];
			using (FileStream fStream=new FileStream(FileName, FileMode.Open))
			{
				BinaryReader reader=new BinaryReader(fStream);

				for (int x=0; x<9; x++)
				{
					for (int y=0; y<9; y++)
					{
						Grid        [x,y]=reader.ReadSByte ();
						IsOriginal  [x,y]=reader.ReadByte  ();
					}
				}
				diff       =(Difficulty) reader.ReadByte ();
				pencilMarks=reader.ReadBoolean ();

				reader.Close();
				fStream.Close();
				return true;
			}
		}

		/// <summary>
		/// Copies cell values only, so LoadState restores values and leaves givens and pencil marks
		/// as they are at that time.
		/// </summary>
		public void SaveState()
		{
			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					BackupGrid[x,y]=Grid[x,y];
				}
			}
		}
		
		public void LoadState()
		{
			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					Grid[x,y]=BackupGrid[x,y];
				}
			}
		}

		/// <summary>
		/// Steps a cell through empty, 1, ..., 9 and back to empty: stored 8 (UI 9) wraps to -1,
		/// and -1 increments to 0 (UI 1). IsOriginal is not consulted.
		/// </summary>
		public void Add(byte x, byte y)	// x and y are 0-based!!
		{
			if (Grid[x,y]==8)
			{
				Grid[x, y]=-1;
				return;
			}
			Grid[x,y]++;
		}

		/// <summary>
		/// Returns the UI digit, or 0 for an empty cell since -1+1 is 0.
		/// </summary>
		public byte Get(byte x, byte y)	// x and y are 0-based!!
		{
			return (byte)(Grid[x,y]+1);
		}


		/// <summary>
		/// Takes a UI digit; 0 stores -1 and so empties the cell. No range check is made.
		/// </summary>
		public void Set(byte x, byte y, byte val)
		{
			Grid[x,y]=(sbyte) (val-1);
		}

		// Is current position part of original question
		public bool Original(byte x, byte y)
		{
			return IsOriginal[x,y]==1;
		}

		/// <summary>
		/// Every cell of Grid, SolvedGrid and BackupGrid becomes -1 rather than the array default
		/// 0, because 0 is a valid stored digit (UI 1).
		/// </summary>
		public void Clear()
		{
			Grid        =new sbyte[9,9];
			SolvedGrid  =new sbyte[9,9];
			IsOriginal  =new byte[9,9];
			BackupGrid  =new sbyte[9,9];
			PencilMarks =new bool[9,9,9];

			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					IsOriginal[x,y]=0;
					Grid [x,y]=-1;
					SolvedGrid[x,y]=-1;
					BackupGrid[x,y]=-1;
				}
			}
		}

		private void SetOriginal(byte x, byte y)
		{
			IsOriginal[x,y]=(Grid[x,y]==-1 ? (byte) 0 : (byte) 1);
		}

		// from current grid cells
		public void SetCurrentOriginal()
		{
			// Marks each filled cell as given and clears the flag on every empty cell, replacing
			// all earlier flags.
			for (byte x=0; x<9; x++)
			{
				for (byte y=0; y<9; y++)
				{
					SetOriginal(x,y);
				}
			}
		}

		// clear all
		public void ClearOriginal()
		{
			for (byte x=0; x<9; x++)
			{
				for (byte y=0; y<9; y++)
				{
					IsOriginal[x,y]=0;
				}
			}
		}

		// restore to original by deleting all non-original
		public void RestoreToOriginal()
		{
			for (byte x=0; x<9; x++)
			{
				for (byte y=0; y<9; y++)
				{
					if (IsOriginal[x,y]==0) Grid[x,y]=-1;
				}
			}
			// Pencil marks are dropped as well, by swapping in a fresh array.
			PencilMarks=new bool[9,9,9];
		}

		/// <summary>
		/// Patterns are 18-character strings: character p is the row offset (0-2) and character p+9
		/// the column offset inside box p, so a pattern names one cell per box. Two patterns clash
		/// when some box gets the same offsets in both, i.e. both would use one cell; the scan
		/// stops at the first such box.
		/// </summary>
		private bool CheckForRemove(string Value1, string Value2)
		{		
			char x1, z1, x2, z2;			
			bool found=false;
			for (int i=0; i<9; i++)
			{
				x1=Value1[  i]; z1=Value1[i+9];
				x2=Value2[  i]; z2=Value2[i+9];
				if ((z1==z2) && (x1==x2))
				{
					found=true;
					break;
				}
			}
			return found;
		}

		/// <summary>
		/// Picks a random pattern and deletes from Values every pattern that clashes with it, the
		/// picked one included since it clashes with itself, so later picks never reuse its cells.
		/// An empty list returns false with OutValue set to "".
		/// </summary>
		private bool PickAndRemoveValue(out string OutValue, ref ArrayList Values)
		{
			OutValue="";
			if (Values.Count==0) return false;
			OutValue=(string) Values[rnd.Next(Values.Count)];
			for (int i=Values.Count-1; i>=0; i--)
			{
				if (CheckForRemove((string) Values[i],OutValue)) Values.RemoveAt(i);
			}
			return true;
		}
		/// <summary>
		/// Row offsets come from three permutations of "012", one per band, and column offsets from
		/// three more, one per stack, interleaved so the three boxes of a stack take characters 0,
		/// 1 and 2 of the same permutation. A pattern thus puts its digit in distinct rows within
		/// each band and distinct columns within each stack. All 6^6 = 46656 patterns are built
		/// this way, and only those not clashing with OutValue are returned.
		/// </summary>
		private ArrayList SetupAvail(out string OutValue, int Value1, int Value2, int Value3, int Value4, int Value5, int Value6)
		{
			string[] arr= {"012","021","120","102","201","210"};
			ArrayList AvailList=new ArrayList();
			string Combi;
			byte p6a, p5a, p4a, p3a, p2a, p1a;						// grouping index for each of 6-pos (123456) group

			// With all six values 0, OutValue is "012012012" followed by "000111222", so box 1
			// gets row offset 1 and column offset 0, which Generate places at x=3, y=1.
			OutValue=arr[Value1]+arr[Value2]+arr[Value3]+arr[Value4][0]+arr[Value5][0]+arr[Value6][0]+
				arr[Value4][1]+arr[Value5][1]+arr[Value6][1]+arr[Value4][2]+arr[Value5][2]+arr[Value6][2];
			for (p6a=0; p6a<6; p6a++)
			{
				for (p5a=0; p5a<6; p5a++)
				{
					for (p4a=0; p4a<6; p4a++)
					{
						for (p3a=0; p3a<6; p3a++)
						{
							for (p2a=0; p2a<6; p2a++)
							{
								for (p1a=0; p1a<6; p1a++)
								{
									Combi=arr[p6a]+arr[p5a]+arr[p4a]+arr[p3a][0]+arr[p2a][0]+arr[p1a][0]+
										arr[p3a][1]+arr[p2a][1]+arr[p1a][1]+arr[p3a][2]+arr[p2a][2]+arr[p1a][2];
									if (!CheckForRemove(Combi,OutValue))	AvailList.Add(Combi);
								}
							}
						}
					}
				}
			}
			return AvailList;
		}

		// scan grid for all used cells, put them in an arraylist
		private ArrayList FindUsedCells()
		{
			// Each entry is the two-digit string of x then y, e.g. "37" for x=3, y=7; callers
			// decode it with s[0]-48 and s[1]-48.
			ArrayList used=new ArrayList();
			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					if (Grid[x,y]!=-1) used.Add (x.ToString()+y.ToString());
				}
			}
			return used;
		}

		// scan grid for all free cells, put them in an arraylist
		private ArrayList FindFreeCells()
		{
			// Same "xy" string format as FindUsedCells.
			ArrayList free=new ArrayList();
			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					if (Grid[x,y]==-1) free.Add (x.ToString()+y.ToString());
				}
			}
			return free;
		}

		// simply count number of free cells
		private int CountFreeCells()
		{
			// Reads Grid, so in SolveIt it gives the free count at the start of solving.
			int cnt=0;
			for (int x=0; x<9; x++)
			{
				for (int y=0; y<9; y++)
				{
					if (Grid[x,y]==-1) cnt++;
				}
			}
			return cnt;
		}

		// count number of used cells in sector
		private int CountUsedCellsInSector(int XPos, int YPos)
		{
			// Counts filled SolvedGrid cells in the box containing (XPos, YPos), so any cell of
			// the box may be passed; XPos/3*3 rounds down, e.g. 7 gives 6.
			int cnt=0;
			for (int x=(XPos/3*3); x<(XPos/3*3+3); x++)						// boxes
			{
				for (int y=(YPos/3*3); y<(YPos/3*3+3); y++)
				{
					if (SolvedGrid[x,y]!=-1) cnt++;
				}
			}
			return cnt;
		}

		/// <summary>
		/// NewValue is a stored digit 0-8. Because the test reads Grid and not SolvedGrid,
		/// SolveIt's masks reflect the board as it was when solving began; a filled cell returns
		/// false for every value.
		/// </summary>
		public bool TryValueInCell(int XPos, int YPos, byte NewValue)
		{
			if (Grid[XPos,YPos]!=-1) return false;
			for (int y=0; y<9; y++)
			{
				if (Grid[XPos,y]==NewValue) return false;
			}
			for (int x=0; x<9; x++)
			{
				if (Grid[x,YPos]==NewValue) return false;
			}
			for (int x=(XPos/3*3); x<(XPos/3*3+3); x++)						// boxes
			{
				for (int y=(YPos/3*3); y<(YPos/3*3+3); y++)
				{
					if (Grid[x,y]==NewValue) return false;
				}
			}
			return true;
		}

		// remove values that are added
		private bool RemovePossibles(ref int[][] Poss, int x, int y, byte Value)
		{
			// Clears Value's bit from every other cell in the row, column and box of (x, y); the
			// box loop skips the cell's own row and column because the first two loops covered
			// them. The solved cell keeps its own bit. Returns whether any bit was cleared.
			bool update=false;
			int Flag=IdToFlag((byte) (Value+1));

			for (int ix=0; ix<9; ix++)
			{
				if (ix!=x)
				{
					if ((Poss[ix][y] & Flag)==Flag)
					{
						Poss[ix][y]&=~Flag;
						update=true;
					}
				}
			}

			for (int iy=0; iy<9; iy++)
			{
				if (iy!=y)
				{
					if ((Poss[x][iy] & Flag)==Flag)
					{
						Poss[x][iy]&=~Flag;
						update=true;
					}
				}
			}

			for (int ix=(x/3*3); ix<(x/3*3+3); ix++)						// boxes
			{
				for (int iy=(y/3*3); iy<(y/3*3+3); iy++)
				{
					if (iy!=y && ix!=x)
					{
						if ((Poss[ix][iy] & Flag)==Flag)
						{
							update=true;
							Poss[ix][iy]&=~Flag;
						}
					}
				}
			}
			return update;
		}

		// remove possibles from cell
		private bool RemovePossiblesFromCell(ref int[][] Poss, int x, int y, byte Value)
		{
			// Leaves only Value's bit in the cell, so a mask of 0b100101 with Value 2 becomes
			// 0b100, and a cell lacking that bit ends at 0. The next singles pass in SolveIt then
			// fills the cell.
			bool update=false;
			for (byte i=0; i<9; i++)
			{
				int Flag=IdToFlag((byte) (i+1));
				if (i!=Value)
				{
					if ((Poss[x][y] & Flag)==Flag) 
					{
						Poss[x][y]&=~Flag;
						update=true;
					}
				}
			}
			return update;
		}

		// remove basic stuff
		private bool BasicRemoves(ref int[][] Poss)
		{
			// For each digit, finds a row, column or box where exactly one cell still allows it
			// and strips that cell down to that digit. Row and Column hold the last matching
			// position, which is the only one when Count is 1. The first loop fixes the second
			// index and walks the first, the second does the reverse, and the third walks each
			// box.
			bool  update=false;
			int   Row=-1, Column=-1;

			for (byte z=0; z<9; z++)				// z = number (0 - 8) (UI is 1 - 9)
			{
				int Flag=IdToFlag((byte) (z+1));
				for (int x=0; x<9; x++)	// check vertical
				{
					byte Count=0;
					for (int y=0; y<9; y++)
					{
						if ((Poss[y][x] & Flag)==Flag) 
						{
							Count++;
							Row=y;		// set column and check afterwards that there is exact one cell
						}
					}
					// only 1 present in column, remove possiblity, so nothing can be in this cell
					if ((Count==1) && (RemovePossiblesFromCell(ref Poss, Row,x,z))) update=true;
				}

				for (int x=0; x<9; x++)	// check horizontal
				{
					byte Count=0;
					for (int y=0; y<9; y++)
					{
						if ((Poss[x][y] & Flag)==Flag)
						{
							Count++;
							Column=y;
						}
					}
					// only 1 present in row, remove possiblity, so nothing can be in this cell
					if ((Count==1) && (RemovePossiblesFromCell(ref Poss, x, Column, z))) update=true;
				}

				for (byte i=0; i<9; i++)
				{
					byte Count=0;
					int sx=CalcSectorX(i);
					int sy=CalcSectorY(i);
					for (int y=sy; y<(sy+3); y++)
					{
						for (int x=sx; x<(sx+3); x++)
						{
							if ((Poss[x][y] & Flag)==Flag)
							{
								Count++;
								Row=x;
								Column=y;
							}
						}
					}
					// only 1 present in sector, remove possibility, so nothing can be in this cell
					if ((Count==1) && (RemovePossiblesFromCell(ref Poss, Row, Column, z))) update=true;
				}
			}
			return update;
		}

		private int CalcSectorX(int Sector)
		{
			// Boxes are numbered row by row, so box 5 starts at x=6 and y=3.
			return Sector%3*3;
		}

		private int CalcSectorY(int Sector)
		{
			return Sector/3*3;
		}

		// find possible cells in sector for number n
		private void FindPossiblesInSector(int[][] Poss, int n, int Sector, out ArrayList CoordsX, out ArrayList CoordsY)
		{
			// Collects the distinct x and distinct y coordinates, not cell pairs, where stored
			// digit n is possible; a CoordsX count of 1 means every such cell shares one column.
			// Both lists come back sorted, and both are empty when n has no place in the box.
			CoordsX=new ArrayList();
			CoordsY=new ArrayList();
			int sx=CalcSectorX(Sector);
			int sy=CalcSectorY(Sector);
			int flag=IdToFlag((byte)(n+1));
			for (int iy=sy; iy<(sy+3); iy++)
			{
				for (int ix=sx; ix<(sx+3); ix++)
				{
					if ((Poss[ix][iy] & flag)==flag)
					{
						if (CoordsX.IndexOf(ix)==-1) CoordsX.Add (ix);
						if (CoordsY.IndexOf(iy)==-1) CoordsY.Add (iy);
					}
				}
			}
			CoordsX.Sort (); CoordsY.Sort ();
		}

		// remove possibilities for value Value for row y and return true if done
		// will not remove for the columns given in Columns
		private bool RemovePossiblesFromRow(ref int[][] Possibles, string Value, int y, int[] Columns)
		{
			// Value is a string of stored digits, e.g. "26" clears digits 2 and 6 (UI 3 and 7),
			// with Value[i]-48 turning each character into 0-8. y stays fixed, so one row is
			// walked, and Columns lists the x positions left untouched.
			bool update=false;
			for (int x=0; x<9; x++)
			{
				bool doit=true;
				for (int i=Columns.GetLowerBound(0); i<=Columns.GetUpperBound(0); i++)
				{
					if (Columns[i]==x) 
					{
						doit=false; break;
					}
				}
				if (doit)
				{
					for (int i=0; i<Value.Length; i++)
					{
						int flag=IdToFlag((byte) (Value[i]-48+1));
						if ((Possibles[x][y] & flag)==flag)
						{
							Possibles[x][y] &=~flag;
							update=true;
						}
					}
				}
			}
			return update;
		}

		/// <summary>
		/// Single-digit form of the row removal, taking a stored digit 0-8.
		/// </summary>
		private bool RemovePossiblesFromRow(ref int[][] Possibles, int Value, int y, int[] Columns)
		{
			bool update=false;
			bool doit;
			int flag=IdToFlag((byte) (Value+1));
			for (int x=0; x<9; x++)
			{
				doit=true;
				for (int i=Columns.GetLowerBound(0); i<=Columns.GetUpperBound(0); i++)
				{
					if (Columns[i]==x) 
					{
						doit=false; break;
					}
				}
				if (doit && ((Possibles[x][y] & flag)==flag))
				{
					Possibles[x][y] &=~flag;
					update=true;
				}
			}
			return update;
		}

		// remove possibilities from column x, except for specified rows
		private bool RemovePossiblesFromColumn(ref int[][] Possibles, string Value, int x, int[] Rows)
		{
			// Mirror of the row version: x stays fixed and Rows lists the y positions to skip.
			bool update=false;

			for (int y=0; y<9; y++)
			{
				bool doit=true;
				for (int i=Rows.GetLowerBound(0); i<=Rows.GetUpperBound(0); i++)
				{
					if (Rows[i]==y)
					{
						doit=false; break;
					}
				}
				if (doit)
				{
					for (int i=0; i<Value.Length; i++)
					{
						int flag=IdToFlag((byte)(Value[i]-48+1));
						if ((Possibles[x][y] & flag)==flag)
						{
							Possibles[x][y] &=~flag;
							update=true;
						}
					}
				}
			}
			return update;
		}
		/// <summary>
		/// Single-digit form of the column removal.
		/// </summary>
		private bool RemovePossiblesFromColumn(ref int[][] Possibles, int Value, int x, int[] Rows)
		{
			bool update=false;
			bool doit;
			int flag=IdToFlag((byte)(Value+1));
			for (int y=0; y<9; y++)
			{
				doit=true;
				for (int i=Rows.GetLowerBound(0); i<=Rows.GetUpperBound(0); i++)
				{
					if (Rows[i]==y)
					{
						doit=false; break;
					}
				}
				if (doit && ((Possibles[x][y]&flag)==flag))
				{
					Possibles[x][y] &=~flag;
					update=true;
				}
			}
			return update;
		}

		// remove possibilities from sector indicated by Sector
		private bool RemovePossiblesFromSector(ref int[][] Possibles, string Value, int Sector, int[] Cells)
		{
			// Cells holds box-local positions 0-8, read as x offset i%3 and y offset i/3, so 5
			// means x+2, y+1.
			bool update=false;
			for (int i=0; i<9; i++)
			{
				bool doit=true;
				for (int j=Cells.GetLowerBound(0); j<=Cells.GetUpperBound(0); j++)
				{
					if (Cells[j]==i) 
					{
						doit=false; break;
					}
				}
				if (doit)
				{
					int px=CalcSectorX(Sector)+i%3;
					int py=CalcSectorY(Sector)+i/3;
					for (int j=0; j<Value.Length; j++)
					{
						int flag=IdToFlag((byte) (Value[j]-48+1));
						if ((Possibles[px][py] & flag)==flag)
						{
							Possibles[px][py]&=~flag;
							update=true;
						}
					}
				}
			}
			return update;
		}
		/// <summary>
		/// A cell is kept when it matches Col or Col is -1, and also matches Row or Row is -1:
		/// Col=4 with Row=-1 keeps column 4 of the box and clears Value from the other six cells.
		/// </summary>
		private bool RemovePossiblesFromSector(ref int[][] Possibles, int Value, int Sector, int Col, int Row)
		{
			bool update=false, doit;
			int flag=IdToFlag((byte) (Value+1));
			for (int i=0; i<9; i++)
			{
				int px=CalcSectorX(Sector)+i%3;
				int py=CalcSectorY(Sector)+i/3;
				doit=!((px==Col | Col==-1) && (py==Row | Row==-1));
				if (doit && ((Possibles[px][py]&flag)==flag))
				{
					Possibles[px][py]&=~flag;
					update=true;
				}
			}
			return update;
		}

		// find sectors that have all possibilities for a certain Value in a single row or column and remove those possibilites from the row or columns
		private bool FindSectorPossibilities(ref int[][] Poss)
		{
			// CoordsX.Count==1 with CoordsY.Count!=1 means the digit's places in the box lie in
			// one column across more than one row, so the digit is cleared from that column
			// outside the box's three rows. A lone cell and an absent digit both fail these
			// counts. For example, box 4 with the digit only at x=4, y=3 and y=5 clears it from
			// column 4 in rows 0-2 and 6-8; the second test handles rows the same way.
			bool update=false;
			for (byte sec=0; sec<9; sec++)
			{
				for (byte val=0; val<9; val++)
				{
					ArrayList CoordsX, CoordsY;
					FindPossiblesInSector(Poss, val, sec, out CoordsX, out CoordsY);
					if ((CoordsX.Count==1) && (CoordsY.Count!=1))
					{
						int xpos=(int) CoordsX[0];
						int ypos=(sec/3)*3;
						int[] arr=new int[3];
						arr[0]=ypos; arr[1]=ypos+1; arr[2]=ypos+2;
						if (RemovePossiblesFromColumn(ref Poss, val, xpos, arr)) update=true;
					}
					if ((CoordsY.Count==1) && (CoordsX.Count!=1))
					{
						int xpos=(sec%3)*3;
						int ypos=(int) CoordsY[0];
						int[] arr=new int[3];
						arr[0]=xpos; arr[1]=xpos+1; arr[2]=xpos+2;
						if (RemovePossiblesFromRow(ref Poss, val, ypos, arr)) update=true;
					}
				}
			}
			return update;
		}

		private void FindPossiblesInColumn(int[][] Poss, int n, int xpos, out ArrayList CoordsY)
		{
			CoordsY=new ArrayList();
			int flag=IdToFlag((byte)(n+1));
			for (int iy=0; iy<9; iy++)
			{
				if ((Poss[xpos][iy] & flag)==flag)
				{
					CoordsY.Add(iy);
				}
			}
		}

		private void FindPossiblesInRow(int[][] Poss, int n, int ypos, out ArrayList CoordsX)
		{
			// Returns, in ascending order, the x positions in row ypos where stored digit n is
			// possible.
			CoordsX=new ArrayList();
			int flag=IdToFlag((byte)(n+1));
			for (int ix=0; ix<9; ix++)
			{
				if ((Poss[ix][ypos] & flag)==flag)
				{
					CoordsX.Add(ix);
				}
			}
		}

		private int CountUsedCellsInRow(int y)
		{
			// Reads SolvedGrid, so cells filled during solving count as used.
			int cnt=0;

			for (int x=0; x<9; x++)
			{
				if (SolvedGrid[x,y]!=-1) cnt++;
			}
			return cnt;
		}

		private int CountUsedCellsInColumn(int x)
		{
			int cnt=0;

			for (int y=0; y<9; y++)
			{
				if (SolvedGrid[x,y]!=-1) cnt++;
			}
			return cnt;
		}

		private string GetUniquePossibles(string[] Possibles)
		{
			// Unites the digit characters of all strings and returns them ascending by deleting
			// from "012345678" each digit absent from the union, so {"25","02"} gives "025".
			string s="";
			int i,j;

			for (i=Possibles.GetLowerBound(0); i<=Possibles.GetUpperBound(0); i++)
			{
				for (j=0; j<Possibles[i].Length; j++)
				{
					if (s.IndexOf(Possibles[i][j])==-1)
					{
						s+=Possibles[i][j].ToString();
					}
				}
			}

			// Walking from 8 down keeps the lower indices valid after each Remove.
			string chk="012345678";
			for (i=8; i>=0; i--)
			{
				if (s.IndexOf(chk[i])==-1)
				{
					chk=chk.Remove(i,1);
				}
			}
			return chk;
		}

		private string CellPossibilitiesToChar(int CellPoss)
		{
			// Turns a mask into its ascending digit string, e.g. One|Four|Nine gives "038"; a zero
			// mask gives "".
			string Result="";

			for (byte i=0; i<9; i++)
			{
				int flag=IdToFlag((byte)(i+1));
				if ((CellPoss & flag)==flag)
				{
					Result+=Convert.ToChar(48+i);
				}
			}
			return Result;
		}

		private bool DoRowCombos(ref int[][] Poss, int Row, int Size, ArrayList Combos)
		{
			// Each combo names Size column positions, and a combo is dropped as soon as one of its
			// cells is filled in SolvedGrid. Otherwise, when those cells' candidates unite to
			// exactly Size digits, the digits must occupy those cells and are cleared from the
			// rest of the row. With Size 3, cells holding "14", "47" and "17" unite to "147", so
			// 1, 4 and 7 leave the row's other cells.
			bool update=false;
			int[] Cols=new int[Size];
			string[] Values=new string[Size];

			for (int i=0; i<Combos.Count; i++)
			{
				bool Matched=false;
				for (int j=0; j<Size; j++)
				{
					Cols[j]=((string)Combos[i])[j]-48;
					if (SolvedGrid[Cols[j], Row]!=-1) 
					{
						Matched=true;
						break;
					}
					else
					{
						Values[j]=CellPossibilitiesToChar(Poss[Cols[j]][Row]);
					}
				}
				if (!Matched)
				{
					string s=GetUniquePossibles(Values);
					if ((s.Length==Size) && (RemovePossiblesFromRow(ref Poss, s, Row, Cols))) update=true;
				}
			}
			return update;
		}

		private bool DoColumnCombos(ref int[][] Poss, int Column, int Size, ArrayList Combos)
		{
			// Same test as DoRowCombos, with combo characters taken as y positions in the column.
			bool update=false;
			int[] Rows=new int[Size];
			string[] Values=new string[Size];

			for (int i=0; i<Combos.Count; i++)
			{
				bool Matched=false;
				for (int j=0; j<Size; j++)
				{
					Rows[j]=((string)Combos[i])[j]-48;
					if (SolvedGrid[Column, Rows[j]]!=-1) 
					{
						Matched=true;
						break;
					}
					else
					{
						Values[j]=CellPossibilitiesToChar(Poss[Column][Rows[j]]);
					}
				}
				if (!Matched)
				{
					string s=GetUniquePossibles(Values);
					if ((s.Length==Size) && (RemovePossiblesFromColumn(ref Poss, s, Column, Rows))) update=true;
				}
			}
			return update;
		}

		private bool FindSectorPossibilities2(ref int[][] Poss)
		{
			// When a column allows a digit in two or three cells that all fall in one box, the
			// digit is cleared from that box's other columns. The y list is sorted, so comparing
			// neighbours is enough. The box is CellsY[0]/3*3+x/3: x=7 with CellsY={3,5} gives box
			// 5, and Col=7, Row=-1 keeps column 7 inside it. The row pass swaps x and y.
			bool update=false;
			for (int val=0; val<9; val++)				// find cells that all have possibility for number val, but only in
			{													// 1 sector, so number val can be removed from rest of sector
				for (int x=0; x<9; x++)							// col=x
				{
					ArrayList CellsY;

					FindPossiblesInColumn(Poss, val, x, out CellsY);
					if ((CellsY.Count>1) && (CellsY.Count<=3))
					{
						bool onesector=true;
						for (int i=0; i<(CellsY.Count-1); i++)
						{
							if (((int)(CellsY[i])/3)!=((int)(CellsY[i+1])/3))
							{
								onesector=false;
								break;
							}
						}
						if ((onesector) && (RemovePossiblesFromSector(ref Poss, val, ((int)CellsY[0])/3*3+x/3, x, -1))) update=true;
					}
				}

				for (int y=0; y<9; y++)							// row=y
				{
					ArrayList CellsX;

					FindPossiblesInRow(Poss, val, y, out CellsX);
					if ((CellsX.Count>1) && (CellsX.Count<=3))
					{
						bool onesector=true;
						for (int i=0; i<(CellsX.Count-1); i++)
						{
							if (((int)(CellsX[i])/3)!=((int)(CellsX[i+1])/3))
							{
								onesector=false;
								break;
							}
						}
						if ((onesector) && (RemovePossiblesFromSector(ref Poss, val, ((int)CellsX[0])/3+y/3*3, -1, y))) update=true;
					}
				}
			}
			return update;
		}
		
		private bool DoSectorCombos(ref int[][] Poss, int gx, int gy, int Sector, int Size, ArrayList Combos)
		{
			// gx and gy are the box's top-left corner, and combo characters are box-local
			// positions decoded as x offset data%3 and y offset data/3.
			bool update=false;
			int[] Cells=new int[Size];
			string[] Values=new string[Size];
			int cx, cy;

			for (int i=0; i<Combos.Count; i++)
			{
				bool Matched=false;
				for (int j=0; j<Size; j++)
				{
					int data=((string)Combos[i])[j]-48;
					Cells[j]=data;
					cx=gx+data%3;
					cy=gy+data/3;
					if (SolvedGrid[cx, cy]!=-1) 
					{
						Matched=true;
						break;
					}
					else
					{
						Values[j]=CellPossibilitiesToChar(Poss[cx][cy]);
					}
				}
				if (!Matched)
				{
					string s=GetUniquePossibles(Values);
					if ((s.Length==Size) && (RemovePossiblesFromSector(ref Poss, s, Sector, Cells))) update=true;
				}
			}
			return update;
		}
		/// <summary>
		/// Builds every ascending string of 3, 4, 5 and 6 distinct positions from 0-8. Each ordered
		/// choice becomes its sorted set by scanning i from 0 to 8, and IndexOf drops repeats from
		/// other orders, so (7,2,4) and (2,4,7) both give "247".
		/// </summary>
		private void CalcCombos()
		{
			for (int v1=0; v1<9; v1++)
			{
				for (int v2=0; v2<9; v2++)
				{
					if (v2!=v1)
					{
						for (int v3=0; v3<9; v3++)
						{
							if ((v3!=v1) & (v3!=v2))
							{
								string s="";
								for (int i=0; i<9; i++)
								{
									if ((i==v1) | (i==v2) | (i==v3)) s+=i.ToString ();
								}
								if (Combo3s.IndexOf(s)==-1) Combo3s.Add(s);

								for (int v4=0; v4<8; v4++)
								{
									if ((v4!=v1) & (v4!=v2) & (v4!=v3))
									{
										s="";
										for (int i=0; i<9; i++)
										{
											if ((i==v1) | (i==v2) | (i==v3) | (i==v4)) s+=i.ToString ();
										}
										if (Combo4s.IndexOf(s)==-1) Combo4s.Add(s);

										for (int v5=0; v5<9; v5++)
										{
											if ((v5!=v1) & (v5!=v2) & (v5!=v3) & (v5!=v4))
											{
												s="";
												for (int i=0; i<9; i++)
												{
													if ((i==v1) | (i==v2) | (i==v3) | (i==v4) | (i==v5)) s+=i.ToString ();
												}
												if (Combo5s.IndexOf(s)==-1) Combo5s.Add(s);

												for (int v6=0; v6<9; v6++)
												{
													if ((v6!=v1) & (v6!=v2) & (v6!=v3) & (v6!=v4) & (v6!=v5))
													{
														s="";
														for (int i=0; i<9; i++)
														{
															if ((i==v1) | (i==v2) | (i==v3) | (i==v4) | (i==v5) | (i==v6)) s+=i.ToString ();
														}
														if (Combo6s.IndexOf(s)==-1) Combo6s.Add(s);
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			Combo3s.Sort (); Combo4s.Sort (); Combo5s.Sort (); Combo6s.Sort ();
		}

		private bool FindUnmatchedPatterns(ref int[][] Poss)
		{
			// Runs the combo search on every row, column and box, building the lists on first use.
			// A size is tried only where the unit has at least Size+2 empty SolvedGrid cells: size
			// 6 allows at most one filled cell and size 3 at most four.
			bool update=false;
			if (Combo3s.Count==0) CalcCombos();

			for (int row=0; row<9; row++)
			{
				int cnt=CountUsedCellsInRow(row);
				if ((cnt<=1) && (DoRowCombos(ref Poss, row, 6, Combo6s))) update=true;
				if ((cnt<=2) && (DoRowCombos(ref Poss, row, 5, Combo5s))) update=true;
				if ((cnt<=3) && (DoRowCombos(ref Poss, row, 4, Combo4s))) update=true;
				if ((cnt<=4) && (DoRowCombos(ref Poss, row, 3, Combo3s))) update=true;
			}

			for (int col=0; col<9; col++)
			{
				int cnt=CountUsedCellsInColumn(col);
				if ((cnt<=1) && (DoColumnCombos(ref Poss, col, 6, Combo6s))) update=true;
				if ((cnt<=2) && (DoColumnCombos(ref Poss, col, 5, Combo5s))) update=true;
				if ((cnt<=3) && (DoColumnCombos(ref Poss, col, 4, Combo4s))) update=true;
				if ((cnt<=4) && (DoColumnCombos(ref Poss, col, 3, Combo3s))) update=true;
			}

			for (int sector=0; sector<9; sector++)
			{
				int sx=CalcSectorX(sector);
				int sy=CalcSectorY(sector);
				int cnt=CountUsedCellsInSector(sx,sy);
				if ((cnt<=1) && (DoSectorCombos(ref Poss, sx, sy, sector, 6, Combo6s))) update=true;
				if ((cnt<=2) && (DoSectorCombos(ref Poss, sx, sy, sector, 5, Combo5s))) update=true;
				if ((cnt<=3) && (DoSectorCombos(ref Poss, sx, sy, sector, 4, Combo4s))) update=true;
				if ((cnt<=4) && (DoSectorCombos(ref Poss, sx, sy, sector, 3, Combo3s))) update=true;
			}
			return update;
		}

		private bool FindXWingPatterns(ref int[][] Poss)
		{
			// For each digit and ordered pair of columns: when each column allows the digit in
			// exactly two cells and those cells lie in the same two rows, the digit must take
			// opposite corners of that rectangle, so it is cleared from both rows outside the two
			// columns. If only one column qualifies, Cols2 has one entry and nothing is cleared.
			// The second half repeats this with rows and columns swapped.
			ArrayList Cells;
			bool update=false;
			for (int val=0; val<9; val++)						// find 'rectangles' of cells in rows and columns
			{														// that contain a specific value. That value can
																	// be removed from all other cells in this row and
				for (int x1=0; x1<9; x1++)							// column
				{
					for (int x2=0; x2<9; x2++)
					{
						if (x2!=x1)
						{
							ArrayList Cols2=new ArrayList();
							ArrayList  rows=new ArrayList();
							FindPossiblesInColumn(Poss, val, x1, out Cells);
							if (Cells.Count==2)						// exact 2 cells can contain the value
							{
								Cols2.Add (x1);
								for (int i=0; i<Cells.Count; i++)
								{
									if (rows.IndexOf(Cells[i])==-1) rows.Add (Cells[i]);
								}
							}
							Cells.Clear();
							FindPossiblesInColumn(Poss, val, x2, out Cells);
							if (Cells.Count==2)						// exact 2 cells can contain the value in column other than x1
							{
								Cols2.Add(x2);
								for (int i=0; i<Cells.Count; i++)		// if so, find rows that are common
								{
									if (rows.IndexOf(Cells[i])==-1) rows.Add (Cells[i]);
								}
							}
							Cells.Clear();
							if ((Cols2.Count==2) && (rows.Count==2))	// want exact 2 columns and 2 rows
							{
								int[] col=new int[2];
								col[0]=(int) Cols2[0]; col[1]=(int) Cols2[1];

								if (RemovePossiblesFromRow(ref Poss, val, (int) rows[0], col)) update=true;
								if (RemovePossiblesFromRow(ref Poss, val, (int) rows[1], col)) update=true;
							}
						}
					}
				}
				for (int y1=0; y1<9; y1++)
				{
					for (int y2=0; y2<9; y2++)
					{
						if (y2!=y1)
						{
							ArrayList Rows2=new ArrayList();
							ArrayList  cols=new ArrayList();
							FindPossiblesInRow(Poss, val, y1, out Cells);
							if (Cells.Count==2)
							{
								Rows2.Add(y1);
								for (int i=0; i<Cells.Count; i++)
								{
									if (cols.IndexOf(Cells[i])==-1) cols.Add (Cells[i]);
								}
							}
							Cells.Clear();
							FindPossiblesInRow(Poss, val, y2, out Cells);
							if (Cells.Count==2)
							{
								Rows2.Add(y2);
								for (int i=0; i<Cells.Count; i++)
								{
									if (cols.IndexOf(Cells[i])==-1) cols.Add (Cells[i]);
								}
							}
							Cells.Clear();
							if ((Rows2.Count==2) && (cols.Count==2))
							{
								int[] row=new int[2];
								row[0]=(int) Rows2[0]; row[1]=(int) Rows2[1];

								if (RemovePossiblesFromColumn(ref Poss, val, (int) cols[0], row)) update=true;
								if (RemovePossiblesFromColumn(ref Poss, val, (int) cols[1], row)) update=true;
							}
						}
					}
				}
			}
			return update;
		}

		private bool FindMatchedPatterns(ref int[][] Poss)								// find cells that have the same values
		{																				// that number of cells can hold that number 
			bool update=false;															// of values, those values can be removed from 
			ArrayList possibles=new ArrayList();										// all other cells that contain one or more of 
			ArrayList count=new ArrayList();											// those values
			// Per row, counts how many cells share each exact candidate string of two or more
			// digits; MissingCount counts cells with fewer than two candidates. When a k-digit
			// string occurs in exactly k cells, its digits are cleared from every cell whose
			// string differs. The count+MissingCount<8 test demands at least two further cells
			// with several candidates. For example, two cells "38" clear 3 and 8 from the rest of
			// the row.
			for (int row=0; row<9; row++)
			{
				possibles.Clear();
				count.Clear();
				byte MissingCount=0;
				for (int col=0; col<9; col++)							// check possible digits in row only
				{
					string pos=CellPossibilitiesToChar(Poss[col][row]);
					if (pos.Length>1)										// need a least 2 possible numbers for this cell
					{
						int i=possibles.IndexOf(pos);
						if (i==-1)
						{
							possibles.Add (pos);
							count.Add (1);
						}
						else
						{
							count[i]=(int) count[i]+1;
						}
					}
					else MissingCount++;
				}

				for (int i=0; i<possibles.Count; i++)
				{
					if (((int)count[i]+MissingCount)<8)
					{
						if (((string)possibles[i]).Length==(int) count[i])
						{
							for (int col=0; col<9; col++)
							{
								string pos=CellPossibilitiesToChar(Poss[col][row]);
								if (pos!=(string) possibles[i])
								{
									for (int j=0; j<((string)possibles[i]).Length; j++)
									{
										int flag=IdToFlag((byte) (((string)possibles[i])[j]-48+1));
										if ((Poss[col][row] & flag)==flag)
										{
											Poss[col][row] &=~flag;
											update=true;
										}
									}
								}
							}
						}
					}
				}
			}

			// Same pass per column.
			for (int col=0; col<9; col++)
			{
				possibles.Clear();
				count.Clear();
				byte MissingCount=0;
				for (int row=0; row<9; row++)							// check possible digits in column only
				{
					string pos=CellPossibilitiesToChar(Poss[col][row]);
					if (pos.Length>1)										// need a least 2 possible numbers for this cell
					{
						int i=possibles.IndexOf(pos);
						if (i==-1)
						{
							possibles.Add (pos);
							count.Add (1);
						}
						else
						{
							count[i]=(int) count[i]+1;
						}
					}
					else MissingCount++;
				}

				for (int i=0; i<possibles.Count; i++)
				{
					if (((int)count[i]+MissingCount)<8)
					{
						if (((string)possibles[i]).Length==(int) count[i])
						{
							for (int row=0; row<9; row++)
							{
								string pos=CellPossibilitiesToChar(Poss[col][row]);
								if (pos!=(string) possibles[i])
								{
									for (int j=0; j<((string)possibles[i]).Length; j++)
									{
										int flag=IdToFlag((byte) (((string)possibles[i])[j]-48+1));
										if ((Poss[col][row] & flag)==flag)
										{
											Poss[col][row] &=~flag;
											update=true;
										}
									}
								}
							}
						}
					}
				}
			}
			// Same pass per box, with cell i at sx+i%3, sy+i/3.
			for (int sector=0; sector<9; sector++)
			{
				possibles.Clear();
				count.Clear();
				byte MissingCount=0;
				int sx=CalcSectorX(sector);
				int sy=CalcSectorY(sector);
				for (int cell=0; cell<9; cell++)						// check possible digits in sector only
				{
					int px=sx+cell%3;
					int py=sy+cell/3;
					string pos=CellPossibilitiesToChar(Poss[px][py]);
					if (pos.Length>1)										// need a least 2 possible numbers for this cell
					{
						int i=possibles.IndexOf(pos);
						if (i==-1)
						{
							possibles.Add (pos);
							count.Add (1);
						}
						else
						{
							count[i]=(int) count[i]+1;
						}
					}
					else MissingCount++;
				}

				for (int i=0; i<possibles.Count; i++)
				{
					if (((int)count[i]+MissingCount)<8)
					{
						if (((string)possibles[i]).Length==(int) count[i])
						{
							for (int cell=0; cell<9; cell++)
							{
								int px=sx+cell%3;
								int py=sy+cell/3;
								string pos=CellPossibilitiesToChar(Poss[px][py]);
								if (pos!=(string) possibles[i])
								{
									for (int j=0; j<((string)possibles[i]).Length; j++)
									{
										int flag=IdToFlag((byte) (((string)possibles[i])[j]-48+1));
										if ((Poss[px][py] & flag)==flag)
										{
											Poss[px][py] &=~flag;
											update=true;
										}
									}
								}
							}
						}
					}
				}
			}
			return update;
		}

		// 1) check for cells that have only 1 possiblity, fill those values and start again
		// when no progress is made and there are free cells, remove some possibilities on non-empty cells
		// so change a actual cell. Repeat loop (1) after that
		//
		// possible removals
		//
		// 2) when value can only be entered in 1 position in a row, column or sector (removes for that position)
		// 3) find sectors that have all possibilities for a certain value in a single row or 
		//    column and remove those possibilites from the row or column.
		//    find cells that all have possibility for number val, but only in
		//    1 sector, so number val can be removed from rest of sector.
		// 4) find unmatching patterns
		// 5) find x-wing patterns
		// 6) find matched patterns
		//    find cells that have the same values that number of cells can hold that number 
		//    of values, those values can be removed from all other cells that contain 
		//    one or more of those values
		//
		// each level uses the same removes plus his own extra

		private bool SolveIt(Difficulty MaxDiff, ref Difficulty ActDiff)
		{
			// Masks are built only for cells empty in Grid, so givens keep mask 0 and show no
			// candidates to any technique.
			int[][] PossibleValues=new int[9][];
			for (int i=0; i<9; i++)
			{
				PossibleValues[i]=new int[9];
				for (int j=0; j<9; j++)
				{
					PossibleValues[i][j]=0;
				}
			}

			for (int y=0; y<9; y++)
			{
				for (int x=0; x<9; x++)
				{
					SolvedGrid[x,y]=Grid[x,y];
					if (SolvedGrid[x,y]==-1)
					{
						for (byte z=0; z<9; z++)
						{
							if (TryValueInCell (x,y, z)) PossibleValues[x][y]|=IdToFlag((byte)(z+1));
						}
					}
				}
			}

			ActDiff=Difficulty.VeryEasy;
			int RemainingFree=CountFreeCells();

			// Start level: VeryEasy, raised to Hard when any box has fewer than two filled cells,
			// otherwise to Easy when more than 40 cells are empty. The box counts read SolvedGrid,
			// which was just copied from Grid.
			bool almost=false;
			for (int bx=0; bx<3; bx++)
			{
				for (int by=0; by<3; by++)
				{
					if (CountUsedCellsInSector(by*3,bx*3)<2) almost=true;
				}
			}
			if (almost) ActDiff=Difficulty.Hard;

			if ((ActDiff==Difficulty.VeryEasy) && (RemainingFree>40)) ActDiff=Difficulty.Easy;
			bool solved=(RemainingFree==0);

			bool update;
			// Comparisons treat higher Difficulty values as harder. Masks and SolvedGrid carry
			// over between rounds, so each higher level continues where the lower one stopped, and
			// the returned ActDiff is the first level, at or above the start, that finishes the
			// board.
			while ((!solved) && (ActDiff<=MaxDiff) && (ActDiff!=Difficulty.Invalid))
			{
				do
				{
					update=false;
					// Fills every cell left with exactly one candidate and clears that digit from
					// its peers; a cell with mask 0 is never filled.
					for (int y=0; y<9; y++)
					{
						for (int x=0; x<9; x++)
						{
							if (SolvedGrid[x,y]==-1)
							{
								int TotalValues=0;
								sbyte LastValue=-1;
								for (byte z=0; z<9; z++)
								{
									int Flag=IdToFlag((byte)(z+1));
									if ((PossibleValues[x][y]&Flag)==Flag)
									{
										TotalValues++;
										LastValue=(sbyte) z;
									}
								}
								if (TotalValues==1) 
								{
									SolvedGrid[x,y]=LastValue;
									RemainingFree--;
									RemovePossibles(ref PossibleValues, x, y, (byte) LastValue);
									update=true;
								}
							}
						}
					}

					// Only when no single was found, the first technique allowed at the current
					// level that changes any mask is applied, and then the singles pass runs
					// again; FindMatchedPatterns sits last in the chain though it is allowed from
					// Hard.
					if ((RemainingFree!=0) && (!update))
					{
						if ((ActDiff>=Difficulty.Medium) && (BasicRemoves(ref PossibleValues))) update=true;
						else if ((ActDiff>=Difficulty.Hard) && (FindSectorPossibilities(ref PossibleValues))) update=true;
						else if ((ActDiff>=Difficulty.Hard) && (FindSectorPossibilities2(ref PossibleValues))) update=true;
						else if ((ActDiff>=Difficulty.VeryHard) && (FindUnmatchedPatterns(ref PossibleValues))) update=true;
						else if ((ActDiff>=Difficulty.VeryHard) && (FindXWingPatterns(ref PossibleValues))) update=true;
						else if ((ActDiff>=Difficulty.Hard) && (FindMatchedPatterns(ref PossibleValues))) update=true;
					}
				}
				while ((RemainingFree!=0) && update);

				solved=(RemainingFree==0);

				// Steps to the next Difficulty value, and the while test stops once ActDiff passes
				// MaxDiff or equals Invalid.
				if (!solved) ActDiff+=1;
			}

			return solved;
		}

		/// <summary>
		/// Empties one more cell per level, from CurrentLevel empty cells toward MaxLevel, while
		/// the board stays solvable by SolveIt within MaxDiff. Generate starts it at 10: nine row
		/// removals plus its own pick. Every return path yields true, so callers read success from
		/// ActDiff being raised to MaxDiff. Cells emptied along a successful branch stay empty, and
		/// failed branches restore theirs.
		/// </summary>
		private bool RecurseSolve(ref ArrayList UsedList, int CurrentLevel, int MaxLevel, Difficulty MaxDiff, ref Difficulty ActDiff)
		{
			// Every call, including those that stop at MaxLevel, counts toward the 250 limit
			// below.
			m_TryCount++;
			if (CurrentLevel==MaxLevel) return true;

			Difficulty Diff;
			bool   Try100=false;
			int    x, y;
			sbyte  Value;

			// Rates each filled cell in UsedList: it empties the cell, runs SolveIt, records the
			// cell with the level reached if solvable, and restores the value. SolveStruct pairs
			// the cell string with that level.
			ArrayList PossSolvables=new ArrayList();
			// remove used cells and test new values
			for (int i=0; i<UsedList.Count; i++)
			{
				string s=(string)UsedList[i];
				x=s[0]-48;
				y=s[1]-48;
				Value=Grid[x,y];
				Grid[x,y]=-1;
				Diff=ActDiff;
				if (SolveIt(MaxDiff, ref Diff))
				{
					SolveStruct SS;
					SS.str=s; SS.diff=Diff;
					PossSolvables.Add(SS);		// got a possible solve here
					if (Diff==MaxDiff) Try100=true;
				}
				Grid[x,y]=Value;		// restore
			}

			int MaxCnt;		// remember how many was available

			int TmpMaxCnt=MaxCnt=PossSolvables.Count;
			// Moves the candidates rated exactly MaxDiff to the front and counts them in
			// TmpMaxCnt, so the random pick below draws only from them. Inserting at 0 and
			// removing at i+1 takes out the original entry and leaves the next unseen one at i+1.
			if (Try100)						// also test same difficulty as MaxDiff first, that can speed up things
			{
				TmpMaxCnt=0;
				for (int i=0; i<PossSolvables.Count; i++)
				{
					SolveStruct SS=(SolveStruct) PossSolvables[i];
					if (SS.diff==MaxDiff)
					{
						PossSolvables.Insert (0, PossSolvables[i]);
						PossSolvables.RemoveAt(i+1);
						TmpMaxCnt++;
					}
				}
			}

			// No removable cell while the board already rates MaxDiff counts as done, and the
			// board is left as it is.
			if ((MaxCnt==0) && (ActDiff==MaxDiff)) return true;
			Try100=false; 

			// Each round empties a random entry from the first TmpMaxCnt, and the remaining
			// candidates become the next level's cell list. The non-short-circuit | always makes
			// the recursive call; success means Diff came back equal to MaxDiff, and the cell then
			// stays empty.
			while (((m_TryCount<250) && (!Try100)) && ((MaxCnt>0) && (TmpMaxCnt>0)))
			{
				int ix=rnd.Next(TmpMaxCnt);
				SolveStruct SS=(SolveStruct) PossSolvables[ix];
				string s=SS.str;
				x=s[0]-48;
				y=s[1]-48;
				Diff=SS.diff;
				Value=Grid[x,y];
				Grid[x,y]=-1;
				PossSolvables.RemoveAt(ix);
				ArrayList PickedUsed=new ArrayList();
				for (int i=0; i<PossSolvables.Count; i++)
				{
					SolveStruct TmpSS=(SolveStruct)PossSolvables[i];
					PickedUsed.Add (TmpSS.str);
				}

				// recurse
				if (((PossSolvables.Count==0) | RecurseSolve(ref PickedUsed, CurrentLevel+1, MaxLevel, MaxDiff, ref Diff)) && (Diff==MaxDiff)) Try100=true;

				if (!Try100)
				{
					Grid[x,y]=Value;
					// The failed cell goes to the end, beyond the range of the next pick, because
					// TmpMaxCnt also drops by one.
					PossSolvables.Add(SS);				// added again, lets try others (as yet untried at this level)
				}
				// With 30 candidates MaxCnt runs 30, 18, 6 and then -6, so the loop makes at most
				// 3 rounds.
				MaxCnt      -= 12;			// only 1 in 12 tried!
				TmpMaxCnt--;
			}
			// Success reaches the caller only through ActDiff.
			if (Try100) ActDiff=MaxDiff;
			return true;
		}

		// 1) create a grid completely solved, insert new values randomly according to allowed sudoku patterns
		// 2) remove a random value from each row
		// 3) create complete list of used cells
		// 4) loop:
		//    while pick a random cell out of the used cells list
		//    remove that cell from grid
		//    validate that grid, when solutions found and difficulty is right, finished
		//    else restore grid (by setting solvable cell back again) and try a other solvable cell
		public bool Generate(Difficulty diff)
		{
			// par becomes RecurseSolve's MaxLevel, the wanted count of empty cells; rnd.Next(5) is
			// 0-4, so Medium aims at 46 to 50. A Difficulty not listed leaves par at 0.
			int par=0;

			// determine number of items to remove for 1 difficulty level
			switch (diff)
			{
				case Difficulty.VeryEasy: par=VeryEasyRemoveCount-rnd.Next(5); break;
				case Difficulty.Easy:     par=EasyRemoveCount-rnd.Next(5); break;
				case Difficulty.Medium:   par=MediumRemoveCount-rnd.Next(5); break;
				case Difficulty.Hard:     par=HardRemoveCount; break;
				case Difficulty.VeryHard: par=VeryHardRemoveCount; break;
			}

			bool error=false;
			// Builds a full solution: digit 0 uses SetupAvail's pattern and each later digit a
			// random pattern from the pool. Each pick strips every clashing pattern, so the nine
			// patterns never share a cell. If the pool runs out before digit 8, the board is
			// cleared and a new start pattern is drawn.
			do
			{
				Clear();

				string Output;										// pick the pattern that must be removed!
				ArrayList AvailableList=SetupAvail(out Output, rnd.Next(6), rnd.Next(6), rnd.Next(6), rnd.Next(6),
					rnd.Next(6), rnd.Next(6));	// pick some combination to prevent clashes

				for (sbyte Value=0; Value<9; Value++)
				{
					error=false;
					if ((Value!=0) && !PickAndRemoveValue(out Output, ref AvailableList))
					{
						error=true; break;
					}
																					// place the Value using a pattern found in list
					if (!error)
					{
						int p=0;
						int bx, by, xp, yp;
						for (bx=0; bx<3; bx++)									// boxes
						{
							for (by=0; by<3; by++)
							{
								// Pattern character p is the row offset and p+9 the column offset
								// of box p = bx*3+by; bx selects the band (y) and by the stack
								// (x).
								xp=Output[p+9]-'0'+by*3;
								yp=Output[p]-'0'+bx*3;
								// An already filled cell ends Generate with false at once and
								// leaves a partial board.
								if (Grid[xp,yp]!=-1) return false;

								Grid[xp,yp]=Value;
								p++;
							}
						}
					}
				}
			}
			while (error);

			bool removed=false;

			for (int i=0; i<9; i++)									// remove random values from rows to
			{														// prevent some levels have few values
				int Column=rnd.Next(9);								// without using underlying algorithm
				Grid[Column,i]=-1;									// just to get right number of values
			}
			// Each row lost exactly one cell, so nine cells are empty here and UsedList holds the
			// 72 filled ones.
			ArrayList UsedList=FindUsedCells();

			// Each attempt empties one random used cell and asks RecurseSolve to reach par empty
			// cells at exactly diff; on failure the cell is refilled. The cell string goes back
			// into UsedList either way, and m_TryCount restarts at 0 for each attempt.
			while (!removed)
			{
				int ix=rnd.Next(UsedList.Count);
				string s=(string)UsedList[ix];
				int x=s[0]-48;
				int y=s[1]-48;
				UsedList.RemoveAt(ix);
				sbyte Value=Grid[x,y];
				Grid[x,y]=-1;
				m_TryCount=0;
				Difficulty ActDiff=Difficulty.VeryEasy;
				if (RecurseSolve(ref UsedList, 10, par, diff, ref ActDiff) && (ActDiff==diff)) removed=true;
				if (!removed) Grid[x,y]=Value;
				UsedList.Add (s);
			}
			SetCurrentOriginal();						// number of original filled cells is now fixed and can not be cleared anymore
			return removed;
		}

		// solve using all techniques up to the highest difficulty level
		public Difficulty Solve()
		{
			// TryDiff's start value is overwritten inside SolveIt. On success Grid receives the
			// full solution and the level needed is returned; otherwise Grid is unchanged and
			// Invalid is returned. IsOriginal is not touched.
			Difficulty TryDiff=Difficulty.Invalid;
			if (SolveIt(Difficulty.VeryHard, ref TryDiff))
			{
				for (int y=0; y<9; y++)
				{
					for (int x=0; x<9; x++)
					{
						Grid[x,y]=SolvedGrid[x,y];
					}
				}
				return TryDiff;
			}
			return Difficulty.Invalid;
		}

		/// <summary>
		/// A public static field initialised to 81, not a constant.
		/// </summary>
		public static byte TotalCellCount=TotalCount;

		/// <summary>
		/// Returns false at the first filled cell that repeats in its column, row or box, leaving
		/// completed false; otherwise completed reports whether no cell is empty. Only filled cells
		/// are compared, so empty cells never count as repeats, and the box scan skips the cell's
		/// own row and column, which the line scans covered.
		/// </summary>
		public bool Check(out bool  completed)
		{
			completed=false;
			bool filled=true;

			for (byte y=0; y<9; y++)
			{
				for (byte x=0; x<9; x++)
				{
					if (Grid[x,y]!=-1)							// when not empty, check
					{
						byte y2, x2;
						for (y2=0; y2<9; y2++)
						{
							if (y2!=y)
							{
								if (Grid[x,y2]==Grid[x,y]) return false;
							}
						}
						for (x2=0; x2<9; x2++)
						{
							if (x2!=x) 
							{
								if (Grid[x2,y]==Grid[x,y]) return false;
							}
						}
						byte bx= (byte) ((x<3) ? 0 : ((x<6) ? 3: 6));
						byte by= (byte) ((y<3) ? 0 : ((y<6) ? 3 : 6));
						for (byte y3=by; y3<(by+3); y3++)
						{
							for (byte x3=bx; x3<(bx+3); x3++)
							{
								if ((x3!=x) && (y3!=y))
								{
									if (Grid[x,y]==Grid[x3,y3]) return false;
								}
							}
						}
					}
					else filled=false;
				}
			}

			completed=filled;

			return true;
		}

		/// <summary>
		/// Counts filled cells in Grid, givens and later entries alike.
		/// </summary>
		public int UsedCellCount()
		{
			int cnt=0;
			for (byte y=0; y<9; y++)
			{
				for (byte x=0; x<9; x++)
				{
					if (Grid[x,y]!=-1) cnt++;
				}
			}
			return cnt;
		}

		/// <summary>
		/// Indices 1-9 mark UI digits present in the cell's column, row or box, the cell itself
		/// included; index 0 becomes true when any of those cells is empty, since -1+1 is 0.
		/// </summary>
		public bool[] FoundNumbers(byte x, byte y)
		{
			bool[] num=new bool[10];
			for (int i=0; i<9; i++)
			{
				num[Grid[x,i]+1]=true;
				num[Grid[i,y]+1]=true;
			}
			byte bx= (byte) ((x<3) ? 0 : ((x<6) ? 3: 6));
			byte by= (byte) ((y<3) ? 0 : ((y<6) ? 3 : 6));
			for (byte y1=by; y1<(by+3); y1++)
			{
				for (byte x1=bx; x1<(bx+3); x1++)
				{
					num[Grid[x1,y1]+1]=true;
				}
			}
			return num;
		}

	}
}
