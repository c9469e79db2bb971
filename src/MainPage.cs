/*
 * Hosts the app's pages in a MultiPage: a page holding a Skia canvas that draws the game
 * background, the navigation page, and, only while message boxes are open, a shared overlay page.
 * Each background paint records the surface size, asks the current DoDaWordPage canvas to redraw,
 * and raises a flag. AddMsgBox waits for that flag before inserting the overlay page and the box.
 * RemoveMsgBox waits until the facade holds a box, removes it, and drops the overlay page once its
 * grid is empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace DoDaWord
{
    public class MainPage : MultiPage<Page>
    {
        public NavigationPage _navPage;

        public SKCanvasView CanvasView { get; }
        public Grid RootContent { get; }

        protected App App => Application.Current as App;
        /// <summary>
        /// Written by the paint handler and polled across awaits in AddMsgBox; volatile so each
        /// poll reads the latest value.
        /// </summary>
        private volatile bool _mainPageHasBeenPainted = false;

        public bool IsRendering { get; private set; }

        public MessageBoxPage MessageBoxPage { get; private set; }

        /// <summary>
        /// Items are already pages, so the default page for an item is the item itself.
        /// </summary>
        protected override Page CreateDefault(object item)
        {
            return (Page)item;
        }

        public SKSizeI BgSize { get; set; }

        private object lockAddRemove = new object();
        public MainPage(NavigationPage navigationPage)
        {
            BgSize = new SKSizeI(0, 0);
            _navPage = navigationPage;
            CanvasView = new SKCanvasView {Opacity = 1};
            CanvasView.PaintSurface += OnPaintSurface;
            RootContent = new Grid {VerticalOptions = LayoutOptions.Fill, HorizontalOptions = LayoutOptions.Fill};

            // Child order: canvas page first, navigation page second; the overlay page is appended
            // later by AddMsgBox.
            Children.Add(new ContentPage {Content = CanvasView});

            Children.Add(navigationPage);
            MessageBoxPage = new MessageBoxPage { BackgroundColor = Color.Transparent };
        }

        public async Task AddMsgBox(MessageBox msgBox)
        {
            // Polls once a second with no time limit, so a box requested before the first paint is
            // held until the background has been drawn.
            while (!_mainPageHasBeenPainted)
            {
                await Task.Delay(1000);
            }

            // One overlay page is shared by all boxes and is added only if absent.
            if (!Children.Contains(this.MessageBoxPage))
            {
                Children.Add(this.MessageBoxPage);
            }

            try
            {
                this.MessageBoxPage.Content?.Children?.Add(msgBox);
            }
            catch (Exception )
            {
            }
        }

        public async void RemoveMsgBox(MessageBoxFacade msgBoxFacade)
        {
            // Removal can be requested before the facade has its box, so it waits, checking every
            // second.
            while (msgBoxFacade.MessageBox == null)
            {
                await Task.Delay(1000);
            }
            this.MessageBoxPage.Content?.Children?.Remove(msgBoxFacade.MessageBox);
            // When the last box is gone the overlay page leaves the children, and the next
            // AddMsgBox adds it again.
            if (!this.MessageBoxPage.Content.Children.Any())
            {
                Children.Remove(this.MessageBoxPage);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKSurface surface = e.Surface;
            var width = e.Info.Width;
            var height = e.Info.Height;
            var rect = new SKRectI(0, 0, width, height);
            this.BgSize = rect.Size;
            this.App.GameMgr.RenderBg(surface.Canvas, rect);

            surface.Canvas.Flush();
            // Each background repaint is followed by a repaint of the current game page canvas.
            this.App.DoDaWordPage?.SkCanvasView.InvalidateSurface();
            _mainPageHasBeenPainted = true;
        }

        protected override bool OnBackButtonPressed()
        {
            // The pop is not awaited; returning true marks the back press as handled.
            _navPage.PopAsync();
            return true;
        }
    }

    /// <summary>
    /// Overlay page whose Grid-typed Content shadows the base property; the constructor assigns the
    /// same grid to both, and message boxes are added to it as children.
    /// </summary>
    public class MessageBoxPage : ContentPage
    {
        private Color TextColor => Color.Black;

        public Grid Content { get; private set; }

        public MessageBoxPage()
        {
            Content = new Grid() { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
            base.Content = Content;
        }
    }
}
