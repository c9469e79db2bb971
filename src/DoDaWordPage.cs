/*
 * Base page for the app's screens. Its real content is a two-column grid: a SkiaSharp canvas spans
 * both columns, with a scroll view on the left and a grid on the right layered over it. Each paint
 * renders the background and game through App.GameMgr, records the scene size and, when the size
 * changes, resizes the columns. The page also drives logon and registration through App.MsgBoxMgr
 * dialogs, turning their callbacks into awaitable results with TaskCompletionSource. A successful
 * logon stores the credentials, fetches and saves games, loads messages and updates the push
 * address; subclasses supply RefreshViewContent, which runs on appearing and after each server
 * sync attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using DoDaWord.Common.Model;
using SkiaSharp.Views.Forms;
using User = DoDaWord.Common.WebApi.User;
using SkiaSharp;

namespace DoDaWord
{
    public abstract class DoDaWordPage : ContentPage
    {
        /// <summary>
        /// Kept as fields so OnSceneRectChanged can change the widths later; the left column starts
        /// at 0 star, so at first only the right column takes space.
        /// </summary>
        ColumnDefinition _leftColumnDefinition;
        ColumnDefinition _rightColumnDefinition;
        /// <summary>
        /// Hides ContentPage.Content and throws on both get and set, because base.Content already
        /// holds the two-column grid; subclasses place their views in ScrollViewToTheLeft or
        /// GridToTheRight instead.
        /// </summary>
        public new View Content { get { throw new Exception("not supported"); } set { throw new Exception("not supported"); } }
        public ScrollView ScrollViewToTheLeft { get; set; }
        public Grid GridToTheRight { get; set; }
        Grid TwoColumnGrid = new Grid() { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill, ColumnSpacing = 0, RowSpacing = 0 };
        public abstract void RefreshViewContent();
        public static App App { get { return (Application.Current as App); } }

        public Game Game { get; internal set; }
        public DoDaWord.Common.Model.GameMgr.View GameMgrViewType { get; set; }
        public SKCanvasView SkCanvasView { get; private set; }
        public SKSize SceneSize { get; private set; } = new SKSize();
        /// <summary>
        /// Set on the first paint as physical canvas width divided by logical page Width; for
        /// example 1080 pixels over a Width of 360 gives 3.
        /// </summary>
        float _logicalToPhysicalPixelFactor = 0f; // .Net = # of device pixels in a logical (device-independent) pixel, where software rendering works best.
        /// <summary>
        /// Last painted scene rectangle; OnPaintSurface compares against it so OnSceneRectChanged
        /// fires only when the size changes.
        /// </summary>
        protected SKRect _sceneRect = new SKRect();
        public bool CanTryStartGame { get; internal set; }
        public DoDaWordPage(string subTitle)
        {
            BackgroundColor = Color.Transparent;
            GameMgrViewType = DoDaWord.Common.Model.GameMgr.View.SETTINGS;

            _leftColumnDefinition = new ColumnDefinition() { Width = new GridLength(0, GridUnitType.Star) };
            _rightColumnDefinition = new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) };
            TwoColumnGrid.ColumnDefinitions = new ColumnDefinitionCollection { _leftColumnDefinition, _rightColumnDefinition };
            base.Content = TwoColumnGrid;

            SkCanvasView = new SkiaSharp.Views.Forms.SKCanvasView() { Opacity = 1 };
            SkCanvasView.PaintSurface += OnPaintSurface;
            // Columns 0 to 2 span both columns; the scroll view and right grid are added
            // afterwards, so they come later in the grid's child order than the canvas.
            TwoColumnGrid.Children.Add(SkCanvasView, 0, 2, 0, 1);

            ScrollViewToTheLeft = new ScrollView() { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.FillAndExpand };
            TwoColumnGrid.Children.Add(ScrollViewToTheLeft, 0, 1, 0, 1);

            GridToTheRight = new Grid() { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.FillAndExpand };
            TwoColumnGrid.Children.Add(GridToTheRight, 1, 2, 0, 1);

            Title = "DoDaWord - " + subTitle;
        }

        /// <summary>
        /// Builds three CRLF-terminated lines: id with the local last-activity time as yyMMdd
        /// HH:mm, dictionary-startlevel, and opponent usernames joined by ", ", using OpponentParts
        /// when it has any entries and Opponents otherwise.
        /// </summary>
        protected string GetIdDictOppThreeRowGameInfoStr(Game game)
        {
            string sep = ", ";
            return "Id: " + game.Id + " Date: " + game.GetLastActivityDateUtc().ToLocalTime().ToString("yyMMdd HH:mm") + "\r\n" +
                "Type: " + game.Dictionary + "-" + game.StartLevel +
                "\r\nOpponent: " + String.Join(sep,
                game.OpponentParts.Any() ? game.OpponentParts.Select(x => x.Username) :
                    game.Opponents.Select(x => x.Username)) + "\r\n";
        }

        /// <summary>
        /// The result goes through savedOk: true after every step succeeds; on an exception an
        /// error box is shown and false is set only when the user presses Ok, so the returned task
        /// stays pending until that box is dismissed. The finally block closes the progress box
        /// before that happens.
        /// </summary>
        protected async Task<bool> SaveCredentialsGetServerGamesSaveGames(string username, string password)
        {
            var savedOk = new TaskCompletionSource<bool>();
            var msgBox = App.MsgBoxMgr.Show("Logon", "Logon in progress...", null, null, null, null);
            try
            {
                var serverUsername = await App.GameMgr.WebApiClient.Logon(username, password);

                // If server didn't return a username then we're probably doing an offline game.
                if (serverUsername == null)
                    serverUsername = username; // So we use the one given.

                App.Settings.SetCredentials(serverUsername, password);
                // Cleared before the fetch below, which is handed this same list, so games of a
                // previously stored user are not kept.
                App.GameMgr.Games.Clear();

                // Passing msgBox lets the fetch update the progress text; that method catches its
                // own exceptions, so a server failure there does not make this logon return false.
                await GetGamesFromServerSaveThemAndRefreshAsync(msgBox);
                // Each Max runs over nullable ints, so an empty game list yields null and
                // GetValueOrDefault turns it into 0 instead of throwing.
                App.Settings.UpdateGameMaxValuesIfNeeded(true, 
                    (from x in App.GameMgr.Games select (int?)x.MyGamePart.GetScore()).Max().GetValueOrDefault(), 
                    (from x in App.GameMgr.Games select (int?)x.MyGamePart.GameLevels.Count()).Max().GetValueOrDefault(),
                    (from x in App.GameMgr.Games from y in x.MyGamePart.GameLevels select y.GetMaxWordScore()).Max().GetValueOrDefault());

     
                App.MsgBoxMgr.SetMsg(msgBox, "Reading messages from file...");
                await App.GameMgr.SaveGames(App.GameMgr.Games);
                // Messages are loaded for App.Settings.Username, which SetCredentials set above to
                // the server-returned or entered name.
                App.GameMgr.MessageMgr.LoadFromFile(App.Settings.Username);

                App.MsgBoxMgr.SetMsg(msgBox, "Updating pushaddr...");
                // The push address is sent only when one is already stored; an empty one skips
                // this step.
                if (!String.IsNullOrEmpty(App.Settings.PushAddr))
                    await DependencyService.Get<IPushMessageMgr>().UpdatePushAddr(App.Settings.PushAddr, true);
                savedOk.SetResult(true);
            }
            catch (Exception ex)
            {
                App.MsgBoxMgr.Show("Error", "Save failed: " + ex.Message, new string[] { "Ok" }, null, null, msgBoxResult =>
                {
                    App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    savedOk.SetResult(false);
                });
            }
            finally
            {
                App.MsgBoxMgr.Close(msgBox);
            }
            return await savedOk.Task;
        }

        /// <summary>
        /// Shows a wait box, registers, and closes the box even on failure; exceptions pass on to
        /// the caller, which in RegisterUserInteractive shows them and loops again.
        /// </summary>
        protected async Task RegisterInteractive(string username, string password, string email)
        {
            var msgBox = App.MsgBoxMgr.Show("DoDaWord", "Please wait while DoDaWord is registering.", null, null, null, null);
            try
            {
                await App.GameMgr.WebApiClient.RegisterUserAsync(username, password, email);
            }
            finally
            {
                App.MsgBoxMgr.Close(msgBox);
            }
        }

        /// <summary>
        /// Entries of a caller's dialog; when passed to RegisterUserInteractive they receive the
        /// final username, password and email after success.
        /// </summary>
        public class RegisterEntries
        {
            public Entry Username { get; set; }
            public Entry Password { get; set; }
            public Entry Email { get; set; }
        }

        /// <summary>
        /// Outcomes of the registration dialogs: Cancel ends the loop,
        /// UseExistingCredentialsCanceled sends it round again, and the other two lead to logon.
        /// </summary>
        private enum Choices
        {
            Register,
            UseExistingCredentials, 
            UseExistingCredentialsCanceled,
            Cancel,
        }

        /// <summary>
        /// Loops until done, each pass fetching a suggested username/password from the server. In
        /// automatic mode it registers and logs on with the suggestion directly and shows the
        /// dialog only if that fails. done is set true both by a successful logon and by the Cancel
        /// button, so the returned value is true in either case.
        /// </summary>
        public async Task<bool> RegisterUserInteractive(RegisterEntries dlgEntriesToUpdate = null, bool automatic=false)
        {
            // Kept outside the try so the catch can close the suggestion box if GetNewUserAsync
            // throws; it is set to null once that box is closed.
            var mbxRandomUsername = (object)null;
            var done = false;
            while(!done)
            {
                var choice = new TaskCompletionSource<Choices>();
                try
                {
                    mbxRandomUsername = App.MsgBoxMgr.Show("Register", "Creating a random username...", null, null, null, null);
                    User user = await App.GameMgr.WebApiClient.GetNewUserAsync("player");
                    App.MsgBoxMgr.Close(mbxRandomUsername);
                    mbxRandomUsername = null;
                    if (automatic)
                    {
                        choice.SetResult(Choices.Register);

                        await RegisterInteractive(user.Name, user.Password, "");
                        done = await SaveCredentialsGetServerGamesSaveGames(user.Name, user.Password);
                        // A TaskCompletionSource can be completed only once, and the automatic
                        // branch already set this one, so a fresh one is needed for the dialog
                        // callbacks.
                        choice = new TaskCompletionSource<Choices>(); // the dialog below sets the choice
                    }
                    if (!done)
                    {
                        var editTexts = new EditText[] { 
                                new EditText(){Label="Username:", Text=user.Name},
                                new EditText() {Label="Password:", Text=user.Password},
                            };
                        var email = "";
                        var username = "";
                        var password = "";
                        // The second label differs by mode; the comparisons in the callback below
                        // must match these strings exactly, including the spelling of "exisiting".
                        var buttonLabelsBottomTopDown = dlgEntriesToUpdate != null ? new string[] { "Register", "Cancel" } : new string[] { "Register", "Use exisiting credentials..." };
                        var mbxResult = App.MsgBoxMgr.Show("Register", "Supply the username/password you want or accept the suggested one.",
                            buttonLabelsBottomTopDown, null, editTexts, msgBoxUserPw =>
                            {
                                App.MsgBoxMgr.Close(msgBoxUserPw.MsgBox);
                                // Setting done here makes the while loop exit after this pass.
                                if (msgBoxUserPw.BtnBottomStr == "Cancel") { done = true;  choice.SetResult(Choices.Cancel); return; }
                                if (msgBoxUserPw.BtnBottomStr == "Register")
                                {
                                    username = msgBoxUserPw.ResultStrs.First();
                                    // ResultStrs follow the order of editTexts: first the
                                    // username, then the password.
                                    password = msgBoxUserPw.ResultStrs.Skip(1).First();
                                    choice.SetResult(Choices.Register);
                                }
                                if (msgBoxUserPw.BtnBottomStr == "Use exisiting credentials...")
                                {
                                    // The same EditText array is reused with both texts cleared,
                                    // so the second dialog starts empty.
                                    editTexts[0].Text = editTexts[1].Text = "";
                                    App.MsgBoxMgr.Show("DoDaWord", "Please enter your existing credentials.", new string[] { "Ok", "Cancel" }, null, editTexts, msgBoxResult1 =>
                                    {
                                        App.MsgBoxMgr.Close(msgBoxResult1.MsgBox);
                                        if (msgBoxResult1.BtnBottomStr == "Ok")
                                        {
                                            username = msgBoxResult1.ResultStrs.First();
                                            password = msgBoxResult1.ResultStrs.Skip(1).First();
                                            choice.SetResult(Choices.UseExistingCredentials);
                                            return;
                                        }
                                        else
                                            choice.SetResult(Choices.UseExistingCredentialsCanceled);
                                    });
                                    return;
                                }
                            });

                        // Completes only when one of the dialog callbacks above sets the choice.
                        await choice.Task;

                        if (choice.Task.Result == Choices.Register || choice.Task.Result == Choices.UseExistingCredentials)
                        {
                            // Email is asked for both choices; it is sent to the server only on
                            // Register, but it is also copied into dlgEntriesToUpdate.
                            email = await SupplyEmail();

                            if (choice.Task.Result == Choices.Register)
                            {
                                // The server may return a different name to make it unique, and
                                // that name is the one registered and shown.
                                username = await MakeUsernameUniqueInteractive(username);
                                await RegisterInteractive(username, password, email);
                            }

                            // A false result leaves done unset, so the loop runs again from a new
                            // suggestion.
                            if (await SaveCredentialsGetServerGamesSaveGames(username, password))
                            {
                                var messageHandled = new TaskCompletionSource<bool>();
                                App.MsgBoxMgr.Show("", "Registration completed!\r\n\r\nUsername: " + username + ".\r\nPassword: " + password, new string[] { "Ok" }, null, null, msgBoxResult =>
                                {
                                    App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                                    messageHandled.SetResult(true);
                                });
                                done = true;
                                // The entries are filled while the completion box is still open;
                                // awaiting messageHandled afterwards keeps the method from
                                // returning until the user presses Ok.
                                if (dlgEntriesToUpdate != null)
                                {
                                    dlgEntriesToUpdate.Username.Text = username;
                                    dlgEntriesToUpdate.Password.Text = password;
                                    dlgEntriesToUpdate.Email.Text = email;
                                }
                                await messageHandled.Task;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // mbxRandomUsername is non-null only when the failure happened while the
                    // suggestion was being fetched.
                    App.MsgBoxMgr.Close(mbxRandomUsername);

                    var messageHandled = new TaskCompletionSource<bool>();
                    App.MsgBoxMgr.Show("Error", ex.Message, new string[] { "Ok" }, null, null, msgBoxResult =>
                    {
                        App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                        messageHandled.SetResult(true);
                    });
                    // The error is shown and awaited, then the loop continues, so an exception
                    // never ends registration by itself.
                    await messageHandled.Task;
                }
            }
            return done;
        }

        /// <summary>
        /// Sends the wanted name to GetNewUserAsync and returns the Name of the user it gives back;
        /// the wait box is closed even when that call throws.
        /// </summary>
        private async Task<string> MakeUsernameUniqueInteractive(string username)
        {
            var choice = new TaskCompletionSource<string>();
            var mbCheckingUsername = (object)null;
            try
            {
                mbCheckingUsername = App.MsgBoxMgr.Show("DoDaWord", "Please wait while DoDaWord is checking the username.", null, null, null, null);
                username= (await App.GameMgr.WebApiClient.GetNewUserAsync(username)).Name;
            }
            finally
            {
                App.MsgBoxMgr.Close(mbCheckingUsername);
            }
            return username;
        }

        /// <summary>
        /// Ok returns the entered text and Skip returns an empty string, so callers always get a
        /// non-null email.
        /// </summary>
        private async Task<string> SupplyEmail()
        {
            var email = new TaskCompletionSource<string>();
            var editTexts = new EditText[] { new EditText() { Label = "Email:", Text = "" } };
            var mbxResult = App.MsgBoxMgr.Show("Register", "Supply an email adress to be able to reset your account.",
                new string[] { "Ok", "Skip" }, null, editTexts, msgBoxResult =>
                {
                    App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    email.SetResult(msgBoxResult.BtnBottomStr == "Ok" ? msgBoxResult.ResultStrs.First() : "");
                });
            return await email.Task;
        }

        /// <summary>
        /// Does nothing when no username is stored. Otherwise it fetches games into
        /// App.GameMgr.Games, saves them, resends unsent games and saves whatever that returns. Any
        /// failure is swallowed, and the view is refreshed in every case.
        /// </summary>
        public async Task GetGamesFromServerSaveThemAndRefreshAsync(object dlg = null)
        {
            if (App.Settings.Username.Length > 0)
            {
                try
                {
                    if(dlg != null)
                        App.MsgBoxMgr.SetMsg(dlg, "Reading games from server...");

                    await App.GameMgr.WebApiClient.GetGamesWithRetryAsync(App.GameMgr.Games, App.Settings.Username, App.Settings.Password);

                    if (dlg != null)
                        App.MsgBoxMgr.SetMsg(dlg, "Saving games...");
                    await App.GameMgr.SaveGames(App.GameMgr.Games); 
                    
                    if (dlg != null)
                        App.MsgBoxMgr.SetMsg(dlg, "Resending unsent games...");
                    var gamesToSave = await App.GameMgr.ResendUnsentGames();
                    if (gamesToSave.Any())
                        await App.GameMgr.SaveGames(gamesToSave);

                }
                catch(Exception)
                {
                    // The error box is throttled to one per hour; for example, shown at 10:00, a
                    // failure at 10:30 stays silent, and one at 11:05 shows it again.
                    if(DateTime.Now > App.CommunicationFailureDlgShownAtTime.AddHours(1))
                    {
                        App.CommunicationFailureDlgShownAtTime = DateTime.Now;
                        App.MsgBoxMgr.Show("Error", "Failed to communicate with server.\r\n\r\nYou can continue to play games. Games will be synced when communication is reestablished.", 
                            new string[] { "Ok" }, null, null, null);
                    }
                }
                finally
                {
                    // Runs after success or failure, so subclasses can redraw with whatever games
                    // are now in the list.
                    RefreshViewContent();
                }
            }
        }

        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKSurface surface = e.Surface;
            int width = e.Info.Width;
            int height = e.Info.Height;

            // Width is the page's logical width; the factor is fixed after the first paint so
            // later paints do not rescale the UI.
            if (_logicalToPhysicalPixelFactor == 0) // Set it once. Everytime it is set UI scales differently.
                _logicalToPhysicalPixelFactor = (float)(width / Width);

            if (height <= 0 || width <= 0)
                System.Diagnostics.Debugger.Break();
            SKRect appRect = new SKRect(0, 0, width, height);
            // The background strip is bottom-aligned with height BgSize.Height; if that is taller
            // than the canvas, the top becomes negative.
            SKRect bgRect = new SKRect(0, height - App.MyMainPage.BgSize.Height, width, height);
            SceneSize = appRect.Size;

            App.GameMgr.RenderBg(surface.Canvas, bgRect);

            // The current time and the open message boxes are passed in, so the renderer draws
            // time-dependent content and any shown boxes onto the canvas.
            App.GameMgr.Render(surface.Canvas, Game, bgRect, appRect, DateTime.Now, GameMgrViewType, App.ShownMsgBoxes); 
            
            surface.Canvas.Flush();
            // _sceneRect starts empty, so the first paint with a positive size always triggers
            // OnSceneRectChanged.
            if (_sceneRect != appRect)
            {
                _sceneRect = appRect;
                OnSceneRectChanged(appRect, _logicalToPhysicalPixelFactor);
            }
        }

        public Action<DoDaWord.Common.Model.GameMgr.Key, DoDaWord.Common.Model.GameMgr.KeyExtra> OnKeyUp { get; set; }

        /// <summary>
        /// Acts only when the left scroll view has content. A portrait or square scene gives the
        /// left column everything (for example 1080x1920 gives 1 and 0), while landscape splits it
        /// (1920x1080 gives 0.5 and 0.5). Widths are set only when the current left value differs,
        /// which avoids relayout on every size change.
        /// </summary>
        protected virtual void OnSceneRectChanged(SKRect sceneRect, double logicalToPhysicalFactor)
        {
            if (ScrollViewToTheLeft.Content != null)
            {
                // Reads the _sceneRect field, which OnPaintSurface updates before calling this
                // method, rather than the sceneRect parameter.
                if (_sceneRect.Width <= 0)
                    return;
                if (_sceneRect.Width <= _sceneRect.Height)
                {
                    if (_leftColumnDefinition.Width.Value != 1)
                    {
                        _leftColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                        _rightColumnDefinition.Width = new GridLength(0, GridUnitType.Star);
                    }
                }
                else if (_sceneRect.Width > _sceneRect.Height)
                {
                    if (_leftColumnDefinition.Width.Value != .5)
                    {
                        _leftColumnDefinition.Width = new GridLength(.5, GridUnitType.Star);
                        _rightColumnDefinition.Width = new GridLength(.5, GridUnitType.Star);
                    }
                }
            }
        }

        protected override void OnAppearing()
        {
            // Refreshing on each appearance redraws subclass views with the current state.
            RefreshViewContent();
        }

        public static DoDaWordButton CreateButton(string text)
        {
            // Text-only button with no icons.
            return CreateButton(null, null, text);
        }

        public static DoDaWordButton CreateButton(string iconText, string bigIconText, string text = null)
        {
            return new DoDaWordButton(iconText, bigIconText, text);
        }

        /// <summary>
        /// The label uses golden text when Utils.IsPrinomex() is true and black otherwise, and
        /// takes its font size and margin from the App's button settings so it matches the buttons.
        /// </summary>
        public static Label CreateLabel(string text)
        {
            var result = new Label()
            {
                Text = text,
                TextColor = Utils.IsPrinomex() ? Utils.GoldenColor : Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = Utils.GetFontName(),
                FontSize = App.GetBtnEmSize(),
                Margin = (Xamarin.Forms.Application.Current as App).GetBtnMargin(),
            };
            return result;
        }

        public virtual void OnPauseGame() { }

        /// <summary>
        /// The colours invert in the Prinomex case: golden background with white text, otherwise
        /// white background with black text.
        /// </summary>
        public static Entry CreateEntry(string text)
        {
            var result = new Entry
            {
                Text = text,
                BackgroundColor = Utils.IsPrinomex() ? Utils.GoldenColor : Color.White,
                TextColor = Utils.IsPrinomex() ? Color.White : Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontFamily = Utils.GetFontName(),
                FontSize = App.GetBtnEmSize(),
                Margin = (Xamarin.Forms.Application.Current as App).GetBtnMargin(),
            };
            return result;
        }
/// <summary>
/// A multi-line editor with a chat keyboard; its requested height is 3.5 times the button font
/// size, and it expands vertically.
/// </summary>
public static Editor CreateEditor(string text)
        {
            var result = new Editor
            {
                Text = text,
                BackgroundColor = Utils.IsPrinomex() ? Utils.GoldenColor : Color.White,
                TextColor = Utils.IsPrinomex() ? Color.White : Color.Black,
                FontFamily = Utils.GetFontName(),
                FontSize = App.GetBtnEmSize(),
                VerticalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Chat,
                HeightRequest = App.GetBtnEmSize() * 3.5,
                Margin = (Xamarin.Forms.Application.Current as App).GetBtnMargin(),
            };
            return result;
        }

        /// <summary>
        /// Fetched once, when the class is initialized, as a DependencyService global instance and
        /// shared by all pages.
        /// </summary>
        protected static INavigationBarMgr _s_navigationBarMgr = DependencyService.Get<INavigationBarMgr>(DependencyFetchTarget.GlobalInstance);
    }
}
