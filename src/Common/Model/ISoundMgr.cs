/// <summary>
/// Identifiers of the sounds that ISoundMgr.PlaySound plays, one id per call.
/// </summary>
public enum SoundIds { WORD_ID, NO_WORD_ID, END_SOUND_ID, FANFARE_ID }

namespace DoDaWord.Common.Model
{
    public interface ISoundMgr
    {
        void PlaySound(SoundIds soundId);
    }
}
