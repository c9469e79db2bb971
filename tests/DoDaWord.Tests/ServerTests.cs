/*
 * Plays the game's server jobs on the console device against the server fixture's store. Covered
 * are first-start registration and logon, posting a level, anyone and selected-opponent games,
 * cancelling, messages and push notices. Several tests run two devices one after another. Passing
 * folder: makes the later device start in an earlier one's folder, so it comes back with that
 * device's saved state. ServerGame and ServerMessages read the store directly, to check what the
 * app sent without going through its screens.
 */
extern alias GameServerAlias;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DoDaWord.Common.Model;
using Xunit;
using ServerApi = GameServerAlias::DoDaWord.Common.WebApi;

namespace DoDaWord.Tests
{
    /// <summary>The game's server jobs, played on the console device against the server stand-in.</summary>
    [Collection("device")]
    public class ServerTests
    {
        private ServerFixture _server;

        public ServerTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void FirstStartRefusesAnEmptyUsernameThenRegistersTheSuggestedOne()
        {
            // A device without a username starts as a first start, beginning with the dictionary
            // choice.
            using (var device = new TestDevice(_server))
            {
                device.WaitFor("Select dictionary");
                device.Tap("English");
                device.WaitFor("Use exisiting credentials...");
                // Entry 1 is cleared, so Register then Skip must fail on the empty username.
                device.Do("type 1 ");
                device.Tap("Register");
                device.Tap("Skip");
                device.WaitFor("label: Username can't be empty.");
                device.Tap("Ok");
                var screen = device.WaitFor("Use exisiting credentials...");
                // After the error the page again holds a suggested name and password, which are
                // registered; CheckLogon returns the name for them.
                var name = Entry(screen, 1);
                var password = Entry(screen, 2);
                device.Tap("Register");
                device.Tap("Skip");
                device.WaitFor($"Registration completed! |  | Username: {name}. | Password: {password}");
                Assert.Equal(name, _server.Store.CheckLogon(name, password));
            }
        }

        [Fact]
        public void FirstStartLogsOnWithExistingCredentialsAfterAWrongPassword()
        {
            var user = _server.NewUser();
            using (var device = new TestDevice(_server))
            {
                device.WaitFor("Select dictionary");
                device.Tap("English");
                // The first try fails and its error dialog is closed; the second uses the default
                // password "pw" and logs on.
                foreach (var password in new[] { "wrong", "pw" })
                {
                    device.Tap("Use exisiting credentials...");
                    device.WaitFor("Please enter your existing credentials.");
                    device.Do("type 1 " + user);
                    device.Do("type 2 " + password);
                    device.Tap("Ok");
                    device.Tap("Skip");
                    if (password == "wrong")
                    {
                        device.WaitFor("label: Save failed: Wrong username or password.");
                        device.Tap("Ok");
                    }
                }
                device.WaitFor($"Registration completed! |  | Username: {user}. | Password: pw");
            }
        }

        [Fact]
        public void FinishedLevelIsPostedAndReadBackInAFreshFolder()
        {
            var user = _server.NewUser();
            using (var device = new TestDevice(_server, user))
            {
                StartGame(device, "--MYSELF--");
                var game = FinishLevel(device, 7);
                // Waits until the level has a server id and the game button no longer reads
                // "Unsent!"; only then does the level surely reach the second device.
                device.Until(() => game.MyGamePart.GameLevels.First().Id > 0 && !game.GetGameBtnText().Contains("Unsent!"));
            }
            // No folder is passed, so the second device starts in a new folder and reads the game
            // only from the server.
            using (var device = new TestDevice(_server, user))
            {
                device.Until(() => device.App.GameMgr.Games.Any());
                device.Tap("Games");
                device.WaitFor("button: Me: 7 (Run)");
            }
        }

        [Fact]
        public void AnyoneGameIsTakenByASecondPlayerAndTheFirstPlaysOn()
        {
            var first = _server.NewUser("first");
            var second = _server.NewUser("second");
            var folder = StartAnyoneGame(first);
            using (var device = new TestDevice(_server, second))
            {
                // The second player sees the first one's game with both scores 0 and plays level 1
                // to 5.
                StartGame(device, $"Me: 0 - {first}: 0 (Run/Run)");
                device.Tap("Yes");
                FinishLevel(device, 5);
                device.Tap("Tap here to continue");
                device.WaitFor("You have to wait until opponent has played the level.");
            }
            // Back in the first device's folder, the game shows the second player's 5, and the
            // first player's part still holds just level 1.
            using (var device = new TestDevice(_server, first, folder: folder))
            {
                StartGame(device, $"Me: 0 - {second}: 5 (Run/Run)");
                device.Tap("Yes");
                var game = device.RunningGame();
                Assert.Equal(1, game.MyGamePart.GameLevels.Single().Level);
            }
        }

