// Stand-in for the game's server: the in-memory store (users, sessions, games, messages, push
// addresses) and the rules of the calls, on the JSON shapes of DoDaWord.Common.WebApi.
using System;
using System.Collections.Generic;
using System.Linq;
using DoDaWord.Common;
using Newtonsoft.Json;

namespace GameServer
{
    /// <summary>
    /// Everything the server stand-in knows, in memory. One instance (a DI singleton); every
    /// call holds SyncRoot while it reads or changes the lists. The lists hold the stored
    /// objects themselves: CreateId is always null on them.
    /// </summary>
    public sealed class GameStore
    {
        public const string Anyone = "--ANYONE--";

        private static readonly StringComparer s_names = StringComparer.OrdinalIgnoreCase;
        private int _lastId;

        public object SyncRoot { get; } = new object();

        /// <summary>Registered users: Name, Password (the registered one), Email.</summary>
        public List<WebApi.User> Users { get; } = new List<WebApi.User>();

        /// <summary>Session token (the cookie's value) → username.</summary>
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();

        public List<WebApi.Game> Games { get; } = new List<WebApi.Game>();

        public List<WebApi.Message> Messages { get; } = new List<WebApi.Message>();

        /// <summary>Push addresses, one per DeviceId.</summary>
        public List<WebApi.DeviceSettings> DeviceSettings { get; } = new List<WebApi.DeviceSettings>();

        /// <summary>The last id given out (one counter for every kind of object).</summary>
        public int LastId
        {
            get { lock (SyncRoot) { return _lastId; } }
        }

        public WebApi.User FindUser(string name)
        {
            lock (SyncRoot)
            {
                return Users.FirstOrDefault(x => s_names.Equals(x.Name, name));
            }
        }

