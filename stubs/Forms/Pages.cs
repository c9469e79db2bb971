// Stand-in for the Xamarin.Forms pages: Page, ContentPage, MultiPage<T>, CarouselPage, NavigationPage, INavigation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        Task PushAsync(Page page);

        Task<Page> PopAsync();

        void RemovePage(Page page);
    }

    public class Page : VisualElement
    {
        public string Title { get; set; }

        /// <summary>
        /// Null here for a page with no NavigationPage above it, where Xamarin.Forms always gives
        /// every page a navigation object.
        /// </summary>
        public INavigation Navigation => this as INavigation ?? (Parent as Page)?.Navigation;

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        /// <summary>
        /// NavigationPage here does not override this, so a back press never pops; in Xamarin.Forms
        /// a NavigationPage pops its current page when it has one to pop.
        /// </summary>
        protected virtual bool OnBackButtonPressed() => false;

        internal bool IsOnScreen =>
            this == Application.Current?.MainPage || Parent is Page parent && parent.IsOnScreen && parent.ShownChildren.Contains(this);

        internal void SendAppearing()
        {
            OnAppearing();
            foreach (var page in ShownChildren.OfType<Page>().ToList())
            {
                page.SendAppearing();
            }
        }

        internal void SendDisappearing()
        {
            OnDisappearing();
            foreach (var page in ShownChildren.OfType<Page>().ToList())
            {
                page.SendDisappearing();
            }
        }

        // Makes a change to the shown child pages; if this page is on screen, the pages that went get
        // OnDisappearing and those that came OnAppearing.
        internal void ChangeShown(Action change)
        {
            var before = ShownChildren.OfType<Page>().ToList();
            change();
            if (IsOnScreen)
            {
                var after = ShownChildren.OfType<Page>().ToList();
                before.Except(after).ToList().ForEach(page => page.SendDisappearing());
                after.Except(before).ToList().ForEach(page => page.SendAppearing());
            }
        }
    }

    public class ContentPage : Page
    {
        private View _content;

        public View Content
        {
            get => _content;
            set => Attach(ref _content, value);
        }

        internal override IEnumerable<Element> ShownChildren => One(_content);
    }

    public abstract class MultiPage<T> : Page where T : Page
    {
        private T _currentPage;

        protected MultiPage()
        {
            Children = new ElementList<T>(this);
        }

        public IList<T> Children { get; }

        public T CurrentPage
        {
            get => _currentPage;
            set
            {
                if (value != _currentPage)
                {
                    ChangeShown(() =>
                    {
                        _currentPage = value;
                        OnCurrentPageChanged();
                    });
                }
            }
        }

        protected virtual void OnCurrentPageChanged()
        {
        }

        protected abstract T CreateDefault(object item);

        internal override IEnumerable<Element> ShownChildren => Children;

        internal override void OnChildrenChanged()
        {
            if (!Children.Contains(_currentPage))
            {
                CurrentPage = Children.FirstOrDefault();
            }
        }
    }

    public class CarouselPage : MultiPage<ContentPage>
    {
        protected override ContentPage CreateDefault(object item) => new ContentPage();

        internal override IEnumerable<Element> ShownChildren => One(CurrentPage);
    }

    public class NavigationPage : Page, INavigation
    {
        private readonly List<Page> _stack = new List<Page>();

        public NavigationPage(Page root)
        {
            PushAsync(root);
        }

        public Page CurrentPage => _stack.LastOrDefault();

        public Color BarBackgroundColor { get; set; }

        public Color BarTextColor { get; set; }

        /// <summary>
        /// Completes at once with no animation, whereas Xamarin.Forms' task ends only after the
        /// push animation.
        /// </summary>
        public Task PushAsync(Page page)
        {
            ChangeShown(() =>
            {
                _stack.Add(page);
                page.Parent = this;
            });
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            if (_stack.Count < 2)
            {
                return Task.FromResult<Page>(null);
            }
            var page = CurrentPage;
            RemovePage(page);
            return Task.FromResult(page);
        }

        public void RemovePage(Page page)
        {
            ChangeShown(() =>
            {
                _stack.Remove(page);
                page.Parent = null;
            });
        }

        internal override IEnumerable<Element> ShownChildren => One(CurrentPage);
    }
}