        [Fact]
        public void SelectListsOtherMatchingPlayersAndStartsOnlyAgainstAnotherKnownOne()
        {
            // Both names start with "opp", so typing "opp" lists the other user but not the one
            // logged on.
            var me = _server.NewUser("opp");
            var other = _server.NewUser("opp");
            string folder;
            using (var device = new TestDevice(_server, me))
            {
                StartGame(device, "--SELECT--");
                device.WaitFor("page: DoDaWord - Opponents");
                device.Do("type 1 opp");
                Assert.DoesNotContain("button: " + me, device.WaitFor("button: " + other));
                // An unknown name and my own name are each refused with their own message before
                // the real start.
                foreach (var (name, error) in new[] { ("nobody", "User: nobody doesn't exist."), (me, "You cant start a multiplayer game against yourself.") })
                {
                    device.Do("show");
                    device.Do("type 1 " + name);
                    device.Tap("Start");
                    device.WaitFor(error);
                    device.Tap("Ok");
                }
                device.Do("show");
                device.Do("type 1 opp");
                device.Tap(other);
                device.Tap("Start");
                device.WaitFor("page: DoDaWord - Game");
                // Polls the store until the game holds the other user as its single opponent.
                device.Until(() => ServerGame(me)?.Opponents.Single().Username == other);
                folder = device.Folder;
            }
            using (var device = new TestDevice(_server, me, folder: folder))
            {
                // A new device in the same folder has the chosen opponent saved in its settings.
                Assert.Equal(new[] { other }, device.OnMainLoop(() => device.App.Settings.Opponents));
            }
        }

        [Fact]
        public void CancelingAnOfferedGameCancelsItOnTheServer()
        {
            var first = _server.NewUser("first");
            var second = _server.NewUser("second");
            // The game is offered by the first user to the second, posted straight into the store
            // with only the first user's running part.
            _server.Store.PostGames(first, new List<ServerApi.Game>
            {
                new ServerApi.Game
                {
                    Dictionary = ServerApi.Dictionaries.English,
                    StartLevel = ServerApi.StartLevels.Easy,
                    Opponents = new List<ServerApi.Opponent> { new ServerApi.Opponent { Username = second } },
                    GameParts = new List<ServerApi.GamePart>
                    {
                        new ServerApi.GamePart { Username = first, States = new List<ServerApi.State> { new ServerApi.State { Value = ServerApi.State.States.RUNNING } } }
                    }
                }
            });
            using (var device = new TestDevice(_server, second))
            {
                StartGame(device, $"Me: 0 - {first}: 0 (Run/Run)");
                device.Tap("Cancel the game");
                device.Until(() => ServerGame(second)?.GameParts.Any(x => x.Username == second && x.States.Last().Value == ServerApi.State.States.CANCELED) == true);
                // After the cancel, the first user's game list from the store no longer holds this
                // game.
                Assert.Empty(_server.Store.GetGames(first, true, 100, new HashSet<Guid>(), false).Where(x => x.Guid == ServerGame(first).Guid));
            }
        }

        [Fact]
        public void AGameTheOtherPlayerCancelsLeavesTheFirstPlayersRunningGames()
        {
            var first = _server.NewUser("first");
            var second = _server.NewUser("second");
            var folder = StartAnyoneGame(first);
            using (var device = new TestDevice(_server, second))
            {
                StartGame(device, $"Me: 0 - {first}: 0 (Run/Run)");
                device.Tap("Cancel the game");
                device.Until(() => ServerGame(second)?.GameParts.Any(x => x.Username == second && x.States.Last().Value == ServerApi.State.States.CANCELED) == true);
            }
            using (var device = new TestDevice(_server, first, folder: folder))
            {
                // The first device, back in its folder, removes the cancelled game's file; the
                // test waits until the Games folder is empty.
                device.Until(() => !Directory.EnumerateFiles(Path.Combine(folder, "Games")).Any());
                device.Tap("Games");
                Assert.DoesNotContain("(Run/", device.WaitFor("page: DoDaWord - Games"));
            }
        }

        [Fact]
        public void MessageReachesThePlayerWhoRepliesAndDeletesIt()
        {
            var sender = _server.NewUser("from");
            var receiver = _server.NewUser("to");
            // The message is put straight into the store, so the receiver's device finds it at
            // start.
            _server.Store.PostMessages(sender, new List<ServerApi.Message> { new ServerApi.Message { ToUsername = receiver, Text = "Hello there" } });
            using (var device = new TestDevice(_server, receiver))
            {
                device.WaitFor("You have new messages!");
                device.Tap("View messages");
                // The message's list button is its "Date: " label text, which the test taps twice.
                var message = Line(device.WaitFor("Hello there"), "label: Date: ").Substring("label: ".Length);
                device.Tap(message);
                device.WaitFor("button: Delete");
                device.Tap("Ok / Reply");
                device.WaitFor("label: " + sender);
                // Sending with no text is refused with its own dialog before the real reply is
                // typed.
                device.Tap("Send");
                device.WaitFor("No text in message to send");
                device.Tap("Close");
                device.Do("show");
                device.Do("type 1 Hi back");
                device.Tap("Send");
                device.Until(() => ServerMessages(sender).Any(x => x.FromUsername == receiver && x.Text == "Hi back"));
                device.Tap(message);
                device.Tap("Delete");
                // The delete must reach the store as a Deleted state on the original message and
                // then leave the device's list.
                device.Until(() => ServerMessages(sender).Single(x => x.Text == "Hello there").States.Any(x => x.Value == ServerApi.Message.State.States.Deleted));
                device.Until(() => device.App.GameMgr.MessageMgr.Messages.All(x => x.Text != "Hello there"));
                Assert.DoesNotContain("Hello there", device.WaitFor("Hi back"));
            }
        }

