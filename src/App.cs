/*
 * Builds the app's shared services at startup: it loads settings, deletes decompressed
 * dictionaries when the stored version differs from the current one, and reads saved games in the
 * background. It then builds a navigation page over a dashboard and starts an endless loop on the
 * UI context. Each pass waits an interval that GameMgr advises, hands GameMgr's OnTimer the
 * current page's game and view, and redraws the canvas in game or instruction views. DoDaWordPage
 * resolves the visible page, and OnResume asks it to refresh games from the server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DoDaWord.Common.Model;
using Game = DoDaWord.Common.Model.Game;
using Xamarin.Forms;

namespace DoDaWord
{
  public class App : Xamarin.Forms.Application
  {
    public DoDaWord.Common.Model.Settings Settings { get; }
    public DoDaWord.Common.Model.GameMgr GameMgr { get; }
    public MainPage MyMainPage { get; }
    public NavigationPage NavigationPage { get; }
    /// <summary>
    /// Resolves the visible game page, looking one level into an InstructionsPage when that is on
    /// top; a null navigation page gives null, while a non-null page of another type makes the cast
    /// throw.
    /// </summary>
    public DoDaWordPage DoDaWordPage
    {
      get
      {
        DoDaWordPage page = null;
        var instructionsPage = this.NavigationPage?.CurrentPage as InstructionsPage;
        if (instructionsPage != null)
        {
          page = (DoDaWordPage)instructionsPage.CurrentPage;
        }
        else
        {
          page = (DoDaWordPage)this.NavigationPage?.CurrentPage;
        }
        return page;
      }
    }

    /// <summary>
    /// Insets left and right by half the button em size, so an em size of 14 gives 7 on each side.
    /// </summary>
    internal Thickness GetBtnMargin() { return new Thickness(this.GetBtnEmSize() * 0.5, 0, this.GetBtnEmSize() * 0.5, 0); }

    public MsgBoxMgr MsgBoxMgr { get; set; }
    internal InAppBillingMgr InAppBillingMgr { get; }
    public Dictionary<Game.MsgBoxType, object> ShownMsgBoxes { get; set; }
    public int TimesGameStarted { get; set; }
    public DateTime CommunicationFailureDlgShownAtTime { get; set; }

    public App()
    {
      this.InAppBillingMgr = new InAppBillingMgr(this);
      this.ShownMsgBoxes = new Dictionary<Game.MsgBoxType, object>();
      this.Settings = Settings.FromFile();
      // On a version change the stored version is updated and the constructor blocks on Wait until
      // the old decompressed dictionaries are deleted.
      if (this.Settings.Version != Common.Globals.c_strVersion)
      {
        this.Settings.Version = Common.Globals.c_strVersion;
        Task.Run(() => { new Dictionary().DeleteDecompressedDictionaries(); }).Wait();
      }
      this.MsgBoxMgr = new MsgBoxMgr(this);
      this.GameMgr = new DoDaWord.Common.Model.GameMgr(this.Settings, this.MsgBoxMgr, "Windows");
      bool gamesRead = false;
      // Game reading runs on its own long-running task and is not awaited, so the constructor
      // continues while games load.
      var tf = new TaskFactory().StartNew(
              async () =>
              {
                await this.GameMgr.ReadGames();
                gamesRead = true;
              },
              TaskCreationOptions.LongRunning);

      if (Device.RuntimePlatform == Device.UWP)
      {
        DependencyService.Get<IAdMgr>().Configure(this, null);
      }
      // A default token is never cancelled, so the render loop runs for the life of the app.
      var cancellationToken = default(System.Threading.CancellationToken);
      DateTime started = DateTime.Now;
      this.NavigationPage = new NavigationPage(new DashboardPage()) { BackgroundColor = Color.Transparent };
      if (Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
      {
        this.NavigationPage.BarBackgroundColor = Color.Transparent;
      }
      this.NavigationPage.BarTextColor = Utils.IsPrinomex() ? Utils.GoldenColor : Utils.SkColorToColor(Utils.ConsonantBtnInfo.Text);
      this.MyMainPage = new MainPage(this.NavigationPage);
      // The async lambda resumes on the scheduler it was started on, so every step after an await
      // runs on the UI thread and may touch pages.
      Task task = new Task(async () =>
      {
        try
        {
          DateTime prevNow = DateTime.Now;
          DateTime now = DateTime.Now;
          DateTime startRender = now;
          while (!cancellationToken.IsCancellationRequested)
          {
            prevNow = now;
            now = DateTime.Now;

            // The elapsed time passed in is how long the previous OnTimer call and redraw took,
            // measured from just after the last delay.
            await Task.Delay(this.GameMgr.GetAdvicedRenderInterval(this.DoDaWordPage?.Game, now - startRender), cancellationToken);
            startRender = DateTime.Now;
            await this.GameMgr.OnTimer(this.DoDaWordPage?.Game, now, prevNow, ShownMsgBoxes, this.DoDaWordPage.GameMgrViewType, this.DoDaWordPage?.CanTryStartGame ?? false);
            // Clearing the flag after OnTimer has seen it limits a start attempt to a single tick.
            if (this.DoDaWordPage?.CanTryStartGame ?? false)
            {
              this.DoDaWordPage.CanTryStartGame = false;
            }
            // The && pair binds tighter than ||, so this redraws in the GAME view or in any view
            // from INSTR_FIRST to INSTR_LAST.
            if (this.DoDaWordPage.GameMgrViewType == DoDaWord.Common.Model.GameMgr.View.GAME ||
                this.DoDaWordPage.GameMgrViewType >= DoDaWord.Common.Model.GameMgr.View.INSTR_FIRST &&
                this.DoDaWordPage.GameMgrViewType <= DoDaWord.Common.Model.GameMgr.View.INSTR_LAST)
            {
              this.DoDaWordPage?.SkCanvasView?.InvalidateSurface();
            }
          }
        }
        catch (Exception ex)
        {
          throw ex;
        }
      });
      task.Start(TaskScheduler.FromCurrentSynchronizationContext()); // start task running on main thread and not blocking
      DependencyService.Get<IPushMessageMgr>().Configure(this);
      this.MainPage = this.MyMainPage;

    }
    public float GetBtnEmSize()
    {
      // iOS uses the Medium named size for a Label, other platforms use Default.
      return (float)Device.GetNamedSize(Device.RuntimePlatform == Device.iOS ? NamedSize.Medium : NamedSize.Default, typeof(Label));
    }

    protected override void OnStart()
    {
    }

    protected override void OnSleep()
    {
    }

    protected override void OnResume()
    {
      // The refresh runs fire-and-forget; its task is kept in a local only so the call is not
      // awaited.
      Task ignore =
      this.DoDaWordPage?.GetGamesFromServerSaveThemAndRefreshAsync();
    }
  }
}
