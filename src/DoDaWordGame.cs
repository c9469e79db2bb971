/*
 * Builds the Xamarin.Forms pages and the composite button around the SkiaSharp-drawn word game,
 * with shared state reached through DoDaWordPage.App (settings, message boxes, the GameMgr).
 * WebPage shows either an embedded HTML resource, rewritten for font and color, or a plain URL.
 * InstructionsPage is a carousel of five InstructionPage children whose Prev and Next buttons step
 * by index through the carousel's children. GamePage forwards taps and key-ups to GameMgr, which
 * reports button events back through OnBtnEvent; those events start a new Game or push a WebPage
 * with the high-score URL. Leaving a running game asks the player to cancel or pause it.
 */
using DoDaWord.Common.Model;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using Xamarin.Forms;

using static DoDaWord.Common.Model.GameMgr;
using static DoDaWord.Common.Model.State.States;

namespace DoDaWord
{
    /// <summary>
    /// Page that hosts a single web view in the base page's GridToTheRight; it has no game content
    /// to refresh.
    /// </summary>
    public class WebPage : DoDaWordPage
    {
        Xamarin.Forms.WebView _webView = new TransparentWebView { BackgroundColor = Xamarin.Forms.Color.Transparent };

        public WebPage(string pageName, string url)
            : base(pageName)
        {
            GameMgrViewType = GameMgr.View.WEB;
            // A url starting with "DoDaWord." is read as a manifest resource name and rewritten
            // before display; any other string is passed to the web view as a URL.
            if (url.StartsWith("DoDaWord."))
            {
                var htmlWebViewSource = new HtmlWebViewSource();
                // The reader is disposed once the whole HTML has been read into the source.
                using (var stream = new StreamReader(DoDaWord.Utils.GetManifestResourceStream(url)))
                {
                    htmlWebViewSource.Html = stream.ReadToEnd();
                    if (DoDaWord.Utils.IsPrinomex())
                    {
                        // Only the exact text "color: Black;" is replaced. GoldenColor channels
                        // run 0..1 and are scaled to 0..255 and truncated, so R 0.5 becomes 127,
                        // not 128.
                        htmlWebViewSource.Html = htmlWebViewSource.Html.Replace("color: Black;", $"color: rgb({(int)(DoDaWord.Utils.GoldenColor.R * 255)}, {(int)(DoDaWord.Utils.GoldenColor.G * 255)}, {(int)(DoDaWord.Utils.GoldenColor.B * 255)});");
                    }
                    var fontFamily = "";
                    // On platforms other than these three, fontFamily stays empty and the
                    // @font-face rule gets no src.
                    switch (Xamarin.Forms.Device.RuntimePlatform)
                    {
                        case Xamarin.Forms.Device.iOS:
                        case Xamarin.Forms.Device.Android:
                            fontFamily = $"  src: url('Overlock-Regular.ttf')";
                            break;

                        case Xamarin.Forms.Device.UWP:
                            fontFamily = $"  src: url('Assets/Overlock-Regular.ttf') format('truetype');";
                            break;
                    }
                    var replaceString = $"@font-face {{" +
                        $"  font-family: 'Overlock';" +
                        fontFamily +
                        $"}}\r\n";
                    // Replace hits every "body\r\n", so the rule is inserted only where the HTML
                    // uses CRLF line endings after the body selector; with LF endings nothing is
                    // inserted.
                    htmlWebViewSource.Html = htmlWebViewSource.Html.Replace("body\r\n", replaceString + " body\r\n");
                    // Swapping every Comic Sans MS reference makes the page use the Overlock face
                    // declared above.
                    htmlWebViewSource.Html = htmlWebViewSource.Html.Replace("Comic Sans MS", "Overlock");
                    _webView.Source = htmlWebViewSource;
                }
            }
            else
            {
                _webView.Source = url;
            }
            // The view is added after the source is set, so it is shown with its final content.
            GridToTheRight.Children.Add(_webView);
        }

        public override void RefreshViewContent()
        {
        }
    }

    /// <summary>
    /// Grid that works in one of two modes, chosen by whether bigIconText is null: small mode shows
    /// an optional icon label beside a transparent Button, and big mode shows a square tile of a
    /// large icon over a caption, tapped through a gesture recognizer.
    /// </summary>
    public class DoDaWordButton : Xamarin.Forms.Grid
    {
        Xamarin.Forms.Button _button;
        Xamarin.Forms.StackLayout _bigBtn;
        Xamarin.Forms.Label _lblBigIconText;
        Xamarin.Forms.TapGestureRecognizer _bigBtnTapGestureRecognizer;

