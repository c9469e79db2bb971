// Stand-in for the UWP push notification channel (Windows.Networking.PushNotifications):
// hands out the channel address of this device (one per app folder).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DoDaWord.Services
{
    public static class PushChannel
    {
        public static Task<string> CreateChannelUriAsync()
        {
            var deviceId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Directory.GetCurrentDirectory()))).Substring(0, 16);
            return Task.FromResult("https://push.example/channel/" + deviceId.ToLowerInvariant());
        }
    }
}
