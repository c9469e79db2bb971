/*
 * Draws one row of the word score list: a header, a scored or rejected word, or a level divider.
 * render splits the row into a word half and a score half and picks colours by row type and by
 * Utils.IsPrinomex. For LEVEL rows it draws a divider bar. It sets the colour on the caller's
 * paint before each draw.
 */
using SkiaSharp;
using System;

namespace DoDaWord.Common.Model
{
    public class WordScoreItem
    {
        public enum Types
        {
            HEADER,
            WORD,
            WORD_X2,
            LEVEL,
            WORD_WRONG,
            WORD_USED,
            WORD_SHORT
        }

        string Word { get; set; }
        int Score { get; set; }
        Types Type { get; set; }
        DateTime CreatedDate { get; set; }

        /// <summary>
        /// The word is stored in upper case, so it must not be null; render does not use the
        /// creation time.
        /// </summary>
        public WordScoreItem(string word, int score, Types type, DateTime time)
        {
            Word = word.ToUpper();
            Score = score;
            Type = type;
            CreatedDate = time;
        }

        public void render(SKCanvas gr, SKRect renderRect, SKPaint font, TileBoardMgr tileBoardMgr)
        {
            int halfWidth = (int)(renderRect.Width / 2f);
            if (Type == Types.WORD || Type == Types.WORD_X2 || Type == Types.WORD_USED || Type == Types.WORD_WRONG || Type == Types.HEADER || Type == Types.WORD_SHORT)
            {
                string toDisplay = Type == Types.HEADER ? "Word" : Word;
                SKRect displayRect = new SKRect(renderRect.Left, renderRect.Top, renderRect.Left + halfWidth, renderRect.Top + font.TextSize);
                // Accepted words and the header use the normal text colour; used, wrong and short
                // words are shown in red.
                font.Color = (Type == Types.WORD || Type == Types.WORD_X2 || Type == Types.HEADER) ? (Utils.IsPrinomex()) ? SKColors.White : Utils.ConsonantBtnInfo.Bottom : SKColors.Red;
                Utils.DrawText(toDisplay, gr, font, displayRect);

                string scoreToDisplay = "";
                // Rejected words show a fixed label with zero and the reason; scored words show
                // their score, with a doubling mark for WORD_X2.
                switch (Type)
                {
                    case Types.HEADER:
                        scoreToDisplay = "Score";
                        break;
                    case Types.WORD_USED:
                        scoreToDisplay = "0 (used)";
                        break;
                    case Types.WORD_SHORT:
                        scoreToDisplay = "0 (to short)";
                        break;
                    case Types.WORD_WRONG:
                        scoreToDisplay = "0 (not approved)";
                        break;
                    default:
                        scoreToDisplay = string.Format("{0}{1}", Score.ToString(), Type == Types.WORD_X2 ? " (x2)" : "");
                        break;
                }
                SKRect scoreRect = new SKRect(renderRect.Left + halfWidth, renderRect.Top, renderRect.Left + halfWidth + halfWidth, renderRect.Top + font.TextSize);
                font.Color = (Utils.IsPrinomex()) ? SKColors.White : Utils.ConsonantBtnInfo.Bottom;
                Utils.DrawText(scoreToDisplay, gr, font, scoreRect);
            }

            if (Type == Types.LEVEL)
            {
                // The divider is a button-style bar a quarter of the row high under IsPrinomex,
                // otherwise a one pixel light grey line; either way it is centred vertically in
                // the row.
                float height = Utils.IsPrinomex() ? renderRect.Height / 4f : 1f;
                SKRectI r = SKRectI.Round(new SKRect(renderRect.Left, renderRect.Top + (renderRect.Height - height) / 2, renderRect.Left + 2 * halfWidth, renderRect.Top + (renderRect.Height - height) / 2 + height));
                if (Utils.IsPrinomex())
                    GameMgr.RenderBtnHelper(gr, Utils.SelectedBtnInfo, r, "", 0, null, null);
                else
                {
                    font.Color = SKColors.LightGray;
                    gr.DrawRect(r, font);
                }
            }
        }
    }
}
