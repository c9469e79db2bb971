/*
 * End-to-end tests that drive the single-player game through a console TestDevice. Each test
 * registers a fresh user on the shared server fixture and starts the app for that user. It then
 * taps or waits for screen text and reads or changes the game model through OnMainLoop, so model
 * access runs on the app's main loop. Rules that depend on time or luck are forced by setting
 * level fields (remaining seconds, score, row timing) or by placing chosen tiles with Spell,
 * instead of waiting for real play. The helpers at the end find the current level, spell words,
 * read the status message and capture the canvas image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DoDaWord.Common.Model;
using Xunit;

namespace DoDaWord.Tests
{
    /// <summary>
    /// The "device" collection shares one ServerFixture and has parallelization turned off. Each
    /// device changes the process-wide current directory and Application.Current, so these tests
    /// must run one at a time.
    /// </summary>
    [Collection("device")]
    public class SinglePlayerTests
    {
        /// <summary>
        /// Set by xUnit from the collection fixture, so one server serves every test here; that is
        /// why each test registers its own user with NewUser.
        /// </summary>
        private ServerFixture _server;

        public SinglePlayerTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void DashboardShowsItsButtons()
        {
            var user = _server.NewUser();
            using (var device = new TestDevice(_server, user))
            {
                var screen = device.WaitFor("Instructions");
                Assert.Contains("label: Play!", screen);
                Assert.Contains("label: Games", screen);
                // The label shows only the first 8 characters of the name; NewUser builds "tester"
                // plus six hex digits, so this is "tester" and the first two digits.
                Assert.Contains($"label: {user.Substring(0, 8)} - Eng - Eas", screen);
            }
        }

        [Fact]
        public void InstructionsShowFiveAnimatedPagesWithNextPrevAndBack()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                // The first tap opens a choice that offers a Help button; the second tap on the
                // same text picks the instruction pages.
                device.Tap("Instructions");
                device.WaitFor("button: Help");
                device.Tap("Instructions");
                var image = Shot(device, "Instr. 1 (5)", out var screen);
                Assert.DoesNotContain("Prev page", screen);
                // Two shots of page 1 taken 1.1 s apart must differ in their PNG bytes, which is
                // how the test sees that the page animates.
                device.Do("wait 1.1");
                Assert.NotEqual(image, Shot(device, "Instr. 1 (5)", out screen));
                // Pages 2 to 5 are each reached with Next page, and each image must differ from
                // the page before it.
                for (var page = 2; page <= 5; page++)
                {
                    device.Tap("Next page");
                    var next = Shot(device, $"Instr. {page} (5)", out screen);
                    Assert.NotEqual(image, next);
                    image = next;
                }
                // The last page has no Next page button; Prev leads back to page 4, and Back
                // returns to the Dashboard.
                Assert.DoesNotContain("Next page", screen);
                device.Tap("Prev page");
                device.WaitFor("page: DoDaWord - Instr. 4 (5)");
                device.Tap("Next page");
                device.Tap("Back");
                device.WaitFor("page: DoDaWord - Dashboard");
            }
        }

        [Fact]
        public void HelpShowsTheGameHelpText()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Instructions");
                device.Tap("Help");
                Assert.Contains("web: How to play DoDaWord Tap tiles in spelling order to form a word.", device.WaitFor("page: DoDaWord - Help"));
            }
        }

        [Fact]
        public void FirstPlayAsksToWatchTheInstructionsFirst()
        {
            // With InstructionsShown false in the new settings.json, the first Play! asks the user
            // to watch the instructions before the opponent dialog.
            using (var device = new TestDevice(_server, _server.NewUser(), instructionsShown: false))
            {
                device.Tap("Play!");
                device.WaitFor("Please take a moment | to watch the game |  instructions.");
                device.Tap("Ok");
                device.WaitFor("page: DoDaWord - Instr. 1 (5)");
                // After the instructions have been opened, Play! goes straight to the opponent
                // dialog.
                device.Do("back");
                device.Tap("Play!");
                device.WaitFor("button: --MYSELF--");
            }
        }

        [Fact]
        public void GameStartsWithThreeRowsThatGrow()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // Each column of the tile board starts with 3 bricks.
                Assert.All(device.OnMainLoop(() => game.TileboardTiles.Select(column => column.Count).ToList()), count => Assert.Equal(3, count));
                // Setting the threshold to the current remaining seconds makes a new row due at
                // once, so the test does not wait for real time while the columns grow to 4.
                device.OnMainLoop(() => Level(game).AddRowWhenRemainingSecondsIsLessThan = Level(game).RemainingSeconds);
                device.Until(() => game.TileboardTiles.All(column => column.Count == 4));
            }
        }

        [Fact]
        public void TouchingTilesSelectsThemInOrderAndTouchingAgainUnselects()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // Spell returns the bricks in the order they were touched, and the selection must
                // keep that order.
                var bricks = Spell(device, game, "abc");
                Assert.Equal(bricks, device.OnMainLoop(() => game.SelectedTileboardTiles.ToList()));
                // Touching the middle brick again unselects only that brick; the other two stay
                // selected in their order.
                device.Touch(bricks[1]);
                Assert.Equal(new[] { bricks[0], bricks[2] }, device.OnMainLoop(() => game.SelectedTileboardTiles.ToList()));
            }
        }

        [Fact]
        public void WordButtonScoresAValidWordAndRemovesItsTiles()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                var bricks = Spell(device, game, "cat");
                // Button 0 on the game page is the word button.
                device.Touch(device.ButtonRect(0));
                // Points come from the tiles Spell placed. For example, tiles worth 3, 1 and 1
                // would give 3 + 1 + 1 + 1 = 6.
                var score = bricks.Sum(brick => brick.Tile.Points) + 1; // pair bonus 1 for three letters
                Assert.Equal($"Word CAT is valid! Score: {score}", StatusMessage(device));
                Assert.Equal(score, device.OnMainLoop(() => Level(game).Score));
                // No brick of the accepted word may remain in any column.
                Assert.DoesNotContain(device.OnMainLoop(() => game.TileboardTiles.SelectMany(column => column).ToList()), bricks.Contains);
            }
        }

        [Fact]
        public void X2TileDoublesTheScoreOfAWordSentWithEnter()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // "do2g" puts the x2 tile between O and G, so the word read is DOG. The sum also
                // includes the x2 brick's own Points before the bonus and the doubling, and Enter
                // submits the word just as the word button does.
                var bricks = Spell(device, game, "do2g");
                device.Do("key Enter");
                Assert.Equal($"Word DOG is valid! Score: {(bricks.Sum(brick => brick.Tile.Points) + 1) * 2}", StatusMessage(device));
            }
        }

        [Fact]
        public void UsedInvalidAndTooShortWordsAreRefusedWithTheirMessage()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.OnMainLoop(() => device.App.Settings.StartLevel = Game.StartLevels.Hard); // words of 3 letters or more
                device.Tap("Play!");
                var game = device.PlayMyself();
                Spell(device, game, "cat");
                // Space submits the word. The first CAT scores, and its score is saved so the
                // refused words below can be shown to add nothing.
                device.Do("key Space");
                var score = device.OnMainLoop(() => Level(game).Score);
                Spell(device, game, "cat");
                device.Do("key Space");
                // The same word twice in one level is refused.
                Assert.Equal("\"CAT\" is already used during level!", StatusMessage(device));
                Spell(device, game, "tca");
                device.Do("key Space");
                Assert.Equal("\"TCA\" is not a valid word!", StatusMessage(device));
                var bricks = Spell(device, game, "at");
                device.Do("key Space");
                Assert.Equal("\"AT\" is a too short word!", StatusMessage(device));
                Assert.Equal(score, device.OnMainLoop(() => Level(game).Score));
                // The bricks of a refused word stay on the board; this is checked for the last
                // refusal, AT.
                Assert.All(bricks, brick => Assert.Contains(brick, device.OnMainLoop(() => game.TileboardTiles.SelectMany(column => column).ToList())));
            }
        }

        [Fact]
        public void LevelFinishesAfterItsTimeAndTheNextLevelStarts()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // With one second left, the level ends almost at once.
                device.OnMainLoop(() => Level(game).RemainingSeconds = 1);
                device.WaitFor("label: Level 1 finished!");
                // Shortening the wait between levels lets the test see level 2 begin, with its
                // columns reset to 3 bricks.
                device.OnMainLoop(() => Level(game).FinishedWaitTime = 0.5);
                device.Until(() => game.MyGamePart.GetLevel() == 2 && game.TileboardTiles[0].Count == 3);
            }
        }

        [Fact]
        public void ColumnOfSevenEndsTheGameWithTheHighScoreAndPlayAgainStartsANewGame()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // This is the user's first game, so the old high score shown is 0.
                device.OnMainLoop(() => Level(game).Score = 42);
                device.EndGame(game);
                device.WaitFor("Game over! | New High Score: 42 | Old High Score: 0");
                device.Tap("Tap here to continue");
                // After the game ends, button 0 serves as play again, and Yes confirms it.
                device.Touch(device.ButtonRect(0));
                device.Tap("Yes");
                Game next = null;
                // The condition assigns next, so the loop ends only on a different Game whose
                // first column already holds bricks.
                device.Until(() => (next = device.App.DoDaWordPage.Game) != game && next.TileboardTiles[0].Count > 0);
                device.EndGame(next);
                // The second game scores 0 and the high score of 42 from the first game is kept.
                device.WaitFor("Game over! | Your score: 0 | High score: 42");
            }
        }

        [Fact]
        public void PauseIconPausesTheClockAndResumesOnlyAfter30Seconds()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // Button 1 holds the icons. Touching one third of its height in from the right
                // edge hits the pause icon; for example, with a height of 90 the touch lands 30
                // units inside the right edge at mid-height.
                var icons = device.ButtonRect(1);
                device.Touch(icons.Right - icons.Height / 3, icons.MidY);
                device.WaitFor("You may resume the game again after");
                var remaining = device.OnMainLoop(() => Level(game).RemainingSeconds);
                device.Do("wait 0.5");
                // A second touch within 30 s does not resume: the clock stays the same and
                // PauseTime stays set.
                device.Touch(icons.Right - icons.Height / 3, icons.MidY);
                Assert.Equal(remaining, device.OnMainLoop(() => Level(game).RemainingSeconds));
                Assert.NotNull(device.OnMainLoop(() => game.PauseTime));
                // Moving PauseTime 31 s back makes the pause older than 30 s, so the next touch
                // clears it and the clock counts down again.
                device.OnMainLoop(() => game.PauseTime = game.PauseTime.Value.AddSeconds(-31));
                device.Touch(icons.Right - icons.Height / 3, icons.MidY);
                Assert.Null(device.OnMainLoop(() => game.PauseTime));
                device.Until(() => Level(game).RemainingSeconds < remaining);
            }
        }

        [Fact]
        public void SoundIconTurnsTheSoundsOffAndOn()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                var icons = device.ButtonRect(1);
                var wordButton = device.ButtonRect(0);
                // One third of the height in from the left edge hits the sound icon. Touch returns
                // the device output, which must carry no "sound:" line while sound is off.
                device.Touch(icons.Left + icons.Height / 3, icons.MidY);
                Spell(device, game, "cat");
                Assert.DoesNotContain("sound:", device.Touch(wordButton));
                device.Touch(icons.Left + icons.Height / 3, icons.MidY);
                Spell(device, game, "dog");
                Assert.Contains("sound: WORD_ID", device.Touch(wordButton));
            }
        }

        [Fact]
        public void BackDuringAGameAsksToCancelIt()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                // Back during a game asks for confirmation, and Yes moves the player's part to
                // CANCELED.
                device.Do("back");
                device.WaitFor("label: Do you really want to cancel the game");
                device.Tap("Yes");
                device.Until(() => game.MyGamePart.CurrState == State.States.CANCELED);
            }
        }

        [Fact]
        public void SavedGameIsOfferedAndResumedAtTheNextStart()
        {
            var user = _server.NewUser();
            string folder, text;
            Guid guid;
            using (var device = new TestDevice(_server, user))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                device.Do("back");
                device.Tap("No"); // pauses the game
                device.WaitFor("The game is paused");
                (folder, guid, text) = (device.Folder, game.Guid, device.OnMainLoop(() => game.GetGameBtnText()));
            }
            // Leaving the using block disposes the device; the paused game must have been saved
            // under Games in the device folder, named after its Guid.
            Assert.True(File.Exists(Path.Combine(folder, "Games", guid + ".game")));
            // Reusing the folder keeps the existing settings.json, because the constructor writes
            // one only when it is missing, and it keeps the saved game. The saved game is then
            // offered by its button text and resumed with the same Guid.
            using (var device = new TestDevice(_server, user, folder: folder))
            {
                device.Tap("Play!");
                device.Tap(text);
                device.Tap("Yes");
                device.WaitFor("page: DoDaWord - Game");
                Assert.Equal(guid, device.OnMainLoop(() => device.App.DoDaWordPage.Game.Guid));
            }
        }

        private static GameLevel Level(Game game)
        {
            // The last level in GameLevels is the current one; Last throws if the list is empty.
            return game.MyGamePart.GameLevels.Last();
        }

        // Puts the letters ('2': the x2 tile) on unselected tiles below the top row (which may be sliding in) and touches them in order.
        private static List<Brick> Spell(TestDevice device, Game game, string letters)
        {
            var bricks = device.OnMainLoop(() =>
            {
                // Free bricks are taken column by column, top to bottom, skipping any already
                // selected. If there are fewer free bricks than letters, free[i] throws.
                var free = game.TileboardTiles.SelectMany(column => column.Skip(1)).Except(game.SelectedTileboardTiles).Take(letters.Length).ToList();
                for (var i = 0; i < letters.Length; i++)
                {
                    // Letters are matched against LcLetter, so they must be given in lower case;
                    // First throws when no tile in the game matches.
                    free[i].Tile = game.Tiles.First(tile => letters[i] == '2' ? tile.TileType == Tile.TileTypes.TIMES_TWO : tile.TileType == Tile.TileTypes.CHAR && tile.LcLetter == letters[i].ToString());
                }
                return free;
            });
            // The touches happen off the main loop, after all tiles are replaced; each touch looks
            // up the brick's current rect.
            bricks.ForEach(brick => device.Touch(brick));
            return bricks;
        }

        private static string StatusMessage(TestDevice device)
        {
            // Reads the status message held by GameMgr on the main loop.
            return device.OnMainLoop(() => device.App.GameMgr.GetStatusMessage().GetStatusMessage());
        }

        // The page's canvas image once the page with the title is drawn; screen: what show printed.
        private static byte[] Shot(TestDevice device, string title, out string screen)
        {
            // The first output comes from WaitFor. After that, "show" is repeated every 0.1 s
            // until its output contains "wrote", and only then is screen.png in the device folder
            // read.
            for (screen = device.WaitFor("page: DoDaWord - " + title); !screen.Contains("wrote"); screen = device.Do("show"))
            {
                device.Do("wait 0.1");
            }
            return File.ReadAllBytes(Path.Combine(device.Folder, "screen.png"));
        }
    }
}
