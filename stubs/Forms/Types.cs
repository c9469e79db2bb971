// Stand-in for the Xamarin.Forms value types and enums: Color, Thickness, LayoutOptions, Rectangle, Point, GridLength...
// Enum members keep Xamarin.Forms' numbers.
namespace Xamarin.Forms
{
    public struct Color
    {
        /// <summary>
        /// Alpha is kept but never exposed; Xamarin.Forms' Color has an A property.
        /// </summary>
        private readonly double _a;

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        private Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            _a = a;
        }

        public double R { get; }

        public double G { get; }

        public double B { get; }

        public static Color Transparent => new Color(0, 0, 0, 0);

        public static Color Black => new Color(0, 0, 0);

        public static Color White => new Color(1, 1, 1);

        public static Color Red => new Color(1, 0, 0);

        public static Color Orange => new Color(1, 0.647, 0);

        public static Color Gray => new Color(0.502, 0.502, 0.502);
    }

    public struct Thickness
    {
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    // Nothing is measured, so the options are all alike.
    public struct LayoutOptions
    {
        public static readonly LayoutOptions Start;
        public static readonly LayoutOptions Center;
        public static readonly LayoutOptions End;
        public static readonly LayoutOptions Fill;
        public static readonly LayoutOptions CenterAndExpand;
        public static readonly LayoutOptions FillAndExpand;
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }

        public double Y { get; }

        public double Width { get; }

        public double Height { get; }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public struct GridLength
    {
        /// <summary>
        /// The unit type is dropped, so star, auto and absolute lengths of the same value are alike
        /// here; Xamarin.Forms keeps it in GridUnitType.
        /// </summary>
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public enum GridUnitType
    {
        Star = 1,
        Auto = 2,
    }

    public enum TextAlignment
    {
        Center = 1,
    }

    public enum FontAttributes
    {
        Bold = 1,
    }

    public enum LineBreakMode
    {
        WordWrap = 1,
    }

    public enum StackOrientation
    {
        Horizontal = 1,
    }

    public enum NamedSize
    {
        Default = 0,
        Medium = 3,
    }

    public enum TargetIdiom
    {
        Tablet = 2,
        Desktop = 3,
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
    }
}
