/*
 * Drives the animated instruction screens by loading a fixed demo board into the tile board and
 * scripting selections on it over time. Render is called every frame with the current view; it
 * acts only on views from INSTR_FIRST to INSTR_LAST. _currView records the last instruction view
 * seen, so the first frame of a new view rebuilds the board and later frames change the selection
 * once per wall-clock second, using _viewLastUpdateTime. AddDemoRows turns rows of _demoRows into
 * bricks through GenerateDemoRow and records the bricks that INSTR_FOURTH removes.
 * SelectDemoWordBricks selects or unselects the bricks that spell _demoWord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Xamarin.Forms;

namespace DoDaWord.Common.Model
{
	internal class DemoMgr
	{
		public enum Page { First, Second, Third, Fourth, Fifth, Unknown };

		DateTime _nextActionTime = DateTime.MaxValue;
		/// <summary>
		/// Points for each demo letter; every letter used in _demoRows except 'x' needs an entry
		/// here, or the lookup in GenerateDemoRow throws.
		/// </summary>
		Dictionary<char, int> _demoCharToScore = new Dictionary<char, int>
		{
			{'I',1 },
			{'S',1 },
			{'T',1 },
			{'L',2 },
			{'D',3 },
			{'B',6 },
			{'R',1 },
			{'E',1 },
			{'M',4 },
			{'A',1 },
			{'Y',7 },
			{'P',4 },
			{'O',2 },
			{'x',0 }
		};

		/// <summary>
		/// Fixed demo rows of five letters each, where 'x' marks the x2 tile; AddDemoRows can build
		/// at most eight rows.
		/// </summary>
		List<char>[] _demoRows = new List<char>[]
		{
			new List<char>() { 'I', 'D', 'A', 'L', 'D' },
			new List<char>() { 'B', 'D', 'O', 'R', 'B' },
			new List<char>() { 'E', 'E', 'T', 'S', 'x' },
			new List<char>() { 'M', 'A', 'S', 'Y', 'M' },
			new List<char>() { 'R', 'I', 'I', 'P', 'L' },
			new List<char>() { 'A', 'L', 'Y', 'R', 'O' },
			new List<char>() { 'B', 'L', 'E', 'S', 'T' },
			new List<char>() { 'A', 'L', 'Y', 'R', 'O' }
		};

		string _demoWord = "MILE";
		List<Brick> _bottomRightBricks = new List<Brick>();

		GameMgr.View _currView = GameMgr.View.GAME;
		Brick _x2Brick;
		DateTime _viewShownTime;
		DateTime _viewLastUpdateTime;
		SKBitmap _cachedMessage = new SKBitmap(1, 1);
		int _prevAddedSelection;

		public DemoMgr()
		{
		}

		/// <summary>
		/// Builds bricks for one row, turning 'x' into a zero-point TIMES_TWO tile and every other
		/// letter into a lower-case CHAR tile that takes its points from _demoCharToScore.
		/// </summary>
		internal List<Brick> GenerateDemoRow(int row)
		{
			var demoRow = new List<Brick>();
			foreach (var letter in _demoRows[row])
			{
				Brick demoBrick = null;
				if (letter == 'x')
				{
					demoBrick = new Brick() { Tile = new Tile() { TileType = Tile.TileTypes.TIMES_TWO, LcLetter = "x", Points = 0 } };
				}
				else
				{
					demoBrick = new Brick() { Tile = new Tile() { TileType = Tile.TileTypes.CHAR, LcLetter = letter.ToString().ToLower(), Points = _demoCharToScore[letter] } };
				}
				demoRow.Add(demoBrick);
			}
			return demoRow;
		}

		/// <summary>
		/// Clears the board, then adds rows 0 to rowCount-1 in order. rowCount must be at least 3
		/// for the bottom-right loop below to index correctly.
		/// </summary>
		public void AddDemoRows(DateTime now, TileBoardMgr tileboardMgr, int rowCount, Game game)
		{
			var combinedDemoRows = new List<Brick>();
			tileboardMgr.Clear(game);
			for (int i = 0; i < rowCount; i++)
			{
				var demoRow = GenerateDemoRow(i);
				combinedDemoRows.AddRange(demoRow);
				tileboardMgr.AddGeneratedRow(demoRow, now, game);
			}
			_bottomRightBricks.Clear();
			for (int row = 0; row < 3; row++)
			{
				for (int i = 0; i < 4; i++)
				{
					// The flat list holds five bricks per row, so this takes columns 1 to 4 of the
					// first three rows; for example, row 2 and i = 3 give index 2*5+1+3 = 14,
					// which is 12 bricks in all.
					_bottomRightBricks.Add(combinedDemoRows[row * _demoRows[0].Count + 1 + i]);
				}
			}
		}

		public void Render(SKCanvas gr, SKRect sceneRect, DateTime now, GameMgr.View view, TileBoardMgr tileboardMgr, float emLetterSize, SKRect btnBottomRect, Game game)
		{
			if (view >= GameMgr.View.INSTR_FIRST && view <= GameMgr.View.INSTR_LAST)
			{
				var text = "";
				switch (view)
				{
					case GameMgr.View.INSTR_FIRST:
						text = "Tap tiles in word spelling order to form\r\nwords. Tiles you select does not\r\nhave to be adjacent, any tile goes.\r\nIn this case we have selected:\r\nM-I-L-E -> mile.\r\n";
						// On the first frame of this view, reset the step counter and rebuild a
						// five-row board.
						if (_currView != GameMgr.View.INSTR_FIRST)
						{
							_prevAddedSelection = 0;
							_viewShownTime = now;
							_viewLastUpdateTime = default(DateTime);
							tileboardMgr.Clear(game);
							AddDemoRows(now, tileboardMgr, 5, game);
						}
						// Runs on the frame where the second changes. The first four ticks select
						// M, I, L and E one by one, taking the first matching brick on the board.
						if (_viewLastUpdateTime == now || _viewLastUpdateTime.Second != now.Second)
						{
							if (_prevAddedSelection < 4)
							{
								if (_viewLastUpdateTime == now || _viewLastUpdateTime.Second != now.Second)
								{
									tileboardMgr.SelectBrick(game.TileboardTiles
										.SelectMany(x => x)
										.First(x => x.Tile.LcLetter == _demoWord[_prevAddedSelection].ToString().ToLower()), true, game);
								}
							}
							else
							{
								// After the word is spelled, the word stays selected while the
								// seconds part of the elapsed time mod 4 is below 3, which is 3 of
								// every 4 seconds; an elapsed time of 7 s gives 3 and unselects
								// it.
								SelectDemoWordBricks(tileboardMgr, (now - _viewShownTime).Seconds % 4 < 3, game);
							}
							_prevAddedSelection++;
							_viewLastUpdateTime = now;
						}
						break;
					case GameMgr.View.INSTR_SECOND:
						if (_currView != GameMgr.View.INSTR_SECOND)
						{
							AddDemoRows(now, tileboardMgr, 5, game);
							_viewShownTime = now;
							// Setting the last update one second back keeps the else branch from
							// running on the entry frame.
							_viewLastUpdateTime = now.AddSeconds(-1);
							_x2Brick = tileboardMgr.SelectRandomBrick("x", 1, game);
							SelectDemoWordBricks(tileboardMgr, true, game);
						}
						else if (_viewLastUpdateTime.Second != now.Second)
						{
							_viewLastUpdateTime = now;
							// Toggles the x2 brick: selected when now.Second % 3 is 0 or 1, and
							// unselected when it is 2.
							tileboardMgr.SelectBrick(_x2Brick, now.Second % 3 < 2, game);
						}
						text = "You may select the 'x2' tile at any time.\r\nThe 'x2' tile get's you double points for\r\nyour word.\r\n \r\nTip! Save the 'x2' tile for long words.\r\n";
						break;
					case GameMgr.View.INSTR_THIRD:
						if (_currView != GameMgr.View.INSTR_THIRD)
						{
							// Backdating by one second makes the per-second block below also run
							// on the entry frame.
							_viewLastUpdateTime = now.AddSeconds(-1);
							AddDemoRows(now, tileboardMgr, 5, game);
							SelectDemoWordBricks(tileboardMgr, true, game);
							_x2Brick = tileboardMgr.SelectRandomBrick("x", 1, game);
						}
						if (_viewLastUpdateTime.Second != now.Second)
						{
							_viewLastUpdateTime = now;
							if (now.Second % 3 < 2)
							{
								AddDemoRows(now, tileboardMgr, 5, game);
								SelectDemoWordBricks(tileboardMgr, true, game);
								_x2Brick = tileboardMgr.SelectRandomBrick("x", 1, game);
							}
							else
							{
								// On every third second the selected word is removed from the
								// board and both selection lists are emptied. The next tick
								// rebuilds the board.
								tileboardMgr.RemoveSelectedTileboardTilesFromBoard(game);
								game.SelectedTileboardTiles.Clear();
								game.RemovedTileboardTiles.Clear();
							}
						}
						text = "When you have formed a word, tap the\r\nword button.\r\n- If word is correct tiles are removed and\r\n  any remaining tile moved upwards.\r\n- If word is incorrect tiles are unselected.\r\n";
						break;
					case GameMgr.View.INSTR_FOURTH:
						if (_currView != GameMgr.View.INSTR_FOURTH)
						{
							_viewLastUpdateTime = now.AddSeconds(-1);
							// Builds eight rows and then removes the twelve bricks saved in
							// _bottomRightBricks.
							AddDemoRows(now, tileboardMgr, 8, game);
							game.SelectedTileboardTiles.Clear();
							foreach (var brick in _bottomRightBricks)
							{
								game.SelectedTileboardTiles.Add(brick);
							}
							tileboardMgr.RemoveSelectedTileboardTilesFromBoard(game);
							game.SelectedTileboardTiles.Clear();
							game.RemovedTileboardTiles.Clear();
						}
						if (_viewLastUpdateTime.Second != now.Second)
						{
							_viewLastUpdateTime = now;
							if (now.Second % 3 < 2)
							{
								// Blinks the first brick whose letter is 'i' (_demoWord[1]) for
								// two seconds out of every three.
								tileboardMgr.SelectBrick(game.TileboardTiles.SelectMany(x => x).First(x => x.Tile.LcLetter == _demoWord[1].ToString().ToLower()), true, game);
							}
							else
							{
								tileboardMgr.SelectBrick(game.TileboardTiles.SelectMany(x => x).First(x => x.Tile.LcLetter == _demoWord[1].ToString().ToLower()), false, game);
							}
						}
						text = "When a tile reaches bottom, game\r\nends, so hurry and select new words\r\n to keep the tile pile short.\r\n";
						break;
					case GameMgr.View.INSTR_LAST:
						if (_currView != GameMgr.View.INSTR_LAST)
						{
							tileboardMgr.Clear(game);
							AddDemoRows(now, tileboardMgr, 5, game);
						}
						text = "Happy gaming!\r\n \r\nPress back to leave this instruction.\r\n";
						break;
				}
				// Stored after the switch so that the next frame of the same view skips the setup
				// blocks.
				_currView = view;

				SKPaint textPaint = new SKPaint()
				{
					Typeface = Utils.GetDoDaWordSKTypeFace(),
					Color = Utils.IsPrinomex() ? SKColors.White : SKColors.Black,
					TextSize = emLetterSize * 3f / 5f,
					TextAlign = SKTextAlign.Center
				};
				using (var paint = textPaint)
				{
					var extra = 0f;
					if (view == GameMgr.View.INSTR_FOURTH)
						extra = btnBottomRect.Width / TileRow.COLUMN_COUNT * 1.05f;
					// The text band spans from 4/9 to 7/9 of the scene height; with Top 0 and
					// Height 900 it runs from 400 to 700.
					var rect = new SKRect(btnBottomRect.Left + extra, sceneRect.Top + (float)sceneRect.Height / 9 * 4, btnBottomRect.Left + extra + btnBottomRect.Width - extra, sceneRect.Top + (float)sceneRect.Height / 9 * 4 + (float)sceneRect.Height / 9 * 3);
					Utils.DrawText(text, gr, paint, rect);
				}
				tileboardMgr.Render(gr, sceneRect, 0.9, 1, emLetterSize, btnBottomRect, now, game);
			}
		}

		private void SelectDemoWordBricks(TileBoardMgr tileboardMgr, bool select, Game game)
		{
			var selectedDemoWord = _demoWord;
			foreach (var letter in selectedDemoWord)
			{
				// For each letter, selects the first brick found row by row; First throws if no
				// brick on the board has that letter.
				tileboardMgr.SelectBrick(game.TileboardTiles.SelectMany(x => x).First(x => x.Tile.LcLetter == letter.ToString().ToLower()), select, game);
			}
		}

	}
}
