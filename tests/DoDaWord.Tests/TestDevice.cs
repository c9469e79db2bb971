extern alias GameServerAlias;

using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using DoDaWord.Common.Model;
using GameServerAlias::GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace DoDaWord.Tests
{
    /// <summary>
    /// The app is static (Application.Current, ConsoleDevice) and the constructor changes the
    /// process-wide working directory, so tests in this collection must run one at a time.
    /// </summary>
    [CollectionDefinition("device", DisableParallelization = true)]
    public class DeviceCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>The game's server stand-in, started in the test process on a free 127.0.0.1 port.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public WebApplication Server { get; }
        public string Url { get; }
        public GameStore Store { get; }

        public ServerFixture()
        {
            // Port 0 lets the OS pick a free port; BaseUrl reads the real port, so it must run
            // after StartAsync.
            Server = GameServerHost.Create("http://127.0.0.1:0");
            Server.StartAsync().Wait();
            Url = GameServerHost.BaseUrl(Server);
            Store = Server.Services.GetRequiredService<GameStore>();
        }

        /// <summary>Registers a new user with a unique name and returns the name.</summary>
        public string NewUser(string prefix = "tester", string password = "pw")
        {
            // Six hex digits of a new Guid, e.g. "tester3f9a1c", keep names from colliding across
            // tests that share the store.
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
            Store.AddUser(name, password);
            return name;
        }

        public void Dispose()
        {
            Server.StopAsync().Wait();
        }
    }

    /// <summary>
    /// The app as the platform head starts it, on the console device, in a folder of its own
    /// with a settings.json that points it at the server stand-in.
    /// </summary>
    public sealed class TestDevice : IDisposable
    {
        /// <summary>The console device's screen, the scene the game page lays its canvas buttons out on.</summary>
        private static readonly SKRect Scene = new SKRect(0, 0, 540, 960);

        public string Folder { get; }
        public App App => (App)Application.Current;

        /// <param name="moreSettings">An object whose properties are added to a new settings.json, e.g. new { TimesLeftToRate = 1 }.</param>
        public TestDevice(ServerFixture server, string username = "", string password = "pw", bool instructionsShown = true, string folder = null, object moreSettings = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "dodaword-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var settingsPath = Path.Combine(Folder, "settings.json");
            // An existing settings.json is kept as it is, so passing an earlier device's folder
            // restarts the app on its saved state; moreSettings is then ignored.
            if (!File.Exists(settingsPath))
            {
                var settings = JObject.FromObject(new { ServerUri = server.Url, Username = username, Password = password, InstructionsShown = instructionsShown });
                if (moreSettings != null)
                {
                    // A moreSettings property with the same name replaces the default above.
                    settings.Merge(JObject.FromObject(moreSettings));
                }
                File.WriteAllText(settingsPath, settings.ToString(Formatting.None));
            }
            // This must come before Setup and Start, so the app runs in Folder.
            Directory.SetCurrentDirectory(Folder);
            DoDaWord.Platform.Program.Setup();
            ConsoleDevice.Start(() => new App());
        }

        public string Do(string command)
        {
            return ConsoleDevice.Execute(command);
        }

        /// <summary>Shows the screen until it holds text; returns that show's output.</summary>
        public string WaitFor(string text, double seconds = 15)
        {
            var output = "";
            // The wait runs only after a show that lacks the text, never before the first.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Do("wait 0.2"))
            {
                output = Do("show");
                if (output.Contains(text))
                {
                    return output;
                }
            }
            // Assert.Fail throws, so the return below only satisfies the compiler.
            Assert.Fail($"'{text}' never showed; last screen:\n{output}");
            return output;
        }

        /// <summary>Taps TEXT once it shows (message box buttons in a game are enabled after 2 s).</summary>
        public string Tap(string text, double seconds = 15)
        {
            string output = "";
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Do("wait 0.2"))
            {
                output = Do("tap " + text);
                // Only the "tapped TEXT" reply counts; any other reply, such as one for a button
                // still disabled, is retried.
                if (output.Contains("tapped " + text))
                {
                    return output;
                }
            }
            Assert.Fail($"could not tap '{text}':\n{Do("show")}");
            return output;
        }

        /// <summary>Runs action on the app's main loop and waits for it.</summary>
        public T OnMainLoop<T>(Func<T> action)
        {
            var result = default(T);
            using (var done = new ManualResetEventSlim())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        result = action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
            return result;
        }

        /// <summary>Waits until condition, evaluated on the app's main loop, holds; an exception it throws fails the test.</summary>
        public void Until(Func<bool> condition, double seconds = 15)
        {
            Exception error = null;
            // Exceptions are caught on the main loop and rethrown on the test thread with their
            // original stack.
            bool Holds() => OnMainLoop(() =>
            {
                try
                {
                    return condition();
                }
                catch (Exception e)
                {
                    error = e;
                    return false;
                }
            });
            for (var end = DateTime.Now.AddSeconds(seconds); !Holds(); Do("wait 0.1"))
            {
                if (error != null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
                Assert.True(DateTime.Now < end, "condition never held");
            }
        }

        public string Touch(float x, float y)
        {
            // Invariant formatting keeps '.' as the decimal point in every culture, e.g. "touch
            // 270.5 480".
            return Do(FormattableString.Invariant($"touch {x} {y}"));
        }

        /// <summary>Touches the centre of the rect.</summary>
        public string Touch(SKRect rect)
        {
            return Touch(rect.MidX, rect.MidY);
        }

        /// <summary>Touches the centre of the brick, where it is drawn now.</summary>
        public string Touch(Brick brick)
        {
            // The rect is read on the main loop because the brick moves while it is drawn.
            return Touch(OnMainLoop(() => brick.BrickRect));
        }

        /// <summary>The game page's canvas button: 0 the word / play again button, 1 the icons / check scores button.</summary>
        public SKRect ButtonRect(int index)
        {
            return App.GameMgr.GetBtnRect(Scene, index);
        }

        /// <summary>Waits until the game page shows a game with its first tiles and returns it once they are drawn.</summary>
        public Game RunningGame()
        {
            Game game = null;
            // == true also treats a missing page or game as not yet running.
            Until(() => (game = (App.DoDaWordPage as GamePage)?.Game)?.TileboardTiles.Any(column => column.Any()) == true);
            Do("wait 0.2");
            return game;
        }

        /// <summary>Picks --MYSELF-- in the opponent dialog and returns the game once its first tiles are drawn.</summary>
        public Game PlayMyself()
        {
            Tap("--MYSELF--");
            return RunningGame();
        }

        /// <summary>Fills the first column to 7 tiles and makes a row due, so the next row check ends the game; returns the screen.</summary>
        public string EndGame(Game game)
        {
            OnMainLoop(() =>
            {
                while (game.TileboardTiles[0].Count < 7)
                {
                    game.TileboardTiles[0].Add(new Brick { Tile = game.Tiles.First() });
                }
                var level = game.MyGamePart.GameLevels.Last();
                // Setting the threshold to the remaining seconds makes a row due at the next
                // check; the value is returned only to fit Func<T>.
                return level.AddRowWhenRemainingSecondsIsLessThan = level.RemainingSeconds;
            });
            return WaitFor("Game over!");
        }

        public void Dispose()
        {
            ConsoleDevice.Stop();
        }
    }
}
