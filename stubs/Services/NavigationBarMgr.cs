// Stand-in for the UWP task bar (INavigationBarMgr): the console device has none, so it does nothing.
using DoDaWord.Common.Model;

namespace DoDaWord.Services
{
    public class NavigationBarMgr : INavigationBarMgr
    {
        public void SetUwpTaskBarVisibility(bool visible)
        {
        }
    }
}
