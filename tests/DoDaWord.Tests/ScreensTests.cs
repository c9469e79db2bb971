/*
 * Drives the app's pages through the console TestDevice against the server fixture: settings logon
 * and registration, the games list and details, the high-score and share links, the ad and premium
 * offers, and the rate dialog. Each test makes fresh users with _server.NewUser. NewDevice starts
 * a device logged on as one of them and waits for the dashboard's Play! label. Screens are read as
 * text lines such as "label:", "button:" and "entry n:"; carriage returns are removed before
 * multi-line matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DoDaWord.Common.Model;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace DoDaWord.Tests
{
    /// <summary>
    /// Shares the "device" collection, so these tests never run alongside the other tests that
    /// change the current folder.
    /// </summary>
    [Collection("device")]
    public class ScreensTests
    {
        private ServerFixture _server;

        public ScreensTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SettingsPageLogsOnRegistersAndSavesChoices()
        {
            // Users made without a password get "pw", as the settings screen check below shows;
            // "o" is given "pw2".
            var name = _server.NewUser("s");
            var other = _server.NewUser("o", "pw2");
            // The extra settings fill the Email entry, which the screen check expects as entry 3.
            using (var device = NewDevice(name, new { Email = "s@x.org" }))
            {
                var screen = OpenSettings(device);
                Assert.Contains($"entry 1: {name}\nlabel: Password:\nentry 2: pw\nlabel: Email:\nentry 3: s@x.org", screen.Replace("\r", ""));
                device.Do("type 1 " + other);
                device.Do("type 2 pw2");
                device.Tap("Logon");
                // Logon works in the background, so the test polls until the settings hold the
                // other user's credentials.
                device.Until(() => device.App.Settings.Username == other && device.App.Settings.Password == "pw2");

                device.Tap("Register new user");
                device.WaitFor("Supply the username");
                device.Tap("Register");
                device.WaitFor("Supply an email");
                device.Do("type 4 new@x.org");
                device.Tap("Ok");
                // The generated username and password are read from the registration dialog text.
                // The page must then show them in entries 1 and 2, with the email typed in the
                // dialog.
                var user = Regex.Match(device.WaitFor("Registration completed!"), @"Username: (\S+)\. \| Password: (\S+)");
                screen = device.Do("show");
                Assert.Contains($"entry 1: {user.Groups[1]}", screen);
                Assert.Contains($"entry 2: {user.Groups[2]}", screen);
                Assert.Contains("entry 3: new@x.org", screen);
                device.Tap("Ok");

                device.Tap("Dictionary");
                device.Tap("Swedish");
                device.Tap("Difficulty");
                device.Tap("Hard");
                device.Tap("Restore premium");
                device.WaitFor("Unable to restore Premium version at this time.");
                device.Tap("Ok");
                device.Tap("Privacy policy");
                Assert.Contains($"web: {_server.Url}Home/PrivacyPolicy", device.WaitFor("page: DoDaWord - Privacy policy"));
                device.Do("back");
                device.Do("back");
                // The dashboard's settings button shows at most the first eight letters of the
                // username, then the short dictionary and difficulty. After choosing Swedish and
                // Hard it reads "- Swe - Har"; Math.Min covers names shorter than eight.
                device.WaitFor($"label: {user.Groups[1].Value.Substring(0, Math.Min(8, user.Groups[1].Length))} - Swe - Har");
            }
        }

        [Fact]
        public void SettingsWrongPasswordAndCancelsChangeNothing()
        {
            var name = _server.NewUser("w");
            // The user count is taken first, so a cancelled registration can be shown to add no
            // user.
            var users = _server.Store.Users.Count;
            using (var device = NewDevice(name))
            {
                OpenSettings(device);
                device.Do("type 2 wrong");
                device.Tap("Logon");
                device.WaitFor("Save failed: Wrong username or password.");
                device.Tap("Ok");
                device.Tap("Register new user");
                device.WaitFor("Supply the username");
                device.Tap("Cancel");
                device.Tap("Dictionary");
                device.Tap("Cancel");
                device.Tap("Difficulty");
                device.Tap("Cancel");
                device.Do("back");
                // After every choice is cancelled, the label keeps "Eng - Eas" and no message box
                // is left open.
                Assert.DoesNotContain("-- message box --", device.WaitFor($"label: {name} - Eng - Eas"));
                Assert.Equal("pw", device.App.Settings.Password);
                Assert.Equal(users, _server.Store.Users.Count);
            }
        }

        [Fact]
        public void GamesPageListsActiveFirstAndOffersDetailsAndMessages()
        {
            var bob = _server.NewUser("b");
            using (var device = NewDevice(_server.NewUser("g")))
            {
                // Starts a game against the second user through the opponents page; it must then
                // wait for that player's level.
                device.Tap("Play!");
                device.Tap("--SELECT--");
                device.WaitFor("page: DoDaWord - Opponents");
                device.Do("type 1 " + bob);
                device.Tap("Start");
                device.WaitFor("You have to wait until opponent has played the level.");
                device.Tap("Ok");
                device.WaitFor("page: DoDaWord - Dashboard");

                device.Tap("Play!");
                // The second Play! brings the premium offer, as
                // SecondAdOffersPremiumAndYesGetsTheUnpaidAnswer shows; "No" goes on to a game
                // against myself.
                device.Tap("No");
                var game = device.PlayMyself();
                var dictionary = device.App.GameMgr.LoadDictionaryInteractiveAsync(Game.Dictionarys.English).Result;
                // Searches on the main loop for two different shown letter tiles whose letters
                // form a dictionary word. First throws if there is none.
                var word = device.OnMainLoop(() => (from x in ShownLetters(game) from y in ShownLetters(game) where x != y && dictionary.ContainsWord(x.Tile.LcLetter + y.Tile.LcLetter) != "" select new[] { x, y }).First());
                // Touching the two tiles and then button 0 plays the word.
                device.Touch(word[0].BrickRect);
                device.Touch(word[1].BrickRect);
                device.Touch(device.ButtonRect(0));
                device.Do("wait 0.3");
                // One shown letter played alone must come out INVALID with score 0 in the details
                // below.
                var refused = device.OnMainLoop(() => ShownLetters(game).First());
                device.Touch(refused.BrickRect);
                device.Touch(device.ButtonRect(0));
                device.EndGame(game);
                device.Tap("Tap here to continue");
                device.Do("back");

                device.Tap("Games");
                var screen = device.WaitFor("(Fin)");
                var score = game.MyGamePart.GetScore();
                Assert.True(score > 0);
                // The running game against the second user, with its empty opponent score, is
                // listed before my finished game.
                Assert.Matches($"button: Me: 0 - {bob}:  \\(Run/\\)\nbutton: Me: {score} \\(Fin\\)", screen.Replace("\r", ""));
                device.Tap($"Me: 0 - {bob}:  (Run/)");
                device.Tap("Messages");
                Assert.Contains("label: To: \nlabel: \n", device.WaitFor("page: DoDaWord - Messages").Replace("\r", ""));
                device.Do("back");
                device.Tap($"Me: {score} (Fin)");
                // A game against myself offers Details but no Messages.
                Assert.DoesNotContain("button: Messages", device.WaitFor("button: Details"));
                device.Tap("Details");
                screen = device.WaitFor("page: DoDaWord - Game details");
                var valid = $"Word: {(word[0].Tile.LcLetter + word[1].Tile.LcLetter).ToUpper()} Score: {score} State: VALID";
                var invalid = $"Word: {refused.Tile.LcLetter.ToUpper()} Score: 0 State: INVALID";
                Assert.Contains($"label: Level: 1 / My score: {score}\nlabel: {valid}\nlabel: {invalid}\n", screen.Replace("\r", ""));
                // Reads the detail page's labels on the main loop; only the invalid word's label
                // is red.
                var red = device.OnMainLoop(() => ((StackLayout)device.App.DoDaWordPage.ScrollViewToTheLeft.Content).Children.OfType<Label>().Where(x => x.TextColor.Equals(Color.Red)).Select(x => x.Text).ToList());
                Assert.Equal(new[] { invalid }, red);
            }
        }

        [Fact]
        public void CheckScoresOnlineShowsTheHighScoreUrl()
        {
            using (var device = NewDevice(_server.NewUser("h")))
            {
                device.Tap("Play!");
                device.EndGame(device.PlayMyself());
                // Button 1 on the end screen opens the high scores page for English and any user.
                device.Touch(device.ButtonRect(1));
                Assert.Contains($"web: {_server.Url}Score?dict=English&user=--ANYONE--", device.WaitFor("page: DoDaWord - High Scores"));
            }
        }

        [Fact]
        public void ShareYourScoreHandsTitleTextAndUrlToShare()
        {
            using (var device = NewDevice(_server.NewUser("h")))
            {
                device.Tap("Play!");
                device.EndGame(device.PlayMyself());
                // The game ended without play, so the shared text gives score 0.
                var output = device.Tap("Share your score...");
                Assert.Contains("share title: DoDaWord - English - Easy\n", output.Replace("\r", ""));
                Assert.Contains("share text: I just got the score 0 playing DoDaWord!\n", output.Replace("\r", ""));
                Assert.Contains($"share url: {_server.Url}Score?dict=English&user=--ANYONE--", output);
                Assert.DoesNotContain("Game over!", device.Do("show"));
            }
        }

        [Fact]
        public void SecondAdOffersPremiumAndYesGetsTheUnpaidAnswer()
        {
            using (var device = NewDevice(_server.NewUser("p")))
            {
                device.Tap("Play!");
                device.Tap("Cancel");
                // The first Play! showed ad 1. The second shows ad 2 with the premium offer, and
                // "Yes" gets the unpaid answer.
                Assert.Contains("ad: shown (2)", device.Tap("Play!"));
                device.WaitFor("Do you want to buy the premium version and get rid of the ads?");
                device.Tap("Yes");
                device.WaitFor("Unable to purchase product at this time.");
                device.Tap("Ok");
                device.Tap("Cancel");
                // The third ad comes with no premium offer, and no purchase is recorded.
                Assert.Contains("ad: shown (3)", device.Tap("Play!"));
                Assert.DoesNotContain("premium", device.WaitFor("Select opponent"));
                Assert.Null(device.App.Settings.PremiumVersionPurchase);
            }
        }

        [Fact]
        public void PremiumOfferNoGoesOnWithoutError()
        {
            using (var device = NewDevice(_server.NewUser("n")))
            {
                device.Tap("Play!");
                device.Tap("Cancel");
                device.Tap("Play!");
                device.Tap("No");
                Assert.DoesNotContain("Unable to purchase", device.WaitFor("Select opponent"));
                Assert.Null(device.App.Settings.PremiumVersionPurchase);
            }
        }

        [Fact]
        public void SixthFinishedGameShowsTheRateDialogOnce()
        {
            // TimesLeftToRate starts at 1, so this game's end shows the rate text.
            using (var device = NewDevice(_server.NewUser("t"), new { TimesLeftToRate = 1 }))
            {
                device.Tap("Play!");
                var game = device.PlayMyself();
                Assert.Contains("rate DoDaWord on: |   | Windows Store", device.EndGame(game));
                Assert.Single(Regex.Matches(device.Tap("Tap here to continue!"), "rate: "));
                device.Tap("Tap here to continue");
                // Button 0 on the end screen and "Yes" start a new game; the test polls until it
                // is running with a level.
                device.Touch(device.ButtonRect(0));
                device.Tap("Yes");
                device.Until(() => device.App.DoDaWordPage.Game != game && device.App.DoDaWordPage.Game.MyGamePart.GameLevels.Any());
                // The second game's end offers no rating, and the saved settings hold -1.
                Assert.DoesNotContain("rate DoDaWord", device.EndGame(device.OnMainLoop(() => device.App.DoDaWordPage.Game)));
                Assert.Equal(-1, (int)JObject.Parse(File.ReadAllText(Path.Combine(device.Folder, "settings.json")))["TimesLeftToRate"]);
            }
        }

        private TestDevice NewDevice(string username, object moreSettings = null)
        {
            var device = new TestDevice(_server, username, moreSettings: moreSettings);
            device.WaitFor("label: Play!");
            return device;
        }

        private static string OpenSettings(TestDevice device)
        {
            // The settings button's text comes from GameMgr on the main loop, as it changes with
            // username, dictionary and difficulty.
            device.Tap(device.OnMainLoop(() => device.App.GameMgr.GetBtnSettingsText()));
            return device.WaitFor("page: DoDaWord - Settings");
        }

        /// <summary>The letter tiles wholly below the hidden top of the board.</summary>
        private static List<Brick> ShownLetters(Game game)
        {
            return game.TileboardTiles.SelectMany(x => x).Where(x => x.Tile.TileType == Tile.TileTypes.CHAR && x.BrickRect.Top > 20).ToList();
        }
    }
}
