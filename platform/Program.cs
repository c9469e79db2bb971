/*
 * Main initialises Forms and then runs Setup, which registers the platform services and routes
 * console taps, key presses and push messages to the pages. Only after that does it start the App,
 * so the services are registered before the App runs.
 */
using System;
using DoDaWord.Common;
using DoDaWord.Common.Model;
using DoDaWord.Services;
using Xamarin.Forms;

namespace DoDaWord.Platform
{
    /// <summary>
    /// The platform head (what DoDaWord.UWP was): sets up the platform services and shows the App on the console device.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Forms.Init();
            Setup();
            Forms.Run(() => new App());
        }

        public static void Setup()
        {
            PlatformIO.Init();
            DependencyService.Register<IHttpClientMgr, HttpClientMgr>();
            DependencyService.Register<IPushMessageMgr, PushMessageMgr>();
            DependencyService.Register<IAdMgr, AdMgr>();
            DependencyService.Register<ISoundMgr, SoundMgr>();
            DependencyService.Register<IAppRater, AppRater>();
            DependencyService.Register<INavigationBarMgr, NavigationBarMgr>();

            // UWP's TouchEffect and KeyboardEffect
            ConsoleDevice.Touch = (page, point) => (page as GamePage)?.OnCanvasTapped(point);
            ConsoleDevice.KeyUp = (page, name) =>
            {
                // The name must match a GameMgr.Key member exactly, case included, or be a number.
                // Other names are dropped, as are keys sent while the page is not a DoDaWordPage
                // or has no OnKeyUp handler.
                if (Enum.TryParse(name, out GameMgr.Key key))
                {
                    (page as DoDaWordPage)?.OnKeyUp?.Invoke(key, GameMgr.KeyExtra.None);
                }
            };
            // The push manager is looked up at each message, so it is whatever is registered at
            // that moment.
            ConsoleDevice.Push = (title, message) => DependencyService.Get<IPushMessageMgr>().HandleIncomingPushMessage(title, message);
        }
    }
}
