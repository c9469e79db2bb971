/*
 * Checks pieces that need no server: dictionary lookup in four languages, word scoring, the
 * row-add interval and GameMgr's image loading. The constructor gives each test a new empty folder
 * as the current directory and runs Program.Setup there before the test body.
 */
using System;
using System.IO;
using System.Linq;
using DoDaWord.Common.Model;
using DoDaWord.Platform;
using Xunit;
using Dictionary = DoDaWord.Common.Model.Dictionary;

namespace DoDaWord.Tests
{
    // In the device collection: the dictionary works in the current folder, which the devices change.
    [Collection("device")]
    public class BuildTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts in its own empty temp
        /// folder. Program.Setup runs only after the switch, so the new folder is current when it
        /// runs.
        /// </summary>
        public BuildTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), "dodaword-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Program.Setup();
        }

        [Theory]
        [InlineData("English", "café", "cafe")]
        [InlineData("German", "straße", "strasse")]
        [InlineData("Spanish", "niño", "nino")]
        [InlineData("Swedish", "björn", "bjorn")]
        public void DictionaryFindsAWordItHoldsAndRefusesOneItLacks(string language, string held, string lacking)
        {
            // Each lacking word is the held one without its accent or special letter, e.g. "café"
            // against "cafe". ContainsWord answers with the word when found and with an empty
            // string otherwise.
            using (var dictionary = new Dictionary())
            {
                dictionary.LoadDictionaryIfNeeded(language);
                Assert.Equal(held, dictionary.ContainsWord(held));
                Assert.Equal("", dictionary.ContainsWord(lacking));
            }
        }

        /// <summary>
        /// Worked: 1+2+3+4+5 is 15, plus bonuses 1 and 2, gives 18. With the x2 tile, three letters
        /// give 3, plus bonus 1 is 4, doubled to 8.
        /// </summary>
        [Fact]
        public void WordScoreIsLetterPointsPlusPairBonusDoubledByX2()
        {
            // 5 letters: bonus 1 for the 2nd letter, 2 for the 4th, none for the odd 5th
            Assert.Equal(1 + 2 + 3 + 4 + 5 + 1 + 2, Score(Word.WordStatuses.VALID, 1, 2, 3, 4, 5));
            // the x2 tile (0) doubles and is no letter: 3 letters, bonus 1
            Assert.Equal((1 + 1 + 1 + 1) * 2, Score(Word.WordStatuses.VALID, 1, 0, 1, 1));
            // a refused word scores nothing
            Assert.Equal(0, Score(Word.WordStatuses.ALREADY_USED, 5, 5));
        }

        /// <summary>
        /// Medium starts at 7 s: level 8 is 7 minus 7 × 0.5 = 3.5, and level 9 starts a new cycle
        /// at 7 again.
        /// </summary>
        [Fact]
        public void RowIntervalDependsOnStartLevelAndShrinksByHalfASecondPerLevelInCyclesOfEight()
        {
            Assert.Equal(12, GameLevel.GetTileRowAddInterval(1, Game.StartLevels.Easy));
            Assert.Equal(7, GameLevel.GetTileRowAddInterval(1, Game.StartLevels.Medium));
            Assert.Equal(5.5, GameLevel.GetTileRowAddInterval(1, Game.StartLevels.Hard));
            Assert.Equal(3.5, GameLevel.GetTileRowAddInterval(8, Game.StartLevels.Medium));
            Assert.Equal(7, GameLevel.GetTileRowAddInterval(9, Game.StartLevels.Medium));
        }

        [Fact]
        public void ConstructingGameMgrLoadsEveryImage()
        {
            // If any image is null, image?.Width > 0 compares null and gives false, so the
            // assertion fails.
            using (var gameMgr = new GameMgr(new Settings(), null, "Windows"))
            {
                Assert.All(new[] { gameMgr.BackgroundImage, gameMgr.DoDaGirlBitmap, gameMgr.SoundOnImage, gameMgr.SoundOffImage, gameMgr.GamePauseImage, gameMgr.GamePlayImage },
                    image => Assert.True(image?.Width > 0));
            }
        }

        // The score of one word of tiles with these points (0: the x2 tile), as the level counts it.
        private static int Score(Word.WordStatuses status, params int[] points)
        {
            // A 0 becomes a TIMES_TWO tile; any other number becomes a CHAR tile "a" with that
            // many points.
            var tiles = points.Select(p => p == 0 ? new Tile { TileType = Tile.TileTypes.TIMES_TWO, LcLetter = "x" } : new Tile { TileType = Tile.TileTypes.CHAR, LcLetter = "a", Points = p });
            // The level holds only this word, so its best word score is this word's score.
            var level = new GameLevel();
            level.Words.Add(new Word(tiles.ToList(), 0) { WordStatus = status });
            return level.GetMaxWordScore().Value;
        }
    }
}
