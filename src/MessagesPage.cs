/*
 * Shows the user's messages and lets them send one to a single recipient. Each time the page
 * appears it fetches messages from the server, marks them displayed, drops deleted ones, and
 * rebuilds the list newest first as tappable labels. Tapping a label opens the full text with a
 * choice to reply, which sets the recipient, or to delete, which sends the message to the server
 * with a Deleted state. Sending works from the button or, on desktop and tablet, the Enter key,
 * and the editor is enabled only while a recipient name is present.
 */
using DoDaWord.Common.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DoDaWord
{
    public class MessagesPage : DoDaWordPage
    {
        private Label _lblTo, _lblToUsername, _lblMessage;
        private DoDaWordButton _btnSend;
        private Editor _entryMessage;
        private Label _lblSeparator;
        private StackLayout _layoutMessages;
        // Need to sycn the populatemessege and removedeleteefromlist
        private object _lockPopulate;

        /// <summary>
        /// When game is given it supplies the initial recipient. Without it the recipient label is
        /// empty, and RefreshViewContent then disables the editor.
        /// </summary>
        public MessagesPage(Game game = null) : base("Messages")
        {
            _lblTo = CreateLabel("To: ");
            _lblToUsername = CreateLabel("");
            _lblMessage = CreateLabel("Message:");
            _btnSend = CreateButton("Send");
            _entryMessage = CreateEditor("");
            _lblSeparator = CreateLabel(" ");
            _layoutMessages = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Start
            };
            _lockPopulate = new object();

            // Vertical padding of half the button em size, reused for both recipient labels.
            var thickness = new Thickness(0, (float)App.GetBtnEmSize() / 2, 0, (float)App.GetBtnEmSize() / 2);
            _lblTo.TextColor = Utils.IsPrinomex() ? Xamarin.Forms.Color.White : Xamarin.Forms.Color.Black;
            _lblTo.Margin = thickness;
            _lblToUsername.TextColor = Xamarin.Forms.Color.White;
            _lblToUsername.Margin = thickness;
            var layoutTo = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal
                ,BackgroundColor = Utils.IsPrinomex() ? Utils.GoldenColor : Xamarin.Forms.Color.White
                ,Children =
                {
                    new StackLayout()
                    {
                        Children =
                        {
                            _lblTo,
                            _lblToUsername,
                        },
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,

                    }
                },
                Margin = new Thickness((float)App.GetBtnEmSize() / 2, (float)App.GetBtnEmSize() / 2, (float)App.GetBtnEmSize() / 2, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            _btnSend.Command = new Command(() => { OnBtn(_btnSend); });
            _lblToUsername.BackgroundColor = Utils.IsPrinomex() ? Utils.GoldenColor : Xamarin.Forms.Color.White;
            _lblToUsername.TextColor = Utils.IsPrinomex() ? Xamarin.Forms.Color.White : Xamarin.Forms.Color.Black;
            // Recipient is the first opponent's username; a missing game, opponent list or
            // opponent yields empty text.
            _lblToUsername.Text = game?.OpponentParts?.FirstOrDefault()?.Username ?? "";
            var mainLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Start,
                Children = {
                    layoutTo,
                    _lblMessage,
                    _entryMessage,
                    _btnSend,
                    _lblSeparator,
                    _layoutMessages
                }
            };
            ScrollViewToTheLeft.Content = mainLayout;

            this.Effects.Add(Effect.Resolve("DoDaWord.KeyboardEffect"));
            // Enter without modifier keys sends, but only on desktop and tablet idioms and only
            // while the editor has focus.
            OnKeyUp = (key, keyExtra) =>
            {
                if (Xamarin.Forms.Device.Idiom == TargetIdiom.Desktop || Xamarin.Forms.Device.Idiom == TargetIdiom.Tablet)
                {
                    if (_entryMessage.IsFocused)
                    {
                        if (key == DoDaWord.Common.Model.GameMgr.Key.Enter && keyExtra == DoDaWord.Common.Model.GameMgr.KeyExtra.None)
                        {
                            OnBtn(_btnSend);    // enter
                        }
                    }
                }
            };
        }

        public async Task GetMessagesFromServerAndRefreshAsync()
        {
            // Does nothing when no username is stored. The steps run in order: fetch and save,
            // mark displayed on the server, then drop deleted messages locally. An error stops the
            // remaining steps, and the finally block redraws the list from whatever is stored
            // either way.
            if (App.Settings.Username.Length > 0)
            {
                try
                {
                    await App.GameMgr.MessageMgr.GetMessagesFromServerAndSaveToFile(App.GameMgr.WebApiClient, App.Settings.Username, App.Settings.Password);
                    await App.GameMgr.MessageMgr.SetMessagesDisplayedAndUpdateServer(App.GameMgr.WebApiClient, App.Settings.Username, App.Settings.Password);
                    App.GameMgr.MessageMgr.RemoveDeletedAndSaveToFile();
                }
                catch (Exception e)
                {
                    App.MsgBoxMgr.Show("Error", "Failed to communicate with server.\r\n\r\n" + e.Message, new[] { "Ok" });
                }
                finally
                {
                    RefreshViewContent();
                }
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Refreshes from the server each time the page appears.
            await GetMessagesFromServerAndRefreshAsync();
        }

        /// <summary>
        /// Shows a wait box, adds the editor text as a message to the recipient, then posts every
        /// stored message with a negative Id. The editor is cleared and the list redrawn only when
        /// sending succeeds, so failed text stays for a retry. In every case the wait box closes
        /// and the editor regains focus after 200 ms.
        /// </summary>
        private async void OnBtn(DoDaWordButton btn)
        {
            if (btn == _btnSend)
            {
                object msgbox = null;
                try
                {
                    msgbox = App.MsgBoxMgr.Show("Sending Message", "Please wait...");
                    App.GameMgr.MessageMgr.AddMessage(App.Settings.Username, _lblToUsername.Text, _entryMessage.Text, true);
                    await App.GameMgr.WebApiClient.SendMessagesAsync(App.GameMgr.MessageMgr.Messages.Where(x => x.Id < 0).ToList(), App.Settings.Username, App.Settings.Password);
                    App.GameMgr.MessageMgr.RemoveDeletedAndSaveToFile();
                    _entryMessage.Text = "";
                    RefreshViewContent();
                }
                catch (Exception e)
                {
                    App.MsgBoxMgr.Show("Sending Message Error", "Error;" + e.Message, new[] { "Close" });
                }
                finally
                {
                    App.MsgBoxMgr.Close(msgbox);
                    await Task.Delay(200);
                    _entryMessage.Focus();
                }
            }
        }

        private string CreateHeader(Message message)
        {
            // Two-line header: local creation time to the minute and the Id, then sender ->
            // recipient.
            return "Date: " + message.CreateDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "  Id: " + message.Id + "\r\n" + message.FromUsername + " -> " + message.ToUsername;
        }

        private void PopulateMessages()
        {
            // The lock keeps two rebuilds from interleaving their clear and add steps on the same
            // layout.
            lock (_lockPopulate)
            {
                _layoutMessages.Children.Clear();
                // Newest first. Text longer than Message.MaxLength is cut to that length here,
                // while the tap dialog shows it in full.
                foreach (var message in App.GameMgr.MessageMgr.Messages.OrderByDescending(x => x.CreateDate))
                {
                    var lbl = CreateLabel(CreateHeader(message) + "\r\n" + message.Text.Substring(0, Math.Min(Message.MaxLength, message.Text.Length)));
                    lbl.BackgroundColor = Utils.IsPrinomex() ? Utils.GoldenColor : Xamarin.Forms.Color.White;
                    lbl.TextColor = Utils.IsPrinomex() ? Xamarin.Forms.Color.White : Xamarin.Forms.Color.Black;
                    lbl.LineBreakMode = LineBreakMode.WordWrap;
                    // Each label's tap command captures its own message, so the dialog opens for
                    // the tapped one.
                    lbl.GestureRecognizers.Add(new TapGestureRecognizer()
                    {
                        Command = new Command(() => { OnLblClicked(message); })
                    });
                    _layoutMessages.Children.Add(lbl);
                }
            }
        }

        /// <summary>
        /// Offers reply or delete for one message. Reply sets the recipient from GetOpponentName,
        /// and enables and focuses the editor only when that name is non-empty. Delete adds a
        /// Deleted state unless one exists, so repeated deletes add no duplicates; it then sends
        /// the message to the server, removes deleted messages locally and redraws. Any failure is
        /// shown in an error box.
        /// </summary>
        private void OnLblClicked(Message message)
        {
            App.MsgBoxMgr.Show(CreateHeader(message) ?? "", message.Text, new[] { "Ok / Reply", "Delete" }, null, null, async (msgBoxResult) =>
            {
                try
                {
                    App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    if (msgBoxResult.BtnBottomStr == "Ok / Reply")
                    {
                        _lblToUsername.Text = App.GameMgr.MessageMgr.GetOpponentName(message, App.Settings.Username) ?? "";
                        _entryMessage.IsEnabled = _lblToUsername.Text.Length > 0;
                        if (_entryMessage.IsEnabled)
                        {
                            await Task.Delay(200);
                            _entryMessage.Focus();
                        }
                    }
                    if (msgBoxResult.BtnBottomStr == "Delete")
                    {
                        if (!message.States.Any(x => x.Value == Message.MessageState.States.Deleted))
                        {
                            message.States.Add(new Message.MessageState() { Value = Message.MessageState.States.Deleted });
                        }
                        await App.GameMgr.WebApiClient.SendMessagesAsync(new[] { message }, App.Settings.Username, App.Settings.Password);
                        App.GameMgr.MessageMgr.RemoveDeletedAndSaveToFile();
                        RefreshViewContent();
                    }
                }
                catch (Exception e)
                {
                    App.MsgBoxMgr.Show("Error", "Failed! error:\r\n" + e.Message, new[] { "Ok" });
                }
            });
        }

        /// <summary>
        /// Redraws the list and enables the editor only when a recipient name is set.
        /// </summary>
        public override void RefreshViewContent()
        {
            PopulateMessages();
            _entryMessage.IsEnabled = _lblToUsername.Text.Length > 0;
        }
    }
}
