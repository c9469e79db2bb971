/*
 * Pairs a display label with its editable text; both are plain settable strings.
 */
namespace DoDaWord.Common.Model
{
	public class EditText
	{
		public string Label { get; set; }
		public string Text { get; set; }
	}
}
