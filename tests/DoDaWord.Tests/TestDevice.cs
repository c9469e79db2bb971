extern alias GameServerAlias;

using System;
using System.IO;
using System.Threading;
using GameServerAlias::GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

namespace DoDaWord.Tests
{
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
            Server = GameServerHost.Create("http://127.0.0.1:0");
            Server.StartAsync().Wait();
            Url = GameServerHost.BaseUrl(Server);
            Store = Server.Services.GetRequiredService<GameStore>();
        }

        /// <summary>Registers a new user with a unique name and returns the name.</summary>
        public string NewUser(string prefix = "tester", string password = "pw")
        {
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
        public string Folder { get; }
        public App App => (App)Application.Current;

        public TestDevice(ServerFixture server, string username = "", string password = "pw", bool instructionsShown = true, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "dodaword-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var settingsPath = Path.Combine(Folder, "settings.json");
            if (!File.Exists(settingsPath))
            {
                File.WriteAllText(settingsPath, JsonConvert.SerializeObject(new { ServerUri = server.Url, Username = username, Password = password, InstructionsShown = instructionsShown }));
            }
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
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Do("wait 0.2"))
            {
                output = Do("show");
                if (output.Contains(text))
                {
                    return output;
                }
            }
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

        public void Dispose()
        {
            ConsoleDevice.Stop();
        }
    }
}
