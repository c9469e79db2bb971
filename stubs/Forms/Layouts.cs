// Stand-in for the Xamarin.Forms layouts: ScrollView, StackLayout, Grid (+ row and column definitions), AbsoluteLayout.
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public class ScrollView : View
    {
        private View _content;

        public View Content
        {
            get => _content;
            set => Attach(ref _content, value);
        }

        internal override IEnumerable<Element> ShownChildren => One(_content);
    }

    public class StackLayout : View
    {
        public StackLayout()
        {
            Children = new ElementList<View>(this);
        }

        public IList<View> Children { get; }

        public StackOrientation Orientation { get; set; }

        internal override IEnumerable<Element> ShownChildren => Children;
    }

    public class Grid : View
    {
        public Grid()
        {
            Children = new GridList(this);
        }

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);

            void Add(View view, int left, int right, int top, int bottom);
        }

        public IGridList<View> Children { get; }

        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();

        /// <summary>
        /// Both spacings start at 0 and are only stored here; Xamarin.Forms' Grid defaults them to
        /// 6 and uses them in layout.
        /// </summary>
        public double ColumnSpacing { get; set; }

        public double RowSpacing { get; set; }

        internal override IEnumerable<Element> ShownChildren => Children;

        // Cells are not kept: every child gets the grid's size.
        private class GridList : ElementList<View>, IGridList<View>
        {
            public GridList(Element owner) : base(owner)
            {
            }

            public void Add(View view, int left, int top) => Add(view);

            public void Add(View view, int left, int right, int top, int bottom) => Add(view);
        }
    }

    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; }
    }

    public class AbsoluteLayout : View
    {
        public AbsoluteLayout()
        {
            Children = new AbsoluteList(this);
        }

        public interface IAbsoluteList<T> : IList<T> where T : View
        {
            void Add(View view, Rectangle bounds);
        }

        public IAbsoluteList<View> Children { get; }

        public static void SetLayoutBounds(View view, Rectangle bounds)
        {
            view.LayoutBounds = bounds;
        }

        internal override IEnumerable<Element> ShownChildren => Children;

        private class AbsoluteList : ElementList<View>, IAbsoluteList<View>
        {
            public AbsoluteList(Element owner) : base(owner)
            {
            }

            public void Add(View view, Rectangle bounds)
            {
                view.LayoutBounds = bounds;
                Add(view);
            }
        }
    }
}
