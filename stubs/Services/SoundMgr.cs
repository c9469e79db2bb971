// Stand-in for the audio service (ISoundMgr): prints the id of each sound it plays.
using DoDaWord.Common.Model;
using Xamarin.Forms;

namespace DoDaWord.Services
{
    public class SoundMgr : ISoundMgr
    {
        public void PlaySound(SoundIds soundId)
        {
            ConsoleDevice.Print($"sound: {soundId}");
        }
    }
}
