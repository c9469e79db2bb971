/*
 * Builds one message box as an absolute layout: a Skia canvas draws the box image at a rectangle
 * the game manager derives from the main page size and the button em size, and a three-row grid
 * sits in the frame rectangle computed from that image. The rows hold the title, a scrollable area
 * with message, labelled entries and choice buttons, and a row of bottom buttons. Every button
 * ends in OnBtn, which packs the pressed text or entry texts into a MsgBoxResult for the callback,
 * or removes the box when there is no callback. Painting grows the box once if its content
 * overflows the scroll view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DoDaWord.Common.Model;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace DoDaWord
{
    public class MessageBox : AbsoluteLayout
    {
        /// <summary>
        /// Filled in the order of the editText sequence; OnBtn reports their texts in that order.
        /// </summary>
        private List<Entry> _entries = new List<Entry>();

        MessageBoxFacade _messageBoxFacade;
        /// <summary>
        /// When null, any button press removes the box instead of reporting a result.
        /// </summary>
        private readonly Action<MsgBoxResult> _clickedCallback;
        private StackLayout _messageLayout;
        private ScrollView _messageLayoutScrollView;
        private SKCanvasView _canvasView;
        private Grid _gridLayout;

        protected App App => Application.Current as App;
        private Color TextColor => Color.Black;
        public Label LblMsg { get; private set; }

        public MessageBox(MessageBoxFacade messageBoxFacade,
            string title, string msg,
            IEnumerable<string> bottomBtnTexts,
            IEnumerable<string> choiceTexts = null,
            IEnumerable<EditText> editText = null,
            Action<MsgBoxResult> msgBoxResult = null)
        {
            _messageBoxFacade = messageBoxFacade;
            _clickedCallback = msgBoxResult;
            // This em size sets every font size here and feeds the box geometry.
            var btnSize = this.App.GetBtnEmSize();

            // Computed from the main page's current width and height; the result is the canvas's
            // absolute bounds inside this layout.
            var origo = this.App.GameMgr.GetMsgBoxImageRect(new SKRect(0, 0, (float)this.App.MainPage.Width, (float)this.App.MainPage.Height), btnSize);

            _canvasView = new SKCanvasView { Opacity = 1, };
            _canvasView.PaintSurface += OnPaintSurface;
            Children.Add(_canvasView, new Rectangle(origo.Left, origo.Top, origo.Width, origo.Height));

            _gridLayout = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                
                RowDefinitions = {
                    new RowDefinition {Height = new GridLength(0, GridUnitType.Auto)},
                    new RowDefinition {Height = new GridLength(1, GridUnitType.Star)},
                    new RowDefinition {Height = new GridLength(0, GridUnitType.Auto)},
                }
            };

            // The grid is placed in the frame rectangle the game manager derives from the image
            // rectangle.
            var msgBoxFrame = GameMgr.GetMsgBoxFrameRect(origo);
            Children.Add(_gridLayout, 
                new Rectangle(msgBoxFrame.Left, 
                    msgBoxFrame.Top, 
                    msgBoxFrame.Width, 
                    msgBoxFrame.Height));
            var label = DoDaWordPage.CreateLabel(title ?? "");
            label.TextColor = TextColor;
            // A null or empty title still gets a label, sized 1 so the auto-height title row stays
            // nearly empty.
            label.FontSize = !string.IsNullOrEmpty(title) ? btnSize : 1;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalOptions = LayoutOptions.Start;
            // Bold is applied on every platform except iOS.
            if (Device.RuntimePlatform != "iOS")
            {
                label.FontAttributes = FontAttributes.Bold;
            }

            _gridLayout.Children.Add(label, 0, 0);

            _messageLayoutScrollView = new ScrollView()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
            };
            _messageLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            _messageLayoutScrollView.Content = _messageLayout;
            _gridLayout.Children.Add(
                _messageLayoutScrollView,
                0,
                1);

            var buttonsLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            _gridLayout.Children.Add(
                buttonsLayout,
                0,
                2);

            if (msg != null)
            {
                LblMsg = DoDaWordPage.CreateLabel(msg);
                LblMsg.FontSize = btnSize;
                LblMsg.TextColor = TextColor;
                LblMsg.VerticalOptions = LayoutOptions.Center;
                _messageLayout.Children.Add(LblMsg);
            }

            if (editText != null)
            {
                foreach (var edit in editText)
                {
                    if (edit.Label != null)
                    {
                        var lbl = DoDaWordPage.CreateLabel(edit.Label);
                        // A negative bottom margin of a quarter em pulls the label toward its
                        // entry; with em 20 the margin is -5.
                        lbl.Margin = new Thickness(0, 0, 0, -btnSize / 4);
                        lbl.TextColor = TextColor;
                        _messageLayout.Children.Add(lbl);
                    }
                    var entry = DoDaWordPage.CreateEntry("");
                    entry.FontSize = btnSize;
                    entry.HorizontalOptions = LayoutOptions.Fill;
                    entry.Text = edit.Text;
                    _messageLayout.Children.Add(entry);
                    _entries.Add(entry);
                }
            }

            if (choiceTexts != null)
            {
                foreach (var choiceText in choiceTexts)
                {
                    var btn = DoDaWordPage.CreateButton(choiceText);
                    btn.FontSize = btnSize;
                    btn.HorizontalOptions = LayoutOptions.FillAndExpand;
                    // Choice buttons reach OnBtn as the second argument, bottom buttons as the
                    // first, which decides how the result is filled.
                    Action cmd = () => OnBtn(null, btn);
                    // Can-execute is false while a GamePage is current, so the button stays inert
                    // until TemporarelyDisableBtnInGamePage installs an always-executable command.
                    btn.Command = new Command(cmd, ()=>!(this.App.DoDaWordPage is GamePage));
                    _messageLayout.Children.Add(btn);
                    TemporarelyDisableBtnInGamePage(btn, cmd);
                }
            }

            // A null list is treated as empty, and null or empty texts produce no button.
            foreach (var text in (bottomBtnTexts ?? new string[] { }))
            {
                if (!string.IsNullOrEmpty(text))
                {
                    var btn = DoDaWordPage.CreateButton(text);
                    btn.FontSize = btnSize;
                    btn.TextColor = Utils.SkColorToColor(Utils.VowelBtnInfo.Text);
                    Action cmd = () => OnBtn(btn, null);
                    btn.Command = new Command(cmd, () => !(this.App.DoDaWordPage is GamePage));
                    btn.HorizontalOptions = LayoutOptions.FillAndExpand;
                    buttonsLayout.Children.Add(btn);
                    TemporarelyDisableBtnInGamePage(btn, cmd);
                }
            }
        }

        /// <summary>
        /// Only when a GamePage is current: the button is disabled, then after 2000 ms gets a
        /// command whose can-execute is always true and is re-enabled.
        /// </summary>
        private void TemporarelyDisableBtnInGamePage(DoDaWordButton button, Action action)
        {
            if (this.App.DoDaWordPage is GamePage)
            {
                button.IsEnabled = false;
                // Started on the scheduler of the current synchronization context so the delayed
                // property changes run on the UI context; FromCurrentSynchronizationContext throws
                // when the calling thread has no such context.
                new Task(async () => { await Task.Delay(2000); button.Command = new Command(action, () => true); button.IsEnabled = true; }).Start(TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear();
            SKRect rect = new SKRect(0, 0, e.Info.Width, e.Info.Height);
            // Fills the whole canvas with the message-box button style and no text.
            GameMgr.RenderBtnHelper(e.Surface.Canvas, Utils.MsgBoxBtnInfo, rect, "", 1);

            e.Surface.Canvas.Flush();

            var layoutHeight = _messageLayout?.Height;
            var layoutScrollHeight = _messageLayoutScrollView?.Height;
            // Enlarges only when the stack is taller than its scroll view and both heights are
            // known; _enlarged keeps later repaints from growing the box again.
            if (layoutHeight > layoutScrollHeight && layoutHeight != null && layoutScrollHeight != null && !_enlarged)
            {
                _enlarged = true;
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        var btnSize = this.App.GetBtnEmSize();
                        var origo = this.App.GameMgr.GetMsgBoxImageRect(new SKRect(0, 0, (int)this.App.MainPage.Width, (int)this.App.MainPage.Height), btnSize);
                        // Inflate moves top and bottom each by 2.5 em; with em 20 the box gains 50
                        // above and 50 below, 100 in total.
                        origo.Inflate(0, (int)(2.5 * btnSize));
                        AbsoluteLayout.SetLayoutBounds(_canvasView, new Rectangle(origo.Left, origo.Top, origo.Width, origo.Height));

                        var msgBoxFrame = GameMgr.GetMsgBoxFrameRect(origo);
                        AbsoluteLayout.SetLayoutBounds(_gridLayout,
                            new Rectangle(msgBoxFrame.Left,
                                msgBoxFrame.Top,
                                msgBoxFrame.Width,
                                msgBoxFrame.Height));
                    }
                    catch (Exception ex)
                    {
                        // A resize failure is reported through another message box.
                        this.App?.MsgBoxMgr.Show("MsgBox", "Failed resizing:" + ex.Message, new[] { "Ok" });
                    }
                });
            }
        }

        /// <summary>
        /// Set once the box has been grown in OnPaintSurface.
        /// </summary>
        private bool _enlarged;
        void OnBtn(DoDaWordButton btnBottom, DoDaWordButton btnChoice)
        {
            if (_clickedCallback != null)
            {
                var result = new MsgBoxResult()
                {
                    MsgBox = _messageBoxFacade,
                    BtnBottomStr = btnBottom?.Text ?? "",
                    ResultStrs = btnChoice != null ? new[] { btnChoice.Text } : new string[] { },
                };
                // When entries exist their texts replace the choice text in ResultStrs;
                // BtnBottomStr is kept.
                if (_entries.Any())
                {
                    result.ResultStrs = _entries.Select(x => x.Text).ToList();
                }
                _clickedCallback(result);
            }
            else
            {
                // Without a callback the box removes itself via the main page.
                this.App.MyMainPage.RemoveMsgBox(_messageBoxFacade);
            }
        }
    }
}
