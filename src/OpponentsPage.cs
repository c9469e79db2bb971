/*
 * Lets the player choose an opponent for a multiplayer game by typing a name. While the entry has
 * focus, each text change asks the server for candidate names and lists them as buttons, leaving
 * out the player's own name; tapping one fills the entry and clears the list. The play button
 * checks the name against the server and against the player's own name, stores the opponent in
 * settings and the game, registers the game and pushes a GamePage. After the page has disappeared
 * once, appearing again pops it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DoDaWord.Common.Model;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace DoDaWord
{
    public class OpponentsPage : DoDaWordPage
    {
        private Label _lblOpponent;
        private Entry _entryOpponent;
        private DoDaWordButton _btnPlay;
        private StackLayout _layoutCandidates;
        private string _choice;
        /// <summary>
        /// Set on the first disappearance; OnAppearing then pops this page instead of focusing the
        /// entry.
        /// </summary>
        private bool _hasBeenShown;

        public OpponentsPage(Game game, string choice) : base("Opponents")
        {
            _lblOpponent = CreateLabel("Opponent:");

            _entryOpponent = CreateEntry("");

            _btnPlay = CreateButton(IconMgr.fa_play_circle_o, null, "Start");
            _layoutCandidates = new StackLayout() { VerticalOptions = LayoutOptions.Start };
            _btnPlay.Command = new Command(() => OnBtn(_btnPlay));

            var mainLayout = new StackLayout() { VerticalOptions = LayoutOptions.Start };
            mainLayout.Children.Add(_lblOpponent);
            mainLayout.Children.Add(_entryOpponent);
            mainLayout.Children.Add(_btnPlay);
            mainLayout.Children.Add(_layoutCandidates);


            // The initial text is set before the handler is attached, so it triggers no lookup.
            _entryOpponent.Text = choice;
            _entryOpponent.TextChanged += _entryOpponent_TextChanged;
            _choice = choice;
            ScrollViewToTheLeft.Content = mainLayout;
            Game = game;
        }

        private async void _entryOpponent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes while the entry is unfocused query nothing.
            if (_entryOpponent.IsFocused)
            {
                await PopulatePossibleOpponents();
            }
        }

        private async void OnBtn(DoDaWordButton btn)
        {
            if (btn == _btnPlay)
            {
                try
                {
                    // From here on the name returned by the server is used, not the typed text; a
                    // null or empty reply means no such user.
                    var serverUsername = await App.GameMgr.WebApiClient.GetUser(_entryOpponent.Text);
                    if (String.IsNullOrEmpty(serverUsername))
                    {
                        // Both checks throw so that the catch below shows the reason in an error
                        // box.
                        throw new Exception("User: " + _entryOpponent.Text + " doesn't exist.");
                    }

                    // The player's own name is compared ignoring case.
                    if (App.Settings.Username.Equals(serverUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("You cant start a multiplayer game against yourself.");
                    }

                    var settings = App.Settings;
                    // The opponent list becomes the single found name; the other settings are
                    // passed back with their current values.
                    settings.SetValues(new List<string> { serverUsername }, settings.DictionaryName, settings.StartLevel, settings.PushAddr);
                    Game.Opponents.Clear();
                    Game.Opponents.Add(new Opponent() { Username = serverUsername });
                    // The game is added to the manager's list before the game page is pushed.
                    App.GameMgr.Games.Add(Game);
                    await Navigation.PushAsync(new GamePage(Game, this));
                }
                catch (Exception ex)
                {
                    App.MsgBoxMgr.Show("Error", "Starting game failed!\r\n\r\n" + ex.Message, new[] {"Ok"});
                }
            }
        }

        protected override void OnAppearing()
        {
            // Coming back to this page after it has disappeared pops it off the stack.
            if (_hasBeenShown)
            {
                Navigation.PopAsync();
            }
            else
            {
                _entryOpponent.Focus();
            }
        }

        protected override void OnDisappearing()
        {
            _hasBeenShown = true;
            base.OnDisappearing();
        }

        private async Task PopulatePossibleOpponents()
        {
            var opponents =  await App.GameMgr.WebApiClient.GetOpponentCandidates(_entryOpponent.Text);
            // The old candidates are cleared only after the reply arrives, and the list is rebuilt
            // from it.
            _layoutCandidates.Children.Clear();
            foreach (var userName in opponents)
            {
                // The player's own name is left out, ignoring case.
                if (String.Compare(App.Settings.Username, userName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    var btn = CreateButton(userName);
                    _layoutCandidates.Children.Add(btn);
                    btn.Command = new Command(()=>OnBtnUsername(userName));
                }
            }
        }

        private void OnBtnUsername(string userName)
        {
            _entryOpponent.Text = userName;
           // Picking a candidate fills the entry and empties the list.
           _layoutCandidates.Children.Clear();
        }

        public override void RefreshViewContent()
        {
            // intentionally blank
        }

        /// <summary>
        /// Runs the same path as a tap on the play button.
        /// </summary>
        void PressPlay()
        {
            this.OnBtn(this._btnPlay);
        }
    }
}
