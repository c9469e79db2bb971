/*
 * Defines the JSON contract shared with the server: enums for dictionary, start level and push
 * platform, and request and response shapes for games, messages, users and push registration. Most
 * entities derive from Item, whose Id and CreateId Newtonsoft.Json writes before other properties
 * because their JsonProperty Order values are negative. A game nests per-player parts, each
 * holding levels with tile rows and words, and rows and words both list tiles as nullable ints.
 * Responses carry an Errors list alongside their payload.
 */
using DoDaWord.Common.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DoDaWord.Common
{
    public class WebApi
    {
        public enum Dictionaries
        {
            English,
            Swedish,
            German,
            Spanish
        }

        public enum StartLevels
        {
            Easy,
            Medium,
            Hard
        }

        /// <summary>
        /// Json.NET writes enums as numbers by default, so reordering these members would change
        /// the values sent.
        /// </summary>
        public enum PushAddrType
        {
            Win,
            Droid,
            Ios,
            Items
        }

        public class Error
        {
            public enum ErrorTypes
            {
                /// <summary>
                /// Other is both the zero value and the constructor default, so an error whose JSON
                /// omits ErrorType reads as Other.
                /// </summary>
                Other = 0,
                NotAuthenticated
            }

            public int Index { get; set; }
            public List<int> Ids { get; set; }
            public string StrUiError { get; set; }
            public ErrorTypes ErrorType { get; set; }

            public Error()
            {
                ErrorType = ErrorTypes.Other;
            }
        }

        public class Item
        {
            public const int NEW_ID = -1;
            [JsonProperty(Order = -4)]
            public int Id { get; set; }
            [JsonProperty(Order = -3)]
            public int? CreateId { get; set; }
        }

        public class Message : Item
        {
            /// <summary>
            /// Inside Message, the name State resolves to this nested class, so Message.States
            /// holds Displayed and Deleted values rather than the outer game states.
            /// </summary>
            public class State : Item
            {
                public enum States
                {
                    Displayed,
                    Deleted
                }
                public State.States? Value { get; set; }
            }

            public DateTime? CreateDate { get; set; }
            public string Text { get; set; }
            public string FromUsername { get; set; }
            public string ToUsername { get; set; }
            public List<State> States { get; set; }
        }

        public class Game : Item
        {
            public static readonly List<Opponent> s_OpponentsEmpty = new List<Opponent>();
            /// <summary>
            /// With Order -2, a Game serializes as Id, CreateId, Guid and then the unordered
            /// properties such as Dictionary.
            /// </summary>
            [JsonProperty(Order = -2)]
            public Guid Guid { get; set; }
            public Dictionaries? Dictionary { get; set; }
            public StartLevels? StartLevel { get; set; }
            public List<Opponent> Opponents { get; set; }
            public List<Tile> Tiles { get; set; }
            public List<GamePart> GameParts { get; set; }
        }

        public class Opponent : Item
        {
            public string Username { get; set; }
        }

        public class GamePart : Item
        {
            public string Username { get; set; }
            public DateTime? CreatedDateUtc { get; set; }
            public string Platform { get; set; }
            public string Version { get; set; }
            public List<GameLevel> GameLevels { get; set; }
            /// <summary>
            /// Outside Message, State is the outer class, so these entries carry RUNNING, CANCELED,
            /// FINISHED or ERROR.
            /// </summary>
            public List<State> States { get; set; }
        }

        public class Tile : Item
        {
            public enum TileTypes
            {
                CHAR,
                TIMES_TWO,
            }

            public TileTypes? TileType { get; set; }
            public string LcLetter { get; set; }
            public int? Points { get; set; }
            public int? LetterCount { get; set; }
        }

        public class TileRow : Item
        {
            public int? Index { get; set; }
            public List<int?> Tiles { get; set; }
            public TileRow()
            {
            }
        }

        public class Word : Item
        {
            public enum WordStatuses
            {
                VALID,
                INVALID,
                ALREADY_USED,
                TOO_SHORT
            }

            public DateTime? CreatedDateUtc { get; set; }
            public List<int?> Tiles { get; set; }
            public WordStatuses? WordStatus { get; set; }
        }

        public class GameLevel : Item
        {
            public int? Score { get; set; }
            /// <summary>
            /// Order -2 places Level right after Id and CreateId, ahead of Score, even though Score
            /// is declared first.
            /// </summary>
            [JsonProperty(Order = -2)]
            public int? Level { get; set; }
            public int? AddedRowCount { get; set; }
            public double? RemainingSeconds { get; set; }
            public double? AddRowInterval { get; set; }
            public DateTime? FinishedTimeUtc { get; set; }
            public List<TileRow> TileRows { get; set; }
            public List<Word> Words { get; set; }
        }

        public class State : Item
        {
            public enum States
            {
                RUNNING,
                CANCELED,
                FINISHED,
                ERROR
            }

            public State.States? Value { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Uses public fields, which Json.NET serializes just like properties.
        /// </summary>
        public class GamesRequest
        {
            public List<Game> Games;
        }

        public class MessagesRequest
        {
            public List<Message> Messages;
        }

        public class MessagesResponse : GeneralResponse
        {
            public static List<Message> MessagesEmpty { get; } = new List<Message>();
            public List<Message> Messages;
        }

        public class RegisterPushUriRequest
        {
            /// <summary>
            /// Resolves to the nested WebApi.DeviceSettings wire shape, not the model
            /// DeviceSettings, because the nested name takes precedence inside WebApi.
            /// </summary>
            public List<DeviceSettings> Items;
        }

        public class GeneralResponse
        {
            /// <summary>
            /// One list is shared by every user of this field, so it must stay empty to keep
            /// meaning "no errors".
            /// </summary>
            public static readonly List<Error> _s_EmptyErrors = new List<Error>();
            public List<Error> Errors;
        }

        public class GamesResponse : GeneralResponse
        {
            public List<Game> Games;
        }

        /// <summary>
        /// Unlike the other responses, this one does not derive from GeneralResponse, and its
        /// Errors is typed as IEnumerable.
        /// </summary>
        public class UsersResponse
        {
            public List<User> Items;
            public IEnumerable<Error> Errors;
        }

        public class User
        {
            public string Name { get; set; }
            public string Password { get; set; }
            public string NewPassword { get; set; }
            public string Email { get; set; }
        }

        public class DeviceSettings
        {
            public string PushUri { get; set; }

            public string DeviceId { get; set; }

            public string UserName { get; set; }

            /// <summary>
            /// TypeTransformers.s_toWebApiAddrType maps the model enum onto this type by member
            /// name.
            /// </summary>
            public PushAddrType PushAddrType { get; set; }
        }
    }
}