        public Xamarin.Forms.Label LblBigIconText { get => _lblBigIconText; set => _lblBigIconText = value; }

        public DoDaWordButton(string text)
            : this(null, null, text)
        {
        }

        public Xamarin.Forms.Color TextColor
        {
            // Write-only and applied only to the inner Button, so the icon and caption labels keep
            // their colors.
            set => _button.TextColor = value;
        }

        public DoDaWordButton(string labelIcon, string bigIconText, string btnText)
        {
            // With IsPrinomex the grid gets a flat golden background. Otherwise a canvas view is
            // added first so it lies beneath every later child.
            if (Utils.IsPrinomex())
            {
                BackgroundColor = Utils.GoldenColor;
            }
            else
            {
                var btnImage = DoDaWord.Utils.ConsonantBtnInfo;
                SKCanvasView borderCanvasView = new SKCanvasView
                {
                    Opacity = 1.0
                };
                borderCanvasView.PaintSurface += (object sender, SKPaintSurfaceEventArgs e) =>
                {
                    // The button image is rendered into a bitmap the size of the surface and then
                    // copied across; source and destination rects are equal, so no scaling
                    // happens.
                    using var bitmap = new SKBitmap(e.Info.Width, e.Info.Height);
                    using (var canvas = new SKCanvas(bitmap))
                    {
                        canvas.Clear();
                        // The inner canvas is disposed before the bitmap is drawn, which ends all
                        // drawing into the bitmap first.
                        GameMgr.RenderBtnHelper(canvas, btnImage, new SKRect(0, 0, bitmap.Width, bitmap.Height), null, 1.0f, null, null);
                    }
                    e.Surface.Canvas.Clear();
                    e.Surface.Canvas.DrawBitmap(bitmap, new SKRect(0, 0, bitmap.Width, bitmap.Height), new SKRect(0, 0, e.Info.Width, e.Info.Height));
                    e.Surface.Canvas.Flush();
                };
                Children.Add(borderCanvasView);
            }
            var fFontSizeScaler = ((App)Xamarin.Forms.Application.Current).GetBtnEmSize();
            var fMargin = ((App)Xamarin.Forms.Application.Current).GetBtnMargin();
            Xamarin.Forms.Label lblIcn = null;
            if (!string.IsNullOrEmpty(labelIcon))
            {
                lblIcn = new Xamarin.Forms.Label { Text = labelIcon };
                lblIcn.TextColor = (Utils.IsPrinomex() ? Color.White : Utils.SkColorToColor(Utils.ConsonantBtnInfo.Text));

                lblIcn.FontFamily = Utils.GetFontAwesomeName();
                // In big mode the icon is five times the button em size, e.g. em 20 gives 100.
                lblIcn.FontSize = fFontSizeScaler * (bigIconText != null ? 5 : 1);
                lblIcn.VerticalOptions = Xamarin.Forms.LayoutOptions.Center;
                lblIcn.HorizontalOptions = bigIconText != null ? Xamarin.Forms.LayoutOptions.Center : Xamarin.Forms.LayoutOptions.Start;
                lblIcn.TranslationX = bigIconText != null ? 0 : fFontSizeScaler;
                // In small mode the icon moves right by one em and has negative side margins of
                // 0.7 em, so it overlaps the Button's left area in the same grid cell instead of
                // taking its own room.
                lblIcn.Margin = bigIconText != null ? new Xamarin.Forms.Thickness { Left = 0, Right = 0 } : new Xamarin.Forms.Thickness { Left = -fFontSizeScaler * 0.7, Right = -fFontSizeScaler * 0.7 };
            }
            if (bigIconText != null)
            {
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center;
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
                // Big mode is square with side GetDefaultExtent, eight em sizes, e.g. em 20 gives
                // 160.
                WidthRequest = HeightRequest = GetDefaultExtent();

                _bigBtn = new Xamarin.Forms.StackLayout { VerticalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand, HorizontalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand };

                _lblBigIconText = new Xamarin.Forms.Label { Text = bigIconText };
                _lblBigIconText.TextColor = (Utils.IsPrinomex() ? Color.White : Utils.SkColorToColor(Utils.ConsonantBtnInfo.Text));
                _lblBigIconText.FontFamily = DoDaWord.Utils.GetFontName();
                _lblBigIconText.FontSize = fFontSizeScaler;
                _lblBigIconText.VerticalOptions = Xamarin.Forms.LayoutOptions.Center;
                _lblBigIconText.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;

                _bigBtnTapGestureRecognizer = new Xamarin.Forms.TapGestureRecognizer();
                _bigBtn.GestureRecognizers.Add(_bigBtnTapGestureRecognizer);

                Children.Add(_bigBtn);
                _bigBtn.Children.Add(lblIcn);
                _bigBtn.Children.Add(LblBigIconText);
            }
            // The Button is always created, so Text, FontSize and TextColor never fail, but in big
            // mode it is never added and these have no visible effect.
            _button = new Xamarin.Forms.Button
            {
                Text = btnText ?? "",
                TextColor = (Utils.IsPrinomex() ? Color.White : Utils.SkColorToColor(Utils.ConsonantBtnInfo.Text)),
                FontFamily = DoDaWord.Utils.GetFontName(),
                FontSize = ((App)Xamarin.Forms.Application.Current).GetBtnEmSize(),
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center
            };

            // Only small mode takes the app's button margin and adds the icon and Button to the
            // grid.
            if (bigIconText == null)
            {
                Margin = fMargin;
                if (lblIcn != null)
                {
                    Children.Add(lblIcn);
                }
                Children.Add(_button);
            }
        }

