/*
 * Contract for deciding when an ad is due, showing it with a close callback, and counting shows.
 */
namespace DoDaWord.Common.Model
{
    public interface IAdMgr
    {
        int AdsShownCount { get; }
        bool ShouldShowAd(int totalGameCount, int timesGameStarted);
        void Show(int totalGameCount, int timesGameStarted, System.Action adClosed);
        void Configure(App app, object obj);
    }
}
