/*
 * Game model: it holds a game's dictionary and start level, the letter pool, each player's
 * GamePart and the local player's board state. It drives level progression across those parts.
 * MyUsername picks out the local part through MyGamePart, so it must be set before any member that
 * reads MyGamePart or OpponentParts is called. Level readiness comes from comparing the running
 * parts' highest levels. Dialogs are shown through IMsgBoxMgr, and a caller-owned shownMsgBoxes
 * dictionary, keyed by MsgBoxType, keeps each kind of dialog from opening twice. Finishing a level
 * stamps its finish time, shows a dialog, posts the game through the web API client and then saves
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DoDaWord.Common.Model
{

    public class Game : Item
    {
        public Guid Guid { get; set; }

        /// <summary>
        /// A non-null value makes GetGameBtnText prefix the button text with "Unsent! ".
        /// </summary>
        public DateTime? TriedSendingAtTime { get; set; }
        [JsonIgnore]
        public DateTime? PauseTime { get; set; }

        public const double MIN_PAUSE_SECS = 30;

        /// <summary>
        /// String form of Dictionary; the setter parses the stored name back to the enum through
        /// ParseEnum.
        /// </summary>
        public string DbDictionary
        {
            get { return Dictionary.ToString(); }
            set { Dictionary = value.ParseEnum<Dictionarys>(); }
        }

        public enum Dictionarys
        {
            English,
            Swedish,
            German,
            Spanish,
            Items
        }

        /// <summary>
        /// Not a key of s_strToDictionary, so passing it as the dictionary name to the
        /// four-argument constructor makes the lookup throw KeyNotFoundException.
        /// </summary>
        public const string Dictionary_ANY = "--ANY--";

        public static readonly Dictionary<WebApi.Tile.TileTypes, Tile.TileTypes> s_apiTileTypeToTileType = new Dictionary<WebApi.Tile.TileTypes, Tile.TileTypes>
        {
            { WebApi.Tile.TileTypes.CHAR, Tile.TileTypes.CHAR },
            { WebApi.Tile.TileTypes.TIMES_TWO, Tile.TileTypes.TIMES_TWO },
        };

        public static Dictionary<WebApi.Dictionaries, Dictionarys> s_apiDictionaryToDictionary = new Dictionary<WebApi.Dictionaries, Dictionarys>
        {
            { WebApi.Dictionaries.English, Dictionarys.English },
            { WebApi.Dictionaries.German, Dictionarys.German },
            { WebApi.Dictionaries.Spanish, Dictionarys.Spanish },
            { WebApi.Dictionaries.Swedish, Dictionarys.Swedish },
        };

        public static Dictionary<WebApi.StartLevels, StartLevels> s_apiStartLevelToStartLevel = new Dictionary<WebApi.StartLevels, StartLevels>
        {
            { WebApi.StartLevels.Easy, StartLevels.Easy },
            { WebApi.StartLevels.Medium, StartLevels.Medium },
            { WebApi.StartLevels.Hard, StartLevels.Hard },
        };

        public static Dictionary<string, Dictionarys> s_strToDictionary = new Dictionary<string, Dictionarys>
        {
            { "English", Dictionarys.English },
            { "German", Dictionarys.German },
            { "Spanish", Dictionarys.Spanish },
            { "Swedish", Dictionarys.Swedish },
        };

        public static Dictionary<Dictionarys, string> s_dictionaryToStr = new Dictionary<Dictionarys, string>
        {
            { Dictionarys.English, "English" },
            { Dictionarys.German, "German" },
            { Dictionarys.Spanish, "Spanish" },
            { Dictionarys.Swedish, "Swedish" },
        };

        public Dictionarys Dictionary { get; set; }

        [JsonIgnore]
        public string DbStartLevel
        {
            get { return StartLevel.ToString(); }
            set { StartLevel = value.ParseEnum<StartLevels>(); }
        }

        public enum StartLevels
        {
            Easy,
            Medium,
            Hard,
            Items
        }

        public StartLevels StartLevel { get; set; }


        public virtual ICollection<Opponent> Opponents { get; set; }

        public virtual ICollection<Tile> Tiles { get; set; }
        public virtual ICollection<GamePart> GameParts { get; set; }

        [JsonIgnore]
        public List<Brick>[] TileboardTiles { get; private set; }
        [JsonIgnore]
        public List<Brick> SelectedTileboardTiles { get; private set; }

        [JsonIgnore]
        public HashSet<Brick> RemovedTileboardTiles { get; }

        /// <summary>
        /// One TIMES_TWO letter is added to the pool for every 35 ordinary letters, using integer
        /// division.
        /// </summary>
        public const int TIMES_TWO_INTERVAL = 35;

        [JsonIgnore]
        public string MyUsername { get; set; }

        [JsonIgnore]
        public GamePart MyGamePart { get => GameParts.FirstOrDefault(x => MyUsername.Equals(x.Username, StringComparison.OrdinalIgnoreCase)); }

        [JsonIgnore]
        public WordScoreMgr WordScoreMgr { get; set; }

        [JsonIgnore]
        public IEnumerable<GamePart> OpponentParts { get => GameParts.Where(x => !ReferenceEquals(x, MyGamePart)); }

        public Game()
        {
            // Gives empty collections, a fresh Guid and the five board lists; Newtonsoft calls
            // this constructor and then overwrites Guid and the other settable properties from
            // JSON. MyUsername and WordScoreMgr are not set here.
            GameParts = new List<GamePart>();
            Opponents = new List<Opponent>();
            Tiles = new List<Tile>();
            Guid = Guid.NewGuid();
            RemovedTileboardTiles = new HashSet<Brick>();
            SelectedTileboardTiles = new List<Brick>();
            TileboardTiles = new []
            {
                new List<Brick>(),
                new List<Brick>(),
                new List<Brick>(),
                new List<Brick>(),
                new List<Brick>()
            };
        }

        /// <summary>
        /// Weighted random pick in which each tile's chance is proportional to its LetterCount.
        /// With counts A=3, B=5, C=2 the total is 10; r=4 fails A (4&lt;3 is false, sum becomes 3)
        /// and matches B (4&lt;8). A tile with zero count is never chosen. With no tiles the loop
        /// never runs and null is returned.
        /// </summary>
        public Tile GetRandomTile()
        {
            Tile ret = null;
            var r = _s_random.Next(Tiles.Sum(x => x.LetterCount));
            var sum = 0;
            foreach (var tile in Tiles)
            {
                if (r < tile.LetterCount + sum)
                {
                    ret = tile;
                    break;
                }
                sum += tile.LetterCount;
            }
            return ret;
        }

        public Game(string myUsername, string dictionaryName, StartLevels startLevel, Dictionary dictionary)
            : this()
        {
            // Copies each letter definition from the dictionary into a new Tile, so this game's
            // pool is separate from the dictionary's entries.
            Tiles = dictionary.LettersToTiles.Select(x => new Tile { LcLetter = x.Value.LcLetter, Points = x.Value.Points, TileType = x.Value.TileType, LetterCount = x.Value.LetterCount }).ToList();

            // add TIMES_TWO letters
            Tiles.Add(new Tile { TileType = Tile.TileTypes.TIMES_TWO, LcLetter = "x", Points = 0, LetterCount = Tiles.Sum(x => x.LetterCount) / TIMES_TWO_INTERVAL });

            MyUsername = myUsername;
            Dictionary = s_strToDictionary[dictionaryName];
            StartLevel = startLevel;

            GameParts.Add(new GamePart(myUsername, Globals.c_strVersion, Xamarin.Forms.Device.RuntimePlatform));
            WordScoreMgr = new WordScoreMgr();
        }

        /// <summary>
        /// Seconds the pause must still last, truncated toward zero; for example, paused 12.4 s ago
        /// gives (int)17.6 = 17, and after 30 s or more it gives 0. Returns 0 when not paused.
        /// </summary>
        public int GetPauseSecsLeft(DateTime now)
        {
            if (PauseTime == null)
                return 0;
            return (int)Math.Max(0, MIN_PAUSE_SECS - (now - PauseTime.Value).TotalSeconds);
        }

        public void ShowPauseInfoDia(IMsgBoxMgr msgBoxMgr)
        {
            var msg = "The game is paused\r\n";
            if (GetPauseSecsLeft(DateTime.Now) > 0)
            {
                msg += string.Format("You may resume the game again after {0} secs\r\n", GetPauseSecsLeft(DateTime.Now));
            }
            else
            {
                msg += "Click icon at bottom right to start game again\r\n";
            }

            msgBoxMgr.Show("Game paused", msg, new[] { "Ok" }, null, null, null);
        }

        public virtual IEnumerable<TileRow> GetLevelTileRows(int level)
        {
            // Gathers the rows of that level from every part, so rows produced by any player are
            // visible to the others.
            return GameParts.SelectMany(x => x.GameLevels.Where(y => y.Level == level)).SelectMany(x => x.TileRows);
        }

        /// <summary>
        /// Returns the level number the local part should start next, or null when it must not
        /// start one yet. The local part must be RUNNING and must not have a last level with time
        /// remaining. The next level is chosen only when every invited opponent has a part (parts
        /// &gt;= opponents + 1). If any running part is ahead, the local part catches up to that
        /// part's level; for example, local 2 and opponent 3 give 3. Otherwise the local part
        /// advances only when it is the last running part and all running parts are level. For
        /// example, local 3 and opponent 3 give 4. A local part with no levels takes the highest
        /// level of any part, or 1. Any part in ERROR blocks the result. Passing null for msgBoxMgr
        /// suppresses the error dialog.
        /// </summary>
        internal int? MyPartIsReadyToAddGameLevel(IMsgBoxMgr msgBoxMgr, Dictionary<MsgBoxType, object> shownMsgBoxes)
        {
            var ret = false;
            if (MyGamePart.CurrState == State.States.RUNNING)
            {
                ret = true;
            }

            if (MyGamePart.CurrState == State.States.RUNNING)
            {
                ret = true;
            }

            // skip msg deadline displayed
            if (ret && MyGamePart.GameLevels.LastOrDefault() is { RemainingSeconds: > 0 })
            {
                ret = false;
            }

            // The inner Max yields null for a part with no levels and the outer Max skips nulls,
            // so null means no running part has a level; int.MinValue then stands in for "no
            // level" in the comparisons below.
            var otherPartLevel = GameParts.Where(x => x.CurrState == State.States.RUNNING).Max(x => x.GameLevels.Max(y => y?.Level));
            otherPartLevel = otherPartLevel ?? int.MinValue;

            var myPartLevel = MyGamePart.GameLevels.Max(x => x?.Level);
            myPartLevel = myPartLevel ?? int.MinValue;

            int? nextLevel = null;

            if (GameParts.Count >= (Opponents.Count + 1))
            {
                if (otherPartLevel > myPartLevel)
                {
                    nextLevel = otherPartLevel;
                }
                else
                {
                    // sync the levels first
                    // get min level of all running parts
                    var minActiveLevel = GameParts.Where(x => x.CurrState == State.States.RUNNING).Min(x => (int?)(x.GameLevels.Max(y => y?.Level) ?? int.MinValue));

                    if (GetLastActivePart() == MyGamePart && minActiveLevel == myPartLevel)
                    {
                        if (myPartLevel != int.MinValue)
                        {
                            nextLevel = myPartLevel + 1;
                        }
                        else
                        {
                            myPartLevel = GameParts.Max(x => x.GameLevels.Max(y => y?.Level));
                            myPartLevel ??= int.MinValue;
                            if (myPartLevel != int.MinValue)
                            {
                                nextLevel = myPartLevel;
                            }
                            else
                            {
                                nextLevel = 1;
                            }
                        }
                    }
                }
            }

            if (ret && nextLevel == null)
            {
                ret = false;
            }

            if (ret)
            {
                if (GameParts.Any(x => x.CurrState == State.States.ERROR))
                {
                    ret = false;
                    // The HasError key is removed only in the dialog callback, so the error dialog
                    // appears once until it is dismissed.
                    if (msgBoxMgr != null && !shownMsgBoxes.ContainsKey(MsgBoxType.HasError))
                    {
                        var obj = msgBoxMgr.Show("Error", "This game has error and can't be played.", new[] { "Ok" }, null, null, msgBoxResult =>
                            {
                                shownMsgBoxes.Remove(MsgBoxType.HasError);
                                msgBoxMgr.Close(msgBoxResult.MsgBox);
                                msgBoxMgr.ViewGoBack();
                            });
                        shownMsgBoxes.Add(MsgBoxType.HasError, obj);
                    }
                }
            }

            return ret ? nextLevel : null;
        }

        // get last finish time for any level in any part
        internal DateTime GetLastActivityDateUtc()
        {
            // date of level finished
            var lastFinishedTimeUtc = GameParts.Select(y => y.GameLevels.Max(x => x?.FinishedTimeUtc)).Max();
            // Per-part Max yields null for parts without finished levels and the outer Max ignores
            // those nulls, so this is null only when no level has finished anywhere.
            if (!lastFinishedTimeUtc.HasValue)
            {
                // creation date of game
                return GameParts.Max(x => x.CreatedDateUtc);
            }
            else
            {
                return lastFinishedTimeUtc.Value;
            }
        }
        /// <summary>
        /// Active means at least one part is RUNNING and no part is errored or canceled.
        /// </summary>
        public bool IsActive()
        {
            var hasDevicesRunning = GameParts.Any(y => y.CurrState == State.States.RUNNING);
            if (hasDevicesRunning == false)
                return false;
            return GameParts.Any(y => y.IsErroredOrCanceled()) == false;
        }

        public string GetGameBtnText()
        {
            var sep = ", ";
            var opponentsSep = Opponents.Any() ? " - " : string.Empty;
            var scoresSep = Opponents.Any() ? ": " : string.Empty;
            var statesSep = Opponents.Any() ? "/" : string.Empty;

            // "Win! " requires every part FINISHED, at least one opponent part, and a local score
            // strictly above the best opponent score; a tie shows nothing.
            var winStr = (GameParts.All(x => x.CurrState == State.States.FINISHED) && OpponentParts.Any() && MyGamePart.GetScore() > OpponentParts.Max(x => x.GetScore())) ? "Win! " : "";
            var unsentStr = TriedSendingAtTime != null ? "Unsent! " : "";

            // With no opponents the separators are empty, giving just the score and the local
            // state. DefaultIfEmpty shows the first invited opponent's name before that opponent
            // has any part. CurrState must have a value for the local part and for each opponent
            // part, or .Value throws.
            return unsentStr + winStr + $"Me: {MyGamePart.GetScore()}{opponentsSep}" + string.Join(sep, OpponentParts.Select(x => x.Username).DefaultIfEmpty(Opponents.FirstOrDefault()?.Username)) + scoresSep + string.Join(sep, OpponentParts.Select(x => x.GetScore())) + $" ({State.StateToGameBtnText[MyGamePart.CurrState.Value]}{statesSep}" + string.Join(sep, OpponentParts.Select(x => State.StateToGameBtnText[x.CurrState.Value])) + ")";
        }

        private static Dictionary<StartLevels, int> _s_startLevelToMinWordLen = new Dictionary<Game.StartLevels, int>() { { StartLevels.Easy, 2 }, { StartLevels.Medium, 2 }, { StartLevels.Hard, 3 } };

        internal int GetMinWordLength()
        {
            // Base length by start level, plus one for each eight levels; for example, Hard at
            // level 9 gives 3 + 8/8 = 4, and Easy at levels 1 to 8 stays 2. Without a local part,
            // level 3 is assumed, which adds nothing.
            var ret = _s_startLevelToMinWordLen[StartLevel] + ((MyGamePart?.GetLevel() ?? 3) - 1) / 8;
            return ret;
        }

        internal string GetLevelFinishedMsg()
        {
            var opponentTxt = string.Join(", ", OpponentParts.Select(x => x.GetScore()));
            // Uses the last level's Score as the score for this level. The next-level countdown
            // line appears only when MyPartIsReadyToAddGameLevel returns a level; it is called
            // with null managers so that no error dialog can open from here.
            var ret = $"Level {MyGamePart.GetLevel()} finished!\r\n"
                + $"Your score: {MyGamePart.GetScore()} ({MyGamePart.GameLevels.Last().Score})\r\n"
                + ((opponentTxt.Length > 0) ? "Opponent score: " + opponentTxt + "\r\n\r\n" : "\r\n")
                + $"Minimum word len is: {GetMinWordLength()} \r\n"
                + ((MyPartIsReadyToAddGameLevel(null, null) != null) ? $"Next Level Starting in {(int)MyGamePart.GameLevels.Last().FinishedWaitTime} secs.\r\n" : "\r\n");
            return ret;
        }

        public int GetTotalScore()
        {
            return GameParts.Sum(x => x.GetScore());
        }

        public GamePart GetLastActivePart()
        {
            return GameParts.LastOrDefault(x => x.CurrState == State.States.RUNNING);
        }

        internal bool AllActivePartsHasStartedLastLevel()
        {
            var gameParts = GameParts.Where(x => x.CurrState == State.States.RUNNING || x.CurrState == State.States.FINISHED);

            // Min is taken over each part's most recent GameLevel object, and max over every level
            // of those parts; both are null when there are no levels, and null == null also counts
            // as true.
            var min = gameParts.Min(x => x.GameLevels.OrderByDescending(y => y.Level).FirstOrDefault())?.Level;

            var max = gameParts.SelectMany(x => x.GameLevels).Max(x => x?.Level);

            return min == max;
        }

        internal void AddOneOrTwoBrickRows(TileBoardMgr tileBoardMgr, DateTime now, double vowelRatio)
        {
            // Restarts the add-row countdown before any row is added.
            MyGamePart.GameLevels.Last().UpdateAddRowRemainingSeconds(MyGamePart.GameLevels.Last().AddRowInterval);

            var tileRows = GetLevelTileRows(MyGamePart.GameLevels.Last().Level);
            var hasNoTileRows = !tileRows.Any();
            // Walks the AddRow values in declaration order. First is always added. Second is added
            // when the board's fullest row holds exactly one brick. Third is added when this level
            // had no rows at all on entry, so a fresh level starts with up to three rows.
            for (var addRow = AddRow.First; addRow <= AddRow.Third; addRow++)
            {
                if ((addRow == AddRow.First) // always first row 
                    || ((addRow == AddRow.Second) && tileBoardMgr.GetMaxBricksInRow(this) == 1)
                    || ((addRow == AddRow.Third) && hasNoTileRows)
                    )
                {
                    // generate a random row if row is missing
                    var myTileRow = tileRows.FirstOrDefault(x => x.Index == MyGamePart.GameLevels.Last().AddedRowCount);
                    if (myTileRow == null)
                    {
                        // Newly generated rows are stored in the local level so they are shared
                        // and reused under the same index.
                        myTileRow = MyGamePart.GameLevels.Last().GenerateTileRow(this, MyGamePart.GameLevels.Last().AddedRowCount, vowelRatio, tileRows);
                        myTileRow.Index = MyGamePart.GameLevels.Last().AddedRowCount;
                        MyGamePart.GameLevels.Last().TileRows.Add(myTileRow);
                    }
                    var bricks = myTileRow.Tiles.Select(x => new Brick { Tile = x }).ToList();

                    tileBoardMgr.AddGeneratedRow(bricks, now, this);

                    // Moves to the next index so the following iteration and the next timer tick
                    // target a new row.
                    MyGamePart.GameLevels.Last().AddedRowCount++;
                }
            }
        }

        // dia shown to local player when the opponent has not yet played the level
        internal void ShowWaitForOpponentDia(IMsgBoxMgr msgBoxMgr, Dictionary<MsgBoxType, object> shownMsgBoxes)
        {
            // The WaitingForLevel key is cleared only when the dialog is dismissed, so repeated
            // calls open a single dialog.
            if (!shownMsgBoxes.ContainsKey(MsgBoxType.WaitingForLevel))
            {
                var obj = msgBoxMgr.Show("Game is not ready", "You have to wait until opponent has played the level.", new[] { "Ok" }, null, null, msgBoxResult =>
                {
                    shownMsgBoxes.Remove(MsgBoxType.WaitingForLevel);
                    msgBoxMgr.Close(msgBoxResult.MsgBox);
                    msgBoxMgr.ViewGoBack();
                });
                shownMsgBoxes.Add(MsgBoxType.WaitingForLevel, obj);
            }
        }

        /// <summary>
        /// Runs at most once per level, because the body is guarded by FinishedTimeUtc being unset.
        /// It records the finish time and a LEVEL marker in WordScoreMgr, then shows the finished
        /// dialog. Next it posts the game, waiting for the server only when opponents exist. The
        /// finally block saves the game even when posting fails. Because the method is async void,
        /// callers cannot await it, and failures inside the try are reported only through the error
        /// dialog.
        /// </summary>
        internal async void ChangeToLevelFinished(GameMgr gameMgr, Settings settings, Dictionary<MsgBoxType, object> shownMsgBoxes)
        {
            try
            {
                if (MyGamePart.GameLevels.Last().FinishedTimeUtc == null)
                {
                    MyGamePart.GameLevels.Last().FinishedTimeUtc = DateTime.UtcNow;
                    WordScoreMgr.Add(new WordScoreItem("", 0, Model.WordScoreItem.Types.LEVEL, MyGamePart.GameLevels.Last().FinishedTimeUtc.Value));
                    var obj = gameMgr.MsgBoxMgr.Show("Level finished",
                        GetLevelFinishedMsg(),
                        new[] { "Tap here to continue" }, null, null, msgBoxResult =>
                    {
                        // Zeroing the wait time, then asking for a next level, lets tapping the
                        // dialog skip the countdown; when no level is ready, the wait-for-opponent
                        // dialog is shown instead.
                        MyGamePart.GameLevels.Last().FinishedWaitTime = 0;
                        gameMgr.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                        shownMsgBoxes.Remove(MsgBoxType.LevelFinished);
                        if (MyPartIsReadyToAddGameLevel(gameMgr.MsgBoxMgr, shownMsgBoxes) == null)
                        {
                            ShowWaitForOpponentDia(gameMgr.MsgBoxMgr, shownMsgBoxes);
                        }
                    });
                    shownMsgBoxes.Add(MsgBoxType.LevelFinished, obj);

                    await Task.Delay(100);
                    var task = gameMgr.WebApiClient.PostGamesAsync(new Game[] { this }, settings);
                    if (Opponents.Any())  // no need to wait for the server if local game
                    {
                        await task;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first 30 characters of the exception message are shown; Math.Min keeps
                // Substring in range for shorter messages.
                gameMgr.MsgBoxMgr.Show("Error", "Game.ChangeToLevelFinishedLevel failed " + ex.Message.Substring(0, Math.Min(ex.Message.Length, 30)), new[] { "Tap here to continue" }, null, null, null);
            }
            finally
            {
                await gameMgr.SaveGames(new Game[] { this });
            }
        }

        /// <summary>
        /// Order matters: AddOneOrTwoBrickRows loops from First to Third by incrementing the value.
        /// </summary>
        enum AddRow
        {
            First,
            Second,
            Third
        }

        /// <summary>
        /// Keys of the shownMsgBoxes dictionary, which records each open dialog so that it is not
        /// shown a second time.
        /// </summary>
        public enum MsgBoxType
        {
            HasError,
            WaitingForLevel,
            Paused,
            LevelFinished,
            Finished
        };
    }
}
