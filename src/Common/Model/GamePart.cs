/*
 * Represents one player's game run: its levels, owner, version, platform and a history of states
 * whose last entry is the current state. UpdateGameLevelRemainingSeconds advances only the last
 * level's clocks. Score and level are derived from the level list rather than stored.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using static DoDaWord.Common.Model.GameLevel;
using static DoDaWord.Common.Model.State;
using System;
using System.Linq;
using static DoDaWord.Common.Model.Game;

namespace DoDaWord.Common.Model
{
    public class GamePart : Item
    {
        public virtual ICollection<GameLevel> GameLevels { get; set; }
        public string Username { get; set; }
        public int GetScore()
        {
            // Sum over nullable scores skips null levels, and an empty list sums to 0.
            return GameLevels.Sum(x => x?.Score) ?? 0;
        }

        [JsonIgnore]
        public bool IsHighScore { get; set; }

        public DateTime CreatedDateUtc { get; set; }

        public string Version { get; set; }
        public string Platform { get; set; }
        public virtual ICollection<State> States { get; set; }

        public State.States? CurrState
        {
            get
            {
                // Null until a state has been recorded.
                return States.LastOrDefault()?.Value;
            }
        }
        public GamePart()
        {
            GameLevels = new List<GameLevel>();
            States = new List<State>();
            CreatedDateUtc = DateTime.UtcNow;
        }

        public GamePart(string username, string version, string wcType) : this()
        {
            // This constructor starts the run in RUNNING; the parameterless one leaves States
            // empty.
            States.Add(new State { Value = State.States.RUNNING, Message = "" });
            Username = username;
            Version = version;
            Platform = wcType;
        }

        /// <summary>
        /// Elapsed time is applied only while the game's part is RUNNING and not paused. Once the
        /// last level has a FinishedTimeUtc, the delta drains FinishedWaitTime instead of
        /// RemainingSeconds; for example, 60 seconds and a 0.25-second tick leave 59.75. A clock at
        /// or below zero is not decremented, but a single tick may take it below zero.
        /// </summary>
        public void UpdateGameLevelRemainingSeconds(DateTime now, DateTime prevNow, Game game)
        {
            if (game.MyGamePart.CurrState == State.States.RUNNING)
            {
                if (game.PauseTime == null)
                {
                    if ((GameLevels.LastOrDefault()?.FinishedTimeUtc ?? DateTime.MinValue) > DateTime.MinValue)
                    {
                        if (GameLevels.LastOrDefault()?.FinishedWaitTime > 0)
                        {
                            GameLevels.Last().FinishedWaitTime = GameLevels.Last().FinishedWaitTime - (now - prevNow).TotalSeconds;
                        }
                    }
                    else if (GameLevels.LastOrDefault()?.RemainingSeconds > 0)
                    {
                        GameLevels.Last().RemainingSeconds = GameLevels.Last().RemainingSeconds - (now - prevNow).TotalSeconds;
                    }
                }
            }
        }

        public int GetLevel()
        {
            // Returns 0 when there are no levels, otherwise the Level of the last one.
            return GameLevels
                .Select(x => x.Level)
                .DefaultIfEmpty()
                .Last();
        }

        internal bool IsInAFinalState()
        {
            return CurrState == State.States.CANCELED || CurrState == State.States.ERROR || CurrState == State.States.FINISHED;
        }

        internal bool IsErroredOrCanceled()
        {
            return CurrState == State.States.CANCELED || CurrState == State.States.ERROR;
        }

        /// <summary>
        /// A state equal to the current one is not appended and its message is dropped, so
        /// consecutive duplicates never appear.
        /// </summary>
        internal void AddState(State.States state, string message = "")
        {
            if(CurrState != state)
            {
                States.Add(new State { Value = state, Message = message });
            }
        }
    }
}
