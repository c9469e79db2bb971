/*
 * Saves the device's push channel address in settings, sends it to the server, and shows incoming
 * push messages in a message box. Configure must run first, since it stores the App that the other
 * methods read. It fetches a channel URI and hands it to UpdatePushAddr, which saves it and
 * delivers it only when it changed or forceUpdate is set. Messages that arrive while a game is
 * being played are held in a list until ShowStockedNotifications shows them in arrival order and
 * empties the list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DoDaWord.Common.Model;
using DoDaWord.Services;

namespace DoDaWord.Platform
{
    /// <summary>
    /// Keeps the device's push address on the server and shows incoming push notifications.
    /// </summary>
    public class PushMessageMgr : IPushMessageMgr
    {
        private App _app;
        private List<string[]> _stockedNotifications = new List<string[]>();

        public async void Configure(App app)
        {
            _app = app;
            try
            {
                await UpdatePushAddr(await PushChannel.CreateChannelUriAsync(), false);
            }
            catch (Exception)
            {
                // best effort, tried again at the next start
            }
        }

        public async Task UpdatePushAddr(string key, bool forceUpdate)
        {
            var settings = _app.Settings;
            if (forceUpdate || settings.PushAddr != key)
            {
                // The current opponents, dictionary and start level are passed back as they are,
                // so that only the push address changes.
                settings.SetValues(settings.Opponents, settings.DictionaryName, settings.StartLevel, key);
                await DeliverPushAddrToServerAsync();
            }
        }

        public async Task DeliverPushAddrToServerAsync()
        {
            var settings = _app.Settings;
            if (settings.Username.Length > 0)
            {
                try
                {
                    await _app.GameMgr.WebApiClient.SendPushUri(settings.PushAddr, PushAddrType.Win, settings.Username, settings.DeviceId, settings);
                }
                catch (Exception)
                {
                    // best effort, delivered again at the next logon
                }
            }
        }

        public void HandleIncomingPushMessage(string title, string message)
        {
            var game = (_app.DoDaWordPage as GamePage)?.Game;
            // A message is held only while my game part is RUNNING and PauseTime is null. If the
            // page is not a GamePage or there is no game part, the null checks make this false and
            // the message shows at once.
            if (game?.MyGamePart?.CurrState == State.States.RUNNING && game.PauseTime == null)
            {
                _stockedNotifications.Add(new[] { title, message });
            }
            else
            {
                ShowNotification(title, message);
            }
        }

        public void ShowStockedNotifications()
        {
            foreach (var notification in _stockedNotifications)
            {
                ShowNotification(notification[0], notification[1]);
            }
            _stockedNotifications.Clear();
        }

        private void ShowNotification(string title, string message)
        {
            _app.MsgBoxMgr.Show(title, message, new[] { "Ok" }, null, null, msgBoxResult => _app.MsgBoxMgr.Close(msgBoxResult.MsgBox));
            // Each message shown also starts a refresh of the games from the server, which is not
            // awaited.
            _app.DoDaWordPage?.GetGamesFromServerSaveThemAndRefreshAsync();
        }
    }
}
