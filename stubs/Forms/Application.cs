// Stand-in for Xamarin.Forms.Application: the app object, its MainPage and its life-cycle hooks.
namespace Xamarin.Forms
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public Page MainPage { get; set; }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        internal void Show()
        {
            MainPage.SendAppearing();
            OnStart();
        }
    }
}
