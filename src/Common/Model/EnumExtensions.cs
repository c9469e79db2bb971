/*
 * Parses a string into enum T by name, ignoring case.
 */
using System;

namespace DoDaWord.Common.Model
{
	public static class EnumExtensions
	{
		public static T ParseEnum<T>(this string value)
		{
			return (T)Enum.Parse(typeof(T), value, true);
		}
	}
}
