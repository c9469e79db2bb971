/*
 * Manages the tile board of a Game: it lays out and renders the bricks, hit-tests and toggles
 * selections, moves selected bricks to the removed list, refills letters and adds new rows. The
 * game holds the board as a list of columns, each a list of bricks from top to bottom. Render
 * assigns each brick's BrickRect, and SelectBrickAt later hit-tests against those rects. Brick
 * fills the bitmap caches held here, and Dispose frees them.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoDaWord.Common.Model
{
    public class TileBoardMgr : IDisposable
    {
        public const int MAX_ROWS = 7;

        public Random _random;

        public SKBitmap Tile
        {
            get;
            set;
        }

        public SKBitmap SelectedTile
        {
            get;
            set;
        }

        Dictionary<char, int> _demoCharToScore = null;

        /// <summary>
        /// Brick face bitmaps keyed by size, selection, type and letter; the bitmaps belong to this
        /// manager.
        /// </summary>
        public Dictionary<Brick.BrickCacheKey, SKBitmap> BrickImageCache
        {
            get;
            private set;
        } = new Dictionary<Brick.BrickCacheKey, SKBitmap>();

        /// <summary>
        /// Selection number images keyed by selection position.
        /// </summary>
        public Dictionary<int, Brick.SelectionIdCacheValue> SelectionIdImageCache
        {
            get;
            private set;
        } = new Dictionary<int, Brick.SelectionIdCacheValue>();

        /// <summary>
        /// Bricks playing the wrong-word shake; Brick.RenderWrongBrick removes each one when its
        /// animation ends.
        /// </summary>
        public List<Brick> WrongTiles
        {
            get;
            internal set;
        } = new List<Brick>();

        /// <summary>
        /// Margin is a fifteenth of the smaller of the column width and a ninth of the scene
        /// height, all in integer division; e.g. a column width of 120 and a row height of 100 give
        /// 6.
        /// </summary>
        internal static int GetBrickMargin(SKRectI sceneRect)
        {
            int tileWidth = sceneRect.Width / TileRow.COLUMN_COUNT;
            int tileHeight = sceneRect.Height / 9;
            tileWidth = sceneRect.Width / TileRow.COLUMN_COUNT;
            tileHeight = sceneRect.Height / 9;
            return Math.Min(tileWidth, tileHeight) / 15;
        }

        public void Render(SKCanvas gr, SKRect sceneRect, double timeTilAdvance, double advanceInterval, float letterEmSize, SKRect btnBottomRect, DateTime now, Game game)
        {
            // The gap below the bottom button row is used as the margin on each side of a brick;
            // columns span the button row's width, and each row gets a ninth of the scene height.
            float tileMargin = sceneRect.Bottom - btnBottomRect.Bottom;
            float tileWidth = (btnBottomRect.Width + 2 * tileMargin - 2 * tileMargin * TileRow.COLUMN_COUNT) / TileRow.COLUMN_COUNT;
            float tileHeight = sceneRect.Height / 9 - 2 * tileMargin;

            {
                float tileLeft = 0;
                float tileTop = 0;

                // Fraction of the advance interval already passed, clamped to 0..1. The board is
                // drawn shifted up by the remaining fraction of one row pitch, so it slides down
                // into place as the next advance nears; e.g. with a quarter of the interval left,
                // the shift is a quarter pitch upward.
                float scrollDivider = (float)Math.Max(0, Math.Min(1.0 - (timeTilAdvance / advanceInterval), 1.0));

                tileLeft = btnBottomRect.Left - tileMargin;
                float scrollOffset = (scrollDivider - 1) * (tileHeight + 2 * tileMargin);

                // Removed and wrong bricks are drawn first, each from a copy of its list, because
                // Brick.Render removes them once their animations end.
                foreach (Brick removedBrick in game.RemovedTileboardTiles.ToList())
                {
                    removedBrick.Render(gr, this, letterEmSize, now, game);
                }

                foreach (Brick wrongBrick in WrongTiles.ToList())
                {
                    wrongBrick.Render(gr, this, letterEmSize, now, game);
                }

                // Each outer list is a column drawn left to right, and each brick in it sits one
                // row pitch lower; tileTop returns to zero for every new column.
                foreach (var y in game.TileboardTiles.Select((x, y) => new { Row = x, offset = y }))
                {
                    foreach (var z in y.Row.Select((x, z) => new { Tile = x, rowOffset = z }))
                    {
                        SKRect tileRect = new SKRect(tileLeft + tileMargin, (float)Math.Round(sceneRect.Top + tileTop + tileMargin), tileLeft + tileMargin + tileWidth, (float)Math.Round(sceneRect.Top + tileTop + tileMargin) + tileHeight);
                        tileRect.Offset(0, scrollOffset);

                        // The rect must be set before Render, which sizes and places the brick and
                        // builds its cache key from it.
                        z.Tile.BrickRect = tileRect;
                        z.Tile.Render(gr, this, letterEmSize, now, game);

                        tileTop += tileHeight + 2 * tileMargin;
                    }
                    tileTop = 0;

                    tileLeft += tileWidth + 2 * tileMargin;
                }
            }
        }

        internal int GetMaxBricksInRow(Game game)
        {
            return game.TileboardTiles.Max(x => x.Count);
        }

        /// <summary>
        /// Inserts one brick at the top of each column, so bricks must hold at least one brick per
        /// column, in column order.
        /// </summary>
        internal void AddGeneratedRow(List<Brick> bricks, DateTime now, Game game)
        {
            {
                int i = 0;
                foreach (var tileboardRow in game.TileboardTiles)
                {
                    tileboardRow.Insert(0, bricks[i++]);
                }
            }
        }

        /// <summary>
        /// Toggles the selection of the brick whose last rendered rect holds the point and stamps
        /// SelectedTime on select; the break ends only the scan of the current column.
        /// </summary>
        internal void SelectBrickAt(SKRect sceneRect, SKPointI point, Game game)
        {
            foreach (var tileboardRow in game.TileboardTiles)
            {
                foreach (var brick in tileboardRow)
                {
                    if (brick.BrickRect.Contains(point))
                    {
                        if (!game.SelectedTileboardTiles.Contains(brick))
                        {
                            brick.SelectedTime = DateTime.UtcNow;
                            game.SelectedTileboardTiles.Add(brick);
                        }
                        else
                        {
                            game.SelectedTileboardTiles.Remove(brick);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds without checking for a duplicate; removal drops the first match.
        /// </summary>
        internal void SelectBrick(Brick x, bool selected, Game game)
        {
            if (selected)
            {
                game.SelectedTileboardTiles.Add(x);
            }
            else
            {
                game.SelectedTileboardTiles.Remove(x);
            }
        }

        /// <summary>
        /// Removes the selected bricks from their columns, highest index first so lower indices
        /// stay valid. Then it stamps each with RemovedTime and queues it for the falling
        /// animation; the selection list itself is left as is.
        /// </summary>
        internal void RemoveSelectedTileboardTilesFromBoard(Game game)
        {
            foreach (List<Brick> tileboardRow in game.TileboardTiles)
            {
                foreach (var idx in from x in tileboardRow.Select((x, y) => new { Brick = x, Index = y })
                                    where game.SelectedTileboardTiles.Any(y => y == x.Brick)
                                    orderby x.Index descending
                                    select x.Index)
                {
                    tileboardRow.RemoveAt(idx);
                }
            }

            foreach (Brick brick in game.SelectedTileboardTiles)
            {
                brick.RemovedTime = DateTime.Now;
                game.RemovedTileboardTiles.Add(brick);
            }
        }

        /// <summary>
        /// Replaces each letter tile with random tiles until one of the same vowel or consonant
        /// kind comes up; non-letter tiles are kept.
        /// </summary>
        internal void RandomizeLetters(Game game)
        {
            foreach (var tileboardRow in game.TileboardTiles)
            {
                foreach (var brick in tileboardRow)
                {
                    if (brick.Tile.TileType == Model.Tile.TileTypes.CHAR)
                    {
                        bool isVowel = brick.Tile.IsVowel();
                        bool matchVowel = false;
                        while (!matchVowel)
                        {
                            brick.Tile = game.GetRandomTile();
                            if (isVowel == brick.Tile.IsVowel())
                            {
                                matchVowel = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the selection and every column, keeping the column lists themselves.
        /// </summary>
        internal void Clear(Game game)
        {
            game.SelectedTileboardTiles.Clear();
            foreach (List<Brick> tileboardRow in game.TileboardTiles)
            {
                tileboardRow.Clear();
            }
        }

        /// <summary>
        /// Disposes every cached bitmap and drops both caches; the Tile and SelectedTile bitmaps
        /// are not touched here.
        /// </summary>
        public void Dispose()
        {
            if (BrickImageCache != null)
            {
                foreach (SKBitmap image in BrickImageCache.Values)
                {
                    image.Dispose();
                }
                BrickImageCache = null;
            }
            if (SelectionIdImageCache != null)
            {
                foreach (Brick.SelectionIdCacheValue selectionIdImage in SelectionIdImageCache.Values)
                {
                    selectionIdImage.Image.Dispose();
                }
                SelectionIdImageCache = null;
            }
        }

        Random _brickRandom = new Random();
        /// <summary>
        /// Selects a brick showing the given lower-case letter. reqIndex is a 1-based position
        /// among the matching bricks in column order, and any negative value picks one at random;
        /// e.g. with three matches Next(1, 4) yields 1 to 3. Returns null and selects nothing when
        /// no brick matches.
        /// </summary>
        internal Brick SelectRandomBrick(string brickLetter, int reqIndex, Game game)
        {
            Brick found = null;
            List<Brick> candidates = new List<Brick>();
            foreach (List<Brick> tileboardRow in game.TileboardTiles)
            {
                foreach (Brick brick in tileboardRow)
                {
                    if (brick.Tile.LcLetter == brickLetter)
                    {
                        candidates.Add(brick);
                    }
                }
            }
            int minSelCnt = 1;
            if (candidates.Count >= minSelCnt)
            {
                int idx = reqIndex > -1 ? reqIndex : _brickRandom.Next(1, candidates.Count + 1);
                found = candidates[idx - 1];
                SelectBrick(found, true, game);
            }
            return found;
        }
    }
}
