using System;

namespace DoDaWord.Common.Model
{
	public class EnumExtensions
	{
		public static T ParseEnum<T>(string value)
		{
			return (T)Enum.Parse(typeof(T), value, true);
		}
	}
}
