/*
 * Builds the main dashboard screen. It places a two-by-two grid of icon buttons (play, games,
 * instructions, settings) into the base page's scroll view and adds a waving-girl image that shows
 * only in portrait. Every button command goes to OnBtn, which tells the buttons apart by
 * reference. On each scene change the page asks the user to register if there is no username, and
 * it downloads server messages once per page instance. RefreshViewContent starts at most one
 * background loop that flashes the play label while games are waiting. The play path registers the
 * user if needed, then goes through either the instructions prompt or the ad step before the
 * opponent dialog that creates or resumes a game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using DoDaWord.Common.Model;
using SkiaSharp;
using System.Threading.Tasks;

namespace DoDaWord
{
    public class DashboardPage : DoDaWordPage
    {
        /// <summary>
        /// Starts at 15 button-em widths. ScrollViewSizeChanged may resize it to match the buttons.
        /// </summary>
        Image _dodaGirlImage;
        private Grid _layoutBtns;
        private DoDaWordButton _btnPlay;
        private DoDaWordButton _btnSettings;
        private DoDaWordButton _btnInstructions;
        private DoDaWordButton _btnResults;
        /// <summary>
        /// Holds the four dashboard buttons in creation order, so the first entry is the play
        /// button. ScrollViewSizeChanged resizes them all together and uses that first entry as the
        /// reference size.
        /// </summary>
        private List<DoDaWordButton> _iconBtns=new List<DoDaWordButton>();
        /// <summary>
        /// Overlay grid that is later added as a sibling of the scroll view inside its parent grid.
        /// </summary>
        private Grid _gridDodaGirl;

        
        public DashboardPage() : base("Dashboard")
        {
            // InputTransparent lets taps on the overlay pass through to the buttons underneath.
            _gridDodaGirl = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                InputTransparent = true
            };

            var btnMargin = App.GetBtnMargin();
            _dodaGirlImage=new Image
            {
                WidthRequest= App.GetBtnEmSize() *15,

                Source = global::Xamarin.Forms.ImageSource.FromStream(() =>
                {
                    // The factory runs whenever Forms needs the image data and reads it from an
                    // embedded resource stream.
                    var s = Utils.GetManifestResourceStream("DoDaWord.Images.DodaGirlWaving.png");
                    return s;
                }),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End
            };
            _gridDodaGirl.Children.Add(_dodaGirlImage);


            // Two equal star columns hold the buttons. Two Auto rows fit the buttons, and the
            // third star row takes the leftover height. The spacing and the vertical margin both
            // use the Left part of the app button margin.
            _layoutBtns = new Grid
            {
                Margin = new Thickness(0, btnMargin.Left),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing =btnMargin.Left,
                RowSpacing=btnMargin.Left,
                ColumnDefinitions = {
                    new ColumnDefinition
                    {
                        Width = new GridLength(.5, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(.5, GridUnitType.Star)
                    }

                },
                RowDefinitions = {
                    new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Auto)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Auto)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star)
                    }

                },
            };


            var noMargin=new Thickness(0,0);

            // Column 0 buttons align End and column 1 buttons align Start. Row 0 buttons align to
            // the bottom and row 1 buttons to the top, so the four buttons cluster around the
            // grid's center.
            _btnPlay = CreateButton(IconMgr.fa_play_circle_o, "Play!");
            _btnPlay.Margin = noMargin;
            _btnPlay.HorizontalOptions=LayoutOptions.End;
            _btnPlay.VerticalOptions = LayoutOptions.End;
            // Each command passes its own button to OnBtn, which compares references to decide
            // what to do.
            _btnPlay.Command=new Command(() => {OnBtn(_btnPlay); });
            _iconBtns.Add(_btnPlay);


            _btnResults = CreateButton(IconMgr.fa_check_circle_o, "Games");
            _btnResults.Margin = noMargin;
            _btnResults.HorizontalOptions = LayoutOptions.Start;
            _btnResults.VerticalOptions = LayoutOptions.End;
            _btnResults.Command=new Command(() => { OnBtn(_btnResults); });
            _iconBtns.Add(_btnResults);

            _btnInstructions = CreateButton(IconMgr.fa_question_circle, "Instructions" );
            _btnInstructions.Margin = noMargin;
            _btnInstructions.HorizontalOptions = LayoutOptions.End;
            _btnInstructions.VerticalOptions = LayoutOptions.Start;
            _btnInstructions.Command=new Command(() => { OnBtn(_btnInstructions); });
            _iconBtns.Add(_btnInstructions);

            // The same label text is set again in RefreshViewContent, so it stays current after
            // settings change.
            _btnSettings = CreateButton(IconMgr.fa_cog, App.GameMgr.GetBtnSettingsText());
            _btnSettings.Margin = noMargin;
            _btnSettings.HorizontalOptions = LayoutOptions.Start;
            _btnSettings.VerticalOptions = LayoutOptions.Start;
            _btnSettings.Command = new Command(() => { OnBtn(_btnSettings); });
            _iconBtns.Add(_btnSettings);

            _layoutBtns.Children.Add(_btnPlay, 0, 0);
            _layoutBtns.Children.Add(_btnResults, 1, 0);
            _layoutBtns.Children.Add(_btnInstructions , 0, 1);
            _layoutBtns.Children.Add(_btnSettings, 1, 1);

            // The fit check runs again on every size change of the scroll view.
            ScrollViewToTheLeft.SizeChanged += (o, e) => { ScrollViewSizeChanged(); };

            ((Grid)ScrollViewToTheLeft.Parent).Children.Add(_gridDodaGirl);

            ScrollViewToTheLeft.Content = _layoutBtns;
        }

        /// <summary>
        /// Shrinks the buttons only when two of them, with the margins, would not fit. Example:
        /// extent 80 and em 20 give (80+20)*2*2.5 = 500. A width of 400 is smaller, so each button
        /// becomes (400 - 3*20/2)/2 = 185 square. A zero width, before the first layout, is
        /// skipped.
        /// </summary>
        private void ScrollViewSizeChanged()
        {
            if (ScrollViewToTheLeft.Width > 0 && ((_iconBtns.First().GetDefaultExtent()+App.GetBtnEmSize())) * 2 * 2.5 > ScrollViewToTheLeft.Width)
            {
                {
                    foreach (var iconBtn in _iconBtns)
                    {
                        iconBtn.HeightRequest = iconBtn.WidthRequest = (ScrollViewToTheLeft.Width -3*App.GetBtnEmSize()/2)/2;
                    }
                    // The girl image follows the new button height, so she scales with the
                    // buttons.
                    _dodaGirlImage.WidthRequest = _dodaGirlImage.HeightRequest= _iconBtns.First().HeightRequest;


                }
            }
        }

        /// <summary>
        /// Runs as async void, so callers do not wait for the message download. Exceptions thrown
        /// while loading messages are caught and ignored.
        /// </summary>
        protected override async void OnSceneRectChanged(SKRect sceneRect, double logicalToPhysicalFactor)
        {
            var btnEmSize = App.GetBtnEmSize();

            base.OnSceneRectChanged(sceneRect, logicalToPhysicalFactor);

            // The girl shows only in portrait, when the width is less than the height.
            _gridDodaGirl.IsVisible = sceneRect.Width < sceneRect.Height;


            // _inRegistering stops repeated scene changes from stacking registration dialogs. It
            // is cleared only after the callback has finished registering and refreshing.
            if (string.IsNullOrEmpty(App.Settings.Username) && !_inRegistering)
            {
                _inRegistering = true;
                App.GameMgr.ShowDictionaryDiaAndSave(false, async () =>
                {
                    await RegisterUserInteractive();
                    RefreshViewContent();
                    _inRegistering = false;
                    
                });
            }

            try
            {
                if (!_messagesLoaded)
                {
                    // The flag is set before the await, so a second scene change during the
                    // download does not start another download. It is never reset, so a failed
                    // download is not retried on this page.
                    _messagesLoaded = true;
                    await App.GameMgr.MessageMgr.GetMessagesFromServerAndSaveToFile(App.GameMgr.WebApiClient, App.Settings.Username, App.Settings.Password);
                    if (App.GameMgr.MessageMgr.HasUndisplayedMessages(App.Settings.Username))
                    {
                        App.MsgBoxMgr.Show("Message", "You have new messages!", new[] {"Ok", "View messages"}, null, null,
                            async msgBoxResult =>
                            {
                                App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                                // BtnBottomStr holds the label of the pressed bottom button, which
                                // is compared literally.
                                if (msgBoxResult.BtnBottomStr == "View messages")
                                {
                                    await Navigation.PushAsync(new MessagesPage());
                                }
                            });
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        bool _messagesLoaded;
        private bool _inRegistering;
        /// <summary>
        /// Holds the running label-flashing loop started in RefreshViewContent. It is null when no
        /// loop is running.
        /// </summary>
        private Task _taskPendingGames;

        /// <summary>
        /// The view refreshes from local state first, then again after games are fetched from the
        /// server.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            RefreshViewContent();
            await GetGamesFromServerSaveThemAndRefreshAsync();
        }

        /// <summary>
        /// Shows the game's info with three choices. "Yes" loads the game's dictionary before
        /// opening GamePage. "Cancel the game" records a reason that names this player, then
        /// refreshes. "No" only closes the box. The box is closed after any awaited work finishes.
        /// </summary>
        private void OnBtnGame(Game game)
        {
            string idDictOppThreeRowGameInfoStr = GetIdDictOppThreeRowGameInfoStr(game);
            var msg = idDictOppThreeRowGameInfoStr +
                      "Play the game now?";

            App.MsgBoxMgr.Show("Play", msg, 
                new[] { "Yes", "No",  "Cancel the game" }, null, null,
                async msgBoxResult =>
                {
                    if (msgBoxResult.BtnBottomStr == "Yes")
                    {
                        await App.GameMgr.LoadDictionaryInteractiveAsync(game.Dictionary);
                        await Navigation.PushAsync(new GamePage(game));
                    }

                    if (msgBoxResult.BtnBottomStr == "Cancel the game")
                    {
                            await App.GameMgr.ChangeToStateCanceled(game, "Canceled by player: " + game.MyGamePart.Username, App.MsgBoxMgr);
                            RefreshViewContent();
                    }
                    App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                });
        }


        /// <summary>
        /// Dispatches by comparing the button reference with the four button fields. Any other
        /// button does nothing.
        /// </summary>
        private async void OnBtn(DoDaWordButton btn)
        {
            if( btn == _btnResults)
            {
                await Navigation.PushAsync(new ResultsPage());
            }

            else if (btn == _btnSettings)
            {
                await Navigation.PushAsync(new SettingsPage());
            }
            else if (btn == _btnInstructions)
            {
                App.MsgBoxMgr.Show("Instructions/Help", null, new[] { "Cancel" },
                    new[] { "Instructions", "Help" }, null, msgBoxResult =>
                    {
                        if (msgBoxResult.BtnBottomStr != "Cancel")
                        {
                            // ResultStrs.First() is the list item the user chose. The two labels
                            // differ, so at most one of the two checks matches.
                            if (msgBoxResult.ResultStrs.First() == "Instructions")
                            {
                                Navigation.PushAsync(new InstructionsPage());
                            } if (msgBoxResult.ResultStrs.First() == "Help")
                            {
                                Navigation.PushAsync(new WebPage("Help", "DoDaWord.Other.GameHelp.htm"));
                            }
                        }
                        App.MsgBoxMgr.Close(msgBoxResult.MsgBox);

                    });
            }

            else if (btn == _btnPlay)
            {
                // An empty username means the user is not registered yet. The flow goes on only if
                // interactive registration returns true.
                bool ok = App.Settings.Username.Length != 0;
                if (!ok)
                {
                    ok = await RegisterUserInteractive();
                }
                if (ok)
                {
                    // This call is not awaited, so the dialogs below open while the games are
                    // still being fetched.
                    GetGamesFromServerSaveThemAndRefreshAsync();
                    // The first time, the user sees the instructions instead of starting a game
                    // and must press Play again afterwards.
                    if (!App.Settings.InstructionsShown)
                    {
                        App.MsgBoxMgr.Show("Instructions", "Please take a moment\r\nto watch the game\r\n instructions.", new []{"Ok" }, null, null,
                            msgBoxResult =>
                            {
                                Navigation.PushAsync(new InstructionsPage());
                                App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                            });

                    }
                    else
                    {
                        IAdMgr adMgr = DependencyService.Get<IAdMgr>();
                        // The callback ends in finally, so the opponent dialog still opens if the
                        // premium dialog throws.
                        adMgr.Show(App.GameMgr.Games.Count, App.TimesGameStarted, async () =>
                        {
                            try
                            {

                                bool showAd = false;
                                // The premium offer appears when the ad count is 2, 6, 10 and so
                                // on. A recorded premium purchase turns it off.
                                showAd = (adMgr.AdsShownCount%4 == 2);

                                if (App.Settings.PremiumVersionPurchase != null)
                                {
                                    showAd = false;
                                }
                                if (showAd)
                                {
                                    await App.InAppBillingMgr.PurchasePremiumVersionDialogAsync(adMgr.ShouldShowAd(App.GameMgr.Games.Count, App.TimesGameStarted));
                                }

                            }
                            catch (Exception ex)
                            {
                            }
                            finally
                            {
                                ShowOpponentDiaAndCreateGame();
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Loads the dictionary named in settings, then lists games that are ready for this player,
        /// newest activity first, followed by three fixed choices.
        /// </summary>
        async void ShowOpponentDiaAndCreateGame()
        {
            var settings = App.Settings;
            var dict = await App.GameMgr.LoadDictionaryInteractiveAsync(Game.s_strToDictionary[settings.DictionaryName]);

            var alternatives = App.GameMgr.GetGamesThatAreReadyToPlayForMe().OrderByDescending(x => x.GetLastActivityDateUtc()).Select(x=> new GameAndBtnText
            {
                Game = x,
                BtnText = x.GetGameBtnText()
            }).ToList();
            alternatives.AddRange(new[]
            {
                new GameAndBtnText
                {
                    // The fixed entries have no Game and are recognized only by their literal text
                    // in the callback below.
                    BtnText = "--MYSELF--"
                },
                new GameAndBtnText
                {
                    BtnText = "--ANYONE--"
                },
                new GameAndBtnText
                {
                    BtnText = "--SELECT--"
                }


            });
            App.MsgBoxMgr.Show("Select opponent", null,
                new[] {"Cancel"}, alternatives.Select(x=>x.BtnText).ToList(), null, msgBoxResult =>
                {
                    App.MsgBoxMgr.Close(msgBoxResult.MsgBox);

                    // MYSELF and ANYONE create a game, add it to GameMgr.Games and open it. ANYONE
                    // also adds the placeholder opponent. SELECT creates a game without adding it
                    // to the list and hands it to OpponentsPage.
                    if (msgBoxResult.BtnBottomStr != "Cancel")
                    {
                        if (msgBoxResult.ResultStrs.First() == "--MYSELF--" || msgBoxResult.ResultStrs.First() == "--ANYONE--")
                        {
                            Game game;
                            game = new Game(settings.Username, settings.DictionaryName, settings.StartLevel,
                                dict);
                            if (msgBoxResult.ResultStrs.First() == "--ANYONE--")
                            {
                                game.Opponents.Add(new Opponent() { Username = "--ANYONE--" });
                            }
                            App.GameMgr.Games.Add(game);
                            Navigation.PushAsync(new GamePage(game));
                        } else if (msgBoxResult.ResultStrs.First() == "--SELECT--")
                        {
                            var game = new Game(settings.Username, settings.DictionaryName, settings.StartLevel,
                                dict);
                            Navigation.PushAsync(
                                new OpponentsPage(game, msgBoxResult.ResultStrs.First()));
                        }
                        else
                        {
                            // Any other choice is matched by button text. If two games share the
                            // same text, the first one in the list wins.
                            var gameAndBtnText = alternatives.FirstOrDefault(x => x.BtnText == msgBoxResult.ResultStrs.First());
                            if (gameAndBtnText != null)
                            {
                                OnBtnGame(gameAndBtnText.Game);
                            }
                        }
                    }
                });

        } 


        /// <summary>
        /// Links each opponent-dialog entry's text to its game. The fixed entries leave Game null.
        /// </summary>
        class GameAndBtnText
        {
            public Game Game { get; set; }
            public string BtnText { get; set; }
        }

        /// <summary>
        /// Updates the settings label and starts the flashing loop unless one is already running.
        /// </summary>
        public override void RefreshViewContent()
        {
            _btnSettings.LblBigIconText.Text = App.GameMgr.GetBtnSettingsText();
            if (_taskPendingGames == null)
            {
                // The loop runs on the thread pool, so label changes are sent to the main thread.
                // It checks every 3 seconds and stops once no game is ready for the player.
                _taskPendingGames = Task.Run(async () =>
                {
                    try
                    {
                        var gamesWaitingText = true;
                        while (App.GameMgr.GetGamesThatAreReadyToPlayForMe().Any())
                        {
                            // The label alternates on each pass. At 0 s it shows "Games are
                            // waiting!", at 3 s "Play!", at 6 s "Games are waiting!" again.
                            var text = gamesWaitingText ? "Games are waiting!" : "Play!";
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                _btnPlay.LblBigIconText.Text = text;
                            });
                            await Task.Delay(3000);
                            gamesWaitingText = !gamesWaitingText;
                        }

                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            _btnPlay.LblBigIconText.Text = "Play!";
                        });
                        // Clearing the field lets the next RefreshViewContent start a new loop.
                        _taskPendingGames = null;
                    }
                });
            }
        }
    }
}
