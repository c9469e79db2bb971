/*
 * Translates between the app's Game and Message model and the server's WebApi classes, and keeps
 * the ids of both in step. Going out, each object and its children get their ids through WithIds.
 * A game's tiles travel once in its Tiles list, and rows and words refer to them by index; coming
 * back, those indexes are turned into the same Tile objects again. Coming in, each server game is
 * matched to a local one and then, depending on ResultType, only compared, merged into the local
 * game, or built anew. ObjectsDiffer is state that calls can only raise, so it accumulates over
 * the life of one transcoder.
 */
using DoDaWord.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoDaWord.Common.Parser
{
    /// <summary>
    /// ApiTranscoder maps games and messages between the model and the server's WebApi objects.
    /// Local objects have negative ids until the server gives them one: they are sent with
    /// Id NEW_ID and CreateId = the local id, and the answer's ids are set back on them.
    /// Reading from the server, OnlyIds only tells whether the server has ids unknown here
    /// (ObjectsDiffer); Full merges the server's games and messages into the local ones.
    /// </summary>
    public class ApiTranscoder
    {
        public enum Places
        {
            Client
        }

        public enum ResultTypes
        {
            OnlyIds,
            Full
        }

        public Places Place { get; set; }
        public string Username { get; set; }
        public ResultTypes ResultType { get; set; } = ResultTypes.Full;
        /// <summary>
        /// This is only ever or-ed with true and never reset, so one transcoder reports a
        /// difference found in any earlier call.
        /// </summary>
        public bool ObjectsDiffer { get; private set; }

        public List<WebApi.Game> GamesToApiGames(ICollection<Game> games, List<WebApi.Game> apiGames)
        {
            // A list that is passed in is appended to, so several calls can fill one request list;
            // null starts a new list.
            apiGames = apiGames ?? new List<WebApi.Game>();
            apiGames.AddRange(games.Select(ToApiGame));
            return apiGames;
        }

        public void ApiGamesToGames(List<WebApi.Game> apiGames, ICollection<Game> games)
        {
            foreach (WebApi.Game apiGame in OrEmpty(apiGames))
            {
                // CreateId matches a game the server has just given an id. For example, local game
                // -3 is sent with Id NEW_ID and CreateId -3, and the answer has Id 57 and CreateId
                // -3, so it matches and MergeGame sets Id 57. Guid matches a game that the two
                // sides know by different ids. The first local game that fits is used.
                Game game = games.FirstOrDefault(x => x.Id == apiGame.Id || x.Id == apiGame.CreateId || x.Guid == apiGame.Guid);
                if (ResultType == ResultTypes.OnlyIds)
                {
                    // Nothing local is changed in this mode. IdsDiffer also reports a match found
                    // by CreateId or Guid, because the ids then differ.
                    ObjectsDiffer |= IdsDiffer(apiGame, game);
                }
                else if (game != null)
                {
                    MergeGame(apiGame, game);
                }
                else if (!games.IsReadOnly)
                {
                    // A read-only collection takes no new games, so an unknown server game is then
                    // skipped.
                    games.Add(NewGame(apiGame));
                }
            }
            // a local active game that the server no longer lists was canceled elsewhere
            ObjectsDiffer |= ResultType == ResultTypes.OnlyIds && games.Any(x => x.Id > 0 && x.IsActive() && !OrEmpty(apiGames).Any(y => y.Id == x.Id));
        }

        public List<WebApi.Message> MessagesToApiMessages(ICollection<Message> messages, List<WebApi.Message> apiMessages)
        {
            apiMessages = apiMessages ?? new List<WebApi.Message>();
            apiMessages.AddRange(messages.Select(x => WithIds(new WebApi.Message
            {
                CreateDate = x.CreateDate,
                Text = x.Text,
                FromUsername = x.FromUsername,
                ToUsername = x.ToUsername,
                States = x.States.Select(y => WithIds(new WebApi.Message.State { Value = ToEnum<WebApi.Message.State.States>(y.Value) }, y)).ToList()
            }, x)));
            return apiMessages;
        }

        public void ApiMessagesToMessages(List<WebApi.Message> apiMessages, ICollection<Message> messages)
        {
            foreach (WebApi.Message apiMessage in OrEmpty(apiMessages))
            {
                if (ResultType == ResultTypes.OnlyIds)
                {
                    // Only the server id is compared here, so a message that still has its
                    // negative local id counts as unknown until a Full pass gives it the server
                    // id.
                    Message known = SameId(messages, apiMessage);
                    ObjectsDiffer |= known == null || Unknown(apiMessage.States, known.States);
                    continue;
                }

                // Find also matches by CreateId. A message found here only takes the server ids
                // for itself and its states, plus any states it lacks; its text and names stay as
                // they are.
                Message message = Find(messages, apiMessage);
                if (message != null)
                {
                    message.Id = apiMessage.Id;
                    TakeIds(message.States, apiMessage.States, NewMessageState);
                }
                else if (!messages.IsReadOnly)
                {
                    // A server message with no CreateDate is dated now.
                    messages.Add(WithId(new Message
                    {
                        CreateDate = apiMessage.CreateDate ?? DateTime.UtcNow,
                        Text = apiMessage.Text,
                        FromUsername = apiMessage.FromUsername,
                        ToUsername = apiMessage.ToUsername,
                        States = OrEmpty(apiMessage.States).Select(NewMessageState).ToList()
                    }, apiMessage));
                }
            }
        }

        private static WebApi.Game ToApiGame(Game game)
        {
            // The tile list is taken once, so every row and word index points into the same order
            // as the Tiles sent in this game.
            List<Tile> tiles = game.Tiles.ToList();
            return WithIds(new WebApi.Game
            {
                Guid = game.Guid,
                Dictionary = ToEnum<WebApi.Dictionaries>(game.Dictionary),
                StartLevel = ToEnum<WebApi.StartLevels>(game.StartLevel),
                Opponents = game.Opponents.Select(x => WithIds(new WebApi.Opponent { Username = x.Username }, x)).ToList(),
                Tiles = tiles.Select(x => WithIds(new WebApi.Tile
                {
                    TileType = ToEnum<WebApi.Tile.TileTypes>(x.TileType),
                    LcLetter = x.LcLetter,
                    Points = x.Points,
                    LetterCount = x.LetterCount
                }, x)).ToList(),
                GameParts = game.GameParts.Select(x => ToApiPart(x, tiles)).ToList()
            }, game);
        }

        private static WebApi.GamePart ToApiPart(GamePart part, List<Tile> tiles)
        {
            return WithIds(new WebApi.GamePart
            {
                Username = part.Username,
                CreatedDateUtc = part.CreatedDateUtc,
                Platform = part.Platform,
                Version = part.Version,
                States = part.States.Select(x => WithIds(new WebApi.State { Value = ToEnum<WebApi.State.States>(x.Value), Message = x.Message }, x)).ToList(),
                GameLevels = part.GameLevels.Select(x => WithIds(new WebApi.GameLevel
                {
                    Level = x.Level,
                    Score = x.Score,
                    AddedRowCount = x.AddedRowCount,
                    RemainingSeconds = x.RemainingSeconds,
                    AddRowInterval = x.AddRowInterval,
                    FinishedTimeUtc = x.FinishedTimeUtc,
                    TileRows = (x.TileRows ?? new List<TileRow>()).Select(y => WithIds(new WebApi.TileRow { Index = y.Index, Tiles = ToIndexes(y.Tiles, tiles) }, y)).ToList(),
                    Words = x.Words.Select(y => WithIds(new WebApi.Word
                    {
                        CreatedDateUtc = y.CreatedDateUtc,
                        Tiles = ToIndexes(y.Tiles, tiles),
                        WordStatus = ToEnum<WebApi.Word.WordStatuses>(y.WordStatus)
                    }, y)).ToList()
                }, x)).ToList()
            }, part);
        }

        // row and word tiles are game tiles, or copies with the same id once read back from file;
        // an empty slot stays null so the row keeps its layout, empty slots at the end are left out
        private static List<int?> ToIndexes(Tile[] someTiles, List<Tile> tiles)
        {
            // Trailing empty slots are cut off and inner ones stay null. For example, with tiles
            // [A,B,C] and a row [B,null,A,null,null], FindLastIndex gives 2, so three slots are
            // taken and the result is [1,null,0].
            return someTiles.Take(Array.FindLastIndex(someTiles, x => x != null) + 1).Select(x =>
            {
                int index = tiles.FindIndex(y => ReferenceEquals(y, x));
                // The search falls back to the id only when the reference search fails on a real
                // tile; a tile found by neither search becomes null.
                index = index >= 0 || x == null ? index : tiles.FindIndex(y => y.Id == x.Id);
                return index >= 0 ? index : (int?)null;
            }).ToList();
        }

        private static List<Tile> ToTiles(List<int?> indexes, List<Tile> tiles)
        {
            // Each index must lie within the tiles list; a null stays an empty slot.
            return OrEmpty(indexes).Select(x => x == null ? null : tiles[x.Value]).ToList();
        }

        private static bool IdsDiffer(WebApi.Game apiGame, Game game)
        {
            // The comparison is by server id only, so local items that the server lacks never
            // count. Only opponents and tiles are checked at the game level; parts and levels are
            // checked further down, part by part.
            if (game == null || game.Id != apiGame.Id || Unknown(apiGame.Opponents, game.Opponents) || Unknown(apiGame.Tiles, game.Tiles))
            {
                return true;
            }
            foreach (WebApi.GamePart apiPart in OrEmpty(apiGame.GameParts))
            {
                GamePart part = SameId(game.GameParts, apiPart);
                if (part == null || Unknown(apiPart.States, part.States))
                {
                    return true;
                }
                foreach (WebApi.GameLevel apiLevel in OrEmpty(apiPart.GameLevels))
                {
                    GameLevel level = SameId(part.GameLevels, apiLevel);
                    if (level == null || Unknown(apiLevel.TileRows, level.TileRows) || Unknown(apiLevel.Words, level.Words))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private Game NewGame(WebApi.Game apiGame)
        {
            // The tiles are built first, so the rows and words of every part share these same Tile
            // objects.
            List<Tile> tiles = OrEmpty(apiGame.Tiles).Select(x => WithId(new Tile
            {
                TileType = ToEnum<Tile.TileTypes>(x.TileType),
                LcLetter = x.LcLetter,
                Points = x.Points ?? 0,
                LetterCount = x.LetterCount ?? 0
            }, x)).ToList();

            return WithId(new Game
            {
                Guid = apiGame.Guid,
                Dictionary = ToEnum<Game.Dictionarys>(apiGame.Dictionary),
                StartLevel = ToEnum<Game.StartLevels>(apiGame.StartLevel),
                Opponents = OrEmpty(apiGame.Opponents).Select(NewOpponent).ToList(),
                Tiles = tiles,
                GameParts = OrEmpty(apiGame.GameParts).Select(x => NewPart(x, tiles)).ToList(),
                MyUsername = Username,
                WordScoreMgr = new WordScoreMgr()
            }, apiGame);
        }

        private void MergeGame(WebApi.Game apiGame, Game game)
        {
            game.Id = apiGame.Id;
            TakeIds(game.Opponents, apiGame.Opponents, NewOpponent);

            // the rows and words of a game read back from file hold copies of the game's tiles
            Dictionary<int, int> tileIds = OrEmpty(apiGame.Tiles).Where(x => x.CreateId != null).ToDictionary(x => x.CreateId.Value, x => x.Id);
            IEnumerable<Tile> levelTiles = game.GameParts.SelectMany(x => x.GameLevels)
                .SelectMany(x => (x.TileRows ?? new List<TileRow>()).SelectMany(y => y.Tiles).Concat(x.Words.SelectMany(y => y.Tiles)));
            // Tiles are renamed in the game list and in every row and word copy, so that the ids
            // still match after reading back from file. Empty row slots are skipped.
            foreach (Tile tile in game.Tiles.Concat(levelTiles).Where(x => x != null))
            {
                if (tileIds.TryGetValue(tile.Id, out int id))
                {
                    tile.Id = id;
                }
            }

            List<Tile> tiles = game.Tiles.ToList();
            List<GamePart> parts = game.GameParts.ToList();
            foreach (WebApi.GamePart apiPart in OrEmpty(apiGame.GameParts))
            {
                // Parts are matched by username, ignoring case, not by id.
                int index = parts.FindIndex(x => string.Equals(x.Username, apiPart.Username, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    parts.Add(NewPart(apiPart, tiles));
                }
                else if (string.Equals(apiPart.Username, Username, StringComparison.OrdinalIgnoreCase))
                {
                    TakeMyPartIds(parts[index], apiPart);
                }
                else
                {
                    parts[index] = NewPart(apiPart, tiles);
                }
            }
            // The edited copy replaces the part list only once the loop has finished.
            game.GameParts = parts;
        }

        private static void TakeMyPartIds(GamePart part, WebApi.GamePart apiPart)
        {
            part.Id = apiPart.Id;
            TakeIds(part.States, apiPart.States, NewState);
            foreach (WebApi.GameLevel apiLevel in OrEmpty(apiPart.GameLevels))
            {
                // Levels that the server lacks are kept, and server levels missing here are not
                // added. Passing null to TakeIds means rows and words only take ids and are never
                // created.
                GameLevel level = Find(part.GameLevels, apiLevel);
                if (level != null)
                {
                    level.Id = apiLevel.Id;
                    TakeIds(level.TileRows, apiLevel.TileRows, null);
                    TakeIds(level.Words, apiLevel.Words, null);
                }
            }
        }

        private static GamePart NewPart(WebApi.GamePart apiPart, List<Tile> tiles)
        {
            return WithId(new GamePart
            {
                Username = apiPart.Username,
                CreatedDateUtc = apiPart.CreatedDateUtc ?? DateTime.UtcNow,
                Platform = apiPart.Platform,
                Version = apiPart.Version,
                States = OrEmpty(apiPart.States).Select(NewState).ToList(),
                GameLevels = OrEmpty(apiPart.GameLevels).Select(x => WithId(new GameLevel
                {
                    Level = x.Level ?? 0,
                    Score = x.Score ?? 0,
                    AddedRowCount = x.AddedRowCount ?? 0,
                    RemainingSeconds = x.RemainingSeconds ?? 0,
                    AddRowInterval = x.AddRowInterval ?? 0,
                    FinishedTimeUtc = x.FinishedTimeUtc,
                    TileRows = OrEmpty(x.TileRows).Select(y => NewTileRow(y, tiles)).ToList(),
                    Words = OrEmpty(x.Words).Select(y => WithId(new Word(ToTiles(y.Tiles, tiles), 0)
                    {
                        CreatedDateUtc = y.CreatedDateUtc,
                        WordStatus = ToEnum<Word.WordStatuses>(y.WordStatus)
                    }, y)).ToList()
                }, x)).ToList()
            }, apiPart);
        }

        private static TileRow NewTileRow(WebApi.TileRow apiRow, List<Tile> tiles)
        {
            TileRow row = WithId(new TileRow { Index = apiRow.Index ?? 0 }, apiRow);
            // ToIndexes drops trailing empty slots, so a shorter list fills only the front of the
            // row's Tiles array.
            ToTiles(apiRow.Tiles, tiles).CopyTo(row.Tiles);
            return row;
        }

        private static Opponent NewOpponent(WebApi.Opponent apiOpponent)
        {
            return WithId(new Opponent { Username = apiOpponent.Username }, apiOpponent);
        }

        private static State NewState(WebApi.State apiState)
        {
            // A missing message becomes an empty string.
            return WithId(new State { Value = ToEnum<State.States>(apiState.Value), Message = apiState.Message ?? "" }, apiState);
        }

        private static Message.MessageState NewMessageState(WebApi.Message.State apiState)
        {
            return WithId(new Message.MessageState { Value = ToEnum<Message.MessageState.States>(apiState.Value) }, apiState);
        }

        // sets the server's ids on the local objects the answer names; adds the others if create is given
        private static void TakeIds<T, TApi>(ICollection<T> items, List<TApi> apiItems, Func<TApi, T> create)
            where T : Item
            where TApi : WebApi.Item
        {
            foreach (TApi apiItem in OrEmpty(apiItems))
            {
                // An item sent as new matches the server item through its CreateId, the negative
                // id it had here.
                T item = Find(items, apiItem);
                if (item != null)
                {
                    item.Id = apiItem.Id;
                }
                else if (create != null)
                {
                    items.Add(create(apiItem));
                }
            }
        }

        private static T Find<T>(IEnumerable<T> items, WebApi.Item apiItem) where T : Item
        {
            // Either id can match. An apiItem with no CreateId can only match by Id, since
            // comparing to null is false.
            return items?.FirstOrDefault(x => x.Id == apiItem.Id || x.Id == apiItem.CreateId);
        }

        private static T SameId<T>(IEnumerable<T> items, WebApi.Item apiItem) where T : Item
        {
            return items?.FirstOrDefault(x => x.Id == apiItem.Id);
        }

        private static bool Unknown(IEnumerable<WebApi.Item> apiItems, IEnumerable<Item> items)
        {
            // A null server list gives false. A null local list makes every server item unknown,
            // so the result is true when the server lists any item.
            return apiItems?.Any(x => SameId(items, x) == null) == true;
        }

        private static TApi WithIds<TApi>(TApi apiItem, Item item) where TApi : WebApi.Item
        {
            // For example, local Id 12 is sent as Id 12 with CreateId null, and local Id -4 as
            // NEW_ID with CreateId -4. Id 0 also counts as new.
            apiItem.Id = item.Id > 0 ? item.Id : WebApi.Item.NEW_ID;
            apiItem.CreateId = item.Id > 0 ? (int?)null : item.Id;
            return apiItem;
        }

        private static T WithId<T>(T item, WebApi.Item apiItem) where T : Item
        {
            // Only the id is taken from the server object; the caller sets the other fields.
            item.Id = apiItem.Id;
            return item;
        }

        // enums map by name: the model's State.States are ordered differently from WebApi's
        private static T ToEnum<T>(Enum value) where T : struct, Enum
        {
            // A null value gives the enum's zero value. A name that the target enum lacks makes
            // Enum.Parse throw.
            return value == null ? default : Enum.Parse<T>(value.ToString());
        }

        private static List<T> OrEmpty<T>(List<T> list)
        {
            // A missing list is treated as empty, so the loops and Selects skip it.
            return list ?? new List<T>();
        }
    }
}
