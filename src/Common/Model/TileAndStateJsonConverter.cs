/*
 * Write-only Json.NET converter for the listed WebApi tile, state, word and row types. WriteJson
 * serializes the value with its own settings, with no indentation and null members left out, and
 * writes the result as raw JSON. The outer serializer's settings therefore do not apply inside
 * these values. CanRead is false, and ReadJson throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DoDaWord.Common.Model
{
	internal class TileAndStateJsonConverter : JsonConverter
	{
		private JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings()
		{
			Formatting = Formatting.None,
			NullValueHandling = NullValueHandling.Ignore
		};

		public override bool CanRead
		{
			get { return false; }
		}

		/// <summary>
		/// Matched by exact type, so derived types or other collection types are not converted.
		/// </summary>
		static Type[] _types = new Type[]
		{
			typeof(WebApi.Tile),
			typeof(List<WebApi.Tile>),
			typeof(WebApi.State),
			typeof(List<int?>),
			typeof(List<WebApi.Word>),
			typeof(List<WebApi.TileRow>),
			typeof(List<WebApi.State>)
		};
		public override bool CanConvert(Type objectType)
		{
			return _types.Any(x => x == objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			writer.WriteRawValue(JsonConvert.SerializeObject(value, _jsonSerializerSettings));
		}
	}
}