        public float GetDefaultExtent() { return ((App)Xamarin.Forms.Application.Current).GetBtnEmSize() * 8; }

        /// <summary>
        /// Routes the command by mode: when the Button is a child it gets the command, otherwise
        /// the tile's tap recognizer does. The getter reads the first recognizer on the tile, which
        /// is the only one added.
        /// </summary>
        public System.Windows.Input.ICommand Command
        {
            get => this.Children.Contains(_button) ? (_button.Command) : ((Xamarin.Forms.TapGestureRecognizer)_bigBtn.GestureRecognizers.First()).Command;
            set
            {
                if (this.Children.Contains(_button))
                {
                    _button.Command = value;
                }
                else
                {
                    _bigBtnTapGestureRecognizer.Command = value;
                }
            }
        }

        public string Text
        {
            get => _button.Text;
            set => _button.Text = value;
        }

        public double FontSize
        {
            get => _button.FontSize;
            set => _button.FontSize = value;
        }
    }

    /// <summary>
    /// One page of the instructions carousel, with Prev, Next and Back buttons pinned to the bottom
    /// of GridToTheRight.
    /// </summary>
    public class InstructionPage : DoDaWordPage
    {
        InstructionsPage _instructionsPage;

        DoDaWordButton _buttonPrev = new DoDaWordButton("Prev page")
        {
            VerticalOptions = Xamarin.Forms.LayoutOptions.End,
            HorizontalOptions = Xamarin.Forms.LayoutOptions.Start,
            Margin = DoDaWordPage.App.GetBtnMargin()
        };
        DoDaWordButton _buttonNext = new DoDaWordButton("Next page")
        {
            VerticalOptions = Xamarin.Forms.LayoutOptions.End,
            HorizontalOptions = Xamarin.Forms.LayoutOptions.End,
            Margin = DoDaWordPage.App.GetBtnMargin()
        };
        DoDaWordButton _buttonBack = new DoDaWordButton("Back")
        {
            VerticalOptions = Xamarin.Forms.LayoutOptions.End,
            HorizontalOptions = Xamarin.Forms.LayoutOptions.End,
            Margin = DoDaWordPage.App.GetBtnMargin()
        };

        public InstructionPage(InstructionsPage instructionsPage, string subTitle)
            : base(subTitle)
        {
            Game = new Game();

            var margin = DoDaWordPage.App.GetBtnMargin();
            // Uses margin.Left for all four sides, e.g. a margin of Left 8 and Top 4 becomes 8 on
            // every side. This replaces the margins set in the field initializers.
            var marginCopy = new Xamarin.Forms.Thickness { Left = margin.Left, Top = margin.Left, Right = margin.Left, Bottom = margin.Left };
            _buttonPrev.Margin = marginCopy;
            _buttonNext.Margin = marginCopy;
            _buttonBack.Margin = marginCopy;

            _instructionsPage = instructionsPage;

            // Prev and Next find this page's index in the carousel and move one step. ElementAt
            // would throw for index -1 or Count, so they depend on OnSceneRectChanged hiding Prev
            // on the first page and Next on the last.
            _buttonPrev.Command = new Xamarin.Forms.Command(() => { _instructionsPage.CurrentPage = _instructionsPage.Children.ElementAt(_instructionsPage.Children.IndexOf(this) - 1); });
            _buttonNext.Command = new Xamarin.Forms.Command(() => { _instructionsPage.CurrentPage = _instructionsPage.Children.ElementAt(_instructionsPage.Children.IndexOf(this) + 1); ; });
            // Back pops the top page from the navigation stack.
            _buttonBack.Command = new Xamarin.Forms.Command(() => { Navigation.PopAsync(); });

            GridToTheRight.VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
            GridToTheRight.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;

            GridToTheRight.Children.Add(_buttonPrev);
            GridToTheRight.Children.Add(_buttonNext);
            GridToTheRight.Children.Add(_buttonBack);
        }

