/*
 * Models one level: its tile rows, found words, score and two countdowns, RemainingSeconds for
 * play and FinishedWaitTime for the pause after the level finishes. GetTileRowAddInterval and
 * UpdateAddRowRemainingSeconds together set the remaining-seconds threshold at which the next row
 * is due. GenerateTileRow builds that row from the game's random tiles while steering the board's
 * vowel share back toward an average.
 */
using DoDaWord.Common.Parser;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static DoDaWord.Common.Model.Game;

namespace DoDaWord.Common.Model
{
    public class GameLevel : Item
    {
        private const double LEVEL_1_MEDIUM_ADVANCE_INTERVAL = 7;
        public const double LEVEL_SECONDS = 60;
        public const int LEVEL_FINISHED_WAIT_TIME = 5;
        public virtual ICollection<TileRow> TileRows { get; set; }
        public int Level { get; set; }
        public virtual ICollection<Word> Words { get; set; }
        public int AddedRowCount { get; set; }
        public double FinishedWaitTime { get; set; } = LEVEL_FINISHED_WAIT_TIME;
        public DateTime? FinishedTimeUtc { get; set; }
        public int? GetMaxWordScore()
        {
            // Null when Words is null; Max over nullable scores skips null entries and yields null
            // for an empty list.
            return Words?.Select(z => z?.GetWordScore()).Max();
        }

        public double RemainingSeconds { get; set; }
        [JsonIgnore]
        public double AddRowWhenRemainingSecondsIsLessThan { get; set; }
        public int Score { get; set; }
        [JsonIgnore]
        public bool AddThreeRows { get; set; }
        public GameLevel()
        {
            RemainingSeconds = LEVEL_SECONDS;
            AddRowWhenRemainingSecondsIsLessThan = LEVEL_SECONDS;
            AddThreeRows = true;
            Score = 0;
            Words = new List<Word>();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one also creates an empty TileRows list.
        /// </summary>
        public GameLevel(int level, double addRowInterval) : this()
        {
            this.Level = level;
            TileRows = new List<TileRow>();
            AddRowInterval = addRowInterval;
        }

        public double AddRowInterval { get; set; }

        /// <summary>
        /// Seconds added to the base row interval per start level; a positive offset leaves more
        /// time between new rows.
        /// </summary>
        static Dictionary<StartLevels, double> _s_startLevelToAdvanceIntervalOffset = new Dictionary<StartLevels, double>()
        {
            { StartLevels.Easy, 5 },
            { StartLevels.Medium, 0 },
            { StartLevels.Hard, -1.5 },
        };
        internal TileRow GenerateTileRow(Game game, int index, double avgVowelRatio, IEnumerable<TileRow> sharedTileRows)
        {
            var tileRow = new TileRow { Index = index };
            var ratio = .5d;
            // The board ratio counts CHAR tiles only and is measured only when more than three
            // shared rows exist; otherwise it is taken as 0.5.
            if (sharedTileRows.Count() > 3)
            {
                ratio = (double)sharedTileRows.SelectMany(x => x.Tiles).Count(x => x.TileType == Tile.TileTypes.CHAR && x.IsVowel()) / (double)sharedTileRows.SelectMany(x => x.Tiles).Count(x => x.TileType == Tile.TileTypes.CHAR);
            }

            // The accepted band is 40% to 160% of the average, e.g. avgVowelRatio 0.4 gives 0.16
            // to 0.64.
            var minVowelRatio = avgVowelRatio * .4;
            var maxVowelRatio = avgVowelRatio * 1.6;

            // Inside the band the body runs once and any random row is kept; outside it, rows are
            // redrawn until one moves toward the band, e.g. a board ratio of 0.1 accepts only a
            // row above 0.1.
            var loop = ratio < minVowelRatio || ratio > maxVowelRatio;
            do
            {
                for(var i = 0; i < tileRow.Tiles.Count(); i++)
                {
                    tileRow.Tiles[i] = game.GetRandomTile();
                }

                var newRatio = (double)tileRow.Tiles.Count(x => x.TileType == Tile.TileTypes.CHAR && x.IsVowel()) / (double)tileRow.Tiles.Count(x => x.TileType == Tile.TileTypes.CHAR);
                if (loop)
                {
                    if (ratio < minVowelRatio && newRatio > ratio)
                    {
                        loop = false;
                    }
                    if (ratio > maxVowelRatio && newRatio < ratio)
                    {
                        loop = false;
                    }
                }

            } while (loop);

            return tileRow;
        }

        public static double GetTileRowAddInterval(int level, StartLevels startLevel)
        {
            // Halves a second per level and wraps every eight levels: level 1 Medium gives 7,
            // level 3 Hard gives 7 - 1.5 - 1 = 4.5, level 9 Easy gives 7 + 5 - 0 = 12.
            return LEVEL_1_MEDIUM_ADVANCE_INTERVAL + _s_startLevelToAdvanceIntervalOffset[startLevel] - ((level - 1) % 8 * .5);
        }

        public void UpdateAddRowRemainingSeconds(double tileRowAddInterval)
        {
            // With 60 seconds remaining and an interval of 7, the next row is due below 53.
            AddRowWhenRemainingSecondsIsLessThan = RemainingSeconds - tileRowAddInterval;
        }
    }
}
