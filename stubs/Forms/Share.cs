// Stand-in for Plugin.Share: sharing prints the message's title, text and URL through the console device.
using System.Threading.Tasks;
using Plugin.Share.Abstractions;
using Xamarin.Forms;

namespace Plugin.Share
{
    public static class CrossShare
    {
        public static IShare Current { get; } = new PrintShare();

        private class PrintShare : IShare
        {
            /// <summary>
            /// Prints instead of opening the system share sheet, and always reports success.
            /// </summary>
            public Task<bool> Share(ShareMessage message)
            {
                ConsoleDevice.Print("share title: " + ConsoleDevice.OneLine(message.Title));
                ConsoleDevice.Print("share text: " + ConsoleDevice.OneLine(message.Text));
                ConsoleDevice.Print("share url: " + message.Url);
                return Task.FromResult(true);
            }
        }
    }
}

namespace Plugin.Share.Abstractions
{
    public interface IShare
    {
        Task<bool> Share(ShareMessage message);
    }

    public class ShareMessage
    {
        public string Title { get; set; }

        public string Text { get; set; }

        public string Url { get; set; }
    }
}