        protected override void OnSceneRectChanged(SKRect sceneRect, double logicalToPhysicalFactor)
        {
            // Resulting buttons: the first page shows only Next, the last shows Prev and Back, and
            // each middle page shows Prev and Next.
            if (GameMgrViewType == DoDaWord.Common.Model.GameMgr.View.INSTR_FIRST)
            {
                _buttonPrev.IsVisible = false;
                _buttonBack.IsVisible = false;
            }
            else if (GameMgrViewType == DoDaWord.Common.Model.GameMgr.View.INSTR_LAST)
            {
                _buttonNext.IsVisible = false;
            }
            else
            {
                _buttonBack.IsVisible = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public override void RefreshViewContent()
        {
        }
    }

    /// <summary>
    /// Carousel holding the five instruction pages in order; each page's view type decides its
    /// buttons.
    /// </summary>
    public class InstructionsPage : Xamarin.Forms.CarouselPage
    {
        public InstructionsPage()
        {
            Children.Add(new InstructionPage(this, "Instr. 1 (5)") { GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.INSTR_FIRST });
            Children.Add(new InstructionPage(this, "Instr. 2 (5)") { GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.INSTR_SECOND });
            Children.Add(new InstructionPage(this, "Instr. 3 (5)") { GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.INSTR_THIRD });
            Children.Add(new InstructionPage(this, "Instr. 4 (5)") { GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.INSTR_FOURTH });
            Children.Add(new InstructionPage(this, "Instr. 5 (5)") { GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.INSTR_LAST });
        }

        protected override void OnCurrentPageChanged()
        {
            // Copies the current child's title, such as "Instr. 2 (5)", so the bar shows the
            // position.
            this.Title = CurrentPage.Title;
        }

        /// <summary>
        /// Marks the instructions as shown whenever the carousel disappears, however many pages
        /// were viewed.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((App)Xamarin.Forms.Application.Current).Settings.InstructionsShown = true;
        }
    }

    /// <summary>
    /// Page that plays a Game, passing input to GameMgr and handling the button events GameMgr
    /// reports back.
    /// </summary>
    public class GamePage : DoDaWordPage
    {
        OpponentsPage _opponentsPage;

        /// <summary>
        /// Converts a tap from view units to canvas pixels, using the width ratio for both axes.
        /// For example, a 2000 px canvas over 1000 units gives a factor of 2, so a tap at (100, 50)
        /// becomes (200, 100), truncated to ints. The scene rect spans the full scene size from the
        /// origin.
        /// </summary>
        public void OnCanvasTapped(Xamarin.Forms.Point p)
        {
            var fFacX = ((float)DoDaWordPage.App.MyMainPage.CanvasView.CanvasSize.Width) / ((float)DoDaWordPage.App.MyMainPage.CanvasView.Width);
            SKRect sceneRectThis = new SKRect(0, 0, DoDaWordPage.App.DoDaWordPage.SceneSize.Width, DoDaWordPage.App.DoDaWordPage.SceneSize.Height);

            DoDaWordPage.App.GameMgr.OnTouch(Game, sceneRectThis, new SKPointI((int)(p.X * fFacX), (int)(p.Y * fFacX)), DateTime.Now, DoDaWord.Common.Model.GameMgr.View.GAME, OnBtnEvent);
        }

