// Stand-in for the store rating service (IAppRater): prints a line where the store's rating page would open.
using DoDaWord.Common;
using Xamarin.Forms;

namespace DoDaWord.Services
{
    public class AppRater : IAppRater
    {
        public void RateApp()
        {
            ConsoleDevice.Print("rate: the store's rating page opens");
        }
    }
}
