/*
 * Keeps the user's messages in memory and persists them as JSON in ./messages.json. LoadFromFile
 * reads the file and keeps only messages from or to the user. GetMessagesFromServerAndSaveToFile
 * replaces the list with the WebApiClient result, then prunes and saves it.
 * SetMessagesDisplayedAndUpdateServer marks received messages as displayed and pushes them to the
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DoDaWord.Common.IO;
using Newtonsoft.Json;

namespace DoDaWord.Common.Model
{
	public class MessageMgr
	{
		private const string _pathName = "./messages.json";
		public static int MaxMessages => 200;
		public ICollection<Message> Messages { get; set; }

		public MessageMgr()
		{
			Messages = new List<Message>();
		}

		public void LoadFromFile(string myUserName)
		{
			if (Common.IO.File.Exists(_pathName))
			{
				try
				{
					using (var sr = new StreamReader(new Common.IO.FileStream(_pathName, Common.IO.FileMode.Open)))
					{
						var messageMgr = JsonConvert.DeserializeObject<MessageMgr>(sr.ReadToEnd());
						// Any failure to read or parse the file, or a null result, leaves an empty
						// list.
						Messages = messageMgr?.Messages?.Where(x => x.FromUsername == myUserName || x.ToUsername == myUserName)?.ToList() ?? new List<Message>();
					}
				}
				catch
				{
					Messages = new List<Message>();
				}
			}
			else
			{
				Messages = new List<Message>();
			}
		}

		public void RemoveDeletedAndSaveToFile()
		{
			using (var sw = new StreamWriter(new Common.IO.FileStream(_pathName, Common.IO.FileMode.Create)))
			{
				// Drops messages with any Deleted state and keeps the 200 newest; for example, 250
				// remaining messages are cut to 200.
				var newMessages = Messages
					.Where(x => !x.States.Any(y => y.Value == Message.MessageState.States.Deleted))
					.OrderByDescending(x => x.CreateDate)
					.Take(MaxMessages)
					.ToList();
				Messages.Clear();
				((List<Message>)Messages).AddRange(newMessages);

				// Serializes the whole manager, so the file has the Messages property that
				// LoadFromFile reads back.
				sw.Write(JsonConvert.SerializeObject(this));
			}
		}

		public async Task SetMessagesDisplayedAndUpdateServer(WebApiClient webApiClient, string myUsername, string myPassword)
		{
			var localMessagesDisplayedUpdated = new List<Message>();
			// Changes the local states before sending. A failed send is swallowed, so the messages
			// stay marked displayed locally.
			foreach (var message in Messages.Where(x => x.ToUsername.Equals(myUsername) && !x.States.Any(y => y.Value == Message.MessageState.States.Displayed)))
			{
				message.States.Add(new Message.MessageState() { Value = Message.MessageState.States.Displayed });
				localMessagesDisplayedUpdated.Add(message);
			}
			try
			{
				await webApiClient.SendMessagesAsync(localMessagesDisplayedUpdated, myUsername, myPassword);
			}
			catch (Exception)
			{
				//? Best effort basis, no recover if fails
			}
		}

		public async Task GetMessagesFromServerAndSaveToFile(WebApiClient webApiClient, string myUsername, string myPassword)
		{
			if (myUsername.Length > 0)
			{
				Messages = await webApiClient.GetMessagesAsync(Messages, myUsername, myPassword);
				RemoveDeletedAndSaveToFile();
			}
		}

		internal Message AddMessage(string myUsername, string toUsername, string text, bool displayed)
		{
			if (string.IsNullOrEmpty(toUsername))
				throw new Exception("No recipient");
			if (string.IsNullOrEmpty(text))
				throw new Exception("No text in message to send");
			var newMessage = new Message() { CreateDate = DateTime.UtcNow, FromUsername = myUsername, Text = text, ToUsername = toUsername };
			Messages.Add(newMessage);
			return newMessage;
		}

		internal string GetOpponentName(Message message, string myUsername)
		{
			// Comparison ignores case; returns null when message is null.
			return message?.FromUsername.Equals(myUsername, StringComparison.OrdinalIgnoreCase) == true ? message?.ToUsername : message?.FromUsername;
		}

		internal bool HasUndisplayedMessages(string myUsername)
		{
			// A message counts as undisplayed when none of its states is Displayed or Deleted, and
			// the user's own messages count as seen if they have any state; a message with no
			// states always counts.
			return Messages.Any(
				x => !x.States.Any(y => y.IsDisplayedOrDeleted(x.FromUsername.Equals(myUsername, StringComparison.OrdinalIgnoreCase)))
			);
		}
	}
}