        /// <summary>
        /// PlayAgain counts a start, lets the ad manager run with the game count and start count,
        /// and then asks for confirmation. On Yes it loads the chosen dictionary, creates a Game
        /// from the current settings, registers it with GameMgr and allows it to start. The dialog
        /// is closed on either answer, after any loading.
        /// </summary>
        async void OnBtnEvent(DoDaWord.Common.Model.GameMgr.BtnEvent btnEvent)
        {
            if (btnEvent == BtnEvent.PlayAgain)
            {
                DoDaWordPage.App.TimesGameStarted++;
                DependencyService.Get<IAdMgr>().Show(DoDaWordPage.App.GameMgr.Games.Count, DoDaWordPage.App.TimesGameStarted, () =>
                {
                    DoDaWordPage.App.MsgBoxMgr.Show("Start game",
                    "Start a new single player game?",
                    new string[] { "Yes", "No" }, null, null, async (msgBoxResult) =>
                    {
                        if (msgBoxResult.BtnBottomStr == "Yes")
                        {
                            var dictionary = await DoDaWordPage.App.GameMgr.LoadDictionaryInteractiveAsync(Game.s_strToDictionary[DoDaWordPage.App.Settings.DictionaryName]);
                            Game = new Game(DoDaWordPage.App.Settings.Username,
                                            DoDaWordPage.App.Settings.DictionaryName,
                                            DoDaWordPage.App.Settings.StartLevel,
                                            dictionary);
                            DoDaWordPage.App.GameMgr.Games.Add(Game);
                            CanTryStartGame = true;
                        }
                        DoDaWordPage.App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    });
                });
            }
            else if (btnEvent == DoDaWord.Common.Model.GameMgr.BtnEvent.CheckHighScore)
            {
                // Goes through WebPage, which loads the address as a URL unless it starts with
                // "DoDaWord.".
                await Navigation.PushAsync(new WebPage("High Scores", DoDaWordPage.App.GameMgr.GetUserHighScoreUrl()));
            }
        }
        /// <summary>
        /// The optional OpponentsPage is kept only so iOS can remove it from the stack once this
        /// page appears.
        /// </summary>
        public GamePage(Game game, OpponentsPage opponentsPage = null)
            : base("Game")
        {
            _opponentsPage = opponentsPage;
            Effects.Add(Xamarin.Forms.Effect.Resolve("DoDaWord.KeyboardEffect"));
            OnKeyUp = (key, keyExtra) =>
            {
                // Key-ups go to GameMgr together with the currently shown message boxes.
                DoDaWordPage.App.GameMgr.OnKeyUp(Game, key, DoDaWordPage.App.ShownMsgBoxes, false);
            };

            Game = game;
            GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.GAME;
            // Constructing the page also counts as a game start, as PlayAgain does.
            DoDaWordPage.App.TimesGameStarted++;
            Effects.Add(Xamarin.Forms.Effect.Resolve("DoDaWord.TouchEffect"));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Hides the UWP task bar while the game is visible; OnDisappearing shows it again.
            DoDaWordPage._s_navigationBarMgr.SetUwpTaskBarVisibility(false);
            if (Device.RuntimePlatform == Device.iOS && _opponentsPage != null)
            {
                // On iOS the OpponentsPage below is removed, so going back skips it; the field is
                // cleared so this happens once.
                Navigation.RemovePage(_opponentsPage);
                _opponentsPage = null;
            }

            // A game that was paused on leaving shows its pause info again on return.
            if (Game.PauseTime != null)
            {
                Game.ShowPauseInfoDia(DoDaWordPage.App.MsgBoxMgr);
            }
            CanTryStartGame = true;
        }

        protected override void OnDisappearing()
        {
            // Prompts only for an unpaused running game whose last level still has time left; with
            // no levels, the null comparison is false and no prompt appears. Yes cancels with a
            // reason naming the player, and No pauses at the current time. The dialog is closed
            // before either state change.
            if (Game.PauseTime == null && Game.MyGamePart.CurrState == RUNNING && Game.MyGamePart.GameLevels.LastOrDefault()?.RemainingSeconds > 0)
            {
                DoDaWordPage.App.MsgBoxMgr.Show("Cancel", "Do you really want to cancel the game",
                new string[] { "Yes", "No" }, null, null, async (msgBoxResult) =>
                {
                    DoDaWordPage.App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    if (msgBoxResult.BtnBottomStr == "Yes")
                    {
                        await DoDaWordPage.App.GameMgr.ChangeToStateCanceled(Game, "Canceled by player: " + Game.MyGamePart.Username, DoDaWordPage.App.MsgBoxMgr);
                    }
                    else
                    {
                        await DoDaWordPage.App.GameMgr.ChangeToStatePaused(Game, DateTime.Now);
                    }
                });
            }
            base.OnDisappearing();
            DoDaWordPage._s_navigationBarMgr.SetUwpTaskBarVisibility(true);
        }

        public override void RefreshViewContent()
        {
        }

        /// <summary>
        /// Pauses the game at the current time, the same transition as answering No when leaving.
        /// </summary>
        public override void OnPauseGame()
        {
            DoDaWordPage.App.GameMgr.ChangeToStatePaused(Game, DateTime.Now);
        }
    }
}
