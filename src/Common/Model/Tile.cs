/*
 * Describes one board tile by its type, lower-case letter, points and letter count, with a vowel
 * test used when balancing generated rows.
 */
namespace DoDaWord.Common.Model
{
    public class Tile : Item
    {
        public enum TileTypes { CHAR, TIMES_TWO }
        public TileTypes TileType { get; set; }
        public string LcLetter { get; set; }
        public int Points { get; set; }
        public int LetterCount { get; set; }

        /// <summary>
        /// Only the first character of LcLetter is checked, against lower-case Latin vowels, y and
        /// several accented forms; upper-case letters are not matched.
        /// </summary>
        internal bool IsVowel()
        {
            var ret = false;
            switch (LcLetter[0])
            {
                case 'a':
                case 'á':
                case 'ã':
                case 'ä':
                case 'å':
                case 'e':
                case 'é':
                case 'ë':
                case 'i':
                case 'í':
                case 'ï':
                case 'o':
                case 'ó':
                case 'õ':
                case 'ö':
                case 'u':
                case 'ú':
                case 'ü':
                case 'y':
                case 'ý':
                case 'ÿ':
                case 'ĩ':
                case 'ũ':
                    ret = true;
                    break;
            }

            return ret;
        }
    }
}
