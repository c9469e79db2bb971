/*
 * Chat message holding text, sender and recipient usernames, creation time and a list of display
 * and deletion states.
 */
using System;
using System.Collections.Generic;

namespace DoDaWord.Common.Model
{
	public class Message : Item
	{
		public static byte MaxLength => 200;

		public string Text { get; set; }

		public string FromUsername { get; set; }
		public string ToUsername { get; set; }

		public DateTime CreateDate { get; set; }

		public virtual ICollection<MessageState> States { get; set; } = new List<MessageState>();
		public static string PushTitle => "New message!";

		public class MessageState : Item
		{
			public enum States { Displayed, Deleted };
			public States Value { get; set; }

			/// <summary>
			/// Counts as displayed or deleted when forceDisplayed is true, whatever the state's
			/// Value.
			/// </summary>
			internal bool IsDisplayedOrDeleted(bool forceDisplayed)
			{
				return forceDisplayed || Value == States.Displayed || Value == States.Deleted;
			}
		}
	}
}
