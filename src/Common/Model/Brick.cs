/*
 * Draws one letter or bonus brick of the tile board with SkiaSharp. Render first makes sure a
 * bitmap of the brick face, with its point value, is in the board manager's BrickImageCache. It
 * then draws that face plainly, as a falling and spinning removed brick, or as a shaking wrong
 * brick, and finally overlays the brick's place in the selection order from a second cache of
 * small number images. The board manager sets BrickRect before each Render call, and its caches,
 * removed list and wrong list are shared by all bricks. The animations take a brick out of those
 * lists once they end.
 */
using SkiaSharp;
using System;
using System.Linq;

namespace DoDaWord.Common.Model
{
    public class Brick
    {
        /// <summary>
        /// Identifies one cached brick face by two rounded-down sizes, selection state, tile type
        /// and first display character, so the selected and unselected faces of the same letter are
        /// cached apart.
        /// </summary>
        public struct BrickCacheKey
        {
            public int Height;
            public int Width;
            bool _selected;
            Tile.TileTypes _type;
            char _letter;

            public BrickCacheKey(int height, int width, bool selected, Tile.TileTypes type, char letter)
            {
                Height = height;
                Width = width;
                _selected = selected;
                _type = type;
                _letter = letter;
            }

            public override int GetHashCode()
            {
                // Packs the fields into one int by shifting them to different bit positions;
                // Equals still compares every field, so keys that share a hash but differ stay
                // apart.
                return (_selected ? 1 : 0) << 2 | (int)_type | _letter << 24 | Height << 16 | Width << 8;
            }

            public override bool Equals(Object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (obj.GetType() != this.GetType())
                {
                    return false;
                }

                BrickCacheKey bck = (BrickCacheKey)obj;
                // Keys are equal only when all five fields match.
                return (Height == bck.Height) && (Width == bck.Width) && (_selected == bck._selected) && (_type == bck._type) && (_letter == bck._letter);
            }
        }

        /// <summary>
        /// Cached number image for one selection position, stored with the rounded text size and
        /// the brick bitmap it was made for, so GetAndOrCreateSelectionIdImage can tell when it
        /// must be redrawn.
        /// </summary>
        public struct SelectionIdCacheValue
        {
            public float EmSize
            {
                get;
            }

            public int SelectionId
            {
                get;
            }

            public SKBitmap Image
            {
                get;
            }

            public SKBitmap TileImage
            {
                get;
            }

            public SelectionIdCacheValue(int selectionId, float emSize, SKBitmap image, SKBitmap brickImage)
            {
                EmSize = emSize;
                SelectionId = selectionId;
                Image = image;
                TileImage = brickImage;
            }
        }

        const SKTextAlign _s_textAlignment = SKTextAlign.Center;

        /// <summary>
        /// Point value text size as a share of the smaller side of the letter area; e.g. an 80
        /// pixel area gives 0.32 * 80 = 25.6.
        /// </summary>
        const float VALUE_RECT_FRACTION = 0.32F;

        // Time in seconds that when picking wrong bricks, that they shake back and forth
        const double RENDER_WRONG_BRICK_SECONDS = 2.0;

        public Tile Tile
        {
            get;
            set;
        }

        public string RenderStr
        {
            get
            {
                // Every non-letter tile shows the doubling label; letter tiles show their letter
                // in upper case.
                if (Tile.TileType != Tile.TileTypes.CHAR)
                    return "x2";
                else
                    return Tile.LcLetter.ToUpper();
            }
        }

        public bool Selected
        {
            get;
            private set;
        } = false;

        public DateTime SelectedTime
        {
            get;
            set;
        } = DateTime.MinValue;

        public DateTime RemovedTime
        {
            get;
            set;
        }

        public DateTime WrongTime
        {
            get;
            set;
        }

        public SKRect BrickRect
        {
            get;
            set;
        }

        public Brick()
        {
            BrickRect = new SKRect(0, 0, 1, 1);
        }