        [Fact]
        public void PushAddressReachesTheServerAfterLogonAndANoticeWaitsForTheGameToBeOver()
        {
            var user = _server.NewUser();
            using (var device = new TestDevice(_server, user))
            {
                device.Until(() => _server.Store.DeviceSettings.Any(x => x.UserName == user)); // delivered at the start
                lock (_server.Store.SyncRoot)
                {
                    // The push address sent at start is cleared under the store's lock, so the
                    // next check can only pass on the address sent by Logon.
                    _server.Store.DeviceSettings.Clear();
                }
                device.Tap(user.Substring(0, 8) + " - Eng - Eas");
                device.WaitFor("page: DoDaWord - Settings");
                device.Tap("Logon");
                var address = device.OnMainLoop(() => device.App.Settings.PushAddr);
                device.Until(() => _server.Store.DeviceSettings.Any(x => x.UserName == user && x.PushUri == address));
                device.Do("back");
                // A notice arriving on the dashboard is shown at once.
                device.Do("push Hello|Now");
                device.WaitFor("label: Now");
                device.Tap("Ok");
                StartGame(device, "--MYSELF--");
                var game = device.RunningGame();
                // A notice arriving in a running game is held back; after setting the row interval
                // to 0, the game ends and the held notice appears with "Game over!".
                device.Do("push Hello|Later");
                device.Do("wait 0.5");
                Assert.DoesNotContain("Later", device.Do("show"));
                device.OnMainLoop(() => game.MyGamePart.GameLevels.Last().AddRowInterval = 0);
                Assert.Contains("Game over!", device.WaitFor("label: Later"));
            }
        }

        // Taps Play! (it reads "Games are waiting!" every other 3 s) and then the opponent choice,
        // once a game offered as choice is read from the server.
        private static void StartGame(TestDevice device, string choice)
        {
            // Choices starting with "--" are fixed entries; any other choice is a game button,
            // which must be read from the server before it can be tapped.
            if (!choice.StartsWith("--"))
            {
                device.Until(() => device.App.GameMgr.GetGamesThatAreReadyToPlayForMe().Any(x => x.GetGameBtnText() == choice));
            }
            // Taps whichever of the two labels is showing, every 0.2 s, until one reports
            // "tapped". It gives up after 15 s.
            for (var end = DateTime.Now.AddSeconds(15); !device.Do("tap Play!").Contains("tapped") && !device.Do("tap Games are waiting!").Contains("tapped"); device.Do("wait 0.2"))
            {
                Assert.True(DateTime.Now < end, "no Play! button");
            }
            device.WaitFor("Select opponent");
            device.Tap(choice);
        }

        // Starts a "--ANYONE--" game for the user in a new folder; returns the folder.
        private string StartAnyoneGame(string user)
        {
            using (var device = new TestDevice(_server, user))
            {
                StartGame(device, "--ANYONE--");
                device.WaitFor("You have to wait until opponent has played the level.");
                // The condition returns true, so it holds for one Enter key sent to the page.
                device.Until(() => { device.App.DoDaWordPage.OnKeyUp(GameMgr.Key.Enter, GameMgr.KeyExtra.None); return true; }); // no level yet
                return device.Folder;
            }
        }

        // Lets the running level end with the score after a second.
        private static Game FinishLevel(TestDevice device, int score)
        {
            var game = device.RunningGame();
            device.OnMainLoop(() =>
            {
                game.MyGamePart.GameLevels.Last().Score = score;
                return game.MyGamePart.GameLevels.Last().RemainingSeconds = 1;
            });
            device.WaitFor("Level 1 finished!");
            return game;
        }

        private ServerApi.Game ServerGame(string user)
        {
            // Reads the store under its SyncRoot lock, since the device may post to it at the same
            // time. It returns the last game where the user has a part or is an opponent, or null.
            lock (_server.Store.SyncRoot)
            {
                return _server.Store.Games.LastOrDefault(x => x.GameParts.Any(y => y.Username == user) || x.Opponents.Any(y => y.Username == user));
            }
        }

        private List<ServerApi.Message> ServerMessages(string user)
        {
            return _server.Store.GetMessages(user, false);
        }

        private static string Line(string screen, string start)
        {
            // Returns the first line beginning with start, without its carriage return; First
            // throws if there is none.
            return screen.Split('\n').Select(x => x.TrimEnd('\r')).First(x => x.StartsWith(start));
        }

        private static string Entry(string screen, int number)
        {
            // The text typed in the numbered entry, e.g. "entry 1: name" gives "name".
            return Line(screen, $"entry {number}: ").Substring($"entry {number}: ".Length);
        }
    }
}
