extern alias GameServerAlias;

using System;
using System.Collections.Generic;
using System.Linq;
using DoDaWord.Common;
using DoDaWord.Common.Model;
using DoDaWord.Common.Parser;
using GameServerAlias::GameServer;
using Newtonsoft.Json;
using Xunit;
using ServerApi = GameServerAlias::DoDaWord.Common.WebApi;

namespace DoDaWord.Tests
{
    /// <summary>The transcoder's id mapping and OnlyIds comparison, against the server stand-in's store.</summary>
    public class ApiTranscoderTests
    {
        /// <summary>
        /// For each kind, adds one object with id 9999 to a server answer; the local game has never
        /// seen that id. The "state", "level", "row" and "word" entries index GameParts[0] and
        /// GameLevels[0], so the answer must hold at least one part with one level, which NewGame
        /// provides.
        /// </summary>
        private static readonly Dictionary<string, Action<WebApi.Game>> s_newOnServer = new Dictionary<string, Action<WebApi.Game>>
        {
            ["opponent"] = x => x.Opponents.Add(new WebApi.Opponent { Id = 9999 }),
            ["tile"] = x => x.Tiles.Add(new WebApi.Tile { Id = 9999 }),
            ["part"] = x => x.GameParts.Add(new WebApi.GamePart { Id = 9999 }),
            ["state"] = x => x.GameParts[0].States.Add(new WebApi.State { Id = 9999 }),
            ["level"] = x => x.GameParts[0].GameLevels.Add(new WebApi.GameLevel { Id = 9999 }),
            ["row"] = x => x.GameParts[0].GameLevels[0].TileRows.Add(new WebApi.TileRow { Id = 9999 }),
            ["word"] = x => x.GameParts[0].GameLevels[0].Words.Add(new WebApi.Word { Id = 9999 }),
        };

        /// <summary>
        /// LastId is read before and after a post to show whether the store handed out any new id.
        /// </summary>
        private readonly GameStore _store = new GameStore();

        [Fact]
        public void NewObjectsGoWithCreateIdsAndTakeTheServersIdsAlsoOnTileCopiesReadFromFile()
        {
            var original = NewGame("me");
            // The JSON round trip gives a game whose row and word tiles come back as separate
            // objects from those in game.Tiles, as when a game is read from a file; the transcoder
            // must still map them to indices.
            var game = JsonConvert.DeserializeObject<Game>(JsonConvert.SerializeObject(original));
            game.MyUsername = "me";
            var sent = new ApiTranscoder { Username = "me" }.GamesToApiGames(new[] { game }, null).Single();
            // A new game goes out with Id NEW_ID and its local id in CreateId, so the store's
            // answer can be matched back to this object.
            Assert.Equal((WebApi.Item.NEW_ID, game.Id), (sent.Id, sent.CreateId.Value));
            // Row and word tiles go as indices into game.Tiles: tiles a..e give 0..4, and the word
            // [c, a] gives {2, 0}.
            Assert.Equal(new int?[] { 0, 1, 2, 3, 4 }, sent.GameParts[0].GameLevels[0].TileRows[0].Tiles);
            Assert.Equal(new int?[] { 2, 0 }, sent.GameParts[0].GameLevels[0].Words[0].Tiles);

            // After mapping the answer, every id is positive and matches the answer's ids in Ids'
            // order, tiles included.
            var answer = Post("me", game).Single();
            Assert.All(Ids(game), x => Assert.True(x > 0));
            Assert.Equal(Ids(answer), Ids(game));

            // The game now carries its server id, so a second conversion sends that id and no
            // CreateId; posting it again must leave LastId unchanged.
            var again = new ApiTranscoder { Username = "me" }.GamesToApiGames(new[] { game }, null).Single();
            Assert.Equal((game.Id, (int?)null), (again.Id, again.CreateId));
            var lastId = _store.LastId;
            Post("me", game);
            Assert.Equal(lastId, _store.LastId);
        }

        [Fact]
        public void OnlyIdsFindsNoDifferenceWhenTheServerHasNothingNew()
        {
            // Right after a post the store holds just what the client has, so OnlyIds finds
            // nothing.
            var game = NewGame("me", "you");
            Post("me", game);
            Assert.False(OnlyIds(game, _store.GetGames("me", true, 100, new HashSet<Guid>(), true)));
            // A level added only locally is still no difference: OnlyIds looks for objects the
            // server has and the client lacks.
            game.MyGamePart.GameLevels.Add(new GameLevel(2, 7));
            Assert.False(OnlyIds(game, _store.GetGames("me", true, 100, new HashSet<Guid>(), true)));
        }

