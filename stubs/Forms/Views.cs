// Stand-in for the Xamarin.Forms elements and views: property bags with a Parent and children, no measuring.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Element
    {
        public Element Parent { get; internal set; }

        /// <summary>
        /// Effects are only stored here, with nothing attached to a native control, unlike
        /// Xamarin.Forms, which applies them on the platform.
        /// </summary>
        public IList<Effect> Effects { get; } = new List<Effect>();

        // The children that are on screen when this element is: all of a layout's, a page's content, a
        // NavigationPage's or CarouselPage's CurrentPage, every layer of a plain MultiPage.
        internal virtual IEnumerable<Element> ShownChildren => Enumerable.Empty<Element>();

        internal virtual void OnChildrenChanged()
        {
        }

        internal static IEnumerable<Element> One(Element element) =>
            element == null ? Enumerable.Empty<Element>() : new[] { element };

        internal void Attach<T>(ref T field, T value) where T : Element
        {
            if (field != null)
            {
                field.Parent = null;
            }
            field = value;
            if (value != null)
            {
                value.Parent = this;
            }
        }
    }

    // A child list that sets the Parent of what is added to it.
    internal class ElementList<T> : Collection<T> where T : Element
    {
        private readonly Element _owner;

        public ElementList(Element owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            item.Parent = _owner;
            _owner.OnChildrenChanged();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
            _owner.OnChildrenChanged();
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.Parent = null;
            }
            base.ClearItems();
            _owner.OnChildrenChanged();
        }
    }

    public class VisualElement : Element
    {
        public double Width { get; private set; } = -1;

        public double Height { get; private set; } = -1;

        public event EventHandler SizeChanged;

        public bool IsVisible { get; set; } = true;

        public bool IsEnabled { get; set; } = true;

        public double Opacity { get; set; } = 1;

        public Color BackgroundColor { get; set; }

        public double WidthRequest { get; set; } = -1;

        public double HeightRequest { get; set; } = -1;

        public bool InputTransparent { get; set; }

        public double TranslationX { get; set; }

        public bool IsFocused { get; private set; }

        internal static VisualElement Focused { get; set; }

        /// <summary>
        /// Returns true for any element and raises no Focused or Unfocused events, where
        /// Xamarin.Forms raises them and reports whether the platform gave focus.
        /// </summary>
        public bool Focus()
        {
            if (Focused != null)
            {
                Focused.IsFocused = false;
            }
            Focused = this;
            IsFocused = true;
            return true;
        }

        // Gives the element its size; returns whether it changed (SizeChanged is raised then).
        internal bool SetSize(double width, double height)
        {
            if (width == Width && height == Height)
            {
                return false;
            }
            Width = width;
            Height = height;
            SizeChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }

    public class View : VisualElement
    {
        public Thickness Margin { get; set; }

        public LayoutOptions HorizontalOptions { get; set; }

        public LayoutOptions VerticalOptions { get; set; }

        public IList<TapGestureRecognizer> GestureRecognizers { get; } = new List<TapGestureRecognizer>();

        // Set by AbsoluteLayout: the element gets this size.
        internal Rectangle? LayoutBounds { get; set; }
    }

    public class TapGestureRecognizer
    {
        public ICommand Command { get; set; }
    }

    public class Label : View
    {
        public string Text { get; set; }

        public Color TextColor { get; set; }

        public string FontFamily { get; set; }

        public double FontSize { get; set; }

        public FontAttributes FontAttributes { get; set; }

        public TextAlignment HorizontalTextAlignment { get; set; }

        public LineBreakMode LineBreakMode { get; set; }
    }

    public class Button : View
    {
        public string Text { get; set; }

        public Color TextColor { get; set; }

        public string FontFamily { get; set; }

        public double FontSize { get; set; }

        public ICommand Command { get; set; }
    }

    public class InputView : View
    {
        private string _text;

        public string Text
        {
            get => _text;
            set
            {
                var old = _text;
                _text = value;
                if (old != value)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
                }
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public Color TextColor { get; set; }

        public string FontFamily { get; set; }

        public double FontSize { get; set; }
    }

    public class Entry : InputView
    {
        public TextAlignment HorizontalTextAlignment { get; set; }
    }

    public class Editor : InputView
    {
        public Keyboard Keyboard { get; set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        internal TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }

        public string NewTextValue { get; }
    }

    public class Keyboard
    {
        private Keyboard()
        {
        }

        public static Keyboard Chat { get; } = new Keyboard();
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
    }

    public class ImageSource
    {
        private ImageSource()
        {
        }

        /// <summary>
        /// The stream function is ignored and never called, so no image data is read; Xamarin.Forms
        /// keeps it and loads the image from it.
        /// </summary>
        public static ImageSource FromStream(Func<Stream> stream) => new ImageSource();
    }

    public class BoxView : View
    {
    }

    public class WebView : View
    {
        public WebViewSource Source { get; set; }
    }

    public abstract class WebViewSource
    {
        internal WebViewSource()
        {
        }

        /// <summary>
        /// As in Xamarin.Forms, a plain string converts to a URL source.
        /// </summary>
        public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };

        // What the device's show prints for it.
        internal abstract string ShownText { get; }
    }

    internal class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }

        internal override string ShownText => Url;
    }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }

        // The plain text: head, style and script content dropped, tags stripped, whitespace collapsed.
        internal override string ShownText
        {
            get
            {
                var text = Regex.Replace(Html ?? "", @"<(head|style|script)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
                return Regex.Replace(text, @"\s+", " ").Trim();
            }
        }
    }
}