        /// <summary>Registers a user; returns the error text, or null when it was created.</summary>
        public string AddUser(string name, string password, string email = null)
        {
            lock (SyncRoot)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return "Username can't be empty.";
                }
                if (FindUser(name) != null)
                {
                    return "Username " + name + " is already taken.";
                }
                Users.Add(new WebApi.User { Name = name, Password = password ?? "", Email = email });
                return null;
            }
        }

        /// <summary>The candidate name if no user has it, else the first free of N1, N2, ...</summary>
        public string FreeName(string candidate)
        {
            lock (SyncRoot)
            {
                string name = candidate;
                for (int i = 1; FindUser(name) != null; i++)
                {
                    name = candidate + i;
                }
                return name;
            }
        }

        /// <summary>Checks name and password; returns the stored name, or null.</summary>
        public string CheckLogon(string name, string password)
        {
            lock (SyncRoot)
            {
                WebApi.User user = FindUser(name);
                return user != null && user.Password == (password ?? "") ? user.Name : null;
            }
        }

        /// <summary>
        /// Stores posted games for the session user and answers them as now stored, in request
        /// order, with CreateId on the objects created by this call.
        /// </summary>
        public List<WebApi.Game> PostGames(string username, IEnumerable<WebApi.Game> games)
        {
            lock (SyncRoot)
            {
                var created = new Dictionary<WebApi.Item, int?>();
                var answer = new List<WebApi.Game>();
                foreach (WebApi.Game game in games ?? Enumerable.Empty<WebApi.Game>())
                {
                    if (game == null)
                    {
                        continue;
                    }
                    WebApi.Game stored = FindGame(game);
                    if (stored == null)
                    {
                        if (game.Guid == Guid.Empty)
                        {
                            game.Guid = Guid.NewGuid();
                        }
                        game.Opponents ??= new List<WebApi.Opponent>();
                        game.Tiles ??= new List<WebApi.Tile>();
                        game.GameParts ??= new List<WebApi.GamePart>();
                        foreach (WebApi.Item item in GameItems(game))
                        {
                            AssignId(item, created);
                        }
                        Games.Add(game);
                        stored = game;
                    }
                    else
                    {
                        WebApi.GamePart part = game.GameParts?.FirstOrDefault(x => s_names.Equals(x?.Username, username));
                        if (part != null)
                        {
                            foreach (WebApi.Item item in PartItems(part))
                            {
                                AssignId(item, created);
                            }
                            stored.GameParts ??= new List<WebApi.GamePart>();
                            int index = stored.GameParts.FindIndex(x => s_names.Equals(x?.Username, username));
                            if (index >= 0)
                            {
                                stored.GameParts[index] = part;
                            }
                            else
                            {
                                stored.GameParts.Add(part);
                            }
                        }
                    }
                    answer.Add(stored);
                }
                return CloneWithCreateIds(answer, created);
            }
        }

        /// <summary>
        /// The user's active games (a part or a named opponent) and the open "--ANYONE--" games
        /// of others that still lack a second player, minus the ignored Guids, at most count.
        /// </summary>
        public List<WebApi.Game> GetGames(string username, bool onlyActive, int count, ICollection<Guid> ignore, bool onlyIds)
        {
            lock (SyncRoot)
            {
                List<WebApi.Game> games = Games
                    .Where(x => !onlyActive || IsActive(x))
                    .Where(x => !ignore.Contains(x.Guid))
                    .Where(x => IsUsersGame(x, username) || IsOpenForAnyone(x))
                    .Take(Math.Max(count, 0))
                    .ToList();
                return onlyIds ? games.Select(IdsOnly).ToList() : Clone(games);
            }
        }

        public List<WebApi.Message> GetMessages(string username, bool onlyIds)
        {
            lock (SyncRoot)
            {
                List<WebApi.Message> messages = Messages
                    .Where(x => s_names.Equals(x.FromUsername, username) || s_names.Equals(x.ToUsername, username))
                    .ToList();
                return onlyIds ? messages.Select(IdsOnly).ToList() : Clone(messages);
            }
        }

        /// <summary>
        /// Stores new messages (Id &lt;= 0 or unknown) and adds new states (Id &lt;= 0) to known
        /// ones; answers the posted messages as now stored, with CreateIds on created objects.
        /// </summary>
        public List<WebApi.Message> PostMessages(string username, IEnumerable<WebApi.Message> messages)
        {
            lock (SyncRoot)
            {
                var created = new Dictionary<WebApi.Item, int?>();
                var answer = new List<WebApi.Message>();
                foreach (WebApi.Message message in messages ?? Enumerable.Empty<WebApi.Message>())
                {
                    if (message == null)
                    {
                        continue;
                    }
                    WebApi.Message stored = message.Id > 0 ? Messages.FirstOrDefault(x => x.Id == message.Id) : null;
                    if (stored == null)
                    {
                        message.FromUsername ??= username;
                        message.CreateDate ??= DateTime.UtcNow;
                        message.States = (message.States ?? new List<WebApi.Message.State>()).Where(x => x != null).ToList();
                        AssignId(message, created);
                        message.States.ForEach(x => AssignId(x, created));
                        Messages.Add(message);
                        stored = message;
                    }
                    else
                    {
                        stored.States ??= new List<WebApi.Message.State>();
                        foreach (WebApi.Message.State state in (message.States ?? new List<WebApi.Message.State>()).Where(x => x != null && x.Id <= 0))
                        {
                            AssignId(state, created);
                            stored.States.Add(state);
                        }
                    }
                    answer.Add(stored);
                }
                return CloneWithCreateIds(answer, created);
            }
        }

        /// <summary>Stores each push address, replacing the one stored for the same DeviceId.</summary>
        public void SetDeviceSettings(string username, IEnumerable<WebApi.DeviceSettings> items)
        {
            lock (SyncRoot)
            {
                foreach (WebApi.DeviceSettings item in (items ?? Enumerable.Empty<WebApi.DeviceSettings>()).Where(x => x != null))
                {
                    item.UserName ??= username;
                    DeviceSettings.RemoveAll(x => x.DeviceId == item.DeviceId);
                    DeviceSettings.Add(item);
                }
            }
        }

        /// <summary>A game is active when some part's last state is RUNNING and none is CANCELED or ERROR.</summary>
        public static bool IsActive(WebApi.Game game)
        {
            List<WebApi.State.States?> last = (game.GameParts ?? new List<WebApi.GamePart>())
                .Select(x => x?.States?.LastOrDefault()?.Value)
                .ToList();
            return last.Contains(WebApi.State.States.RUNNING)
                && !last.Contains(WebApi.State.States.CANCELED)
                && !last.Contains(WebApi.State.States.ERROR);
        }

        private static bool IsUsersGame(WebApi.Game game, string username)
        {
            return (game.GameParts ?? new List<WebApi.GamePart>()).Any(x => s_names.Equals(x?.Username, username))
                || (game.Opponents ?? new List<WebApi.Opponent>()).Any(x => s_names.Equals(x?.Username, username));
        }

        private static bool IsOpenForAnyone(WebApi.Game game)
        {
            return (game.Opponents ?? new List<WebApi.Opponent>()).Any(x => x?.Username == Anyone)
                && (game.GameParts?.Count ?? 0) < 2;
        }

        private WebApi.Game FindGame(WebApi.Game game)
        {
            if (game.Guid != Guid.Empty)
            {
                return Games.FirstOrDefault(x => x.Guid == game.Guid);
            }
            return game.Id > 0 ? Games.FirstOrDefault(x => x.Id == game.Id) : null;
        }

        // An object sent with Id <= 0 gets the next id and is remembered with the CreateId it
        // came with; a positive id is kept (and the counter moves past it).
        private void AssignId(WebApi.Item item, Dictionary<WebApi.Item, int?> created)
        {
            if (item.Id <= 0)
            {
                created[item] = item.CreateId;
                item.Id = ++_lastId;
            }
            else
            {
                _lastId = Math.Max(_lastId, item.Id);
            }
            item.CreateId = null;
        }

        private static IEnumerable<WebApi.Item> GameItems(WebApi.Game game)
        {
            yield return game;
            foreach (WebApi.Item item in NotNull(game.Opponents).Concat<WebApi.Item>(NotNull(game.Tiles)))
            {
                yield return item;
            }
            foreach (WebApi.Item item in NotNull(game.GameParts).SelectMany(PartItems))
            {
                yield return item;
            }
        }

        private static IEnumerable<WebApi.Item> PartItems(WebApi.GamePart part)
        {
            yield return part;
            foreach (WebApi.State state in NotNull(part.States))
            {
                yield return state;
            }
            foreach (WebApi.GameLevel level in NotNull(part.GameLevels))
            {
                yield return level;
                foreach (WebApi.Item item in NotNull(level.TileRows).Concat<WebApi.Item>(NotNull(level.Words)))
                {
                    yield return item;
                }
            }
        }

        private static IEnumerable<T> NotNull<T>(IEnumerable<T> items) where T : class
        {
            return (items ?? Enumerable.Empty<T>()).Where(x => x != null);
        }

        private static List<TOut> Ids<TIn, TOut>(List<TIn> items, Func<TIn, TOut> project) where TIn : class
        {
            return items?.Select(x => x == null ? default : project(x)).ToList();
        }

        private static WebApi.Game IdsOnly(WebApi.Game game)
        {
            return new WebApi.Game
            {
                Id = game.Id,
                Guid = game.Guid,
                Opponents = Ids(game.Opponents, x => new WebApi.Opponent { Id = x.Id }),
                Tiles = Ids(game.Tiles, x => new WebApi.Tile { Id = x.Id }),
                GameParts = Ids(game.GameParts, x => new WebApi.GamePart
                {
                    Id = x.Id,
                    States = Ids(x.States, y => new WebApi.State { Id = y.Id }),
                    GameLevels = Ids(x.GameLevels, y => new WebApi.GameLevel
                    {
                        Id = y.Id,
                        TileRows = Ids(y.TileRows, z => new WebApi.TileRow { Id = z.Id }),
                        Words = Ids(y.Words, z => new WebApi.Word { Id = z.Id })
                    })
                })
            };
        }

        private static WebApi.Message IdsOnly(WebApi.Message message)
        {
            return new WebApi.Message
            {
                Id = message.Id,
                States = Ids(message.States, x => new WebApi.Message.State { Id = x.Id })
            };
        }

        private static T Clone<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        // Answers are detached copies; CreateId is set on the stored objects only while copying.
        private static T CloneWithCreateIds<T>(T value, Dictionary<WebApi.Item, int?> created)
        {
            foreach (KeyValuePair<WebApi.Item, int?> pair in created)
            {
                pair.Key.CreateId = pair.Value;
            }
            try
            {
                return Clone(value);
            }
            finally
            {
                foreach (WebApi.Item item in created.Keys)
                {
                    item.CreateId = null;
                }
            }
        }
    }
}