        [Theory]
        [InlineData("game")]
        [InlineData("opponent")]
        [InlineData("tile")]
        [InlineData("part")]
        [InlineData("state")]
        [InlineData("level")]
        [InlineData("row")]
        [InlineData("word")]
        public void OnlyIdsFlagsAServerIdUnknownHereAndChangesNothing(string kind)
        {
            var game = NewGame("me", "you");
            Post("me", game);
            var ids = Ids(game).ToList();
            var answer = Convert<List<WebApi.Game>>(_store.GetGames("me", true, 100, new HashSet<Guid>(), true));
            // For "game", the answer's game gets an unknown id and a new Guid, so it matches no
            // local game.
            if (kind == "game")
            {
                answer[0].Id = 9999;
                answer[0].Guid = Guid.NewGuid();
            }
            else
            {
                s_newOnServer[kind](answer[0]);
            }
            // The list is passed in so it can be checked afterwards: in OnlyIds mode it must keep
            // exactly the ids it had.
            var games = new List<Game> { game };
            Assert.True(OnlyIds(game, answer, games));
            Assert.Equal(ids, Ids(games.Single()));
        }

        [Fact]
        public void FullTakesTheOtherPlayersPartFromTheServerAndKeepsMyLocalPlay()
        {
            var mine = NewGame("me", "you");
            Post("me", mine);
            // A JSON copy of my posted game shares its server ids; adding a part for "you" and
            // posting it as "you" puts the other player's play on the server.
            var theirs = Convert<Game>(mine);
            theirs.MyUsername = "you";
            // The row holds tiles a and c at positions 0 and 2 and nulls elsewhere; the last
            // assertion checks that the nulls survive the trip.
            theirs.GameParts.Add(new GamePart("you", "2.0.49.1", "UWP") { GameLevels = { new GameLevel(1, 7) { Score = 3, TileRows = { new TileRow { Tiles = { [0] = theirs.Tiles.First(), [2] = theirs.Tiles.ElementAt(2) } } } } } });
            var games = new List<Game> { mine };
            // Two rounds, 3 then 8, show that a later opponent score replaces one already taken.
            foreach (var score in new[] { 3, 8 })
            {
                theirs.MyGamePart.GameLevels.Single().Score = score;
                Post("you", theirs);
                // My local score 4 is set before each read-back and must survive it, though the
                // server holds my level's score from the first post.
                mine.MyGamePart.GameLevels.Last().Score = 4;
                new ApiTranscoder { Username = "me" }.ApiGamesToGames(Convert<List<WebApi.Game>>(_store.GetGames("me", true, 100, new HashSet<Guid>(), false)), games);
                Assert.Equal(score, games.Single().OpponentParts.Single().GetScore());
                Assert.Equal(4, mine.MyGamePart.GetScore());
                Assert.Equal(new[] { "a", null, "c", null, null }, games.Single().OpponentParts.Single().GameLevels.Single().TileRows.Single().Tiles.Select(x => x?.LcLetter));
            }
        }

        [Fact]
        public void MessagesTakeTheServersIdsAndOnlyIdsFlagsNewStates()
        {
            var message = new Message { CreateDate = DateTime.UtcNow, FromUsername = "me", ToUsername = "you", Text = "hi" };
            message.States.Add(new Message.MessageState { Value = Message.MessageState.States.Displayed });
            var messages = new List<Message> { message };
            var transcoder = new ApiTranscoder { Username = "me" };
            // A new message goes out like a new game: NEW_ID, with its local id in CreateId.
            var sent = transcoder.MessagesToApiMessages(messages, null).Single();
            Assert.Equal((WebApi.Item.NEW_ID, message.Id), (sent.Id, sent.CreateId.Value));
            var answer = Convert<List<WebApi.Message>>(_store.PostMessages("me", Convert<List<ServerApi.Message>>(new[] { sent })));
            transcoder.ApiMessagesToMessages(answer, messages);
            // Mapping the answer puts the server ids on both the message and its one state.
            Assert.Equal((answer[0].Id, answer[0].States[0].Id), (message.Id, message.States.Single().Id));
            Assert.True(message.Id > 0);

            Assert.False(OnlyIds(messages));
            // A state added straight into the store stands for one made on the server; OnlyIds
            // flags it but must not add it locally.
            _store.Messages[0].States.Add(new ServerApi.Message.State { Id = 9999, Value = ServerApi.Message.State.States.Deleted });
            Assert.True(OnlyIds(messages));
            Assert.Single(message.States);
        }

