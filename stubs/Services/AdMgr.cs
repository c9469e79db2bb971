// Stand-in for the ad service (IAdMgr): counts the ads it shows, prints a line for each, then closes it.
using System;
using DoDaWord.Common.Model;
using Xamarin.Forms;

namespace DoDaWord.Services
{
    public class AdMgr : IAdMgr
    {
        public int AdsShownCount { get; private set; }

        public void Configure(App app, object obj)
        {
        }

        public bool ShouldShowAd(int totalGameCount, int timesGameStarted)
        {
            return true;
        }

        public void Show(int totalGameCount, int timesGameStarted, Action adClosed)
        {
            AdsShownCount++;
            ConsoleDevice.Print($"ad: shown ({AdsShownCount})");
            adClosed();
        }
    }
}
