/*
 * Represents a word of up to 15 tiles, held in a fixed Tiles array that the Tile_00 to Tile_14
 * properties expose one slot each, and scores it. The list constructor copies selected tiles in
 * order and records the seconds left on the clock. GetWordString joins the LcLetter of each letter
 * tile, and GetWordScore turns a VALID word's letter points into a score with a length bonus and
 * optional doubling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DoDaWord.Common.Model
{
    public class Word : Item
    {
        /// <summary>
        /// Fixed capacity of Tiles; the Tile_xx properties assume at least this many slots.
        /// </summary>
        private const int MAX_WORD_LEN = 15;

        public enum WordStatuses { VALID, INVALID, ALREADY_USED, TOO_SHORT };

        public DateTime? CreatedDateUtc { get; set; }

        [JsonIgnore]
        public GameLevel GameLevel { get; set; }

        /// <summary>
        /// Each accessor indexes Tiles directly, so an array shorter than 15 makes the higher
        /// accessors throw IndexOutOfRangeException; empty slots read as null.
        /// </summary>
        public Tile Tile_00 { get { return Tiles[0]; } set { Tiles[0] = value; } }
        public Tile Tile_01 { get { return Tiles[1]; } set { Tiles[1] = value; } }
        public Tile Tile_02 { get { return Tiles[2]; } set { Tiles[2] = value; } }
        public Tile Tile_03 { get { return Tiles[3]; } set { Tiles[3] = value; } }
        public Tile Tile_04 { get { return Tiles[4]; } set { Tiles[4] = value; } }
        public Tile Tile_05 { get { return Tiles[5]; } set { Tiles[5] = value; } }
        public Tile Tile_06 { get { return Tiles[6]; } set { Tiles[6] = value; } }
        public Tile Tile_07 { get { return Tiles[7]; } set { Tiles[7] = value; } }
        public Tile Tile_08 { get { return Tiles[8]; } set { Tiles[8] = value; } }
        public Tile Tile_09 { get { return Tiles[9]; } set { Tiles[9] = value; } }
        public Tile Tile_10 { get { return Tiles[10]; } set { Tiles[10] = value; } }
        public Tile Tile_11 { get { return Tiles[11]; } set { Tiles[11] = value; } }
        public Tile Tile_12 { get { return Tiles[12]; } set { Tiles[12] = value; } }
        public Tile Tile_13 { get { return Tiles[13]; } set { Tiles[13] = value; } }
        public Tile Tile_14 { get { return Tiles[14]; } set { Tiles[14] = value; } }

        /// <summary>
        /// Slots after the last tile stay null, and the methods below skip null entries.
        /// </summary>
        public Tile[] Tiles { get; set; }

        /// <summary>
        /// The status of a word (VALID, INVALID, etc.)
        /// </summary>
        public WordStatuses WordStatus { get; set; }

        /// <summary>
        /// Time that was left on the clock when the word was formed
        /// </summary>
        public double LevelSecsRemaining { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public Word()
        {
            Tiles = new Tile[MAX_WORD_LEN];
            // New words start INVALID, so they score 0 until their status is set to VALID.
            WordStatus = WordStatuses.INVALID;
            LevelSecsRemaining = 0;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="selectedTiles">
        /// A collection of tiles that form the word
        /// </param>
        public Word(List<Tile> selectedTiles, double levelSecsRemaining)
            : this()
        {
            LevelSecsRemaining = levelSecsRemaining;
            int i = 0;
            foreach (Tile t in selectedTiles)
            {
                // Tiles past the fifteenth are dropped silently; i keeps counting, but nothing
                // more is stored.
                if (i < Tiles.Length)
                {
                    Tiles[i] = t;
                }

                i++;
            }
        }

        public string GetWordString()
        {
            // Skips null slots and non-letter tiles such as TIMES_TWO.
            return string.Join("", from x in Tiles where x?.TileType == Tile.TileTypes.CHAR select x.LcLetter);
        }

        internal int GetWordScore()
        {
            int score = 0;
            int multiplier = 1;
            int letterCt = 0;
            int bonus = 0;
            // Any status other than VALID scores 0.
            if (WordStatus == WordStatuses.VALID)
            {
                foreach (Tile t in Tiles)
                {
                    if (t != null && t.TileType == Tile.TileTypes.CHAR)
                    {
                        score += t.Points;
                        letterCt++;
                        // Every second letter adds half the letter count so far: letters 2, 4 and
                        // 6 add 1, 2 and 3.
                        if (letterCt % 2 == 0) bonus += (letterCt / 2);
                    }
                    // Any TIMES_TWO tile doubles the total; several such tiles still give only a
                    // factor of 2.
                    if (t?.TileType == Tile.TileTypes.TIMES_TWO)
                    {
                        multiplier = 2;
                    }
                }
            }

            // Example: a VALID word with letters worth 1, 2, 3 and 4 has score 10 and bonus 1+2=3,
            // giving 13, or 26 with a TIMES_TWO tile.
            return (score + bonus) * multiplier;
        }
    }
}
