/*
 * Holds single-character strings used as icon glyphs; Gear and fa_cog are equal, since the case of
 * the hex digits in an escape does not matter.
 */
namespace DoDaWord
{
  public static class IconMgr
  {
    public static readonly string Gear = "\uf013";
    public static readonly string Globe = "\uf0ac";
    public static readonly string fa_check_circle_o = "\uf05d";
    public static readonly string fa_ban = "\uf05e";
    public static readonly string fa_gears = "\uf085";
    public static readonly string fa_play_circle_o = "\uf01d";
    public static readonly string fa_question_circle = "\uf059";
    public static readonly string fa_cog = "\uF013";
  }
}