        internal void Render(SKCanvas inGr, TileBoardMgr tileBoardMgr, float letterEmSize, DateTime now, Game game)
        {
            try
            {
                SKRect btnImageRect = GameMgr.GetBtnImageRect(BrickRect);
                SKRect imageRect = new SKRect(0, 0, (float)Math.Round(btnImageRect.Width), (float)Math.Round(btnImageRect.Height));
                // RenderBtnHelper is called with no canvas or colours, and only the letter area it
                // returns is used here, to size the point value text.
                SKRect rect = GameMgr.RenderBtnHelper(null, null, imageRect, RenderStr, letterEmSize);
                float valueHeight = Math.Min(rect.Height, rect.Width);
                float valueEmSize = VALUE_RECT_FRACTION * valueHeight;

                // The face is drawn once per key and later frames reuse it; the bitmap then
                // belongs to the cache, and TileBoardMgr.Dispose frees it.
                if (!tileBoardMgr.BrickImageCache.ContainsKey(GetBrickCacheKey(game)))
                {
                    SKBitmap renderImage = new SKBitmap((int)btnImageRect.Width, (int)btnImageRect.Height);
                    using (SKCanvas gr = new SKCanvas(renderImage))
                    {
                        gr.Clear();

                        GameMgr.BtnColorInfo selInfo;
                        // Selection colours take precedence over the vowel and consonant colours.
                        if (game.SelectedTileboardTiles.Contains(this))
                        {
                            selInfo = Utils.SelectedBtnInfo;
                        }
                        else
                        {
                            selInfo = (Tile.IsVowel() ? Utils.VowelBtnInfo : Utils.ConsonantBtnInfo);
                        }

                        GameMgr.RenderBtnHelper(gr, selInfo, imageRect, RenderStr, letterEmSize, selInfo.Text);

                        // Tiles with zero points get no value label.
                        if (Tile.Points > 0)
                        {
                            string val = Tile.Points.ToString();
                            SKSize valSize;
                            using (SKPaint font = new SKPaint { TextSize = valueEmSize, Typeface = Utils.GetDoDaWordSKTypeFace(), Color = selInfo.Text })
                            {
                                float borderSize = (float)(valueEmSize * 0.1);
                                valSize = Utils.MeasureText(val, font);
                                // Places the value in the bottom right corner of the letter area,
                                // a tenth of the text size in from the right edge; e.g. a 25.6
                                // size gives a 2.56 pixel gap.
                                SKRect reqRect = new SKRect(rect.Right - (valSize.Width + borderSize), rect.Bottom - (valSize.Height), rect.Right - (valSize.Width + borderSize) + valSize.Width, rect.Bottom - valSize.Height + valSize.Height);
                                Utils.DrawText(val, gr, font, reqRect);
                            }
                        }
                        gr.Flush();
                    }
                    tileBoardMgr.BrickImageCache.Add(GetBrickCacheKey(game), renderImage);
                }

                SKBitmap cachedImage = tileBoardMgr.BrickImageCache[GetBrickCacheKey(game)];

                // Removed bricks take precedence over wrong ones; each animation helper draws the
                // cached face itself, so the plain draw happens only for bricks in neither list.
                if (game.RemovedTileboardTiles.Contains(this))
                {
                    RenderRemovedBrick(inGr, tileBoardMgr, now, btnImageRect, cachedImage, game);
                }
                else if (tileBoardMgr.WrongTiles.Contains(this))
                {
                    RenderWrongBrick(inGr, tileBoardMgr, now, btnImageRect, cachedImage);
                }
                else
                {
                    inGr.DrawBitmap(cachedImage, btnImageRect.Left, btnImageRect.Top);
                }

                // Numbers the selected letter bricks from 1 in selection order and leaves out
                // non-letter tiles; e.g. a selection of A, a doubling tile, then B gives A the
                // number 1, B the number 2 and the doubling tile no number.
                var selectionIdPairs = from x in (from x in game.SelectedTileboardTiles
                                                  where x.Tile.TileType == Tile.TileTypes.CHAR
                                                  select x).Select((x, y) => new { Brick = x, selectionId = y + 1 })
                                       where x.Brick == this
                                       select x;

                if (selectionIdPairs.Any())
                {
                    var selectionIdPair = selectionIdPairs.First();
                    // The number is placed an eighth of the brick's smaller side in from its top
                    // left corner; the first term is always zero.
                    float offset = 0 * Math.Min(imageRect.Width, imageRect.Height) + .125f * Math.Min(BrickRect.Width, BrickRect.Height);
                    SKPoint brickCorner = new SKPoint(btnImageRect.Left + offset, (float)Math.Round(btnImageRect.Top) + offset);
                    SKBitmap cachedSelectionIdImage = GetAndOrCreateSelectionIdImage(inGr, cachedImage, tileBoardMgr, valueEmSize, selectionIdPair.selectionId);
                    inGr.DrawBitmap(cachedSelectionIdImage, brickCorner.X, brickCorner.Y);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops the brick by two brick heights per second while it spins a full turn per second
        /// and shrinks from 0.9 scale by 0.5 per second; e.g. after 0.5 s it has fallen one height,
        /// turned 180 degrees and is at 0.65 scale. At 1.8 s the scale reaches zero and the brick
        /// leaves the game's removed list, so it is no longer drawn.
        /// </summary>
        private void RenderRemovedBrick(SKCanvas inGr, TileBoardMgr tileBoardMgr, DateTime now, SKRect btnImageRect, SKBitmap cachedImage, Game game)
        {
            float elapsedTime = (float)(now - RemovedTime).TotalSeconds;

            float xOffset = btnImageRect.Left + btnImageRect.Width / 2;

            float yOffset = btnImageRect.Top + btnImageRect.Height / 2;
            yOffset += 2 * btnImageRect.Height * elapsedTime;

            float rotate = 360 * elapsedTime;

            float scale = Math.Max(0, 0.9F - elapsedTime / 2);

            // Transforms work around the brick's centre, which is why the bitmap is drawn offset
            // by half its size, and ResetMatrix clears them for the next draw on the shared
            // canvas.
            inGr.Translate(xOffset, yOffset);
            inGr.RotateDegrees(rotate);
            inGr.Scale(scale);
            if (scale > 0)
            {
                scale -= 0.01F;
            }
            else
            {
                game.RemovedTileboardTiles.Remove(this);
            }

            inGr.DrawBitmap(cachedImage, -btnImageRect.Width / 2, -btnImageRect.Height / 2);
            inGr.ResetMatrix();
        }

        /// <summary>
        /// Bobs the brick up and down four times a second, with an amplitude of a tenth of its
        /// height that shrinks linearly over RENDER_WRONG_BRICK_SECONDS; e.g. at 0 s the factor v
        /// is 1 and the brick sits 0.1 height below its place, and near 1 s v is about 0.5.
        /// </summary>
        private void RenderWrongBrick(SKCanvas inGr, TileBoardMgr tileBoardMgr, DateTime now, SKRect btnImageRect, SKBitmap cachedImage)
        {
            float elapsedTime = (float)(now - WrongTime).TotalSeconds;
            int wavesPerSecond = 4;

            float xOffset = btnImageRect.Left + btnImageRect.Width / 2;

            double v = Math.Cos(wavesPerSecond * 6.28 * elapsedTime) * (RENDER_WRONG_BRICK_SECONDS - elapsedTime) / RENDER_WRONG_BRICK_SECONDS;
            float yOffset = (float)(btnImageRect.Top + btnImageRect.Height / 2 + btnImageRect.Height * .1f * v);

            inGr.Translate(xOffset, yOffset);

            // The brick leaves the wrong list only after the full duration and while v is below
            // 0.1, so it stops close to its resting place.
            if (elapsedTime > RENDER_WRONG_BRICK_SECONDS && v < .1f)
            {
                tileBoardMgr.WrongTiles.Remove(this);
            }

            inGr.DrawBitmap(cachedImage, -btnImageRect.Width / 2, -btnImageRect.Height / 2);
            inGr.ResetMatrix();
        }

        /// <summary>
        /// Reuses the cached image for a selection number only while the rounded text size and the
        /// brick face bitmap are unchanged. Otherwise it draws the number into a new bitmap one em
        /// high and as wide as the measured text, disposes the image it replaces and stores the new
        /// one.
        /// </summary>
        private SKBitmap GetAndOrCreateSelectionIdImage(SKCanvas inGr, SKBitmap brickImage, TileBoardMgr tileBoardMgr, float emSize, int selectionId)
        {
            SKBitmap selectionIdImage = null;

            // Sizes that round to the same whole number share one cached image.
            emSize = (float)Math.Round(emSize);

            if (tileBoardMgr.SelectionIdImageCache.ContainsKey(selectionId) && tileBoardMgr.SelectionIdImageCache[selectionId].EmSize == emSize && tileBoardMgr.SelectionIdImageCache[selectionId].TileImage == brickImage)
            {
                selectionIdImage = tileBoardMgr.SelectionIdImageCache[selectionId].Image;
            }
            if (selectionIdImage == null)
            {
                string val = selectionId.ToString();
                using (SKPaint font = new SKPaint { TextSize = emSize, TextEncoding = SKTextEncoding.Utf8, TextAlign = SKTextAlign.Center, Typeface = Utils.GetDoDaWordSKTypeFace() })
                {
                    SKSize valSize = new SKSize(font.MeasureText(System.Text.Encoding.UTF8.GetBytes(val)), emSize);

                    SKRect reqRect = new SKRect(0, 0, valSize.Width, valSize.Height);

                    selectionIdImage = new SKBitmap((int)Math.Round(reqRect.Width), (int)Math.Round(reqRect.Height));

                    using (SKCanvas gr = new SKCanvas(selectionIdImage))
                    {
                        gr.Clear();
                        // Text is centred horizontally, and its baseline sits 0.2 em below the
                        // middle of the bitmap.
                        gr.DrawText(val, reqRect.Left + reqRect.Width / 2, reqRect.Top + reqRect.Height / 2 + emSize * .2f, font);
                    }
                }
                if (tileBoardMgr.SelectionIdImageCache.ContainsKey(selectionId))
                    tileBoardMgr.SelectionIdImageCache[selectionId].Image.Dispose();
                tileBoardMgr.SelectionIdImageCache[selectionId] = new SelectionIdCacheValue(selectionId, emSize, selectionIdImage, brickImage);
            }
            return selectionIdImage;
        }

        /// <summary>
        /// Builds the key from the truncated brick size, current selection state, tile type and
        /// first display character, which is 'x' for every non-letter tile.
        /// </summary>
        private BrickCacheKey GetBrickCacheKey(Game game)
        {
            return new BrickCacheKey((int)BrickRect.Width, (int)BrickRect.Height, game.SelectedTileboardTiles.Contains(this), Tile.TileType, RenderStr[0]);
        }
    }
}
