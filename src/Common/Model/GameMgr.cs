/*
 * Runs the play session of a tile word game on a SkiaSharp canvas: it decodes embedded bitmaps,
 * draws the background, buttons, info texts, time and score bars and animations, and turns timer
 * ticks, touches and key presses into game state changes. The host calls OnTimer periodically,
 * Render for each frame and OnTouch or OnKeyUp on input. OnTimer moves a running game through
 * level ends, into next levels via TryToAddLevelAsync and to the end via ChangeToStateFinished.
 * Words are checked against one shared Dictionary instance, and every state change saves games as
 * gzip-compressed JSON files under ./Games and posts them through WebApiClient. Render caches are
 * rebuilt when sizes or texts change, and Dispose releases them under the same lock(this) that
 * Render holds.
 */
using Newtonsoft.Json;
using Plugin.Share.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DoDaWord.Common.Model
{
    /// <summary>
    /// Holds many SKBitmap instances, both decoded resources and render caches, so an instance must
    /// be disposed; Dispose and Render both lock on the instance so a frame is never drawn while
    /// the bitmaps are being released.
    /// </summary>
    public class GameMgr : IDisposable
    {
        /// <summary>
        /// High score as it was before the most recent finished game; it starts from
        /// Settings.HighScore and is refreshed in ChangeToStateFinished just before the settings
        /// maxima are updated, so the game-over text can show old and new values side by side.
        /// </summary>
        private int _prevHighScore;
        /// <summary>
        /// One dictionary object reused for every game: LoadDictionaryInteractiveAsync loads into
        /// it, CreateWord looks words up in it, OnTimer passes its VowelRatio to brick row
        /// generation, and GetUserHighScoreUrl reads its name.
        /// </summary>
        private Dictionary _dictionary;
        /// <summary>
        /// Shared status text shown in the middle band of the time bar; OnTimer writes score
        /// updates into it and CreateWord and HandleInvalidWord write temporary word messages,
        /// while RenderTimeUsedBar re-renders it only when its text changes.
        /// </summary>
        private StatusMessage _statusMessage = new StatusMessage();
        public SKBitmap BackgroundImage { get; set; }
        public SKBitmap SoundOnImage { get; set; }
        public SKBitmap SoundOffImage { get; set; }
        public SKBitmap GamePauseImage { get; set; }
        public SKBitmap GamePlayImage { get; set; }
        /// <summary>
        /// Frames of the high-score animation. RenderHighScoreAnimation draws nothing while this is
        /// null and sizes every frame by the first frame's width and height, so all frames are
        /// expected to share one size.
        /// </summary>
        public SKBitmap[] _highScoreImages;
        public SKBitmap DoDaGirlBitmap { get; set; }
        public TileBoardMgr TileBoardMgr { get; private set; }
        private Settings _settings;
        public WebApiClient WebApiClient { get; private set; }
        public IMsgBoxMgr MsgBoxMgr { get; private set; }
        /// <summary>
        /// In-memory list of the stored games. ReadGames fills it from disk; SaveGames trims it to
        /// MAX_STORED_GAMES and deletes the file of any game that is no longer in it, so removing a
        /// game from this list and then saving removes it from disk as well.
        /// </summary>
        public List<Game> Games { get; private set; }
        public const int CONTROL_ROWS = 2;
        private DemoMgr _demoMgr;
        private string _clientType;
        /// <summary>
        /// Keeps the message manager out of JSON when Newtonsoft.Json serializes an object of this
        /// class.
        /// </summary>
        [JsonIgnore]
        public MessageMgr MessageMgr { get; set; }
        private const int SEND_GAME_RETRY_INTERVAL_MIN = 5;
        private ISoundMgr _soundMgr;
        private void GameMgr_PlaySoundsSubmitter(SoundIds soundId)
        {
        }
        /// <summary>
        /// Returns the shared instance rather than a copy, so changes made by a caller show up in
        /// the next rendered status bar.
        /// </summary>
        public StatusMessage GetStatusMessage() { return _statusMessage; }
        /// <summary>
        /// Requires settings with Username and ServerUri set. Both cached background bitmaps start
        /// as 1x1 placeholders, which lets RenderBg and Dispose call Dispose on them without null
        /// checks, and the games folder is created here because SaveGames lists it unconditionally.
        /// </summary>
        public GameMgr(Settings settings, IMsgBoxMgr msgBoxMgr, string clientType)
        {
            TileBoardMgr = new TileBoardMgr();
            _soundMgr = Xamarin.Forms.DependencyService.Get<ISoundMgr>();
            if(Utils.IsPrinomex())
            {
                DoDaGirlBitmap = SKBitmap.Decode(Utils.GetManifestResourceBytes("DoDaWord.Images.dodagirl.png"));
            }
            else
            {
            DoDaGirlBitmap = SKBitmap.Decode(Utils.GetManifestResourceBytes("DoDaWord.Images.dodagirl.png"));
            }

            // The background resource depends on Utils.IsPrinomex(); GetRenderBgSrcImgRect later
            // crops whichever image was chosen to the render size.
            var bgResource = Utils.IsPrinomex() ? "DoDaWord.Images.Prinomex_Background.png" : "DoDaWord.Images.DoDaWordBg.jpg";
            BackgroundImage = SKBitmap.Decode(Utils.GetManifestResourceBytes(bgResource));
            
            SoundOffImage = SKBitmap.Decode(Utils.GetManifestResourceBytes("DoDaWord.Images.sound_off.png"));
            SoundOnImage = SKBitmap.Decode(Utils.GetManifestResourceBytes("DoDaWord.Images.sound_on.png"));
            GamePauseImage = SKBitmap.Decode(Utils.GetManifestResourceBytes("DoDaWord.Images.game_pause.png"));
            GamePlayImage = SKBitmap.Decode(Utils.GetManifestResourceBytes("DoDaWord.Images.game_play.png"));

            // Placeholders only: the first RenderBg call with a non-zero size disposes both and
            // replaces them with bitmaps of the real background size.
            CachedBg = new SKBitmap(1, 1);
            CleanCachedBg = new SKBitmap(1, 1);

            MessageMgr = new MessageMgr();
            MessageMgr.LoadFromFile(settings.Username);
            _clientType = clientType;
            _demoMgr = new DemoMgr();
            Games = new List<Game>();
            MsgBoxMgr = msgBoxMgr;
            WebApiClient = new WebApiClient(settings.ServerUri, msgBoxMgr);
            _settings = settings;
            _prevHighScore = settings.HighScore;
            _dictionary = new Dictionary();
            

            // "./Games" is relative and resolves against the process working directory;
            // Directory.GetFiles in SaveGames throws DirectoryNotFoundException if the folder is
            // missing, hence the creation here.
            if (!IO.Directory.Exists(GAMES_FOLDER_NAME))
            {
                IO.Directory.CreateDirectory(GAMES_FOLDER_NAME);
            }
        }

        /// <summary>
        /// Picks the games whose TriedSendingAtTime has a value and posts them in one batch. The
        /// returned list is the selection, whatever the post achieved; an exception from
        /// PostGamesAsync propagates to the caller, and with nothing to resend no request is made
        /// and an empty list comes back.
        /// </summary>
        internal async Task<List<Game>> ResendUnsentGames()
        {
            var gamesToResend = Games.Where(x => x.TriedSendingAtTime.HasValue).ToList();
            if(gamesToResend.Any())
            {
                await WebApiClient.PostGamesAsync(gamesToResend, _settings);
            }
            return gamesToResend;
        }

        /// <summary>
        /// Shows a progress box, loads the dictionary on a thread-pool thread so the UI thread
        /// stays free, and closes the box in finally whether or not loading worked. A load failure
        /// is shown as a message box with the exception text instead of being thrown, and the same
        /// _dictionary instance is returned in every case.
        /// </summary>
        public async Task<Dictionary> LoadDictionaryInteractiveAsync(Game.Dictionarys dictionary)
        {
            // The dictionary is identified by the enum member's name, which is also what
            // LoadDictionaryIfNeeded receives.
            var msgBox = MsgBoxMgr.Show("DoDaWord", "Loading " + dictionary.ToString() + " dictionary");
            try
            {
                await Task.Run(() => { _dictionary.LoadDictionaryIfNeeded(dictionary.ToString()); });
            }
            catch (Exception ex)
            {
                MsgBoxMgr.Show("Load error", ex.Message, new string[] { "Ok" });
            }
            finally
            {
                MsgBoxMgr.Close(msgBox);
            }
            return _dictionary;
        }

        /// <summary>
        /// Adds the next level to the player's part while that part is RUNNING. Multiplayer games
        /// with a negative part id are registered with the server first. Then the game decides
        /// which level comes next; if one does, the tile board is cleared, the level is created and
        /// only this game is saved. Exceptions are shown as an error box, and afterwards any part
        /// in ERROR state triggers a second box with a state message.
        /// </summary>
        public async Task TryToAddLevelAsync(Game game, Dictionary<Game.MsgBoxType, object> shownMsgBoxes)
        {
            try
            {
                if (game.MyGamePart.CurrState == State.States.RUNNING)
                {
                    if (game.MyGamePart.Id < 0 && game.Opponents.Any()) // offline game
                    {
                        // If game.Id is still negative after the post, the game is dropped from
                        // Games; a thrown post error drops it too. The finally block saves the
                        // whole Games list, and SaveGames deletes the files of games no longer
                        // listed, so a dropped game also disappears from disk.
                        var msgBox = MsgBoxMgr.Show("Communicating", "Registering game...");
                        try
                        {
                            await WebApiClient.PostGamesAsync(new Game[] { game }, _settings);
                            if(game.Id<0)
                            {
                                Games.Remove(game);
                            }
                        }
                        catch (Exception)
                        {
                            Games.Remove(game);
                            MsgBoxMgr.Show("Error registering", "Failed to register game", new string[] { "Ok" });
                        }
                        finally
                        {
                            MsgBoxMgr.Close(msgBox);
                            await SaveGames(Games);
                        }

                        // Called with null arguments the readiness check shows no dialogs; a null
                        // result means the next level cannot start yet, so the wait-for-opponent
                        // dialog is shown explicitly.
                        if(game.MyPartIsReadyToAddGameLevel(null, null) == null)
                        {
                            game.ShowWaitForOpponentDia(MsgBoxMgr, shownMsgBoxes);
                        }
                    }

                    var levelToAdd = game.MyPartIsReadyToAddGameLevel(MsgBoxMgr, shownMsgBoxes);
                    if (levelToAdd != null)
                    {
                        TileBoardMgr.Clear(game);
                        // The interval is looked up across all parts, opponents included, so once
                        // any player has a level with this number every player gets the same
                        // AddRowInterval; only the first player to reach it has the interval
                        // computed from the level and the game's StartLevel.
                        var prevGameLevel = game.GameParts.SelectMany(x => x.GameLevels).Where(y => y.Level == levelToAdd).FirstOrDefault();
                        var gameLevel = new GameLevel((int)levelToAdd, prevGameLevel?.AddRowInterval ?? GameLevel.GetTileRowAddInterval((int)levelToAdd, game.StartLevel));
                        game.MyGamePart.GameLevels.Add(gameLevel);
                        await SaveGames(new[] { game });
                    }
                }
            }
            catch(Exception ex)
            {
                MsgBoxMgr.Show("Error", ex.Message, new string[] { "Ok" });
            }
            // Runs even after the catch above. The text is the first state message found across
            // all parts in part order, and an empty text when no part has any state.
            if (game.GameParts.Any(x => x.CurrState == State.States.ERROR))
            {
                var error = game.GameParts.SelectMany(x => x.States.Select(y => y.Message)).FirstOrDefault() ?? "";
                MsgBoxMgr.Show("Error", error, new string[] { "Ok" });
            }
        }

        /// <summary>
        /// Returns a square of side emSize * 21 centred in the scene, or in its left half when the
        /// scene is wider than tall. The horizontal offset never goes below -10000. Example: a
        /// 400x800 scene with emSize 20 gives a side of 420 and the rectangle (-10, 190, 410, 610).
        /// </summary>
        public SKRect GetMsgBoxImageRect(SKRect sceneRect, float emSize)
        {
            if (sceneRect.Width > sceneRect.Height)
            {
                sceneRect = new SKRect(sceneRect.Left, sceneRect.Top, sceneRect.Left + (sceneRect.Width / 2), sceneRect.Top + sceneRect.Height);
            }
            var msgBoxSize = (int)Math.Min(int.MaxValue, emSize * 21);
            var res = new SKRect(sceneRect.Left + Math.Max(-10000, (sceneRect.Width - msgBoxSize) / 2), sceneRect.Top + ((sceneRect.Height - msgBoxSize) / 2), sceneRect.Left + Math.Max(-10000, (sceneRect.Width - msgBoxSize) / 2) + msgBoxSize, sceneRect.Top + ((sceneRect.Height - msgBoxSize) / 2) + msgBoxSize);
            return res;
        }

        /// <summary>
        /// Draws one frame of the high-score animation, scaled to the scene width and anchored at x
        /// = 0 with its bottom on the scene height. When the scene is wider than tall, only its
        /// left half is used, measured from x = 0.
        /// </summary>
        private void RenderHighScoreAnimation(SKCanvas gr,
                                                Game game,
                                                SKRect sceneRect,
                                                DateTime now)
        {
            if (sceneRect.Width > sceneRect.Height)
            {
                sceneRect = new SKRect(0, sceneRect.Top, sceneRect.Width / 2, sceneRect.Bottom);
            }

            if (_highScoreImages != null && game.MyGamePart.IsHighScore)
            {
                float imageScale = 0;
                if (sceneRect.Width < sceneRect.Height)
                {
                    imageScale = sceneRect.Width / _highScoreImages[0].Width;
                }
                else
                {
                    imageScale = sceneRect.Width / _highScoreImages[0].Width;
                }

                // The frame is chosen from a two-second cycle: ((second % 2) * 1000 + millisecond)
                // * frameCount / 2000. Example with 10 frames at second 7 and millisecond 500:
                // (1000 + 500) * 10 / 2000 = 7, so frame 7 is drawn and every frame shows for 200
                // ms.
                var imageIndex = ((now.Second%2) * 1000 + now.Millisecond) * _highScoreImages.Length / (2*1000);
                float left = 0;
                // Image height is truncated to whole pixels before it is subtracted, so the
                // frame's bottom edge sits on the scene height within a pixel.
                float bottom = sceneRect.Height - (int)(_highScoreImages[0].Height * imageScale);
                var srcRect = new SKRect(0, 0, _highScoreImages[0].Width, _highScoreImages[0].Height);
                var dstRect = new SKRect(left, bottom, left + _highScoreImages[0].Width * imageScale, bottom + _highScoreImages[0].Height * imageScale);
                gr.DrawBitmap(_highScoreImages[imageIndex], srcRect, dstRect);
                imageIndex = (imageIndex + 1) % _highScoreImages.Length;
            }
        }

        /// <summary>
        /// Background cropped and scaled to the last size passed to RenderBg; drawing it 1:1 each
        /// frame avoids rescaling the full background image. RenderHideTop also copies strips from
        /// it.
        /// </summary>
        public SKBitmap CachedBg { get; private set; }
        /// <summary>
        /// Rebuilt together with CachedBg on every size change and given the same cropped
        /// background content.
        /// </summary>
        public SKBitmap CleanCachedBg { get; private set; }

        /// <summary>
        /// Computes the largest source rectangle with the render size's aspect ratio that fits in
        /// the background image, centred in it (a crop-to-fill). Example: a 1000x1000 image and a
        /// 500x1000 render size give a ratio of min(2, 1) = 1, a 500x1000 rectangle and an offset
        /// of (250, 0), so the result is (250, 0, 750, 1000).
        /// </summary>
        public SKRectI GetRenderBgSrcImgRect(SKSize renderSize)
        {
            var bmp = BackgroundImage;

            double bmpRatio = Math.Min(bmp.Width / (double)renderSize.Width, bmp.Height / (double)renderSize.Height);

            var srcImgRect = new SKRectI(
                0,
                0,
                (int)Math.Round(bmpRatio * renderSize.Width),
                (int)Math.Round(bmpRatio * renderSize.Height)
            );

            srcImgRect.Offset((bmp.Width - srcImgRect.Width) / 2, (bmp.Height - srcImgRect.Height) / 2);
            return srcImgRect;
        }

        /// <summary>
        /// Size of the cached backgrounds. It starts as 0x0, so the first non-zero size rebuilds
        /// the caches; a zero-sized bgRect matches the initial value and leaves the 1x1
        /// placeholders in place.
        /// </summary>
        private SKSize _prevBgSize;
        public void RenderBg(SKCanvas gr, SKRect bgRect)
        {
            var bgSize = new SKSize(bgRect.Width, bgRect.Height);
            SKRect cachedBgRect = new SKRect(0, 0, bgSize.Width, bgSize.Height);

            // On a size change both cached bitmaps are disposed and recreated at the new size with
            // the cropped background drawn in. The item == CachedBg test compares references: the
            // first pass replaces CachedBg, so on the second pass the old CleanCachedBg no longer
            // equals the new CachedBg and goes to the else branch.
            if(bgSize!= _prevBgSize)
            {
                _prevBgSize = bgSize;
                var forList = new SKBitmap[] { CachedBg, CleanCachedBg };
                foreach (var item in forList)
                {
                    item.Dispose();
                    // The third argument marks the bitmap as opaque, which suits a full background
                    // that has no transparent pixels.
                    var newItem=new SKBitmap((int)bgSize.Width, (int)bgSize.Height, true);
                    if(item == CachedBg)
                    {
                        CachedBg = newItem;
                    }
                    else
                    {
                        CleanCachedBg = newItem;
                    }
                    using (SKCanvas canvas = new SKCanvas(newItem))
                    {
                        SKRectI srcImgRect = GetRenderBgSrcImgRect(bgSize);

                        canvas.DrawBitmap(BackgroundImage, srcImgRect, cachedBgRect);
                    }
                }
            }

            // Source and destination have the same size, so this is a plain copy of the cache into
            // bgRect.
            gr.DrawBitmap(CachedBg, cachedBgRect, bgRect);
        }

        /// <summary>
        /// Redraws the strip at the top of the scene from the cached background, covering whatever
        /// was drawn there earlier in the frame. The cache is in bgRect-local coordinates, so the
        /// source rectangle is shifted by bgRect's origin.
        /// </summary>
        public void RenderHideTop(SKCanvas gr, SKRect bgRect, SKRect sceneRect)
        {
            SKRect hideRect = GetHideTopRect(sceneRect);
            var srcRect = hideRect;
            srcRect.Offset(-bgRect.Left, -bgRect.Top);

            gr.DrawBitmap(CachedBg, srcRect, hideRect);
        }

        /// <summary>
        /// Draws one frame; later calls paint over earlier ones, so the order is the layering. An
        /// empty scene returns at once. In the GAME view game must not be null, since
        /// RenderGameInfo and the GAME-view branch below use it without checks; the word-score
        /// overlay is drawn after the lock is released.
        /// </summary>
        public void Render(SKCanvas gr, Game game, SKRect bgRect, SKRect sceneRect, DateTime now,
            View view, Dictionary<Game.MsgBoxType, object> shownMsgBoxes)
        {
            if(sceneRect.Width <= 0 || sceneRect.Height <= 0)
            {
                return;
            }

            lock (this)
            {
                RenderDoDaGirlInLandscapeNode(gr, sceneRect, view);

                // Button 1's rectangle is passed to the demo and the tile board as well, as a
                // layout reference.
                var demoBtnRect = GetBtnRect(sceneRect, 1);
                _demoMgr.Render(gr, sceneRect, now, view, TileBoardMgr, GetBtnEmSize(sceneRect), demoBtnRect, game);
                RenderGameInfo(gr, sceneRect, game, view);
                RenderGoodWord(gr, sceneRect, game, view, now);

                // The tile board is drawn only when the player's part has a level, and only in the
                // game or instruction views. Its time argument is the number of seconds until the
                // next row is added: with 42 seconds remaining and a threshold of 40 it receives
                // 2.
                if (game?.MyGamePart?.GameLevels?.Any() == true)
                {
                    if(view == View.GAME || (view>=View.INSTR_FIRST && view <= View.INSTR_LAST))
                    {
                        var lastGameLevel = game.MyGamePart.GameLevels.Last();
                        TileBoardMgr.Render(gr, sceneRect, lastGameLevel.RemainingSeconds - lastGameLevel.AddRowWhenRemainingSecondsIsLessThan, lastGameLevel.AddRowInterval, GetBtnEmSize(sceneRect), demoBtnRect, now, game);
                    }
                }
                
                // RenderBtn draws nothing when GetBtnStrForView gives an empty label, so both
                // buttons can be requested in every view.
                RenderBtn(gr, game, bgRect, sceneRect, 0, now, GetBtnEmSize(sceneRect), view);
                RenderBtn(gr, game, bgRect, sceneRect, 1, now, GetBtnEmSize(sceneRect), view);

                if (view == View.GAME)
                {
                    if (game.MyGamePart.CurrState == State.States.RUNNING)
                    {
                        RenderTimeUsedBar(gr, game, bgRect, sceneRect, now);
                        RenderSoundOnOff(gr, sceneRect);
                        RenderGameOnOff(gr, game, sceneRect);
                    }
                }

                // The high-score animation runs only after the game has finished, while the
                // Finished box is listed in shownMsgBoxes and the part is marked as a high score.
                if (game != null && game.MyGamePart?.CurrState == State.States.FINISHED
                    && shownMsgBoxes.ContainsKey(Game.MsgBoxType.Finished) && game.MyGamePart.IsHighScore)
                {
                    RenderHighScoreAnimation(gr, game, sceneRect, now);
                }
            }

            if(game != null && view ==View.GAME)
            {
                game.WordScoreMgr.RenderWordScore(gr, sceneRect, this);
            }
        }

        /// <summary>
        /// In landscape scenes outside the GAME and WEB views, draws the figure bitmap in the right
        /// half, inset by 10% of the half width. The bitmap keeps its aspect ratio by fitting the
        /// width and is centred vertically. Example: a 1000x500 scene gives the box (550, 50, 900,
        /// 400); a 400x200 bitmap scaled to width 350 is 175 high and lands at top 137.5, bottom
        /// 312.5.
        /// </summary>
        private void RenderDoDaGirlInLandscapeNode(SKCanvas gr, SKRect sceneRect, View view)
        {
            if (sceneRect.Width > sceneRect.Height)
            {
                if (view != View.GAME && view!=View.WEB)
                {
                    var margL = (sceneRect.Width / 2) * 0.1f;
                    SKRect girlRect = new SKRect(sceneRect.Left + margL + sceneRect.Width/2, sceneRect.Top + margL, sceneRect.Right - margL * 2, sceneRect.Bottom - margL * 2);

                    var srcRect = new SKRect(0, 0, DoDaGirlBitmap.Width, DoDaGirlBitmap.Height);
                    var newH = girlRect.Width / srcRect.Width * srcRect.Height;
                    girlRect = new SKRect(girlRect.Left, girlRect.Top + (girlRect.Height - newH) / 2, girlRect.Right, girlRect.Bottom - (girlRect.Height - newH) / 2);

                    gr.DrawBitmap(DoDaGirlBitmap, srcRect, girlRect);
                }
            }

        }

        /// <summary>
        /// Draws two small timing labels stacked above button 0. The label bitmaps are rebuilt on
        /// every 100th call, starting with the first call, so they exist before they are first
        /// drawn. The first value is the milliseconds accumulated between calls over the last 100
        /// calls divided by 100, the average time between calls; the second divides _renderMsecs,
        /// which this method only resets, in the same way.
        /// </summary>
        private void RenderDebugInfo(SKCanvas gr, SKRectI sceneRect, DateTime now)
        {
            SKRect btnRect = GetBtnRect(sceneRect, 0);
            btnRect.Offset(0, -btnRect.Height * 2);

            var textSize = new SKSize(btnRect.Width / 2, btnRect.Height);
            SKRect rect = new SKRect(btnRect.Left + (btnRect.Width - textSize.Width) / 2, btnRect.Top + (btnRect.Height - textSize.Height) / 2, btnRect.Left + (btnRect.Width - textSize.Width) / 2 + textSize.Width, btnRect.Top + (btnRect.Height - textSize.Height) / 2 + textSize.Height);

            if (countDbg % 100 == 0)
            {
                string str = "TiSiLaRe: " + (_prevRenderSpan / 100).ToString();
                using (SKPaint paint = new SKPaint { TextSize = 0.03f * sceneRect.Width })
                {
                    if (_bmpDbg[0] != null)
                    {
                        _bmpDbg[0].Dispose();
                    }

                    _bmpDbg[0] = new SKBitmap((int)rect.Width, (int)rect.Height);
                    using (SKCanvas cvs = new SKCanvas(_bmpDbg[0]))
                    {
                        paint.Color = SKColors.White;
                        var textRect = new SKRect(0, 0, rect.Width, 0.03f * sceneRect.Width);
                        cvs.DrawRect(textRect, paint);
                        paint.Color = SKColors.Black;
                        Utils.DrawText(str, cvs, paint, textRect);
                    }
                }
                _prevRenderSpan = 0;
            }
            // Accumulates the time since the previous call; the sum is reset on each refresh, so
            // every shown value covers the 100 calls before it.
            _prevRenderSpan += (int)(now - _prevRenderTime).TotalMilliseconds;
            _prevRenderTime = now;

            var loc = SKPointI.Round(new SKPoint(0, rect.Top));
            gr.DrawBitmap(_bmpDbg[0], loc.X, loc.Y);

            btnRect.Offset(0, btnRect.Height);
            var textSizeTwo = new SKSize(btnRect.Width / 2, btnRect.Height);
            SKRect rectTwo = new SKRect(btnRect.Left + (btnRect.Width - textSizeTwo.Width) / 2, btnRect.Top + (btnRect.Height - textSizeTwo.Height) / 2, btnRect.Left + (btnRect.Width - textSizeTwo.Width) / 2 + textSizeTwo.Width, btnRect.Top + (btnRect.Height - textSizeTwo.Height) / 2 + textSizeTwo.Height);

            if (countDbg % 100 == 0)
            {
                var strTwo = "TiToRe: " + (_renderMsecs / 100).ToString();
                using (SKPaint paint = new SKPaint { TextSize = 0.03f * sceneRect.Width })
                {
                    if (_bmpDbg[1] != null)
                    {
                        _bmpDbg[1].Dispose();
                    }
                    _bmpDbg[1] = new SKBitmap((int)rectTwo.Width, (int)rectTwo.Height);
                    using (SKCanvas cvs = new SKCanvas(_bmpDbg[1]))
                    {
                        paint.Color = SKColors.White;
                        var textRect = new SKRect(0, 0, rectTwo.Width, 0.03f * sceneRect.Width);
                        cvs.DrawRect(textRect, paint);
                        paint.Color = SKColors.Black;
                        Utils.DrawText(strTwo, cvs, paint, textRect);
                    }
                }
                _renderMsecs = 0;
            }
            var locTwo = new SKPointI(0, (int)Math.Round(rectTwo.Top));
            gr.DrawBitmap(_bmpDbg[1], locTwo.X, locTwo.Y);
            countDbg++;
        }

        /// <summary>
        /// In the GAME view, builds a multi-line summary of player names, scores and levels (mine
        /// first, then opponents joined by ", "), dictionary with start level, and minimum word
        /// length. It is drawn three button heights above button 0, and only during the first
        /// RENDER_GAME_INFO_SECONDS of the current level. The labels get a plural "s" only when the
        /// game has opponents.
        /// </summary>
        private void RenderGameInfo(SKCanvas gr, SKRect sceneRect, Game game, View view)
        {
            if (view == View.GAME)
            {
                string opponentSep = (game.Opponents.Any() ? " - " : "");
                string sep = ", ";
                string plural = game.Opponents.Any() ? "s" : "";
                SKRect btnRect = GetBtnRect(sceneRect, 0);
                btnRect.Offset(0, -btnRect.Height * 3);
                string infoStr = "Player" + plural + ": " + game.MyGamePart.Username + opponentSep + (string.Join(sep, game.OpponentParts.Select(x => x.Username))) + "\r\n"
                    + $"Score{plural}:  {game.MyGamePart.GetScore()}{opponentSep}{string.Join(sep, game.OpponentParts.Select(x => x.GetScore().ToString()))}" + "\r\n"
                    + $"Level{plural}:  {game.MyGamePart.GetLevel()}{opponentSep}{string.Join(sep, game.OpponentParts.Select(x => x.GetLevel().ToString()))}" + "\r\n"
                    + $"Type: {game.Dictionary.ToString()}-{game.StartLevel}" + "\r\n"
                    + $"Min. word len: {game.GetMinWordLength()}" + "\r\n"
                    ;
                var btnEmSize = GetBtnEmSize(sceneRect);

                // With no level yet, the remaining time counts as 0, so elapsed time equals
                // LEVEL_SECONDS.
                double levelElapsedSeconds = GameLevel.LEVEL_SECONDS - (game.MyGamePart.GameLevels.LastOrDefault()?.RemainingSeconds ?? 0);
                if (levelElapsedSeconds < RENDER_GAME_INFO_SECONDS)
                {
                    var col = Utils.IsPrinomex() ? Utils.GoldenColorSK : Utils.ConsonantBtnInfo.Text;
                    // Alpha falls linearly from 255 to 0 over 8 seconds and is then doubled and
                    // capped, which keeps the text fully opaque for the first half and fades it
                    // over the second. Example: after 2 s the value is 191.25, above 127, so 255;
                    // after 6 s it is 63.75, doubled to 127.5, stored as byte 127.
                    double alpha = 255 * ((RENDER_GAME_INFO_SECONDS - levelElapsedSeconds) / RENDER_GAME_INFO_SECONDS);
                    alpha = alpha > 127 ? 255 : alpha * 2;
                    col = new SKColor(col.Red, col.Green, col.Blue, (byte)alpha);

                    using (SKPaint paint = new SKPaint())
                    {
                        paint.TextSize = btnEmSize;
                        paint.Typeface = Utils.GetDoDaWordSKTypeFace();
                        paint.TextAlign = SKTextAlign.Center;
                        paint.Color = col;
                        Utils.DrawText(infoStr, gr, paint, btnRect);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the "Great word" line one button height above button 0 for RENDER_GOOD_WORD_TIME
        /// seconds after the good word's CreatedDateUtc. Once that time has passed, _goodWord is
        /// cleared so later frames skip the work. CreateWord always sets CreatedDateUtc, which the
        /// .Value access depends on.
        /// </summary>
        private void RenderGoodWord(SKCanvas gr, SKRect sceneRect, Game game, View view, DateTime now)
        {
            if (view == View.GAME && _goodWord!=null)
            {
                SKRect btnRect = GetBtnRect(sceneRect, 0);
                btnRect.Offset(0, -btnRect.Height * 1);
                string infoStr = $"Great word {_goodWord.GetWordScore()} points!" + "\r\n";
                var btnEmSize = GetBtnEmSize(sceneRect);

                double goodWordSecs = (now.ToUniversalTime() - _goodWord.CreatedDateUtc).Value.TotalSeconds;
                if (goodWordSecs < RENDER_GOOD_WORD_TIME)
                {
                    var col = Utils.IsPrinomex() ? Utils.GoldenColorSK : Utils.ConsonantBtnInfo.Text;
                    // Example of the fade: 1 s after the word, 255 * 4 / 8 = 127.5 is above 127,
                    // so 255; after 3 s, 63.75 is doubled to 127.5 and stored as byte 127.
                    double alpha = 255 * ((RENDER_GOOD_WORD_TIME - goodWordSecs) / 8);
                    alpha = alpha > 127 ? 255 : alpha * 2;
                    col = new SKColor(col.Red, col.Green, col.Blue, (byte)alpha);

                    using (SKPaint paint = new SKPaint())
                    {
                        paint.TextSize = btnEmSize;
                        paint.Typeface = Utils.GetDoDaWordSKTypeFace();
                        paint.TextAlign = SKTextAlign.Center;
                        paint.Color = col;
                        Utils.DrawText(infoStr, gr, paint, btnRect);
                    }
                }
                else
                {
                    _goodWord = null;
                }
            }
        }

        /// <summary>
        /// Uses button 1's area only when button 1 has no label, which is the case while a game is
        /// running. The area is split into a top tenth for elapsed level time, a middle 8/10 for
        /// the status text, and a bottom tenth for my share of the total score.
        /// </summary>
        private void RenderTimeUsedBar(SKCanvas gr, Game game, SKRect bgRect, SKRect sceneRect, DateTime now)
        {
            SKRect statusMsgBtnRect = GetBtnRect(sceneRect, 1);
            var timeRect = statusMsgBtnRect;

            BtnCacheItem.Emphase emphase = BtnCacheItem.Emphase.No;
            if (GetBtnStrForView(game, 1, now, ref emphase, View.GAME) == "")
            {
                string statusMsgStr = (_statusMessage.GetStatusMessage());
                SKRect statusMsgRect = new SKRect(timeRect.Left, timeRect.Top + timeRect.Height / 10, timeRect.Left + timeRect.Width, timeRect.Top + timeRect.Height / 10 + timeRect.Height * 8 / 10);
                // The status text is rendered into a cached bitmap only when its string changes.
                // _prevStatusMessage starts empty, so an empty status never triggers a render and
                // the 1x1 placeholder is drawn instead; the old bitmap is disposed before it is
                // replaced.
                if (statusMsgStr != _prevStatusMessage)
                {
                    _prevStatusMessage = statusMsgStr;
                    _cachedStatusMessageBitmap.Dispose();
                    _cachedStatusMessageBitmap = new SKBitmap((int)Math.Round(statusMsgRect.Width), (int)Math.Round(statusMsgRect.Height));
                    using (var cvs = new SKCanvas(_cachedStatusMessageBitmap))
                    {
                        cvs.Clear();
                        using (var paint = new SKPaint { TextSize = statusMsgRect.Height / 2.7f })
                        {
                            paint.Color = Utils.IsPrinomex() ? SKColors.White : Utils.ConsonantBtnInfo.Text;
                            Utils.DrawText(statusMsgStr, cvs, paint, new SKRect(0, 0, statusMsgRect.Width, statusMsgRect.Height));
                        }
                    }
                }
                var loc = SKPointI.Round(new SKPoint(statusMsgRect.Left, statusMsgRect.Top));
                gr.DrawBitmap(_cachedStatusMessageBitmap, loc.X, loc.Y);

                // The button rectangle is reused as the time bar: its bottom moves up to one tenth
                // of the height and its right edge is later shortened to the elapsed fraction.
                statusMsgBtnRect.Bottom = statusMsgBtnRect.Top + timeRect.Height / 10;
                if (!Utils.IsPrinomex())
                {
                    using (var paint = new SKPaint { Color = Utils.ConsonantBtnInfo.Bottom })
                    {
                        gr.DrawRect(statusMsgBtnRect, paint);
                    }
                }

                if (game.MyGamePart.GameLevels.Any())
                {
                    // Remaining seconds are rounded and clamped to [0, LEVEL_SECONDS] before the
                    // elapsed fraction is taken, so the bar never runs past the button or below
                    // zero width; with a quarter of LEVEL_SECONDS left, three quarters are filled.
                    statusMsgBtnRect.Right = statusMsgBtnRect.Left + (float)(statusMsgBtnRect.Width * (GameLevel.LEVEL_SECONDS - Math.Min(GameLevel.LEVEL_SECONDS, Math.Max(0, Math.Round(game.MyGamePart.GameLevels.Last().RemainingSeconds)))) / GameLevel.LEVEL_SECONDS);
                    using (var paint = new SKPaint { Color = Utils.IsPrinomex() ? Utils.GoldenColorSK : Utils.SelectedBtnInfo.Bottom })
                    {
                        gr.DrawRect(statusMsgBtnRect, paint);
                    }
                }

                var scoreBarRect = new SKRect(timeRect.Left, timeRect.Bottom - timeRect.Height / 10, timeRect.Right, timeRect.Bottom);
                if (!Utils.IsPrinomex())
                {
                    using (var paint = new SKPaint { Color = Utils.SelectedBtnInfo.Bottom })
                    {
                        gr.DrawRect(scoreBarRect, paint);
                    }
                }

                // The score bar shrinks to my score divided by the total of all parts: 30 of 120
                // points fills a quarter. A total of zero skips the division and leaves the
                // full-width bar.
                if (game.GetTotalScore() != 0)
                {
                    scoreBarRect.Right = scoreBarRect.Left + scoreBarRect.Width * game.MyGamePart.GetScore() / game.GetTotalScore();
                }
                using (var paint = new SKPaint { Color = Utils.IsPrinomex() ? Utils.GoldenColorSK : Utils.ConsonantBtnInfo.Bottom })
                {
                    gr.DrawRect(scoreBarRect, paint);
                }
            }
        }

        /// <summary>
        /// Returns the bottom ninth of the given size, using integer division: a height of 900
        /// gives the rectangle (0, 800, width, 900).
        /// </summary>
        private SKRectI GetTimeUsedRect(SKSizeI size)
        {
            int hgt = size.Height * 1 / 9;
            return new SKRectI(0, size.Height - hgt, size.Width, size.Height);
        }

        /// <summary>
        /// The strip is 1/54 of the scene height, truncated: a 1080-pixel scene gives 20 pixels.
        /// OnTouch ignores brick selection inside it and RenderHideTop repaints it.
        /// </summary>
        public SKRect GetHideTopRect(SKRect sceneRect)
        {
            int hideHeight = (int)(sceneRect.Height / 54d);
            return new SKRect(sceneRect.Left, sceneRect.Top, sceneRect.Left + sceneRect.Width, sceneRect.Top + hideHeight);
        }

        /// <summary>
        /// Text size for buttons: the smaller of 9% of the width and 0.52/9 of the height, using
        /// only the left half of the width in landscape. Example: a 540x960 portrait scene gives
        /// min(48.6, 55.47) = 48.6.
        /// </summary>
        public float GetBtnEmSize(SKRect sceneRect)
        {
            if(sceneRect.Width>sceneRect.Height)
            {
                sceneRect = new SKRect(sceneRect.Left, sceneRect.Top, sceneRect.Left + sceneRect.Width / 2, sceneRect.Bottom);
            }
            float widthEmSize = 0.9f * sceneRect.Width / 10;
            float heightEmSize = 0.52f * sceneRect.Height / 9;
            float emSize = Math.Min(widthEmSize, heightEmSize);
            return emSize;
        }

        /// <summary>
        /// The scene is divided into nine rows and button n occupies row 7 + n, so buttons 0 and 1
        /// fill the last two rows, inset by 10% of a row height on each side. Landscape uses the
        /// left half of the width. Example: 540x900 gives row height 100 and button 0 at (10, 710,
        /// 530, 790), button 1 at (10, 810, 530, 890).
        /// </summary>
        public SKRect GetBtnRect(SKRect sceneRect, int btnNumber)
        {
            float height = (float)(sceneRect.Height / 9);
            float leftMargin = 0.1f * height;
            float topMargin = leftMargin;
            double widthFact = sceneRect.Width > sceneRect.Height ? 0.5 : 1;
            return new SKRect((float)(leftMargin + sceneRect.Left), (float)(sceneRect.Top + (height * (7 + btnNumber)) + topMargin), (float)(leftMargin + sceneRect.Left + (int)(sceneRect.Width* widthFact) - (leftMargin * 2)), (float)(sceneRect.Top + (height * (7 + btnNumber + 1))) - topMargin);
        }

        /// <summary>
        /// Decides each button's label for the view; an empty string means no button. The
        /// instruction views need no game: page four shows "Word!" on button 0 and page three
        /// blinks it for two seconds in every three. In the GAME view a running game labels button
        /// 0, and a finished, canceled or failed game labels both buttons; any other state leaves
        /// both empty.
        /// </summary>
        private string GetBtnStrForView(Game game, int btnNo, DateTime now, ref BtnCacheItem.Emphase emphase, View view)
        {
            emphase = BtnCacheItem.Emphase.No;
            var str = "";
            if (view >= View.INSTR_FIRST && view <= View.INSTR_LAST)
            {
                if (view == View.INSTR_FOURTH && btnNo == 0)
                {
                    str = "Word!";
                }

                if (view == View.INSTR_THIRD)
                {
                    if (btnNo == 0)
                    {
                        if (now.Second % 3 < 2)
                        {
                            str = "Word!";
                        }
                    }
                }
            }
            else
            if (game != null)
            {
                if (game.MyGamePart.CurrState == State.States.RUNNING)
                {
                    if (btnNo == 0)
                    {
                        if (view == View.GAME)
                        {
                            str = "Word!";
                            if (game.MyGamePart.GameLevels.Any())
                            {
                                // Under 4 seconds left the label becomes a countdown with
                                // emphasis: 3.6 seconds left is rounded to "Word! (4s left)".
                                if (game.MyGamePart.GameLevels.Last().RemainingSeconds < 4)
                                {
                                    str = (btnNo == 0 ? "Word! (" + (int)Math.Max(0, Math.Round(game.MyGamePart.GameLevels.Last().RemainingSeconds)) + "s left)" : "");
                                    emphase = BtnCacheItem.Emphase.Yes;
                                }

                                // With the board full, emphasis blinks through ShouldEmphase while
                                // the row-add threshold minus the remaining seconds is below 4;
                                // this can override the countdown emphasis set just above.
                                if (this.TileBoardMgr.GetMaxBricksInRow(game) == TileBoardMgr.MAX_ROWS)
                                {
                                    if (game.MyGamePart.GameLevels.Last().AddRowWhenRemainingSecondsIsLessThan - game.MyGamePart.GameLevels.Last().RemainingSeconds < 4)
                                    {
                                        emphase = BtnCacheItem.ShouldEmphase(game.MyGamePart.GameLevels.Last().RemainingSeconds);
                                    }
                                }
                            }
                        }
                    }
                }
                if (game.MyGamePart.CurrState == State.States.FINISHED || game.MyGamePart.CurrState == State.States.CANCELED || game.MyGamePart.CurrState == State.States.ERROR)
                {
                    if (view == View.GAME)
                    {
                        if (btnNo == 0)
                        {
                            str = "Play again!";
                        }
                        else
                        {
                            str = "Check scores online!";
                        }
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// A square 2/3 of button 1's height, at its left edge and centred vertically. For
        /// hit-testing, Inflate grows each side by the square's own size, making the touch area
        /// three times as wide and high: a 90-pixel button gives a 60-pixel icon and a 180-pixel
        /// touch square.
        /// </summary>
        private SKRect GetSoundOnOffRect(SKRect sceneRect, bool touchSize)
        {
            var btnRect = GetBtnRect(sceneRect, 1);
            SKRect res = new SKRect(btnRect.Left, btnRect.Top + btnRect.Height / 6, btnRect.Left + btnRect.Height * 2 / 3, btnRect.Top + btnRect.Height / 6 + btnRect.Height * 2 / 3);
            if (touchSize)
            {
                res.Inflate(res.Width, res.Height);
            }
            return res;
        }

        /// <summary>
        /// Mirror of the sound icon rectangle at the right edge of button 1, with the same enlarged
        /// touch area when touchSize is set.
        /// </summary>
        private SKRect GetGameRunPauseRect(SKRect sceneRect, bool touchSize)
        {
            var btnRect = GetBtnRect(sceneRect, 1);
            SKRect res = new SKRect(btnRect.Right - btnRect.Height * 2 / 3, btnRect.Top + btnRect.Height / 6, btnRect.Right - btnRect.Height * 2 / 3 + btnRect.Height * 2 / 3, btnRect.Top + btnRect.Height / 6 + btnRect.Height * 2 / 3);
            if (touchSize)
            {
                res.Inflate(res.Width, res.Height);
            }
            return res;
        }

        /// <summary>
        /// Used as the index into the two-entry icon caches; ItemCount sizes the arrays.
        /// </summary>
        private enum OffOn { Off, On, ItemCount };
        /// <summary>
        /// Draws the sound icon from a per-state cached bitmap, rebuilding it when the rounded
        /// target size differs from the cached one. Off uses the SelectedBtnInfo colours and On
        /// uses ConsonantBtnInfo. The bitmap is drawn at rounded pixel coordinates.
        /// </summary>
        private void RenderSoundOnOff(SKCanvas inGr, SKRect sceneRect)
        {
            SKRect onBtnSrcRect = GetSoundOnOffRect(sceneRect, false);

            var item = _settings.SoundIsOn ? OffOn.On : OffOn.Off;
            var bmp = _soundBitmapsCache[(int)item];

            if (bmp == null ||
                (int)Math.Round(onBtnSrcRect.Width) != bmp.Width ||
                (int)Math.Round(onBtnSrcRect.Height) != bmp.Height)
            {
                if (bmp != null)
                {
                    bmp.Dispose();
                }

                bmp = _soundBitmapsCache[(int)item] = new SKBitmap((int)Math.Round(onBtnSrcRect.Width), (int)Math.Round(onBtnSrcRect.Height), true);

                using (SKCanvas gr = new SKCanvas(bmp))
                {
                    gr.Clear();
                    SKRect drawRect = new SKRect(0, 0, (int)Math.Round(onBtnSrcRect.Width), (int)Math.Round(onBtnSrcRect.Height));
                    drawRect = GetBtnImageRect(drawRect);
                    if (item == OffOn.Off)
                    {
                        RenderBtnHelper(gr, Utils.SelectedBtnInfo, drawRect, "", 1);
                        gr.DrawBitmap(SoundOffImage, new SKRect(0, 0, GamePlayImage.Width, GamePlayImage.Height), drawRect);
                    }
                    else
                    {
                        RenderBtnHelper(gr, Utils.ConsonantBtnInfo, drawRect, "", 1);
                        gr.DrawBitmap(SoundOnImage, new SKRect(0, 0, GamePlayImage.Width, GamePlayImage.Height), drawRect);
                    }
                }
            }
            var loc = SKPointI.Round(new SKPoint(onBtnSrcRect.Left, onBtnSrcRect.Top));
            inGr.DrawBitmap(bmp, loc.X, loc.Y);
        }

        /// <summary>
        /// Shown only in games without opponents, matching OnTouch, which accepts a pause only
        /// then. A paused game shows the play icon and a running one shows the pause icon, each
        /// cached and rebuilt on size change like the sound icon.
        /// </summary>
        private void RenderGameOnOff(SKCanvas inGr, Game game, SKRect sceneRect)
        {
            if (!game.Opponents.Any())
            {
                SKRect onBtnSrcRect = GetGameRunPauseRect(sceneRect, false);

                var item = (game.PauseTime == null) ? OffOn.On : OffOn.Off;
                var bmp = _gamePlayPauseBitmapsCache[(int)item];

                if (bmp == null ||
                    (int)Math.Round(onBtnSrcRect.Width) != bmp.Width ||
                    (int)Math.Round(onBtnSrcRect.Height) != bmp.Height)
                {
                    if (bmp != null)
                    {
                        bmp.Dispose();
                    }

                    bmp = _gamePlayPauseBitmapsCache[(int)item] = new SKBitmap((int)Math.Round(onBtnSrcRect.Width), (int)Math.Round(onBtnSrcRect.Height), true);

                    using (SKCanvas gr = new SKCanvas(bmp))
                    {
                        gr.Clear();
                        SKRect drawRect = new SKRect(0, 0, (int)Math.Round(onBtnSrcRect.Width), (int)Math.Round(onBtnSrcRect.Height));
                        drawRect = GetBtnImageRect(drawRect);
                        if (item == OffOn.Off)
                        {
                            RenderBtnHelper(gr, Utils.SelectedBtnInfo, drawRect, "", 1);
                            gr.DrawBitmap(GamePlayImage, new SKRect(0, 0, GamePlayImage.Width, GamePlayImage.Height), drawRect);
                        }
                        else
                        {
                            RenderBtnHelper(gr, Utils.ConsonantBtnInfo, drawRect, "", 1);
                            gr.DrawBitmap(GamePauseImage, new SKRect(0, 0, GamePauseImage.Width, GamePauseImage.Height), drawRect);
                        }
                    }
                }
                inGr.DrawBitmap(bmp, onBtnSrcRect.Left, onBtnSrcRect.Top);
            }
        }

        /// <summary>
        /// Colour set of a button: border, the gradient's top and bottom colours, and label colour.
        /// </summary>
        public struct BtnColorInfo
        {
            public SKColor Border;
            public SKColor Top;
            public SKColor Bottom;
            public SKColor Text;
        }
        /// <summary>
        /// Grows every side by Height * BTN_SIDE_TRANSP_FRACTION; with the fraction at 0 the
        /// rectangle comes back unchanged.
        /// </summary>
        public static SKRect GetBtnImageRect(SKRect dstRect)
        {
            return new SKRect(
                dstRect.Left - dstRect.Height * BTN_SIDE_TRANSP_FRACTION,
                dstRect.Top - dstRect.Height * BTN_SIDE_TRANSP_FRACTION,
                dstRect.Right + dstRect.Height * BTN_SIDE_TRANSP_FRACTION,
                dstRect.Bottom + dstRect.Height * BTN_SIDE_TRANSP_FRACTION
                );
        }
        /// <summary>
        /// Moves the text rectangle up and left by 2% of the button height in RenderBtnHelper.
        /// </summary>
        private static float SHADE_FRACTION = 0.02f;
        public const float BTN_SHADE_FRACTION = 0.00f;
        public const float BTN_SIDE_TRANSP_FRACTION = 0.00f;
        public const float BTN_SIDE_BORDER_FRACTION = 0.125f;
        /// <summary>
        /// Returns the label rectangle, so it can be called with a null canvas just for layout. The
        /// rectangle is inset by 8.5% of the height on each side (0 when Utils.IsPrinomex() is
        /// true) and moved up-left by SHADE_FRACTION. Example: (0, 0, 200, 50) gives (3.25, 3.25,
        /// 194.75, 44.75).
        /// </summary>
        public static SKRect RenderBtnHelper(SKCanvas gr, BtnColorInfo? btnColorInfo, SKRect btnImageBmpRect, string str, float btnEmSize, SKColor? textColor = null, string fontName = null)
        {

            var marginFactW = 0.085f;
            var marginFactH = 0.085f;
            
            if(Utils.IsPrinomex())
            {
                marginFactW = 0f;
                marginFactH = 0f;
            }

            SKRect textRect = new SKRect(
                btnImageBmpRect.Left + btnImageBmpRect.Height * marginFactW - btnImageBmpRect.Height * SHADE_FRACTION, 
                btnImageBmpRect.Top + btnImageBmpRect.Height * marginFactH - btnImageBmpRect.Height * SHADE_FRACTION, 
                btnImageBmpRect.Left + btnImageBmpRect.Height * marginFactW - btnImageBmpRect.Height * SHADE_FRACTION + (btnImageBmpRect.Width - BTN_SIDE_TRANSP_FRACTION * btnImageBmpRect.Height) - btnImageBmpRect.Height * marginFactW * 2,
                btnImageBmpRect.Top + btnImageBmpRect.Height * marginFactH - btnImageBmpRect.Height * SHADE_FRACTION + (btnImageBmpRect.Height - BTN_SIDE_TRANSP_FRACTION * btnImageBmpRect.Height)- btnImageBmpRect.Height * marginFactH*2
                );
            // Drawing order: a black round rectangle shifted 2 pixels down-right as a shadow, the
            // border round rectangle, then the gradient body inset by a third of the corner
            // radius. Corner radii are 15% of the shorter side outside and 10% inside.
            if (gr != null)
            {
                if (btnColorInfo != null)
                {
                    using (SKPaint paint = new SKPaint())
                    {
                        var cornerR = Math.Min(btnImageBmpRect.Width, btnImageBmpRect.Height) * 0.15f;
                        var margin = 2;

                        SKRect rectBorder = new SKRect(btnImageBmpRect.Left, btnImageBmpRect.Top, btnImageBmpRect.Right - margin, btnImageBmpRect.Bottom - margin);
                        SKRect shadowRect = new SKRect(btnImageBmpRect.Left + margin, btnImageBmpRect.Top + margin, btnImageBmpRect.Right, btnImageBmpRect.Bottom);
                        paint.Color = SKColors.Black;
                        gr.DrawRoundRect(shadowRect, cornerR, cornerR, paint);
                        paint.Color = btnColorInfo.Value.Border;
                        gr.DrawRoundRect(rectBorder, cornerR, cornerR, paint);

                        var lightMargR = cornerR / 3;
                        var rectBg = rectBorder;
                        rectBg.Inflate(-lightMargR, -lightMargR);
                        var points = new SKPoint[] { new SKPoint(0, btnImageBmpRect.Top), new SKPoint(0, btnImageBmpRect.Bottom) };
                        var c = new SKColor[] { btnColorInfo.Value.Top, btnColorInfo.Value.Bottom };
                        // The gradient runs vertically over the full button height from the Top
                        // colour to the Bottom colour; only the y coordinates of the two points
                        // matter.
                        paint.Shader = SKShader.CreateLinearGradient(points[0], points[1], c, null, SKShaderTileMode.Repeat);
                        paint.Color = btnColorInfo.Value.Bottom;
                        cornerR = Math.Min(rectBg.Width, rectBg.Height) * 0.1f;
                        gr.DrawRoundRect(rectBg, cornerR, cornerR, paint);
                    }
                }
                if (!String.IsNullOrEmpty(str))
                {
                    using (SKPaint textPaint = new SKPaint())
                    {
                        textPaint.TextSize = btnEmSize;
                        textPaint.TextAlign = SKTextAlign.Center;
                        textPaint.Color = textColor ?? (Utils.IsPrinomex() ? SKColors.White : SKColors.Black);
                        textPaint.Typeface = Utils.GetDoDaWordSKTypeFace();
                        // The label is drawn twice, first in black shifted 1 pixel down-right and
                        // then in the button's text colour. The baseline sits 0.3 character
                        // heights below the centre, so the glyphs appear vertically centred.
                        float charHeight = Utils.GetCharHeight(str, textPaint);
                        if (!string.IsNullOrEmpty(str))
                        {
                            float shadow = 1;
                            textPaint.TextAlign = SKTextAlign.Center;
                            textPaint.Color = SKColors.Black;
                            gr.DrawText(str, textRect.Left + (textRect.Width) / 2 + shadow, textRect.Top + (textRect.Height) / 2 + 0.6f * charHeight / 2 + shadow, textPaint);
                            textPaint.Color = btnColorInfo.Value.Text;
                            textPaint.TextAlign = SKTextAlign.Center;
                            gr.DrawText(str, textRect.Left + (textRect.Width) / 2, textRect.Top + (textRect.Height) / 2 + 0.6f * charHeight / 2, textPaint);
                        }
                    }
                }
            }

            return textRect;
        }

        /// <summary>
        /// Reported to the caller through the onBtnEvent callback of OnTouch and OnOpponentChoosen.
        /// </summary>
        public enum BtnEvent { PlayAgain, CheckHighScore, SelectOpponent }
        /// <summary>
        /// Draws a labelled button from a cache of at most 10 rendered bitmaps. New entries go to
        /// the front and the last one is disposed when the list grows past 10; hits are not moved,
        /// so entries leave in insertion order. When the label is non-empty the game is
        /// dereferenced, so game must not be null then.
        /// </summary>
        private void RenderBtn(SKCanvas inGr, Game game, SKRect bgRect, SKRect sceneRect, int btnNo, DateTime now, float btnEmSize, View view)
        {
            BtnColorInfo btnColorInfo;
            SKRect btnRect = GetBtnRect(sceneRect, btnNo);
            SKRect btnImageRect = GetBtnImageRect(btnRect);
            BtnCacheItem.Emphase emphase = BtnCacheItem.Emphase.No;
            var str = GetBtnStrForView(game, btnNo, now, ref emphase, view);
            if (str.Length > 0)
            {
                btnColorInfo = (Utils.ConsonantBtnInfo);
                // The highlight colour marks that enough CHAR tiles are selected to form a word:
                // with a minimum length of 3, two CHAR tiles plus one tile of another type still
                // give the normal colour.
                if (game.SelectedTileboardTiles.Where(x => x.Tile.TileType == Tile.TileTypes.CHAR).Count() >= game?.GetMinWordLength() && game?.MyGamePart?.CurrState == State.States.RUNNING)
                {
                    btnColorInfo = Utils.SelectedBtnInfo;
                }
                if (emphase == BtnCacheItem.Emphase.Yes)
                {
                    btnColorInfo = Utils.SelectedBtnInfo;
                }

                // Lookup is by label, rectangle and the border and bottom colours; a new size or
                // colour creates a new entry.
                BtnCacheItem item = _btnCache.FirstOrDefault(x => x.Matches(str, btnImageRect, btnColorInfo));
                if (item == null)
                {
                    var cache = new SKBitmap((int)btnImageRect.Width, (int)btnImageRect.Height);
                    item = new BtnCacheItem(str, btnImageRect, cache, btnColorInfo);
                    _btnCache.Insert(0, item);
                    if (_btnCache.Count > 10)
                    {
                        _btnCache.Last().Bitmap.Dispose();
                        _btnCache.Remove(_btnCache.Last());
                    }
                    using (SKCanvas gr = new SKCanvas(cache))
                    {
                        gr.Clear();
                        RenderBtnHelper(gr, btnColorInfo, new SKRect(0, 0, btnImageRect.Width, btnImageRect.Height), str, btnEmSize, btnColorInfo.Text);
                    }
                }
                inGr.DrawBitmap(item.Bitmap, btnImageRect);
            }
        }

        private enum HighScoreTextState { FIRST, HIDE, SHOW }
        private const int MAX_CHARS_PER_MESSAGE_ROW = 21;
        /// <summary>
        /// Timer step. It first closes a Paused box once the game is unpaused and a LevelFinished
        /// box once the level has time again. In the GAME view it updates the remaining seconds and
        /// then acts on the state: while time remains it refreshes the pause box or adds brick
        /// rows; when time is up it finishes the level or starts the next one; in FINISHED it
        /// refreshes the blinking high-score text.
        /// </summary>
        public async Task OnTimer(Game game, DateTime now, DateTime prevNow, Dictionary<Game.MsgBoxType, object> shownMsgBoxes, View view, bool firstTimeInThisView)
        {
            if(game != null)
            {
                if(game.PauseTime==null && shownMsgBoxes.ContainsKey(Game.MsgBoxType.Paused))
                {
                    MsgBoxMgr.Close(shownMsgBoxes[Game.MsgBoxType.Paused]);
                    shownMsgBoxes.Remove(Game.MsgBoxType.Paused);
                }
                // A lifted comparison with null is false, so a game without parts or levels never
                // closes the box here.
                if (game.MyGamePart?.GameLevels?.LastOrDefault()?.RemainingSeconds > 0 && shownMsgBoxes.ContainsKey(Game.MsgBoxType.LevelFinished))
                {
                    MsgBoxMgr.Close(shownMsgBoxes[Game.MsgBoxType.LevelFinished]);
                    shownMsgBoxes.Remove(Game.MsgBoxType.LevelFinished);
                }

                if (view == View.GAME)
                {
                    game.MyGamePart.UpdateGameLevelRemainingSeconds(now, prevNow, game);
                    if (game.MyGamePart.CurrState == State.States.RUNNING)
                    {
                        GameLevel lastGameLevel = game.MyGamePart.GameLevels.LastOrDefault();
                        if (lastGameLevel?.RemainingSeconds > 0)
                        {
                            if(game.PauseTime != null)
                            {
                                if(shownMsgBoxes.ContainsKey(Game.MsgBoxType.Paused))
                                {
                                    var secsLeft = game.GetPauseSecsLeft(now);
                                    // The seconds count shows only while the minimum pause time is
                                    // still running; afterwards the text just says how to resume.
                                    var infoStrNew = $"Game is paused!\r\n \r\nYou may resume\r\ngame{(secsLeft > 0 ? " in " : "")}{(secsLeft > 0 ? secsLeft.ToString() : "")}{(secsLeft > 0 ? " seconds" : "")},\r\nby tapping play button\r\nat bottom right.\r\n";
                                    MsgBoxMgr.SetMsg(shownMsgBoxes[Game.MsgBoxType.Paused], infoStrNew);
                                }
                            }
                            else if (game.MyGamePart.GameLevels.Last().FinishedTimeUtc == null)
                            {
                                // Once remaining time reaches the row-add threshold, a full board
                                // (most bricks in a row at MAX_ROWS or more) ends the game;
                                // otherwise one or two rows are added, with vowels in the
                                // dictionary's ratio.
                                if (game.MyGamePart.GameLevels.Last().RemainingSeconds <= game.MyGamePart.GameLevels.Last().AddRowWhenRemainingSecondsIsLessThan)
                                {
                                    if (TileBoardMgr.GetMaxBricksInRow(game) >= TileBoardMgr.MAX_ROWS)
                                    {
                                        await ChangeToStateFinished(game, shownMsgBoxes);
                                    }
                                    else
                                    {
                                        game.AddOneOrTwoBrickRows(TileBoardMgr, now, _dictionary.VowelRatio);
                                    }
                                }
                                // Status values passed: remaining seconds rounded, total score,
                                // level score, level number and the first opponent's name, which
                                // is null without opponents.
                                _statusMessage.UpdateScore((int)Math.Round(game.MyGamePart.GameLevels.Last().RemainingSeconds), game.MyGamePart.GetScore(), game.MyGamePart.GameLevels.Last().Score, game.MyGamePart.GetLevel(), game.OpponentParts.Select(x => x.Username).FirstOrDefault());
                            }
                        }
                        else if (game.MyGamePart.GameLevels.Any())
                        {
                            // A finished level moves on only while neither the waiting nor the
                            // error box is open. The next level is added once FinishedWaitTime has
                            // run out; until then the LevelFinished box text is refreshed.
                            if (lastGameLevel.FinishedTimeUtc != null)
                            {
                                if (!(shownMsgBoxes.ContainsKey(Game.MsgBoxType.WaitingForLevel) || shownMsgBoxes.ContainsKey(Game.MsgBoxType.HasError)))
                                {
                                    if (game.MyPartIsReadyToAddGameLevel(MsgBoxMgr, shownMsgBoxes) != null)
                                    {
                                        if (game.MyGamePart.GameLevels.Last().FinishedWaitTime <= 0)
                                        {
                                            await TryToAddLevelAsync(game, shownMsgBoxes);
                                        }
                                        else if (shownMsgBoxes.ContainsKey(Game.MsgBoxType.LevelFinished))
                                        {
                                            var msg = game.GetLevelFinishedMsg();
                                            MsgBoxMgr.SetMsg(shownMsgBoxes[Game.MsgBoxType.LevelFinished], msg);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                game.ChangeToLevelFinished(this, _settings, shownMsgBoxes);
                            }
                        }
                        else
                        {
                            // With no levels at all, the first level is requested only on the
                            // first tick in this view, so it is not requested again on every tick.
                            if (firstTimeInThisView)
                            {
                                await TryToAddLevelAsync(game, shownMsgBoxes);
                            }
                        }
                    }
                    else if (game.MyGamePart.CurrState == State.States.FINISHED)
                    {
                        // The message is rebuilt while the Finished box is open and the score at
                        // least equals the stored high score, which gives the blinking line.
                        if (shownMsgBoxes.ContainsKey(Game.MsgBoxType.Finished) && game.MyGamePart.GetScore() >= _settings.HighScore)
                        {
                            MsgBoxMgr.SetMsg(shownMsgBoxes[Game.MsgBoxType.Finished], UpdateHighScoreMsg(game, now, false, shownMsgBoxes));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sounds play only while the setting is on; the setting is read at each call, so a toggle
        /// takes effect at once.
        /// </summary>
        private void PlaySound(SoundIds soundId)
        {
            if (_settings.SoundIsOn)
            {
                _soundMgr.PlaySound(soundId);
            }
        }

        /// <summary>
        /// Builds the game-over text with new and old high score. The first call always shows the
        /// new value. Later calls blink it once the time is within a second of the level's finish
        /// or past it: the line is hidden whenever the current second is a multiple of 3 (second 9
        /// hides it, 10 and 11 show it). A null finish time never satisfies the comparison. The
        /// hidden line is replaced by a blank line so the line count stays the same.
        /// </summary>
        private string UpdateHighScoreMsg(Game game, DateTime now, bool firstTime, Dictionary<Game.MsgBoxType, object> shownMsgBoxes)
        {
            HighScoreTextState highScoreTxtState = HighScoreTextState.FIRST;
            if (firstTime == false)
            {
                var oneSecondLaterUtc = now.ToUniversalTime().AddSeconds(1);
                if (oneSecondLaterUtc > game.MyGamePart.GameLevels.Last().FinishedTimeUtc)
                {
                    highScoreTxtState = (now.Second % 3) == 0 ? HighScoreTextState.HIDE : HighScoreTextState.SHOW;
                }
            }
            string highScoreStr = $"Game over!\r\n{(highScoreTxtState != HighScoreTextState.HIDE ? "New High Score: " + _settings.HighScore + "\r\n" : " \r\n")}Old High Score: {_prevHighScore}\r\n";
            return highScoreStr;
        }

        /// <summary>
        /// Ends the game. It marks the part FINISHED and stamps the finish time, counts down the
        /// rating prompt, keeps the old high score, updates the maxima and shows a Finished box.
        /// After 200 ms it plays the end or fanfare sound and posts the game. Exceptions are
        /// swallowed, but the game is saved in finally in every case.
        /// </summary>
        private async Task ChangeToStateFinished(Game game, Dictionary<Game.MsgBoxType, object> shownMsgBoxes)
        {
            try
            {
                game.MyGamePart.AddState(State.States.FINISHED, "");
                game.MyGamePart.GameLevels.Last().FinishedTimeUtc = DateTime.UtcNow;
                bool isHighScore = false;
                string msg="";
                DecrementAndShowRateDialog();
                _prevHighScore = _settings.HighScore;
                _settings.UpdateGameMaxValuesIfNeeded(false, game.MyGamePart.GetScore(), game.MyGamePart.GetLevel(), game.MyGamePart.GameLevels.Last().GetMaxWordScore() ?? 0);
                if (!game.Opponents.Any())
                {
                    // The comparison uses the high score after UpdateGameMaxValuesIfNeeded has
                    // run, so the solo branch sees the value this game may just have stored.
                    if (game.MyGamePart.GetScore() >= _settings.HighScore)
                    {
                        msg = UpdateHighScoreMsg(game, DateTime.Now, true, shownMsgBoxes);
                        isHighScore = true;
                    }
                    else
                    {
                        msg = "Game over!\r\n" + $"Your score: {game.MyGamePart.GetScore()}\r\n" + $"High score: {_settings.HighScore}\r\n";
                    }
                }
                else
                {
                    // Result texts for multiplayer depend on whether every part, mine included, is
                    // in a final state; otherwise the box asks to wait for the opponent.
                    var haveAllCompleted = game.GameParts.Count() == game.GameParts.Where(x => x.IsInAFinalState()).Count();
                    if(haveAllCompleted)
                    {
                        // Winning needs strictly more than the best opponent: 50 against 50
                        // reports "lost".
                        bool havingMyBestScore = game.MyGamePart.GetScore() > game.OpponentParts.Max(x => x.GetScore());
                        msg = $"Game over!\r\nYou {(havingMyBestScore? "won" : "lost")}!\r\n" + $"Your score: {game.MyGamePart.GetScore()} Opp. score: {game.OpponentParts.Max(x => x?.GetScore())}\r\n" + $"Your high score: {_settings.HighScore}\r\n";
                    }
                    else
                    {
                        msg = $"Game over!\r\n" + $"Score: {game.MyGamePart.GetScore()} Opponent score: {game.OpponentParts.Max(x => x?.GetScore())}\r\n" + $"Your high score: {_settings.HighScore}\r\n"+ "Please wait for opponent to finish\r\n";
                    }
                }
                // The box handle is stored in shownMsgBoxes so OnTimer and Render can find it. Its
                // callback shares the score when the pressed button's text starts with "Share",
                // and in every case closes the box and removes the entry.
                shownMsgBoxes[Game.MsgBoxType.Finished] = MsgBoxMgr.Show(null, msg, new string[] { "Tap here to continue",  "Share your score..."}, null, null, msgBoxResult =>
                {
                    if (msgBoxResult.BtnBottomStr.StartsWith("Share"))
                    {
                        string title = "DoDaWord - " + game.Dictionary.ToString()+ " - " + game.StartLevel.ToString();
                        var message = $"I just got the score {game.MyGamePart.GetScore()} playing DoDaWord!";
                        var url = GetUserHighScoreUrl();
                        var shareMessage = new ShareMessage
                        {
                            Title = title,
                            Text = message,
                            Url = url
                        };
                        Plugin.Share.CrossShare.Current.Share(shareMessage);
                    }

                    MsgBoxMgr.Close(shownMsgBoxes[Game.MsgBoxType.Finished]);
                    shownMsgBoxes.Remove(Game.MsgBoxType.Finished);
                });
                await Task.Delay(200);
                PlaySound(isHighScore ? SoundIds.FANFARE_ID : SoundIds.END_SOUND_ID);
                // The post is awaited only with opponents; for solo games it is not awaited, so
                // its failures never reach the catch below.
                var httpTask = WebApiClient.PostGamesAsync(new Game[] { game }, _settings);
                if (game.Opponents.Any())
                {
                    await httpTask;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                await SaveGames(new Game[] { game });
            }

            ShowStockedNotifications();
        }

        /// <summary>
        /// Handles a tap. The sound toggle is checked first and independently, so one tap can
        /// toggle sound and still be handled below. It is async void, so exceptions from the
        /// awaited pause cannot reach the caller. The game is used without a null check, so a game
        /// must be passed.
        /// </summary>
        public async void OnTouch(Game game, SKRect sceneRect, SKPointI point, DateTime now, View view, Action<BtnEvent> onBtnEvent)
        {
            var soundOnOffRect = GetSoundOnOffRect(sceneRect, true);
            if (soundOnOffRect.Contains(point))
            {
                _settings.SoundIsOn = !_settings.SoundIsOn;
            }

            if (game.MyGamePart.CurrState == State.States.RUNNING)
            {
                // While paused, a tap on the play button resumes only once GetPauseSecsLeft
                // reaches 0, reshuffling the letters before the pause ends; any other tap shows
                // the pause information again.
                if(game.PauseTime!=null)
                {
                    var runPauseRect = GetGameRunPauseRect(sceneRect, true);
                    if (runPauseRect.Contains(point) && game.GetPauseSecsLeft(now) <= 0)
                    {
                        TileBoardMgr.RandomizeLetters(game);
                        game.PauseTime = null;
                    }
                    else
                    {
                        game.ShowPauseInfoDia(MsgBoxMgr);
                    }
                }
                else
                {
                    // Without a pause the checks run in order: pause button (solo games only),
                    // then word button, then brick selection anywhere outside the top strip.
                    var runPauseRect = GetGameRunPauseRect(sceneRect, true);
                    if (runPauseRect.Contains(point) && !game.Opponents.Any())
                    {
                        await ChangeToStatePaused(game, now);
                    }
                    else
                    {
                        if (GetBtnRect(sceneRect, 0).Contains(point))
                        {
                            CreateWord(game, now);
                        }
                        else
                        {
                            if (GetHideTopRect(sceneRect).Contains(point) == false)
                            {
                                TileBoardMgr.SelectBrickAt(sceneRect, point, game);
                            }
                        }
                    }
                }

            }
            else if (game.MyGamePart.CurrState == State.States.FINISHED || game.MyGamePart.CurrState == State.States.CANCELED || game.MyGamePart.CurrState == State.States.ERROR)
            {
                // In a final state the two buttons map to PlayAgain and CheckHighScore; each
                // rectangle is tested separately.
                if (view == View.GAME)
                {
                    if (GetBtnRect(sceneRect, 0).Contains(point))
                    {
                        onBtnEvent(BtnEvent.PlayAgain);
                    }
                    if (GetBtnRect(sceneRect, 1).Contains(point))
                    {
                        onBtnEvent(BtnEvent.CheckHighScore);
                    }
                }
            }
        }

        /// <summary>
        /// Pauses only a running game that is not already paused. With opponents it shows a refusal
        /// instead. Otherwise it stores the pause time, clears the tile selection, saves the game
        /// and shows the pause box.
        /// </summary>
        public async Task ChangeToStatePaused(Game game, DateTime now)
        {
            if(game.PauseTime == null)
            {
                if (game.MyGamePart.CurrState == State.States.RUNNING)
                {
                    if(game.OpponentParts.Any())
                    {
                        MsgBoxMgr.Show("Illegal", "You are not allowed to pause a game that has opponents", new string[] { "Ok" });
                    }
                    else
                    {
                        game.PauseTime = now;
                        game.SelectedTileboardTiles.Clear();
                        await SaveGames(new Game[] { game });
                        game.ShowPauseInfoDia(MsgBoxMgr);
                        ShowStockedNotifications();
                    }
                }
            }
        }

        /// <summary>
        /// Counts the rating prompt down on each finished game and shows it when the counter
        /// reaches 0. Tapping the box calls the decrement again with true, closes the box and opens
        /// the platform's rating flow. On a platform outside the three listed the store line is
        /// empty.
        /// </summary>
        public void DecrementAndShowRateDialog()
        {
            _settings.DecrementAndStoreTimesLeftToRate(false);
            if (_settings.TimesLeftToRate == 0)
            {
                string storeStr = "";
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS: storeStr = "App Store"; break;
                    case Device.Android: storeStr = "play.google.com"; break;
                    case Device.UWP: storeStr = "Windows Store"; break;
                }
                MsgBoxMgr.Show(null, "Please take a moment\r\nto rate DoDaWord on:\r\n \r\n" + storeStr, new string[] { "Tap here to continue!" }, null, null, msgBoxResult =>
                {
                    _settings.DecrementAndStoreTimesLeftToRate(true);
                    MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    DependencyService.Get<IAppRater>().RateApp();
                });
            }
        }

        public enum Key { Space, Enter, Ctrl, None }
        public enum KeyExtra { None, Ctrl }
        /// <summary>
        /// Enter and Space create a word while the game is running, unpaused and has time left.
        /// onlyTestIfHandled lets the caller ask whether the key would be consumed without creating
        /// anything. Returns true exactly when the key would be or was handled.
        /// </summary>
        public bool OnKeyUp(Game game, Key key, Dictionary<Game.MsgBoxType, object> shownMsgBoxes, bool onlyTestIfHandled=false)
        {
            var res = false;
            if (game != null && (key == Key.Enter || key == Key.Space))
            {
                if (game.MyGamePart.CurrState == State.States.RUNNING)
                {
                    if (game.PauseTime == null && game.MyGamePart.GameLevels.LastOrDefault()?.RemainingSeconds > 0)
                    {
                        if(!onlyTestIfHandled)
                        {
                            CreateWord(game, DateTime.Now);
                        }
                        res = true;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Builds a word from the selected tiles and classifies it. Nothing happens unless the game
        /// is running with time left; with no selection it returns null. Each attempt, valid or
        /// not, is appended to the level's Words and the selection is cleared.
        /// </summary>
        public Word CreateWord(Game game, DateTime now)
        {
            Word createdWord = null;
            if (game.MyGamePart.CurrState == State.States.RUNNING && (game.MyGamePart.GameLevels.LastOrDefault()?.RemainingSeconds ?? 0) > 0)
            {
                if(game.SelectedTileboardTiles.Any())
                { 
                    createdWord = new Word(game.SelectedTileboardTiles.Select(x => x.Tile).ToList(), game.MyGamePart.GameLevels.Last().RemainingSeconds) { CreatedDateUtc = DateTime.UtcNow };
                    string wordCandidate = createdWord.GetWordString();
                    // The dictionary check runs first, so a short word that is not in the
                    // dictionary reports INVALID, not TOO_SHORT; length and reuse within the level
                    // are checked only for known words.
                    if (!string.IsNullOrEmpty(WordExistIsInDictionary(wordCandidate)))
                    {
                        if (wordCandidate.Length < game.GetMinWordLength())
                        {
                            HandleInvalidWord(game, now, createdWord, wordCandidate, Word.WordStatuses.TOO_SHORT, WordScoreItem.Types.WORD_SHORT);
                        }
                        else if (game.MyGamePart.GameLevels.Last().Words.Any(x => x.GetWordString() == wordCandidate))
                        {
                            HandleInvalidWord(game, now, createdWord, wordCandidate, Word.WordStatuses.ALREADY_USED, WordScoreItem.Types.WORD_USED);
                        }
                        else
                        {
                            createdWord.WordStatus = Word.WordStatuses.VALID;
                            var wordScore = createdWord.GetWordScore();
                            // The maximum is updated before the 80% test, so a new record always
                            // counts as a good word. Example: with a maximum of 50, a 40-point
                            // word is good because 40 >= 40.
                            if (wordScore >= _settings.MaxWordScore)
                            {
                                _settings.MaxWordScore = wordScore;
                            }
                            if (wordScore >= _settings.MaxWordScore * 0.8f)
                            {
                                _goodWord = createdWord;
                                // A good word also plays the word sound a second time, 800 ms
                                // later, on the main thread, so the first sound plays at once and
                                // the second follows it.
                                Task.Run(async delegate
                                {
                                    await Task.Delay(800);
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        PlaySound(SoundIds.WORD_ID);
                                    });
                                });
                            }
                            PlaySound(SoundIds.WORD_ID);
                            // The score goes to the current level. The score item is typed WORD_X2
                            // whenever any tile is TIMES_TWO, while the points themselves come
                            // from GetWordScore. Selected tiles leave the board only for valid
                            // words.
                            game.MyGamePart.GameLevels.Last().Score += wordScore;
                            _statusMessage.UpdateTmpMsg(string.Format(_wordStatusesToStrTemplates[Word.WordStatuses.VALID], wordCandidate.ToUpper(), wordScore));
                            game.WordScoreMgr.Add(new WordScoreItem(wordCandidate, wordScore, createdWord.Tiles.Any(x => x?.TileType == Tile.TileTypes.TIMES_TWO) ? WordScoreItem.Types.WORD_X2 : WordScoreItem.Types.WORD, DateTime.Now));
                            TileBoardMgr.RemoveSelectedTileboardTilesFromBoard(game);
                        }
                    }
                    else
                    {
                        HandleInvalidWord(game, now, createdWord, wordCandidate, Word.WordStatuses.INVALID, WordScoreItem.Types.WORD_WRONG);
                    }

                    game.MyGamePart.GameLevels.Last().Words.Add(createdWord);
                    game.SelectedTileboardTiles.Clear();
                }
            }
            return createdWord;
        }

        /// <summary>
        /// Rejects a word: it plays the error sound, adds the selected tiles to WrongTiles and
        /// stamps every tile in that list with the current time, earlier ones included. It also
        /// shows the status template for the reason and records a zero-point score item.
        /// </summary>
        private void HandleInvalidWord(Game game, DateTime now, Word createdWord, string wordCandidate, Word.WordStatuses wordStatus, WordScoreItem.Types wordScoreItemType)
        {
            PlaySound(SoundIds.NO_WORD_ID);
            TileBoardMgr.WrongTiles.AddRange(game.SelectedTileboardTiles);
            foreach (var item in TileBoardMgr.WrongTiles)
            {
                item.WrongTime = now;
            }
            createdWord.WordStatus = wordStatus;
            game.WordScoreMgr.Add(new WordScoreItem(wordCandidate, 0, wordScoreItemType, DateTime.Now));
            var tmpMsg = string.Format(_wordStatusesToStrTemplates[wordStatus], wordCandidate.ToUpper(), 0);
            _statusMessage.UpdateTmpMsg(tmpMsg);
        }

        /// <summary>
        /// Returns ContainsWord's result unchanged; CreateWord treats null or empty as not found.
        /// </summary>
        private string WordExistIsInDictionary(string word)
        {
            string wordExists = _dictionary.ContainsWord(word);
            return wordExists;
        }

        public enum OpponentChoices { MYSELF, ANYONE, SELECT, MESSAGE};
        /// <summary>
        /// UI strings for the opponent choices; OnOpponentChoosen compares the selected text
        /// against these exact strings.
        /// </summary>
        public static readonly Dictionary<OpponentChoices, string> s_OpponentChoicesToUiStr = new Dictionary<OpponentChoices, string>
        {
            { OpponentChoices.ANYONE, "--ANYONE--" },
            { OpponentChoices.MESSAGE, "--MESS A NEW PLAYER--" },
            { OpponentChoices.SELECT, "--SELECT A PLAYER--" },
            { OpponentChoices.MYSELF, "--MYSELF--" },
        };

        /// <summary>
        /// Returns the same four entries every time, in the order MYSELF, ANYONE, SELECT, MESSAGE.
        /// </summary>
        public List<string> GetAvailableOpponents(bool onlyOfflineOpponents = false)
        {
            var res = new List<string>();
            res.Add(s_OpponentChoicesToUiStr[OpponentChoices.MYSELF]);
            res.Add(s_OpponentChoicesToUiStr[OpponentChoices.ANYONE]);
            res.Add(s_OpponentChoicesToUiStr[OpponentChoices.SELECT]);
            res.Add(s_OpponentChoicesToUiStr[OpponentChoices.MESSAGE]);
            return res;
        }

        /// <summary>
        /// Cancels from RUNNING or FINISHED only, adding a CANCELED state with the given message.
        /// The post starts before the try but is awaited only with opponents; a failure is shown
        /// rather than thrown. Saving and notifications happen in every case, and the view is
        /// refreshed through the passed manager if one was given.
        /// </summary>
        public async Task ChangeToStateCanceled(Game game, string message, IMsgBoxMgr msgBoxMgr)
        {
            if (game.MyGamePart.CurrState == State.States.RUNNING || game.MyGamePart.CurrState == State.States.FINISHED)
            {
                game.MyGamePart.AddState(State.States.CANCELED, message);
                var httpTask = WebApiClient.PostGamesAsync(new Game[] { game }, _settings);
                try
                {
                    if (game.Opponents.Any())
                    {
                        await httpTask;
                    }
                }
                catch(Exception)
                {
                    MsgBoxMgr.Show("Error", "Failed to post cancellation", new string[] { "Ok" });
                }
                finally
                {
                    await SaveGames(new Game[] { game });
                    ShowStockedNotifications();
                }
                msgBoxMgr?.RefreshCurrentView();
            }
        }

        /// <summary>
        /// Moves a running part to ERROR and posts it, awaiting the post only with opponents. The
        /// finally block saves and shows the error text, and then an exception from the awaited
        /// post still propagates to the caller.
        /// </summary>
        private async Task ChangeToStateError(Game game, string error, bool comesFromServer)
        {
            if (game.MyGamePart.CurrState == State.States.RUNNING)
            {
                game.MyGamePart.AddState(State.States.ERROR, error);
                var httpTask = WebApiClient.PostGamesAsync(new Game[] { game }, _settings);
                try
                {
                    if (game.Opponents.Any())
                    {
                        await httpTask;
                    }
                }
                finally
                {
                    await SaveGames(new Game[] { game });
                    string msg = "An error occured:\r\n" + error;
                    MsgBoxMgr.Show(null, msg, new string[] { "Tap here to continue." });
                }
            }
        }

        /// <summary>
        /// Set before the work so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                // Holding the same lock as Render means a frame already being drawn finishes
                // before any bitmap is released.
                lock (this)
                {
                    SoundOnImage.Dispose();
                    SoundOnImage = null;
                    SoundOffImage.Dispose();
                    SoundOffImage = null;
                    GamePauseImage.Dispose();
                    GamePauseImage = null;
                    GamePlayImage.Dispose();
                    GamePlayImage = null;
                    DoDaGirlBitmap.Dispose();
                    DoDaGirlBitmap = null;
                    _cachedStatusMessageBitmap.Dispose();
                    _cachedStatusMessageBitmap = null;
                    foreach (var item in _bmpDbg)
                    {
                        item?.Dispose();
                    }
                    if (_dictionary != null)
                    {
                        _dictionary.Dispose();
                        _dictionary = null;
                    }
                    if (_highScoreImages != null)
                    {
                        foreach (var item in _highScoreImages)
                        {
                            item.Dispose();
                        }
                        _highScoreImages = null;
                    }
                    if (BackgroundImage != null)
                    {
                        BackgroundImage.Dispose();
                        BackgroundImage = null;
                    }
                    CachedBg.Dispose();
                    CachedBg = null;
                    CleanCachedBg.Dispose();
                    CleanCachedBg = null;

                    foreach (var item in _gamePlayPauseBitmapsCache)
                    {
                        item?.Dispose();
                    }
                    foreach (var item in _soundBitmapsCache)
                    {
                        item?.Dispose();
                    }
                    _soundBitmapsCache = null;

                    if (_btnCache != null)
                    {
                        foreach (var item in _btnCache)
                        {
                            item.Bitmap?.Dispose();
                        }
                    }
                    TileBoardMgr?.Dispose();
                    TileBoardMgr = null;
                    WebApiClient?.Dispose();
                    WebApiClient = null;
                }
            }
        }

        public string GetWebRegisterUrl()
        {
            // Paths are appended without a separator, so ServerUri needs a trailing slash to form
            // a valid URL.
            return _settings.ServerUri + "Account/Register";
        }

        public string GetWebPrivacyPolicyUrl()
        {
            return _settings.ServerUri + "Home/PrivacyPolicy";
        }

        /// <summary>
        /// Builds the scores page URL for the loaded dictionary, with the user fixed to the ANYONE
        /// marker; the values are inserted into the query string without escaping.
        /// </summary>
        public string GetUserHighScoreUrl()
        {
            var dictPart = $"?dict={_dictionary.DictionaryName}";            
            var userPart = "&user=--ANYONE--";
            return $"{_settings.ServerUri}Score{dictPart}{userPart}";
        }

        /// <summary>
        /// Suggests the delay before the next frame: 40 ms while the game runs with time left, 200
        /// ms otherwise, minus the time the last frame took, never below zero. Example: running
        /// with 15 ms used gives 25 ms; 50 ms used gives 0.
        /// </summary>
        public TimeSpan GetAdvicedRenderInterval(Game game, TimeSpan timeUsed)
        {
            TimeSpan advicedRenderInterval = TimeSpan.FromMilliseconds(200);
            if (game!=null)
            {
                if (game.MyGamePart?.GameLevels?.LastOrDefault()?.RemainingSeconds > 0)
                {
                    if (game.MyGamePart.CurrState == State.States.RUNNING)
                    {
                        advicedRenderInterval = TimeSpan.FromMilliseconds(40);
                    }
                }
            }
            advicedRenderInterval -= timeUsed;
            if (advicedRenderInterval.Ticks < 0)
            {
                advicedRenderInterval = new TimeSpan(0);
            }
            return advicedRenderInterval;
        }

        /// <summary>
        /// MESSAGE shares an invitation containing the username and server address and then turns
        /// the selection into the MYSELF marker. SELECT raises SelectOpponent through the callback.
        /// The possibly replaced selection is returned.
        /// </summary>
        public string OnOpponentChoosen(string selectedItem, Action<GameMgr.BtnEvent> onBtnEvent)
        {
            if (selectedItem == s_OpponentChoicesToUiStr[OpponentChoices.MESSAGE])
            {
                Plugin.Share.CrossShare.Current.Share(new ShareMessage
                {
                    Title = "Get the word game - DoDaWord",
                    Text = "DoDaWord Player: " + _settings.Username + " wants\r\nto play DoDaWord with you.\r\nFind installation links at:\r\n" + _settings.ServerUri,
                    Url = _settings.ServerUri
                });
                selectedItem = "--MYSELF--";
            }
            if (selectedItem == s_OpponentChoicesToUiStr[OpponentChoices.SELECT])
            {
                onBtnEvent(GameMgr.BtnEvent.SelectOpponent);
            }
            return selectedItem;
        }

        /// <summary>
        /// Shows up to 8 characters of the username and the first 3 of the dictionary and start
        /// level names; both names need at least 3 characters or Substring throws
        /// ArgumentOutOfRangeException. Example: username "abcdefghij" with level Easy gives
        /// "abcdefgh - ... - Eas".
        /// </summary>
        public string GetBtnSettingsText()
        {
            return $"{_settings.Username.Substring(0, Math.Min(8, _settings.Username.Length))} - {_settings.DictionaryName.Substring(0, 3)} - {_settings.StartLevel.ToString().Substring(0, 3)}";
        }

        /// <summary>
        /// Scans enum values from Easy up to the Items sentinel, comparing names exactly and
        /// case-sensitively; any other text throws ArgumentOutOfRangeException.
        /// </summary>
        public Game.StartLevels StrToStartLevel(string str)
        {
            for (var i = Game.StartLevels.Easy; i < Game.StartLevels.Items; i++)
            {
                if (i.ToString() == str)
                {
                    return i;
                }
            }
            throw new ArgumentOutOfRangeException(nameof(str));
        }

        /// <summary>
        /// Lists the dictionary names and adds a Cancel button only when asked. A choice other than
        /// Cancel stores the first result string as dictionary and keeps the other settings. Every
        /// outcome closes the box and refreshes the view.
        /// </summary>
        public void ShowDictionaryDiaAndSave(bool showCancelBtn, Action refreshView)
        {
            var items = Dictionary.DictionaryNames;
            var extraItems = showCancelBtn ? new[] { "Cancel" } : null;
            MsgBoxMgr.Show("Select dictionary", null, extraItems, items, null, msgBoxResult =>
            {
                if(msgBoxResult.BtnBottomStr!= "Cancel")
                {
                    _settings.SetValues(_settings.Opponents, msgBoxResult.ResultStrs.First(), _settings.StartLevel, _settings.PushAddr);
                }
                MsgBoxMgr.Close(msgBoxResult.MsgBox);
                refreshView();
            });
        }

        /// <summary>
        /// Lists the start levels by enum name; a returned text that matches none falls back to
        /// Medium. Cancel keeps the settings, and every outcome closes the box and refreshes the
        /// view.
        /// </summary>
        public void ShowStartLevelDiaAndSave(bool showCancelBtn, Action refreshView)
        {
            var strs = new List<string>();
            for (var i = Game.StartLevels.Easy; i < Game.StartLevels.Items; i++)
            {
                strs.Add(i.ToString());
            }
            var extraItems = showCancelBtn ? new[] { "Cancel" } : null ;
            MsgBoxMgr.Show("Select difficulty", null, extraItems, strs, null, msgBoxResult =>
            {
                if (msgBoxResult.BtnBottomStr != "Cancel")
                {
                    Game.StartLevels startLevel = Game.StartLevels.Medium;
                    for (var i = Game.StartLevels.Easy; i < Game.StartLevels.Items; i++)
                    {
                        if (i.ToString() == msgBoxResult.ResultStrs.First())
                        {
                            startLevel = i;
                        }
                    }
                    _settings.SetValues(_settings.Opponents, _settings.DictionaryName, startLevel, _settings.PushAddr);
                }

                MsgBoxMgr.Close(msgBoxResult.MsgBox);
                refreshView();
            });
        }

        /// <summary>
        /// Insets the message box by 6% of its width (10% when Utils.IsPrinomex() is true) on the
        /// left, top and right and by 1.2 times that at the bottom. Example: a 420-wide square
        /// gives a margin of 25.2 and (25.2, 25.2, 394.8, 389.76).
        /// </summary>
        public static SKRect GetMsgBoxFrameRect(SKRect msgBoxImageRect)
        {
            var frameMargin = Utils.IsPrinomex()? 0.1f * msgBoxImageRect.Width : 0.06f * msgBoxImageRect.Width;
            return new SKRect(msgBoxImageRect.Left + frameMargin, msgBoxImageRect.Top + frameMargin, msgBoxImageRect.Left + frameMargin + msgBoxImageRect.Width - (2 * frameMargin), msgBoxImageRect.Top + frameMargin + msgBoxImageRect.Height - (2.2f * frameMargin));
        }


        /// <summary>
        /// Active games the player can act on now: running with time left, or able to start their
        /// next level. The readiness check gets null managers, so it shows no dialogs.
        /// </summary>
        public List<Game> GetGamesThatAreReadyToPlayForMe()
        {
            return GetActiveGames().Where(x => (x.MyGamePart.CurrState == State.States.RUNNING && (x.MyGamePart.GameLevels?.LastOrDefault()?.RemainingSeconds ?? 0) > 0) || x.MyPartIsReadyToAddGameLevel(null,null)!=null).ToList();
        }


        /// <summary>
        /// Active games minus the ready ones; Except also removes duplicates.
        /// </summary>
        public List<Game> GetWaitingGames()
        {
            var activeGames = GetActiveGames();
            var gamesThatAreReadyToPlayForMe = GetGamesThatAreReadyToPlayForMe();
            return activeGames.Except(gamesThatAreReadyToPlayForMe).ToList();
        }

        public List<Game> GetActiveGames()
        {
            return Games.Where(x => x.IsActive()).ToList();
        }

        public List<Game> GetInactiveGames()
        {
            return Games.Except(GetActiveGames()).ToList();
        }

        /// <summary>
        /// Replaces Games with the games read from the folder. Every file is read as
        /// gzip-compressed UTF-8 JSON, whatever its extension, and a game is kept only if one of
        /// its parts has the current username. Such a game gets MyUsername and a new WordScoreMgr.
        /// A failing file is skipped; a failure outside the loop leaves an empty list.
        /// </summary>
        public async Task ReadGames()
        {
            try
            {
                if (IO.Directory.Exists(GAMES_FOLDER_NAME))
                {
                    Games.Clear();
                    var filesInFolder = IO.Directory.GetFiles(GAMES_FOLDER_NAME).ToList();
                    foreach (var fileName in filesInFolder)
                    {
                        try
                        {
                            using (Stream fileS = new IO.FileStream(fileName, IO.FileMode.Open))
                            {
                                using (GZipStream zipGs = new GZipStream(fileS, CompressionMode.Decompress))
                                {
                                    using (StreamReader sr = new StreamReader(zipGs, Encoding.UTF8))
                                    {
                                        var js = await sr.ReadToEndAsync();
                                        var game = Newtonsoft.Json.JsonConvert.DeserializeObject<Game>(js);
                                        if (game != null)
                                        {
                                            if (game.GameParts.Where(x => x.Username == _settings.Username).Count() > 0)
                                            {
                                                game.MyUsername = _settings.Username;
                                                game.WordScoreMgr = new WordScoreMgr();
                                                Games.Add(game);
                                            }
                                        }
                                    }
                                }
                            }
                            // Yields between files so a long folder does not hold up the calling
                            // context.
                            await Task.Yield();
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
            }
            catch
            {
                Games = new List<Game>();
            }
        }

        /// <summary>
        /// Removes a file if present and ignores every error, so a locked or missing file never
        /// stops the save.
        /// </summary>
        private void DeleteIgnoreException(string filePathName)
        {
            try
            {
                if (IO.File.Exists(filePathName))
                {
                    IO.File.Delete(filePathName);
                }
            }
            catch { }
        }

        public const int MAX_STORED_GAMES = 100;
        /// <summary>
        /// First trims Games to the newest MAX_STORED_GAMES by last activity. Then it indexes the
        /// folder's files by guid and deletes those whose guid is not in Games, and rewrites each
        /// given game. A file whose name lacks a "game" or "final" part makes First throw, and two
        /// files for one guid make Add throw; both exceptions reach the caller.
        /// </summary>
        public async Task SaveGames(ICollection<Game> gamesToSave)
        {
            if (Games.Count > MAX_STORED_GAMES)
            {
                foreach (var item in Games.OrderBy(x => x.GetLastActivityDateUtc()).Take(Games.Count - MAX_STORED_GAMES).ToList())
                {
                    Games.Remove(item);
                }
            }
            var filesInFolder = IO.Directory.GetFiles(GAMES_FOLDER_NAME).ToList();
            // Builds an empty dictionary keyed by guid whose values are an anonymous type; the
            // prototype entry exists only to give the type and Take(0) discards it.
            var existingGames = new[] { new { Guid = "", Filename = "", IsInAFinalState = false } }.Take(0).ToDictionary(x => x.Guid);
            foreach (var item in filesInFolder)
            {
                // The guid is the name part before the first "final" or "game" part. Example:
                // "./Games/abc.final.game" splits into "", "", "Games", "abc", "final", "game", so
                // the guid is "abc" and the file is final; "Games" does not match because the test
                // is case-sensitive.
                var fileNameParts = item.Split(new[] { '.', '\\', '/' }).Select((y,index)=> new { Part=y, Index=index}).ToList();
                var typePart = fileNameParts.First(y => y.Part == "final" || y.Part=="game");
                existingGames.Add(fileNameParts[typePart.Index - 1].Part, new { Guid = fileNameParts[typePart.Index - 1].Part, Filename = item, IsInAFinalState = fileNameParts.Any(y => y.Part=="final")});
            }

            foreach (var item in existingGames)
            {
                if (!Games.Any(x => $"{x.Guid}" == item.Value.Guid))
                {
                    DeleteIgnoreException(item.Value.Filename);
                }
            }
            foreach (var item in gamesToSave)
            {
                // Take(0) makes FirstOrDefault return a default pair, so this starts as null of
                // the anonymous type.
                var currentFn = existingGames.Take(0).FirstOrDefault().Value;
                if (existingGames.ContainsKey($"{item.Guid}"))
                {
                    currentFn = existingGames[$"{item.Guid}"];
                }
                // A final file is written once and never replaced. A non-final file is deleted and
                // rewritten, under a ".final" name once the game is no longer active.
                if (currentFn!=null && !currentFn.IsInAFinalState)
                {
                    DeleteIgnoreException(currentFn.Filename);
                }
                var fileNamePart = item.IsActive() ? "" : ".final";
                var fileName = $"{GAMES_FOLDER_NAME}/{item.Guid}{fileNamePart}{DOT_GAME_FILE_EXTENSION}";
                if (currentFn == null || !currentFn.IsInAFinalState)
                {
                    try
                    {
                        using (var writeS = new IO.FileStream(fileName, IO.FileMode.Create))
                        {
                            using (var gs = new GZipStream(writeS, CompressionMode.Compress))
                            {
                                using (StreamWriter outS = new StreamWriter(gs, Encoding.UTF8))
                                {
                                    // The nested usings dispose writer, gzip stream and file in
                                    // that order, which flushes the compressed data before the
                                    // file closes; write errors are swallowed.
                                    await outS.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented));
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks the platform push manager, resolved through DependencyService, to show
        /// notifications it has been holding.
        /// </summary>
        private void ShowStockedNotifications()
        {
            DependencyService.Get<IPushMessageMgr>().ShowStockedNotifications();
        }

        private const string GAMES_FOLDER_NAME = "./Games";
        private const string DOT_GAME_FILE_EXTENSION = ".game";
        /// <summary>
        /// One rendered button bitmap plus the key RenderBtn matches it by. The bitmap is disposed
        /// when the entry is evicted or on Dispose.
        /// </summary>
        private class BtnCacheItem
        {
            public string Text { get; set; }
            public SKRect Rect { get; private set; }
            public SKBitmap Bitmap { get; private set; }
            public BtnColorInfo BtnColorInfo { get; private set; }
            public enum Emphase { No, Yes}
            /// <summary>
            /// Yes during the first half of each second: 12.3 gives Yes and 12.7 gives No, so
            /// emphasis toggles twice a second as time counts down.
            /// </summary>
            public static Emphase ShouldEmphase(double secsRemaining)
            {
                var res = Emphase.No;
                if ((secsRemaining - (int)secsRemaining) < 0.5)
                {
                    res = Emphase.Yes;
                }
                return res;
            }

            public BtnCacheItem(string text, SKRect rect, SKBitmap bitmap, BtnColorInfo btnColorInfo)
            {
                Text = text;
                Rect = rect;
                Bitmap = bitmap;
                BtnColorInfo = btnColorInfo;
            }

            internal bool Matches(string text, SKRect rect, BtnColorInfo btnColorInfo)
            {
                return Text == text && Rect == rect && BtnColorInfo.Border == btnColorInfo.Border && BtnColorInfo.Bottom == btnColorInfo.Bottom;
            }
        }

        public delegate void ShowShareDialog(string title, string message);

        /// <summary>
        /// Declaration order matters: the instruction views are tested as the range
        /// INSTR_FIRST..INSTR_LAST, so a value inserted between them would count as an instruction
        /// view.
        /// </summary>
        public enum View
        {
            LOGON,
            SETTINGS,
            GAME,
            WEB,
            OPPONENTS,
            INSTR_FIRST,
            INSTR_SECOND,
            INSTR_THIRD,
            INSTR_FOURTH,
            INSTR_LAST,
            ITEMS,
        }

        /// <summary>
        /// {0} receives the upper-cased word and {1} the score; only the VALID template shows the
        /// score.
        /// </summary>
        private static Dictionary<Word.WordStatuses, string> _wordStatusesToStrTemplates = new Dictionary<Word.WordStatuses, string>
        {
            {Word.WordStatuses.ALREADY_USED, "\"{0}\" is already used during level!" },
            { Word.WordStatuses.INVALID, "\"{0}\" is not a valid word!" },
            { Word.WordStatuses.TOO_SHORT, "\"{0}\" is a too short word!" },
            { Word.WordStatuses.VALID, "Word {0} is valid! Score: {1}" }
        };
        /// <summary>
        /// Seconds the game info stays visible after a level starts.
        /// </summary>
        private const double RENDER_GAME_INFO_SECONDS = 8;
        /// <summary>
        /// Seconds the good-word line stays visible after the word was created.
        /// </summary>
        private const double RENDER_GOOD_WORD_TIME = 5;
        /// <summary>
        /// Set by CreateWord for words that score at least 80% of the maximum and cleared by
        /// RenderGoodWord once its display time is over.
        /// </summary>
        private Word _goodWord;
        public int _prevRenderSpan = 0;
        public int _renderMsecs = 0;
        private SKBitmap[] _bmpDbg = new SKBitmap[2];
        /// <summary>
        /// Counts RenderDebugInfo calls; the labels are refreshed whenever it is a multiple of 100.
        /// </summary>
        int countDbg = 0;
        DateTime _prevRenderTime;
        /// <summary>
        /// Text last rendered into _cachedStatusMessageBitmap, compared each frame to decide
        /// whether to render again.
        /// </summary>
        private string _prevStatusMessage = "";
        private SKBitmap _cachedStatusMessageBitmap = new SKBitmap(1, 1);
        /// <summary>
        /// Ordered newest first, at most 10 entries after each insert.
        /// </summary>
        private List<BtnCacheItem> _btnCache = new List<BtnCacheItem>();
        /// <summary>
        /// Indexed by OffOn; entries stay null until an icon of that state is first drawn.
        /// </summary>
        private SKBitmap[] _soundBitmapsCache = new SKBitmap[(int)OffOn.ItemCount];
        private SKBitmap[] _gamePlayPauseBitmapsCache = new SKBitmap[(int)OffOn.ItemCount];
    }
}
