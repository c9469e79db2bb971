/*
 * Opponent identified by a username, with STR_ANYONE as a fixed username.
 */
namespace DoDaWord.Common.Model
{
	public class Opponent : Item
	{
		public const string STR_ANYONE = "--ANYONE--";
		public string Username { get; set; }
	}
}
