/*
 * Push messaging contract: configure it with the App, refresh the push address and deliver it to
 * the server, and handle or replay notifications; PushAddrType lists the platforms.
 */
using DoDaWord.Common.IO;
using System.Threading.Tasks;

namespace DoDaWord.Common.Model
{
    public interface IPushMessageMgr
    {
        void Configure(App app);
        Task UpdatePushAddr(string key, bool forceUpdate);
        Task DeliverPushAddrToServerAsync();
        void HandleIncomingPushMessage(string title, string message);
        void ShowStockedNotifications();
    }

    public enum PushAddrType
    {
        Win,
        Droid,
        Ios,
        Items
    }
}
