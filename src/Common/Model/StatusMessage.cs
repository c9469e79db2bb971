/*
 * Builds the status line text from a score summary, which is rebuilt only when one of its inputs
 * changes. Short-lived temporary messages override it while any exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DoDaWord.Common.Model
{
    public class StatusMessage
    {
        string _opponent = "";
        string _scoreStr = "";
        List<string> _tmpMsgs = new List<string>();
        int _timeRemaining;
        int _score;
        int _levelScore;
        int _level;

        internal void UpdateScore(int timeRemaining, int score, int levelScore, int level, string opponent)
        {
            if (_timeRemaining != timeRemaining || _score != score || _levelScore != levelScore || _level != level || _opponent != opponent)
            {
                this._timeRemaining = timeRemaining;
                this._score = score;
                this._levelScore = levelScore;
                this._level = level;
                this._opponent = opponent;

                var opponentStr = "";
                if (!string.IsNullOrEmpty(opponent))
                {
                    opponentStr = $"\r\nPlaying against {opponent}";
                }
                _scoreStr = $"Time left: {timeRemaining}, Score: {score} ({levelScore}), Level: {level}{opponentStr}";
            }
        }

        public void UpdateTmpMsg(string tmpMsg)
        {
            // Each temporary message is removed 3 seconds later on a pool thread, which is why
            // every access to the list locks it. Identical messages are removed one per expiry.
            lock (_tmpMsgs) _tmpMsgs.Add(tmpMsg);

            Task.Run(async () =>
            {
                await Task.Delay(3000);
                lock (_tmpMsgs) _tmpMsgs.Remove(tmpMsg);
            });
        }

        public string GetStatusMessage()
        {
            // The newest unexpired temporary message wins over the score text.
            lock (_tmpMsgs) return _tmpMsgs.Any() ? _tmpMsgs.Last() : $"{_scoreStr}";
        }
    }
}
