/*
 * Keeps the last 25 word score rows in a ring buffer and draws them, newest first, under a header
 * and a divider. They go into the right half of the game's cached background, and only in
 * landscape layouts. Drawing happens only when a word was added or the target rect changed since
 * the last draw.
 */
using SkiaSharp;
using System;

namespace DoDaWord.Common.Model
{
    public class WordScoreMgr
    {
        const int WORD_SCORE_WORD_COUNT = 25;

        WordScoreItem[] wordScoreItems = new WordScoreItem[WORD_SCORE_WORD_COUNT];

        int _lastWordScoreIndex = 0;
        int _prev_lastWordScoreIndex = 0;
        SKRect _prev_wordScoreRect = new SKRect(0F, 0F, 0F, 0F);

        WordScoreItem _wsiHeader;
        WordScoreItem _wsiDelimiter;

        public WordScoreMgr()
        {
            _wsiHeader = new WordScoreItem("", 0, WordScoreItem.Types.HEADER, DateTime.Now);
            _wsiDelimiter = new WordScoreItem("", 0, WordScoreItem.Types.LEVEL, DateTime.Now);
        }

        public void Add(WordScoreItem item)
        {
            // Pre-increments, so the first item lands in slot 1 and each later one in the next
            // slot, wrapping to overwrite the oldest after 25.
            wordScoreItems[++_lastWordScoreIndex % WORD_SCORE_WORD_COUNT] = item;
        }

        public bool WillRerenderWordScore(SKRect sceneRect, GameMgr gameMgr, out SKRect wordScoreRect)
        {
            bool rerender = false;
            wordScoreRect = new SKRect(0F, 0F, 0F, 0F);
            // Only a landscape scene shows the list; otherwise the rect stays empty and nothing is
            // redrawn.
            if (sceneRect.Width > sceneRect.Height)
            {
                SKRect btnRect = gameMgr.GetBtnRect(sceneRect, 0);
                // The inset delta is the gap between the first button and the scene's left edge;
                // the list fills the right half of the scene, shifted right and shrunk by that
                // gap.
                float delta = btnRect.Left - sceneRect.Left;
                wordScoreRect =
                    new SKRect(sceneRect.Left + sceneRect.Width / 2 + 1 * delta,
                    sceneRect.Top + delta,
                    sceneRect.Left + sceneRect.Width / 2 + 1 * delta + sceneRect.Width / 2 - 2 * delta,
                    sceneRect.Top + delta + sceneRect.Height - 2 * delta);

                rerender = _prev_lastWordScoreIndex != _lastWordScoreIndex || _prev_wordScoreRect != wordScoreRect;
            }

            return rerender;
        }

        public void RenderWordScore(SKCanvas inGr, SKRect sceneRect, GameMgr gameMgr)
        {
            SKRect wordScoreRect;
            if (WillRerenderWordScore(sceneRect, gameMgr, out wordScoreRect))
            {
                _prev_lastWordScoreIndex = _lastWordScoreIndex;
                _prev_wordScoreRect = wordScoreRect;

                using (SKCanvas gr = new SKCanvas(gameMgr.CachedBg))
                {
                    // Restores the list area from the clean background so the old text is erased
                    // before drawing.
                    gr.DrawBitmap(gameMgr.CleanCachedBg, wordScoreRect, wordScoreRect);

                    // The area height is split into 27 rows, for the 25 words plus the header and
                    // divider.
                    float height = wordScoreRect.Height / (WORD_SCORE_WORD_COUNT + 2);
                    SKRect renderRect = new SKRect(wordScoreRect.Left, wordScoreRect.Top, wordScoreRect.Left + wordScoreRect.Width, wordScoreRect.Top + height);
                    using (SKPaint font = new SKPaint { TextSize = height })
                    {
                        _wsiHeader.render(gr, renderRect, font, gameMgr.TileBoardMgr);
                        renderRect.Offset(0, height);
                        _wsiDelimiter.render(gr, renderRect, font, gameMgr.TileBoardMgr);
                        renderRect.Offset(0, height);
                        for (int i = 0; i < WORD_SCORE_WORD_COUNT; i++)
                        {
                            // Walks backward from the newest slot; e.g. after three adds the index
                            // runs 3, 2, 1, 0, 24 and so on, and empty slots are skipped without
                            // using up a row.
                            int idx = (WORD_SCORE_WORD_COUNT - i + _lastWordScoreIndex) % WORD_SCORE_WORD_COUNT;
                            if (wordScoreItems[idx] != null)
                            {
                                wordScoreItems[idx].render(gr, renderRect, font, gameMgr.TileBoardMgr);
                                renderRect.Offset(0, height);
                            }
                        }
                    }
                }
            }
        }
    }
}
