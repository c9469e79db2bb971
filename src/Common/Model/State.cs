/*
 * Game state: an enum value, a message, and short game-button labels for each state.
 */
using System.Collections.Generic;

namespace DoDaWord.Common.Model
{
	public class State : Item
	{
		public static readonly Dictionary<States, string> StateToGameBtnText = new Dictionary<States, string>()
		{
			{States.CANCELED, "Can" },
			{States.ERROR, "Err" },
			{States.FINISHED, "Fin" },
			{States.RUNNING, "Run" }
		};
		public enum States { RUNNING = 0, FINISHED = 1, CANCELED = 2, ERROR = 3 }

		/// <summary>
		/// Excluded from JSON; it exposes Value as a string, and the setter parses a string back
		/// into the enum.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public string DbValue { get { return Value.ToString(); } set { Value = EnumExtensions.ParseEnum<States>(value); } }

		public States Value { get; set; }


		public string Message { get; set; } = "";
	}
}