        /// <summary>
        /// Builds five one-point tiles a..e, one level-1 level with one row of all five and the
        /// word [c, a], in a part for the user. The opponent is added only when given.
        /// </summary>
        private static Game NewGame(string user, string opponent = null)
        {
            var game = new Game { MyUsername = user, Dictionary = Game.Dictionarys.English, StartLevel = Game.StartLevels.Easy };
            game.Tiles = "abcde".Select(x => new Tile { LcLetter = x.ToString(), Points = 1, LetterCount = 1 }).ToList();
            if (opponent != null)
            {
                game.Opponents.Add(new Opponent { Username = opponent });
            }
            var tiles = game.Tiles.ToList();
            var level = new GameLevel(1, 7);
            level.TileRows.Add(new TileRow { Index = 0, Tiles = tiles.ToArray() });
            level.Words.Add(new Word(new List<Tile> { tiles[2], tiles[0] }, 30));
            var part = new GamePart(user, "2.0.49.1", "UWP");
            part.GameLevels.Add(level);
            game.GameParts.Add(part);
            return game;
        }

        // Posts the games as over HTTP (JSON both ways) and maps the answer back onto them.
        private List<WebApi.Game> Post(string user, params Game[] games)
        {
            var transcoder = new ApiTranscoder { Username = user };
            // Both directions go through JSON, so client and server types share only their wire
            // shape, as over HTTP.
            var answer = Convert<List<WebApi.Game>>(_store.PostGames(user, Convert<List<ServerApi.Game>>(transcoder.GamesToApiGames(games, null))));
            transcoder.ApiGamesToGames(answer, games);
            return answer;
        }

        /// <summary>
        /// Runs a transcoder in OnlyIds mode and returns its ObjectsDiffer. When no list is given,
        /// a new list holding just the game is used.
        /// </summary>
        private static bool OnlyIds(Game game, object answer, ICollection<Game> games = null)
        {
            var transcoder = new ApiTranscoder { Username = game.MyUsername, ResultType = ApiTranscoder.ResultTypes.OnlyIds };
            transcoder.ApiGamesToGames(Convert<List<WebApi.Game>>(answer), games ?? new List<Game> { game });
            return transcoder.ObjectsDiffer;
        }

        private bool OnlyIds(List<Message> messages)
        {
            var transcoder = new ApiTranscoder { Username = "me", ResultType = ApiTranscoder.ResultTypes.OnlyIds };
            // Compares the store's current messages for "me" with the given local list.
            transcoder.ApiMessagesToMessages(Convert<List<WebApi.Message>>(_store.GetMessages("me", true)), messages);
            return transcoder.ObjectsDiffer;
        }

        /// <summary>
        /// Crosses between client and server-assembly types that share a JSON shape; used on one
        /// type, it also gives a deep copy.
        /// </summary>
        private static T Convert<T>(object value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        // Every id of the game, rows' and words' tiles as the ids of the tiles they name.
        private static IEnumerable<int> Ids(Game game)
        {
            return new[] { game.Id }.Concat(game.Opponents.Select(x => x.Id)).Concat(game.Tiles.Select(x => x.Id))
                .Concat(game.GameParts.SelectMany(x => new[] { x.Id }.Concat(x.States.Select(y => y.Id)).Concat(x.GameLevels.SelectMany(y => new[] { y.Id }
                    .Concat(y.TileRows.SelectMany(z => new[] { z.Id }.Concat(z.Tiles.Select(t => t.Id))))
                    .Concat(y.Words.SelectMany(z => new[] { z.Id }.Concat(z.Tiles.Where(t => t != null).Select(t => t.Id))))))));
        }

        /// <summary>
        /// The answer names row and word tiles by index, so each index is looked up in game.Tiles.
        /// This gives the same sequence the local overload builds from tile objects.
        /// </summary>
        private static IEnumerable<int> Ids(WebApi.Game game)
        {
            return new[] { game.Id }.Concat(game.Opponents.Select(x => x.Id)).Concat(game.Tiles.Select(x => x.Id))
                .Concat(game.GameParts.SelectMany(x => new[] { x.Id }.Concat(x.States.Select(y => y.Id)).Concat(x.GameLevels.SelectMany(y => new[] { y.Id }
                    .Concat(y.TileRows.SelectMany(z => new[] { z.Id }.Concat(z.Tiles.Select(t => game.Tiles[t.Value].Id))))
                    .Concat(y.Words.SelectMany(z => new[] { z.Id }.Concat(z.Tiles.Select(t => game.Tiles[t.Value].Id))))))));
        }
    }
}
